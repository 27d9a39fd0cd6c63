// The library's example: connects a player, prints every status event and logic message, and
// sends each typed line "MSG_ID PARAMETERS". An empty line or the end of input disconnects.
// Usage: dotnet run --project example -- HOST PORTS PLAYER_ID LOCATION SID [--reconnect]
using System;
using System.Threading;
using Garvotia.SGS;
using Garvotia.SGS.Applogic;
using Garvotia.SGS.Events;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: Example HOST PORTS PLAYER_ID LOCATION SID [--reconnect]");
                return 2;
            }

            ThreadSafeLogger logger = new ThreadSafeLogger();
            if (Environment.GetEnvironmentVariable("SGS_LOG") == "1")
                logger.AddChannel(new DebugLoggerChannel());

            SocialClient client = new SocialClient(logger);
            ManualResetEvent connected = new ManualResetEvent(false);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            EventHandler<ConnectionStatusArgs> show(string name, ManualResetEvent signal)
            {
                return (s, e) =>
                {
                    Console.WriteLine("{0} {1} {2}", name, e.SimpleStatus, e.Reason);
                    if (signal != null)
                        signal.Set();
                };
            }
            client.OnConnect += show("OnConnect", connected);
            client.OnDisconnect += show("OnDisconnect", disconnected);
            client.OnReconnectionBegin += show("OnReconnectionBegin", null);
            client.OnReconnectionSuccess += show("OnReconnectionSuccess", null);
            client.OnReconnectionTimeout += show("OnReconnectionTimeout", disconnected);
            client.OnLogicMessageRecived += (s, e) => Console.WriteLine("message {0} {1}", e.MessageId, e.Data);

            Console.WriteLine("library " + client.Version);
            bool reconnect = args.Length > 5 && args[5] == "--reconnect";
            client.Init(args[0], args[1], int.Parse(args[2]), args[3], args[4], 1, reconnect);

            // Lines are read once connected, so that none is sent before the handshake ends.
            WaitHandle.WaitAny(new WaitHandle[] { connected, disconnected });
            string line;
            while ((line = Console.ReadLine()) != null && line.Length > 0 && !disconnected.WaitOne(0))
            {
                int space = line.IndexOf(' ');
                client.SendLogicMessage(space < 0 ? line : line.Substring(0, space), space < 0 ? "" : line.Substring(space + 1));
            }

            client.Disconnect();
            disconnected.WaitOne(5000);
            return 0;
        }
    }
}
