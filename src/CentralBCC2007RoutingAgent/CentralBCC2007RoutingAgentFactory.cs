using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport;

namespace CentralBCC2007RoutingAgent
{
    public class CentralBCC2007RoutingAgentFactory : RoutingAgentFactory
    {
        /// <summary>
        /// Exchange calls this to get an agent bound to the given server; each agent keeps that
        /// server for address book lookups.
        /// </summary>
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new SRoutingAgent(server);
        }
    }
}
