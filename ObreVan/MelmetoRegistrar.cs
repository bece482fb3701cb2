/*
 * Lets COM callers manage two Exchange transport agents and the MSExchangeTransport service. Agent
 * work is done by building Exchange PowerShell cmdlet commands and running them in a runspace with
 * the Exchange admin snap-in loaded. Service work uses ServiceController polling. Each public
 * operation clears lastError, catches any exception into it, and returns 1 or 0, so callers pair
 * the return code with GetLastError. The constructor hooks an AssemblyResolve handler so
 * Microsoft.Exchange assemblies are loaded from the Exchange bin folder. That folder and the agent
 * DLL's install folder are found from registry values with fixed fallbacks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Exchange.Management.AgentTasks;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace ObreVan
{
    [ComVisible(true), Guid("3FAC5E91-0BF4-4f19-9024-FD3A70AF6DB0"), ClassInterface(ClassInterfaceType.None)]
    public class MelmetoRegistrar : IMelmetoRegistrar
    {
        /// <summary>
        /// Static, so the AssemblyResolve handler is attached once per AppDomain however many
        /// instances COM creates.
        /// </summary>
        static bool fResolverAdded = false;
        /// <summary>
        /// Per-instance message from the most recent operation; an empty string after a call means
        /// that call raised no exception.
        /// </summary>
        protected string lastError;

        public MelmetoRegistrar()
        {
            // The handler must be in place before any Microsoft.Exchange type, such as
            // TransportAgent, has to be resolved by a later method.
            if (!fResolverAdded)
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver;
                fResolverAdded = true;
            }
        }

        /// <summary>
        /// A 0 from an IsAgentRegistered method with an empty message means the agent was not found
        /// or not enabled, rather than that the lookup failed.
        /// </summary>
        public string GetLastError()
        {
            return this.lastError;
        }

        public int IsAgentRegisteredSmtp()
        {
            bool registered = false;
            lastError = "";
            try
            {
                // Looks the agent up by name; each returned object is checked below rather than
                // trusting the name match alone.
                Command command = new Command("get-transportagent");
                CommandParameter param = new CommandParameter("Identity", @"MelmetoSmtpAgent");
                command.Parameters.Add(param);

                Collection<PSObject> results = RunCommand(command);
                foreach (PSObject pso in results)
                {
                    // If BaseObject is not a TransportAgent, the cast throws, and the catch turns
                    // that into a 0 result with the message recorded.
                    TransportAgent ta = (TransportAgent)pso.BaseObject;
                    // The factory string must name both the FenteTra assembly and this agent. The
                    // agent must also be enabled, so an installed but disabled agent reports 0.
                    if (ta.TransportAgentFactory.Contains("FenteTra") && ta.TransportAgentFactory.Contains("MelmetoSmtpAgent"))
                    {
                        if (ta.Enabled)
                        {
                            registered = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }

            if (registered == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int RegisterAgentSmtp()
        {
            this.lastError = "";
            bool ok = false;
            try
            {
                Command command = new Command("install-transportagent");
                CommandParameter param = new CommandParameter("Name", @"MelmetoSmtpAgent");
                command.Parameters.Add(param);

                // AssemblyPath
                string path = @"$INSTDIR\FenteTra.dll";
                // The placeholder is swapped for the install folder, e.g. C:\Tools gives
                // C:\Tools\FenteTra.dll; a folder taken from the executable path has no trailing
                // backslash.
                string installDir = GetInstallDirectory();
                path = path.Replace(@"$INSTDIR", installDir);
                CommandParameter param1 = new CommandParameter("AssemblyPath", path);
                command.Parameters.Add(param1);

                // Factory
                CommandParameter param2 = new CommandParameter("TransportAgentFactory", @"FenteTra.MelmetoSmtpAgentFactory");
                command.Parameters.Add(param2);

                RunCommand(command);

                // Enabling is a separate cmdlet run. If it throws after the install succeeded, the
                // method returns 0 while the agent stays installed.
                this.EnableAgent("MelmetoSmtpAgent", true);

                ok = true;
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }
            if (ok == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int UnregisterAgentSmtp()
        {
            bool ok = false;

            lastError = "";

            try
            {
                Command command = new Command("uninstall-transportagent");
                CommandParameter param = new CommandParameter("Identity", @"MelmetoSmtpAgent");
                command.Parameters.Add(param);

                // Passing Confirm as false keeps the cmdlet from asking for confirmation in this
                // non-interactive runspace.
                CommandParameter param1 = new CommandParameter("Confirm", false);
                command.Parameters.Add(param1);

                RunCommand(command);
                ok = true;
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }
            if (ok == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Same logic as IsAgentRegisteredSmtp, applied to the routing agent name and factory.
        /// </summary>
        public int IsAgentRegisteredRouting()
        {
            bool registered = false;
            lastError = "";
            try
            {
                Command command = new Command("get-transportagent");
                CommandParameter param = new CommandParameter("Identity", @"MelmetoRoutingAgent");
                command.Parameters.Add(param);

                Collection<PSObject> results = RunCommand(command);
                foreach (PSObject pso in results)
                {
                    TransportAgent ta = (TransportAgent)pso.BaseObject;
                    if (ta.TransportAgentFactory.Contains("FenteTra") && ta.TransportAgentFactory.Contains("MelmetoRoutingAgent"))
                    {
                        if (ta.Enabled)
                        {
                            registered = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }

            if (registered == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Mirrors RegisterAgentSmtp for the routing agent, using the same DLL with a different
        /// factory type.
        /// </summary>
        public int RegisterAgentRouting()
        {
            this.lastError = "";
            bool ok = false;
            try
            {
                Command command = new Command("install-transportagent");
                CommandParameter param = new CommandParameter("Name", @"MelmetoRoutingAgent");
                command.Parameters.Add(param);

                // AssemblyPath
                string path = @"$INSTDIR\FenteTra.dll";
                string installDir = GetInstallDirectory();
                path = path.Replace(@"$INSTDIR", installDir);
                CommandParameter param1 = new CommandParameter("AssemblyPath", path);
                command.Parameters.Add(param1);

                // Factory
                CommandParameter param2 = new CommandParameter("TransportAgentFactory", @"FenteTra.MelmetoRoutingAgentFactory");
                command.Parameters.Add(param2);

                RunCommand(command);

                this.EnableAgent("MelmetoRoutingAgent", true);
                ok = true;
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }
            if (ok == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int UnregisterAgentRouting()
        {
            bool ok = false;

            lastError = "";

            try
            {
                Command command = new Command("uninstall-transportagent");
                CommandParameter param = new CommandParameter("Identity", @"MelmetoRoutingAgent");
                command.Parameters.Add(param);

                CommandParameter param1 = new CommandParameter("Confirm", false);
                command.Parameters.Add(param1);

                RunCommand(command);
                ok = true;
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }
            if (ok == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        // Stop the edge Transport service
        public int StopEdgeTransport()
        {
            bool ok = false;
            lastError = "";
            try
            {
                // Controls the service on the local machine.
                ServiceController ctrl = new ServiceController("MSExchangeTransport");
                // Stop is only called when the service is not already stopped, since
                // ServiceController.Stop throws on a stopped service.
                if (ctrl.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    ctrl.Stop();

                    // Each poll subtracts 0.5 and sleeps 500 ms. Because the loop runs while wait
                    // >= 0, there are up to 601 checks, about 300 seconds in total.
                    double wait = 300; // Wait for 5 minutes

                    while (wait >= 0)
                    {
                        // A fresh controller is made on each poll because a ServiceController
                        // caches Status until Refresh is called.
                        if (new ServiceController("MSExchangeTransport").Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            break;
                        }
                        else
                        {
                            wait -= 0.5;
                            Thread.Sleep(500);
                        }
                    }
                }

                // The result depends only on this final status read. A timeout throws nothing, so
                // it gives 0 with an empty lastError.
                ServiceController result = new ServiceController("MSExchangeTransport");

                if (result.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    ok = true;
                }
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }

            if (!ok)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        // Start the edge Transport service
        public int StartEdgeTransport()
        {
            bool ok = false;
            lastError = "";
            try
            {
                ServiceController ctrl = new ServiceController("MSExchangeTransport");
                // Start is skipped when the service is already running, in which case the method
                // simply confirms Running and returns 1.
                if (ctrl.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    ctrl.Start();

                    double wait = 300; // Wait for 5 minutes

                    // Unlike the stop loop, this uses wait > 0, so it makes at most 600 checks
                    // before the final status read.
                    while (wait > 0)
                    {
                        if (new ServiceController("MSExchangeTransport").Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            break;
                        }
                        else
                        {
                            wait -= 0.5;
                            Thread.Sleep(500);
                        }
                    }
                }

                ServiceController result = new ServiceController("MSExchangeTransport");

                if (result.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    ok = true;
                }
            }
            catch (Exception e)
            {
                this.lastError = e.Message;
            }

            if (!ok)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        // Stop and start the Edge Transport Service
        public int RestartEdgeTransport()
        {
            bool ok = false;
            lastError = "";
            try
            {
                ServiceController ctrl = new ServiceController("MSExchangeTransport");
                // The status is captured before stopping, so the service is restarted only if it
                // was running to begin with.
                ServiceControllerStatus initialStatus = ctrl.Status;

                // StopEdgeTransport resets lastError itself. A stop failure is recorded here but
                // does not end the method; a later StartEdgeTransport call clears the message
                // again.
                if (StopEdgeTransport() != 1)
                {
                    lastError = "Failed to stop MsExchangeTransport service";
                }
                if (initialStatus == ServiceControllerStatus.Running)
                {
                    if (StartEdgeTransport() != 1)
                    {
                        ok = false;
                        lastError = "Failed to start MSExchangeTransport service";
                    }
                    else
                    {
                        ok = true;
                    }
                }
                else
                {
                    // When the service was not running at the start, success depends only on
                    // reaching this branch, whatever the stop attempt returned.
                    ok = true;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }

            if (!ok)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Asks the ExchangeServicesLib COM object for the default server's replay folder. Any
        /// failure in creating, casting or reading the object yields an empty string.
        /// </summary>
        private string GetReplayFolderFromExchangeServices()
        {
            string replayFolder = "";
            try
            {
                ExchangeServicesLib.ExchangeServices eservices = new ExchangeServicesLib.ExchangeServicesClass();
                ExchangeServicesLib.IExchangeServer exchServer = ((ExchangeServicesLib.IExchangeServices)eservices).DefaultExchangeServer;
                ExchangeServicesLib.IExchangeServer2 exchServer2 = (ExchangeServicesLib.IExchangeServer2)exchServer;
                replayFolder = exchServer2.ReplayFolder;
            }
            catch(Exception)
            {
                replayFolder = "";
            }
            return replayFolder;
        }

        /// <summary>
        /// Caches the default replay folder for this instance; an empty value means it has not been
        /// worked out yet.
        /// </summary>
        string m_sReplayFolder = "";
        private string GetDefaultReplayDirectoryPath()
        {
            if (m_sReplayFolder.Length == 0)
            {
                // When this registry key is missing, the ExchangeServices lookup is skipped too,
                // and only the Exchange-directory fallback below applies.
                Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melmeto Ltd\melmeTo");
                if (reg != null)
                {
                    // A non-empty ReplayPath registry value takes priority over asking Exchange.
                    string replayPath = reg.GetValue("ReplayPath", "").ToString();

                    if (replayPath.Length > 0)
                    {
                        m_sReplayFolder = replayPath;
                    }
                    else
                    {
                        try
                        {
                            m_sReplayFolder = GetReplayFolderFromExchangeServices();
                        }
                        catch(Exception)
                        {
                            m_sReplayFolder = "";
                        }
                    }
                }

                if (m_sReplayFolder.Length == 0)
                {
                    // Last resort built from the Exchange install folder. For example, C:\Program
                    // Files\Microsoft\Exchange Server\ gives ...\Exchange
                    // Server\TransportRoles\Replay.
                    m_sReplayFolder = ExchangeDirectory() + @"TransportRoles\Replay";
                }

            }

            return m_sReplayFolder;
        }

        // Get the replay directory path
        public string GetReplayDirectoryPath()
        {
            // The cached default is returned unchanged when the cmdlet pipeline fails or prints no
            // matching line.
            string path = GetDefaultReplayDirectoryPath();

            lastError = "";
            try
            {
                // Builds the pipeline get-transportserver | format-list ReplayDirectoryPath |
                // out-string -width 256 -stream. The stream switch makes each output line its own
                // string.
                Command cmd = new Command("get-transportserver");
                cmd.Parameters.Add("identity", Environment.MachineName);

                Command cmd1 = new Command("format-list");
                cmd1.Parameters.Add("property", "ReplayDirectoryPath");

                Command cmd2 = new Command("out-string");
                cmd2.Parameters.Add("width", "256");
                cmd2.Parameters.Add("stream");

                Collection<Command> cmds = new Collection<Command>();
                cmds.Add(cmd);
                cmds.Add(cmd1);
                cmds.Add(cmd2);

                Collection<PSObject> results = RunCommand(cmds);

                foreach (PSObject pso in results)
                {
                    string s = pso.ToString();

                    if (s.Contains("ReplayDirectoryPath"))
                    {
                        // Splits at the first colon only, so a line such as "ReplayDirectoryPath :
                        // D:\Replay" keeps the drive colon. Remove leaves " D:\Replay", and Trim
                        // gives "D:\Replay"; a later matching line would overwrite it.
                        int index = s.IndexOf(':');
                        path = s.Remove(0, index + 1);
                        path = path.Trim();
                    }
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
            return path;
        }

        // Utility: Enable or disable an agent
        protected Collection<PSObject> EnableAgent(string agent, bool enable)
        {
            Command command;
            if (enable)
            {
                command = new Command("enable-transportagent");
            }
            else
            {
                command = new Command("disable-transportagent");
            }
            CommandParameter param = new CommandParameter("Identity", agent);
            command.Parameters.Add(param);

            return RunCommand(command);
        }

        // Utility: Create a runspace and add the MS cmdlets we need
        protected Runspace GetRunspace()
        {
            // A new configuration and runspace are built and opened on every call. Any warning
            // from loading the Exchange admin snap-in is ignored.
            RunspaceConfiguration config = RunspaceConfiguration.Create();
            PSSnapInException warning = null;

            config.AddPSSnapIn(@"Microsoft.Exchange.Management.PowerShell.Admin", out warning);

            Runspace runspace = RunspaceFactory.CreateRunspace(config);
            runspace.Open();
            return runspace;
        }

        // Utility: Run a command within the runspace
        protected Collection<PSObject> RunCommand(Command cmnd)
        {
            // Each command run gets its own fresh runspace. Exceptions from Invoke pass straight
            // to the caller.
            Runspace runspace = GetRunspace();

            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.Add(cmnd);

            return pipeline.Invoke();
        }

        /// <summary>
        /// The commands are added in order to one pipeline, so each one's output feeds the next.
        /// </summary>
        protected Collection<PSObject> RunCommand(Collection<Command> cmnds)
        {
            Runspace runspace = GetRunspace();

            Pipeline pipeline = runspace.CreatePipeline();

            foreach (Command cmnd in cmnds)
            {
                pipeline.Commands.Add(cmnd);
            }

            return pipeline.Invoke();
        }

        // Utility: Get the installation directory
        protected string GetInstallDirectory()
        {
            return RegistryInstallDirectory();
        }

        protected string RegistryInstallDirectory()
        {
            // Get the installation directory
            string dir = "";
            // The ControlFilePath value, if present, is used as-is for the install folder.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melmeto Ltd\melmeTo");
            if (key != null)
            {
                dir = key.GetValue("ControlFilePath", "").ToString();
            }

            // If we didn't get a directory (installed by MSI), use the location of the calling executable
            if (dir.Length == 0)
            {
                // Falls back to the folder of the running process's main module. For example,
                // C:\Tools\setup.exe gives C:\Tools, with no trailing backslash.
                Process selfproc = Process.GetCurrentProcess();
                dir = selfproc.MainModule.FileName;
                int index = dir.LastIndexOf('\\');
                dir = dir.Remove(index); // Strip up to the backslash
            }
            return dir;
        }

        // Utility: Get the Exchange install path
        private static string ExchangeDirectory()
        {
            string exchangeInstallPath = "";

            // This branch is taken when the ExchangeAsemblyLocation value exists, but the path
            // itself is read from the Services value under the same key.
            RegistryKey exNode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melmeto Ltd\Melmeto");
            if (exNode != null && null != exNode.GetValue("ExchangeAsemblyLocation"))
            {
                exchangeInstallPath = exNode.GetValue("Services").ToString();
            }
            else
            {
                // Next, the Services value under the Exchange Setup key is tried.
                RegistryKey ex2kNode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Exchange\Setup");
                if (ex2kNode != null && null != ex2kNode.GetValue("Services"))
                {
                    exchangeInstallPath = ex2kNode.GetValue("Services").ToString();
                }
                else
                {
                    // Final fallback is Program Files plus Microsoft\Exchange Server\, with a
                    // separator added first if needed.
                    exchangeInstallPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                    if (!exchangeInstallPath.EndsWith("\\"))
                    {
                        exchangeInstallPath += "\\";
                    }

                    exchangeInstallPath += @"Microsoft\Exchange Server\";
                }
            }

            // Makes sure the returned path ends in a backslash; for example, C:\Exch becomes
            // C:\Exch\ while C:\Exch\ is left as is.
            int last = exchangeInstallPath.LastIndexOf('\\');
            if (last != exchangeInstallPath.Length - 1)
            {
                exchangeInstallPath += "\\";
            }

            return exchangeInstallPath;
        }

        private static string ExchangeBinDirectory()
        {
            // Because ExchangeDirectory already ends in a backslash, the result looks like
            // C:\Exch\\bin\ before Path.Combine adds the file name.
            return ExchangeDirectory() + @"\bin\";
        }

        // Utility to make sure that the extra exchange dlls are loaded from the proper location
        private static Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {
            // Only Microsoft.Exchange names are handled here; null lets normal resolution failure
            // continue for everything else.
            if (args.Name.Contains(@"Microsoft.Exchange"))
            {
                string s = ExchangeBinDirectory();
                // The first comma-separated part of the display name is the simple name. For
                // example, "Microsoft.Exchange.Data.Common, Version=..., Culture=neutral" loads
                // Microsoft.Exchange.Data.Common.dll from the bin folder.
                return Assembly.LoadFrom(Path.Combine(s, args.Name.Split(',')[0] + @".dll"));
            }
            return null;
        }
    }
}
