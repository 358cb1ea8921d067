/*
 * Entry point: starts the RPC server on TCP port 56789 and blocks in its accept loop. A startup
 * failure is logged and the console waits for Enter before exiting.
 */
using System;
using Logging;

namespace AdsRouterApp
{
    class Program
    {
        static readonly string Tag = "AdsRouterServer";

        static void Main(string[] args)
        {
            try
            {
                RpcHosting.RpcServer
                    server = new RpcHosting.RpcServer(56789);
                server.Listen();
            }
            catch (System.Exception ex)
            {
                Log.Info(Tag,"Starting exception: + " + ex.Message);
             Console.ReadLine();
            }
        }
    }
}
