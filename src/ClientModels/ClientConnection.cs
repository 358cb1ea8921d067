/*
 * Holds the per-client state that the RPC server's threads share: the socket and its stream, the
 * heartbeat counter, and the client's own ADS connection.
 */
using System.Net.Sockets;
using System.Xml.Serialization;
using TwinCAT.Ads;
using Serialization2;


namespace ClientModels
{
    class ClientConnection
    {
        public TcpClient TcpConnection { get; set; }

        public NetworkStream DataStream { get; set; }

        public int HeartbeatCount { get; set; }

        public TcAdsClient AdsConnection { get; set; }
    }
}
