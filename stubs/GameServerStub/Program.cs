// Stand-in for the game server, for local runs and tests; not the real server.
// Usage: dotnet run --project stubs/GameServerStub -- PORT [--sid SID] [--transfer PORT2]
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
                Console.Error.WriteLine("usage: GameServerStub PORT [--sid SID] [--transfer PORT2]");
                return 2;
            }

            string sid = null;
            int transfer_port = 0;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--sid")
                    sid = args[i + 1];
                else if (args[i] == "--transfer")
                    transfer_port = int.Parse(args[i + 1]);
            }

            GameServer server = new GameServer(int.Parse(args[0]), sid, transfer_port, Console.WriteLine);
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
