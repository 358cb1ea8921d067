/*
 * One RpcServer is started on a background thread the first time TestClient is used. Each instance
 * then opens its own TCP connection to it. Call serializes key/value pairs, and Send writes text
 * and reads until byte 4, turning the reply into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ClientModels;
using RpcHosting;
using Serialization2;

namespace AdsRouterApp.Tests
{
    /// <summary>
    /// A client of one RpcServer that listens on a free port of 127.0.0.1 for all tests.
    /// </summary>
    sealed class TestClient : IDisposable
    {
        /// <summary>
        /// As a static field, this is initialized once per test process, so every TestClient shares
        /// one server.
        /// </summary>
        static readonly int serverPort = StartServer();

        readonly TcpClient tcp;

        public TestClient()
        {
            // Failed attempts 0 to 49 are caught and retried 100 ms apart while the server thread
            // starts listening. A failure on attempt 50 escapes the filter and propagates.
            for (int attempt = 0; tcp == null; attempt++)
            {
                try { tcp = new TcpClient("127.0.0.1", serverPort); }
                catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
            }
            // With a 5-second timeout, a missing reply makes ReadByte throw instead of hanging the
            // test.
            tcp.ReceiveTimeout = 5000;
        }

        static int StartServer()
        {
            // Port 0 lets the system pick a free port, which is released before the server binds
            // to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(new RpcServer(port).Listen) { IsBackground = true }.Start();
            return port;
        }

        /// <summary>Sends Key, Value, Key, Value, ... and returns the reply's keys.</summary>
        public Dictionary<string, string> Call(params string[] keyValues)
        {
            var request = new List<Parameter>();
            for (int i = 0; i < keyValues.Length; i += 2)
                request.Add(new Parameter { Key = keyValues[i], Value = keyValues[i + 1] });
            return Send(XmlHelper.SerializeToString(request) + "\u0004");
        }

        /// <summary>Writes raw wire text and returns the reply's keys, or null when the server closed.</summary>
        public Dictionary<string, string> Send(string wireText)
        {
            Write(wireText);
            var reply = new List<byte>();
            int b;
            // The reply is read one byte at a time up to the end byte 4. A value of -1 means the
            // server closed the connection.
            while ((b = tcp.GetStream().ReadByte()) != 4)
            {
                if (b < 0)
                    return null;
                reply.Add((byte)b);
            }
            // Duplicate keys in a reply would make ToDictionary throw.
            return XmlHelper.DeserializeXml<List<Parameter>>(Encoding.ASCII.GetString(reply.ToArray()))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        public void Write(string wireText)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(wireText);
            tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
