// Stand-in for the Exchange 2007 management shell (System.Management.Automation with the
// Microsoft.Exchange.Management.PowerShell.Admin snap-in), which can't run here. A pipeline runs its
// commands in order against the stand-in server's state, each taking the one before's output, and
// throws for a command it doesn't know or one that fails, as the shell does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using Microsoft.Exchange.Management.AgentTasks;
using Stubs;

namespace System.Management.Automation
{
    public class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }

        public void Add(string name)
        {
            Add(new CommandParameter(name, true));
        }
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public class PSSnapInException : Exception
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
            Parameters = new CommandParameterCollection();
        }

        public string CommandText { get; private set; }
        public CommandParameterCollection Parameters { get; private set; }

        internal string Parameter(string name)
        {
            CommandParameter p = Parameters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return p == null ? null : p.Value.ToString();
        }
    }

    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>
        /// This stub always succeeds with no warning and loads nothing, whereas the real method
        /// fails when the named snap-in isn't installed.
        /// </summary>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
        }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The configuration is ignored here, unlike PowerShell, where it decides which snap-ins
        /// the runspace has.
        /// </summary>
        public static Runspace CreateRunspace(RunspaceConfiguration config)
        {
            return new Runspace();
        }
    }

    public class Runspace
    {
        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }
    }

    public class Pipeline
    {
        public readonly Collection<Command> Commands = new Collection<Command>();

        public Collection<PSObject> Invoke()
        {
            List<object> output = new List<object>();
            foreach (Command c in Commands)
            {
                output = Run(c, output);
            }
            return new Collection<PSObject>(output.Select(o => new PSObject(o)).ToList());
        }

        static List<object> Run(Command c, List<object> input)
        {
            string identity = c.Parameter("Identity");
            switch (c.CommandText.ToLowerInvariant())
            {
                case "get-transportagent":
                    return new List<object> { ExchangeServer.FindAgent(identity) };

                case "install-transportagent":
                    string name = c.Parameter("Name");
                    if (ExchangeServer.TransportAgents.Any(a => string.Equals(a.Identity, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("The transport agent \"" + name + "\" already exists.");
                    }
                    TransportAgent agent = new TransportAgent { Identity = name, AssemblyPath = c.Parameter("AssemblyPath"), TransportAgentFactory = c.Parameter("TransportAgentFactory") };
                    ExchangeServer.TransportAgents.Add(agent);
                    return new List<object> { agent };

                case "uninstall-transportagent":
                    ExchangeServer.TransportAgents.Remove(ExchangeServer.FindAgent(identity));
                    return new List<object>();

                case "enable-transportagent":
                case "disable-transportagent":
                    ExchangeServer.FindAgent(identity).Enabled = c.CommandText.ToLowerInvariant().StartsWith("enable");
                    return new List<object>();

                case "get-transportserver":
                    if (ExchangeServer.ReplayDirectoryPath == null || !string.Equals(identity, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("The transport server \"" + identity + "\" couldn't be found.");
                    }
                    return new List<object> { new TransportServer { Identity = identity, ReplayDirectoryPath = ExchangeServer.ReplayDirectoryPath } };

                case "format-list":
                    string property = c.Parameter("property");
                    // Real Format-List emits formatting objects, but this stub emits plain "name :
                    // value" strings.
                    return input.Select(o => (object)(property + " : " + o.GetType().GetField(property).GetValue(o))).ToList();

                case "out-string":
                    int width = int.Parse(c.Parameter("width") ?? "80");
                    List<string> lines = input.Select(o => o.ToString()).Select(l => l.Length > width ? l.Substring(0, width) : l).ToList();
                    return c.Parameter("stream") != null ? lines.Cast<object>().ToList() : new List<object> { string.Join(Environment.NewLine, lines) };
            }
            // PowerShell raises CommandNotFoundException for an unknown command; this stub throws
            // InvalidOperationException instead.
            throw new InvalidOperationException("The term '" + c.CommandText + "' is not recognized as the name of a cmdlet.");
        }
    }
}
