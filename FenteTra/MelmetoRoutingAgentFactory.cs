using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data;

using ExAdaptorLib;
using ExLogger;

namespace FenteTra
{   
    /// <summary>
    /// This factory holds no state of its own.
    /// </summary>
    public sealed class MelmetoRoutingAgentFactory : RoutingAgentFactory
    {
        // Create an instance of the MelmetoRoutingAgent class to hook up to routing events
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // Every call builds a fresh agent bound to the given server; no agent instance is
            // cached or shared.
            return new MelmetoRoutingAgent(server);
        }
    }
}
