// Runs the server stand-ins (livestate server, transport backend) for a person trying the plug-in.
using System;

namespace Servers
{
    /// <summary>
    /// Usage: Servers.exe [livestatePort] [transportPort]. Starts both servers on 127.0.0.1 and
    /// runs until Enter.
    /// </summary>
    public static class Program
    {
        private const int DefaultLivestatePort = 5100;
        private const int DefaultTransportPort = 5101;

        public static void Main(string[] args)
        {
            var livestatePort = args.Length > 0 ? int.Parse(args[0]) : DefaultLivestatePort;
            var transportPort = args.Length > 1 ? int.Parse(args[1]) : DefaultTransportPort;

            using (var livestate = new LivestateServer(livestatePort))
            using (var transport = new TransportBackendServer(transportPort))
            {
                livestate.Start();
                transport.Start();
                Console.WriteLine($"Livestate server:  {livestate.BaseAddress}  (ORDERS_LIVESTATE_SERVER; GET /orders/{{orderId}})");
                Console.WriteLine($"Transport backend: {transport.BaseAddress}  (TRANSPORT_API_SERVER; GET /state, POST /mark_served {{\"order_id\":\"...\"}})");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
