/*
 * Sends formatted log lines to a COM UI helper object, turning each LogLevel into an integer
 * severity. Creating a Logger hooks an assembly resolver that loads matching assemblies from an
 * install folder read from the local-machine registry, or else from the running executable's
 * folder. The finalizer unhooks the resolver and releases the COM object.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Exclaimer;
using Microsoft.Win32;

namespace ExLogger
{
    public enum LogLevel
    {
        ERROR      = 0,
        WARNING    = 1,
        TRANSACTION= 2,
        TRACE      = 3
    }

    public sealed class Logger
    {
        /// <summary>
        /// Set in the constructor; WriteLine drops lines while it is null.
        /// </summary>
        private FreeThreadedUIHelper uihelper = null;

        public Logger()
        {
            // Each instance adds its own handler, and the finalizer removes one again.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            uihelper = new FreeThreadedUIHelperClass();
        }

        ~Logger()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolver);

            if (uihelper != null && System.Runtime.InteropServices.Marshal.IsComObject(uihelper))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(uihelper);
            }
        }

        public void Log(LogLevel ll, string s1)
        {
            WriteLine(ll, s1);
        }

        public void Log(LogLevel ll, string s1, Object data)
        {
            StringWriter s = new StringWriter();
            // s1 is a composite format string, e.g. "{0} failed" with data "Save" gives "Save
            // failed".
            s.Write(s1, data);

            WriteLine(ll, s.ToString());
        }

        public void Log(LogLevel ll, string s1, Object data1, Object data2)
        {
            StringWriter s = new StringWriter();
            s.Write(s1, data1, data2);

            WriteLine(ll, s.ToString());
        }

        public void Log(LogLevel ll, string s1, Object data1, Object data2, Object data3)
        {
            StringWriter s = new StringWriter();
            s.Write(s1, data1, data2, data3);

            WriteLine(ll, s.ToString());
        }

        private void WriteLine(LogLevel ll, string line)
        {
            if (uihelper != null)
            {
                uihelper.LogLine((int)LogLevelToLong(ll), line);
            }
        }

        private static Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {
            if (args.Name.Contains("Exclaimer"))
            {
                string dir = GetExclaimerInstallDirectory();
                return Assembly.LoadFrom(Path.Combine(dir, args.Name.Split(',')[0] + ".dll"));
            }

            return null;
        }

        private long LogLevelToLong(LogLevel ll)
        {
            switch (ll)
            {
                case LogLevel.ERROR:
                    return 0;

                case LogLevel.WARNING:
                    return 1;

                case LogLevel.TRANSACTION:
                    return 2;

                case LogLevel.TRACE:
                    return 3;
            }

            // Values outside the four named members fall back to TRACE's value 3.
            return 3;
        }

        private static string GetExclaimerInstallDirectory()
        {
            string path = "";

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Exclaimer Ltd\eXclaimer");

            if (key != null)
            {
                object value = key.GetValue("ControlFilePath");
                if (value != null)
                {
                    path = value.ToString();
                }
            }

            // Used when the registry key or value is missing or empty: the file name is cut from
            // the executable path, e.g. C:\App\run.exe gives C:\App.
            if (path.Length == 0)
            {
                Process currentProcess = Process.GetCurrentProcess();
                path = currentProcess.MainModule.FileName;

                int index = path.LastIndexOf('\\');
                path = path.Remove(index);
            }

            return path;
        }
    }
}
