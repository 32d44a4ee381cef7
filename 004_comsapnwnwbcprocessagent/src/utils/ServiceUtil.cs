/*
 * Builds the named-pipe binding that the agent and its clients share, with no transport security,
 * unlimited timeouts and maximum reader quotas, so idle sessions and large messages are not cut
 * off.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class ServiceUtil
    {
        //constants
        public static string ServiceBaseAddress = "net.pipe://localhost/sapbcprocessagent";
        
        public static Binding AgentBinding()
        {
            NetNamedPipeBinding netPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.MaxValue,
                OpenTimeout = TimeSpan.MaxValue,
                CloseTimeout = TimeSpan.MaxValue,
                ReaderQuotas =
                {
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue
                }
            };

            // Wrapping the binding in a CustomBinding exposes the pipe transport element, whose
            // connection pool settings NetNamedPipeBinding does not surface directly.
            CustomBinding binding = new CustomBinding(netPipeBinding);
            NamedPipeConnectionPoolSettings ps = binding.Elements.Find<NamedPipeTransportBindingElement>().ConnectionPoolSettings;

            ps.IdleTimeout = TimeSpan.MaxValue;
            // Zero allows no cached outbound connections per endpoint.
            ps.MaxOutboundConnectionsPerEndpoint = 0;
            
            return binding;
        }
    }
}
