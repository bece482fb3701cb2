/*
 * Drives MelmetoRegistrar against the ExchangeServer stub: agent registration, transport service
 * control and replay directory lookup, with settings seeded through Machine. Results come back as
 * 1 for success or true and 0 for failure or false. Stub state and registry are process-wide, so
 * these tests run in the non-parallel "Exchange" collection.
 */
using System;
using System.ServiceProcess;
using ObreVan;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("Exchange")]
    public class RegistrarTests
    {
        readonly MelmetoRegistrar registrar;

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with no agents and freshly
        /// seeded settings.
        /// </summary>
        public RegistrarTests()
        {
            ExchangeServer.TransportAgents.Clear();
            Machine.Set("ControlFilePath", "/opt/melmeto");
            // Reset here because the replay test sets its own ReplayPath.
            Machine.Set("ReplayPath", "");
            registrar = new MelmetoRegistrar();
        }

        /// <summary>
        /// Shared sequence: absent, then registered, recorded with assembly and factory names, then
        /// removed; a second removal fails with an error naming the agent.
        /// </summary>
        void RegistersAndUnregisters(string name, Func<int> register, Func<int> isRegistered, Func<int> unregister)
        {
            Assert.Equal(0, isRegistered());
            Assert.Equal(1, register());
            // ControlFilePath "/opt/melmeto" is joined to the DLL name with a backslash whatever
            // the platform.
            Assert.Equal(@"/opt/melmeto\FenteTra.dll", ExchangeServer.FindAgent(name).AssemblyPath);
            Assert.Equal("FenteTra." + name + "Factory", ExchangeServer.FindAgent(name).TransportAgentFactory);
            Assert.Equal(1, isRegistered());
            Assert.Equal(1, unregister());
            Assert.Equal(0, isRegistered());
            Assert.Equal(0, unregister());
            Assert.Contains(name, registrar.GetLastError());
        }

        [Fact]
        public void SmtpAgentIsInstalledEnabledAndRemoved()
        {
            RegistersAndUnregisters("MelmetoSmtpAgent", registrar.RegisterAgentSmtp, registrar.IsAgentRegisteredSmtp, registrar.UnregisterAgentSmtp);
        }

        [Fact]
        public void RoutingAgentIsInstalledEnabledAndRemoved()
        {
            RegistersAndUnregisters("MelmetoRoutingAgent", registrar.RegisterAgentRouting, registrar.IsAgentRegisteredRouting, registrar.UnregisterAgentRouting);
        }

        [Fact]
        public void ADisabledAgentIsNotRegisteredAndCantBeInstalledTwice()
        {
            Assert.Equal(1, registrar.RegisterAgentSmtp());
            Assert.Equal(0, registrar.RegisterAgentSmtp());
            Assert.Contains("already exists", registrar.GetLastError());
            // Disabling the still-installed agent in the stub is enough to make the registered
            // check report 0.
            ExchangeServer.FindAgent("MelmetoSmtpAgent").Enabled = false;
            Assert.Equal(0, registrar.IsAgentRegisteredSmtp());
        }

        [Fact]
        public void TransportServiceIsStoppedStartedAndRestarted()
        {
            ExchangeServer.TransportServiceStatus = ServiceControllerStatus.Running;
            Assert.Equal(1, registrar.StopEdgeTransport());
            Assert.Equal(ServiceControllerStatus.Stopped, ExchangeServer.TransportServiceStatus);
            // Restart keeps a stopped service stopped, while a running one stays running at 128.
            Assert.Equal(1, registrar.RestartEdgeTransport());
            Assert.Equal(ServiceControllerStatus.Stopped, ExchangeServer.TransportServiceStatus);
            Assert.Equal(1, registrar.StartEdgeTransport());
            Assert.Equal(ServiceControllerStatus.Running, ExchangeServer.TransportServiceStatus);
            Assert.Equal(1, registrar.RestartEdgeTransport());
            Assert.Equal(ServiceControllerStatus.Running, ExchangeServer.TransportServiceStatus);
        }

        [Fact]
        public void ReplayDirectoryIsTheShellsElseTheRegistrys()
        {
            // The stub's replay directory wins over the registry value.
            ExchangeServer.ReplayDirectoryPath = @"D:\Exchange\TransportRoles\Replay";
            Assert.Equal(@"D:\Exchange\TransportRoles\Replay", new MelmetoRegistrar().GetReplayDirectoryPath());

            // With the stub giving null, the registry's ReplayPath is used and an error is
            // recorded.
            ExchangeServer.ReplayDirectoryPath = null;
            Machine.Set("ReplayPath", "/var/replay");
            Assert.Equal("/var/replay", registrar.GetReplayDirectoryPath());
            Assert.NotEqual("", registrar.GetLastError());
        }
    }
}
