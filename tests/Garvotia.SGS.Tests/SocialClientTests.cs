using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GameServerStub;
using Garvotia.SGS.Applogic;
using Garvotia.SGS.Events;
using Garvotia.SGS.Net;
using Xunit;

namespace Garvotia.SGS.Tests
{
    /// <summary>
    /// The stand-in game server, started in-process on a free port, with the lines it prints.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        /// <summary>
        /// Guarded by its own monitor: Add appends and pulses under the lock, so a line printed
        /// from another thread wakes a waiting WaitLine.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        public readonly GameServer Game;

        public Server(string sid = null, string transfer_ports = null, string address = "127.0.0.1")
        {
            // Port 0 is passed in place of a fixed port, and Ports reads back Game.Port after
            // Start.
            Game = new GameServer(0, sid, transfer_ports, Add, address);
            Game.Start();
        }

        public string Ports { get { return Game.Port.ToString(); } }

        private void Add(string line)
        {
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        public void WaitLine(string part)
        {
            // The 10 s deadline is fixed once, so wake-ups for unrelated lines do not extend it;
            // each wait lasts only the time left.
            DateTime end = DateTime.Now.AddSeconds(10);
            lock (lines)
            {
                // Lines printed before the call count too, so a match that already arrived returns
                // at once.
                while (!lines.Exists(line => line.Contains(part)))
                {
                    TimeSpan left = end - DateTime.Now;
                    // A timed-out Monitor.Wait leads here on the next pass, where the test fails
                    // with the missing text.
                    Assert.True(left > TimeSpan.Zero, "the server printed no '" + part + "'");
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Dispose()
        {
            Game.Stop();
        }
    }

    /// <summary>
    /// A SocialClient whose status events are queued, to be awaited in order.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        /// <summary>
        /// Pairs each event's name with its arguments so Next can check the kind and the order
        /// together.
        /// </summary>
        private readonly BlockingCollection<Tuple<string, ConnectionStatusArgs>> events = new BlockingCollection<Tuple<string, ConnectionStatusArgs>>();
        public readonly BlockingCollection<LogicMsgArgs> Messages = new BlockingCollection<LogicMsgArgs>();
        public readonly SocialClient Social = new SocialClient(new ThreadSafeLogger());

        public Client()
        {
            // Points the IPv6 fallback of a failed connect at this machine.
            TCPSocketThread.Ipv6FallbackHostFormat = "localhost";
            // BlockingCollection lets handlers add from whatever thread raises the events while
            // Next blocks on the test thread.
            Social.OnConnect += (s, e) => events.Add(Tuple.Create("OnConnect", e));
            Social.OnDisconnect += (s, e) => events.Add(Tuple.Create("OnDisconnect", e));
            Social.OnReconnectionBegin += (s, e) => events.Add(Tuple.Create("OnReconnectionBegin", e));
            Social.OnReconnectionSuccess += (s, e) => events.Add(Tuple.Create("OnReconnectionSuccess", e));
            Social.OnReconnectionTimeout += (s, e) => events.Add(Tuple.Create("OnReconnectionTimeout", e));
            Social.OnLogicMessageRecived += (s, e) => Messages.Add(e);
        }

        /// <summary>
        /// The next status event, which must be the one named.
        /// </summary>
        public ConnectionStatusArgs Next(string name)
        {
            Tuple<string, ConnectionStatusArgs> next;
            // Waits up to 15 s; an event of another kind fails the test instead of being skipped,
            // so events must come in the expected order.
            Assert.True(events.TryTake(out next, 15000), "no " + name);
            Assert.Equal(name, next.Item1);
            return next.Item2;
        }

        public void Dispose()
        {
            // Ends the client's connection even when a test fails midway.
            Social.Disconnect();
        }
    }

    public class SocialClientTests
    {
        /// <summary>
        /// Binds a listener to a free loopback port and stops it at once, so the port returned is
        /// most likely closed and refuses connects.
        /// </summary>
        private static int RefusingPort()
        {
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int refusing = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            return refusing;
        }

        [Fact]
        public void InitByLocationAndByGamestateConnects()
        {
            using (Server server = new Server())
            using (Client by_location = new Client())
            using (Client by_gamestate = new Client())
            {
                // The third argument is the player id, followed by a location string here or a
                // gamestate number below, then the SID.
                by_location.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid");
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_READY, by_location.Next("OnConnect").SimpleStatus);

                by_gamestate.Social.Init("127.0.0.1", server.Ports, 2, 55, "sid");
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_READY, by_gamestate.Next("OnConnect").SimpleStatus);
                // The gamestate form sends an empty location, as the server's line for player 2
                // shows.
                server.WaitLine("player 2 sid 'sid' group 1 location '' gamestate 55");
            }
        }

        [Fact]
        public void LogicMessagesComeBackPlainAndCompressed()
        {
            using (Server server = new Server())
            using (Client client = new Client())
            {
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid");
                client.Next("OnConnect");
                // The 4003-character text makes the 'state' message travel compressed, as the
                // server's IGM_COMPRESSED_MESSAGE line shows, and it must still come back intact
                // after the short one.
                string big = new string('x', 4000) + "end";

                client.Social.SendLogicMessage("bet", "10");
                client.Social.SendLogicMessage("state", big);

                LogicMsgArgs echo;
                Assert.True(client.Messages.TryTake(out echo, 10000));
                Assert.Equal("bet", echo.MessageId);
                Assert.Equal("10", echo.Data);
                Assert.True(client.Messages.TryTake(out echo, 10000));
                Assert.Equal("state", echo.MessageId);
                Assert.Equal(big, echo.Data);
                server.WaitLine("IGM_COMPRESSED_MESSAGE 'state'");
            }
        }

        [Fact]
        public void DisconnectTellsTheServer()
        {
            using (Server server = new Server())
            using (Client client = new Client())
            {
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid");
                client.Next("OnConnect");

                client.Social.Disconnect();

                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_DISCONNECTED, client.Next("OnDisconnect").SimpleStatus);
                // Besides raising OnDisconnect locally, the client must send IGM_DISCONNECT to the
                // server.
                server.WaitLine("recv #1 IGM_DISCONNECT");
            }
        }

