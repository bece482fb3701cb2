/*
 * Finds the directory that the routing agent's assembly resolver loads from, preferring a registry
 * value and falling back to the running process's folder.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Diagnostics;


using Melmeto.Managed.Helpers;
using Microsoft.Win32;
using Microsoft.Exchange.Data.Transport; 
using Microsoft.Exchange.Data.Transport.Smtp; 
using Microsoft.Exchange.Data.Transport.Email; 
using Microsoft.Exchange.Data.Transport.Routing;

namespace FenteTra
{
    public class Utilities
    {
        /// <summary>
        /// Private so that this static-only class cannot be instantiated.
        /// </summary>
        private Utilities()
        {
            // nothing.
        }

        /// <summary>
        /// Reads ControlFilePath under HKLM. When the key or the value is missing, or the value is
        /// empty, it cuts the main module path at its last backslash, so C:\A\b.exe gives C:\A.
        /// </summary>
        public static string GetMelmetoInstallDirectory()
        {
            string installdir = "";

            RegistryKey eXrk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melmeto Ltd\\melmeTo");

            if (eXrk != null)
            {
                object controlFilePath = eXrk.GetValue("ControlFilePath");
                if (controlFilePath != null)
                {
                    installdir = controlFilePath.ToString();
                }
            }

            if (installdir.Length == 0)
            {
                //-- Return the current process folder if the registry value is not found
                Process p = Process.GetCurrentProcess();
                installdir = p.MainModule.FileName;

                int lastppos = installdir.LastIndexOf('\\');
                installdir = installdir.Remove(lastppos);
            }

            return installdir;
        }
      
    }
}
