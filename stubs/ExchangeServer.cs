// Stand-in for the state of the Exchange 2007 server that the registrar commands, which can't run here:
// its transport agents, its transport server's replay directory and its MSExchangeTransport service.
// The shell, ServiceController and ExchangeServices stand-ins all read and change this state.
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Exchange.Management.AgentTasks;

namespace Stubs
{
    public static class ExchangeServer
    {
        public static readonly List<TransportAgent> TransportAgents = new List<TransportAgent>();

        // null: the server has no transport server to report
        public static string ReplayDirectoryPath;

        public static ServiceControllerStatus TransportServiceStatus = ServiceControllerStatus.Running;

        public static TransportAgent FindAgent(string identity)
        {
            TransportAgent agent = TransportAgents.Find(a => string.Equals(a.Identity, identity, StringComparison.OrdinalIgnoreCase));
            if (agent == null)
            {
                throw new InvalidOperationException("The transport agent \"" + identity + "\" doesn't exist.");
            }
            return agent;
        }
    }

    public class TransportServer
    {
        public string Identity;
        public string ReplayDirectoryPath;
    }
}

namespace Microsoft.Exchange.Management.AgentTasks
{
    public class TransportAgent
    {
        public string Identity;
        public string AssemblyPath;
        public string TransportAgentFactory;
        public bool Enabled;
    }
}

namespace ExchangeServicesLib
{
    // Stand-in for Exchange's COM services (ExchangeServicesLib): the default server's replay folder.
    public interface IExchangeServer
    {
    }

    public interface IExchangeServer2 : IExchangeServer
    {
        string ReplayFolder { get; }
    }

    public interface IExchangeServices
    {
        IExchangeServer DefaultExchangeServer { get; }
    }

    public interface ExchangeServices : IExchangeServices
    {
    }

    public class ExchangeServicesClass : ExchangeServices
    {
        public IExchangeServer DefaultExchangeServer
        {
            get { return new ExchangeServer(); }
        }

        class ExchangeServer : IExchangeServer2
        {
            public string ReplayFolder
            {
                get { return Stubs.ExchangeServer.ReplayDirectoryPath ?? ""; }
            }
        }
    }
}

namespace System.ServiceProcess
{
    // Stand-in for the Windows service controller: only the stand-in server's MSExchangeTransport service exists.
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            if (!string.Equals(name, "MSExchangeTransport", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
        }

        public ServiceControllerStatus Status
        {
            get { return Stubs.ExchangeServer.TransportServiceStatus; }
        }

        public void Start()
        {
            Stubs.ExchangeServer.TransportServiceStatus = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            Stubs.ExchangeServer.TransportServiceStatus = ServiceControllerStatus.Stopped;
        }
    }
}