        [Fact]
        public void AWrongSidIsRefusedWithTheServersReason()
        {
            using (Server server = new Server("right"))
            using (Client client = new Client())
            {
                // The server was started with SID 'right', so the first event must be OnDisconnect
                // carrying the server's reason, with no OnConnect before it.
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "wrong");

                ConnectionStatusArgs args = client.Next("OnDisconnect");
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_DISCONNECTED, args.SimpleStatus);
                Assert.Equal("wrong SID", args.Reason);
            }
        }

        [Fact]
        public void TheNextPortIsTriedWhenOneRefusesOrDoesNotAnswer()
        {
            // A listener whose backlog is full leaves further connects unanswered.
            TcpListener full = new TcpListener(IPAddress.Loopback, 0);
            // Backlog 0 and no Accept call: the three ConnectAsync calls fill the queue, so the
            // client's attempt on this port is left to time out.
            full.Start(0);
            List<TcpClient> waiting = new List<TcpClient>();
            for (int i = 0; i < 3; i++)
            {
                waiting.Add(new TcpClient());
                waiting[i].ConnectAsync(IPAddress.Loopback, ((IPEndPoint)full.LocalEndpoint).Port);
            }

            try
            {
                using (Server server = new Server())
                using (Client client = new Client())
                {
                    // The ports are tried left to right: a refusing port, the full listener, and
                    // last the real server.
                    client.Social.Init("127.0.0.1", RefusingPort() + "," + ((IPEndPoint)full.LocalEndpoint).Port + "," + server.Ports, 1, "lobby", "sid");

                    // Within the 5 s connection timeout and the 10 s that the next port may take.
                    Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_READY, client.Next("OnConnect").SimpleStatus);
                }
            }
            finally
            {
                // The waiting clients and the full listener are released even if the assertion
                // fails.
                waiting.ForEach(waiter => waiter.Dispose());
                full.Stop();
            }
        }

        [Fact]
        public void ADroppedSocketReconnectsUntilTheServerIsGone()
        {
            using (Server server = new Server())
            using (Client client = new Client())
            {
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid", 1, true);
                client.Next("OnConnect");

                // Drop closes the sockets without a message, and the client reconnects, raising
                // OnReconnectionBegin and then OnReconnectionSuccess with the matching statuses.
                server.Game.Drop();
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_RECONNECTING, client.Next("OnReconnectionBegin").SimpleStatus);
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_READY, client.Next("OnReconnectionSuccess").SimpleStatus);

                // With the server stopped the next reconnection cannot succeed, so it ends in
                // OnReconnectionTimeout with status DISCONNECTED.
                server.Game.Stop();
                client.Next("OnReconnectionBegin");
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_DISCONNECTED, client.Next("OnReconnectionTimeout").SimpleStatus);
            }
        }

        [Fact]
        public void ATransferEndsOnTheSecondServer()
        {
            using (Server second = new Server())
            using (Server first = new Server(null, RefusingPort() + "," + second.Ports, "127.0.0.2"))
            using (Client client = new Client())
            {
                // The transfer's first port refuses, so its next one is tried on the transfer's host.
                client.Social.Init("127.0.0.2", first.Ports, 1, "lobby", "sid");

                client.Next("OnConnect");
                // first sends the retry and the client's registration then ends on second, after
                // one OnConnect.
                first.WaitLine("send #1 IGM_CONNECTION_RETRY");
                second.WaitLine("send #1 IGM_REGISTRATION_END");
            }
        }

        [Fact]
        public void ASecondLoginClosesTheFirstWithTheDialogsReason()
        {
            using (Server server = new Server())
            using (Client first = new Client())
            using (Client second = new Client())
            {
                first.Social.Init("127.0.0.1", server.Ports, 7, "lobby", "sid");
                first.Next("OnConnect");

                // The same player 7 logging in again makes the server close first with the reason
                // it carries, while second still connects.
                second.Social.Init("127.0.0.1", server.Ports, 7, "lobby", "sid");

                Assert.Equal("logged in from another place", first.Next("OnDisconnect").Reason);
                second.Next("OnConnect");
            }
        }

        [Fact]
        public void TheServersCloseGivesItsReason()
        {
            using (Server server = new Server())
            using (Client client = new Client())
            {
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid", 1, true);
                client.Next("OnConnect");

                // Unlike Drop, CloseAll sends a reason, and the first event must be OnDisconnect
                // carrying it, with no reconnection begun even though the same reconnection
                // arguments as the drop test are passed.
                server.Game.CloseAll("maintenance");

                ConnectionStatusArgs args = client.Next("OnDisconnect");
                Assert.Equal(SimpleConnectionStatuses.CONNECTION_STATUS_DISCONNECTED, args.SimpleStatus);
                Assert.Equal("maintenance", args.Reason);
            }
        }

        [Fact]
        public async Task AnUnansweredHandshakeConnectsAgainToTheSamePort()
        {
            // The listener accepts TCP connections but never sends anything, so the client's
            // handshake goes unanswered.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (Client client = new Client())
                {
                    client.Social.Init("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port.ToString(), 1, "lobby", "sid");

                    using (TcpClient first = await silent.AcceptTcpClientAsync())
                    {
                        Task<TcpClient> second = silent.AcceptTcpClientAsync();
                        // While the first connection stays open and silent, the client must open a
                        // second one to the same port within 10 s; WhenAny returning the accept
                        // task and not the delay proves it.
                        Assert.Same(second, await Task.WhenAny(second, Task.Delay(10000)));
                    }
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void TheServerHasTheInactivityTimeoutAfterReady()
        {
            using (Server server = new Server())
            using (Client client = new Client())
            {
                // 4321u is the inactivity timeout that the server must report, in milliseconds,
                // once the client is ready.
                client.Social.Init("127.0.0.1", server.Ports, 1, "lobby", "sid", 1, false, 4321u);
                client.Next("OnConnect");

                server.WaitLine("IGM_SET_SOCKET_INACTIVITY_TIMEOUT 4321 ms");
            }
        }
    }
}
