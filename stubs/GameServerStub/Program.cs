// Stand-in for the game server, for local runs and tests; not the real server.
// Usage: dotnet run --project stubs/GameServerStub -- PORT [--sid SID] [--transfer PORT2[,PORT3...]] [--address 127.0.0.N]
// Typed lines: "drop" closes every socket with no message; "close REASON" closes with a reason.
using System;
using System.Threading;

namespace GameServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: GameServerStub PORT [--sid SID] [--transfer PORT2[,PORT3...]] [--address 127.0.0.N]");
                return 2;
            }

            string sid = null;
            string transfer_ports = null;
            string address = "127.0.0.1";
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--sid")
                    sid = args[i + 1];
                else if (args[i] == "--transfer")
                    transfer_ports = args[i + 1];
                else if (args[i] == "--address")
                    address = args[i + 1];
            }

            GameServer server = new GameServer(int.Parse(args[0]), sid, transfer_ports, Console.WriteLine, address);
            server.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "drop")
                    server.Drop();
                else if (line.StartsWith("close "))
                    server.CloseAll(line.Substring(6));
            }

            // No more input: serve until stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
