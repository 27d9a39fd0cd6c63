// Stand-in for the game server, for local runs and tests; not the real server. It speaks the
// message layout that GMsgLayer writes and reads, and does only what the client's jobs need.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Garvotia.SGS.Applogic;
using Garvotia.SGS.Net;
using Garvotia.SGS.Net.Tickets;

namespace GameServerStub
{
    public class GameServer
    {
        private class Client
        {
            public int Number;
            public TcpClient Socket;
            public GNetMsgBase Msg;
            public int PlayerId = -1;
            public bool Closed;
            public object SendLock = new object();
        }

        private const int COMPRESS_OVER = 256;

        private readonly TcpListener listener;
        private readonly string sid;
        private readonly string transfer_ports;
        private readonly Action<string> print;
        private readonly ILogger silent = new ThreadSafeLogger();
        private readonly List<Client> clients = new List<Client>();
        private int next_number;

        /// <summary>
        /// sid null accepts any SID; transfer_ports null serves clients here instead of sending them
        /// on to those comma-separated ports of 127.0.0.1. address is a loopback address to listen on.
        /// </summary>
        public GameServer(int port, string sid, string transfer_ports, Action<string> print, string address = "127.0.0.1")
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
            this.sid = sid;
            this.transfer_ports = transfer_ports;
            this.print = print;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            print("listening on " + listener.LocalEndpoint);
        }

        /// <summary>
        /// Stops listening and closes every client.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            Drop();
        }

        /// <summary>
        /// Closes every client's socket with no message.
        /// </summary>
        public void Drop()
        {
            foreach (Client client in Snapshot())
                CloseClient(client);
        }

        /// <summary>
        /// Sends IGM_CONNECTION_CLOSE with the reason to every client, then closes them.
        /// </summary>
        public void CloseAll(string reason)
        {
            foreach (Client client in Snapshot())
            {
                Send(client, GNetMsg.IGM_CONNECTION_CLOSE, msg => msg.WT(reason), reason);
                CloseClient(client);
            }
        }

        private List<Client> Snapshot()
        {
            lock (clients)
                return new List<Client>(clients);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Client client = new Client { Socket = listener.AcceptTcpClient(), Msg = new GNetMsgBase(silent) };
                    client.Number = Interlocked.Increment(ref next_number);
                    client.Msg.InChunkReady += msg => Handle(client, msg);
                    lock (clients)
                        clients.Add(client);
                    print(String.Format("open #{0} from {1}", client.Number, client.Socket.Client.RemoteEndPoint));
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ReadLoop(Client client)
        {
            byte[] buffer = new byte[8192];
            try
            {
                NetworkStream stream = client.Socket.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    IGNetChunk chunk = client.Msg.InChunk;
                    long position = chunk.Position;
                    chunk.Position = chunk.Length;
                    chunk.Write(buffer, 0, count);
                    chunk.Position = position;

                    while (!client.Closed && client.Msg.Parse())
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            CloseClient(client);
        }

        private void Handle(Client client, GNetMsgBase msg)
        {
            msg.RI();
            int msg_id = msg.RI();
            switch (msg_id)
            {
                case GNetMsg.IGM_CONNECT:
                    Received(client, msg_id, "");
                    Send(client, GNetMsg.IGM_ACCEPT, null, "");
                    break;

                case GNetMsg.IGM_ACCESS:
                    STicketConnection ticket = new STicketConnection();
                    msg.R(ticket);
                    Received(client, msg_id, String.Format("player {0} sid '{1}' group {2} location '{3}' gamestate {4}",
                        ticket.SAccess_ID, ticket.SAccess_SID, ticket.SAccess_Group_ID, ticket.SAccess_target_location_ID, ticket.SAccess_target_ID));
                    Access(client, ticket);
                    break;

                case GNetMsg.IGM_PING:
                    Received(client, msg_id, "");
                    Send(client, GNetMsg.IGM_PING, null, "");
                    break;

                case GNetMsg.IGM_SET_SOCKET_INACTIVITY_TIMEOUT:
                    Received(client, msg_id, msg.RUI() + " ms");
                    break;

                case GNetMsg.IGM_GAME_LOGIC_MESSAGE:
                    string logic_id = msg.RT();
                    string parameters = msg.RT();
                    Received(client, msg_id, String.Format("'{0}' {1} bytes", logic_id, parameters.Length));
                    Echo(client, logic_id, parameters);
                    break;

                case GNetMsg.IGM_DISCONNECT:
                    Received(client, msg_id, "");
                    CloseClient(client);
                    break;

                default:
                    Received(client, msg_id, "(ignored)");
                    break;
            }
        }

        private void Access(Client client, STicketConnection ticket)
        {
            if (sid != null && ticket.SAccess_SID != sid)
            {
                string reason = "wrong SID";
                Send(client, GNetMsg.IGM_CONNECTION_REJECT, msg => msg.WT(reason), reason);
                CloseClient(client);
                return;
            }

            SPlayerInfo info = new SPlayerInfo
            {
                RID = client.Number,
                ID = ticket.SAccess_ID,
                target_ID = ticket.SAccess_target_ID,
                target_location_ID = ticket.SAccess_target_location_ID,
                SID = ticket.SAccess_SID
            };

            if (transfer_ports != null)
            {
                byte[] address = IPAddress.Loopback.GetAddressBytes();
                uint host = (uint)(address[0] | address[1] << 8 | address[2] << 16 | address[3] << 24);
                Send(client, GNetMsg.IGM_SESSION, msg => msg.W(info), "player " + info.ID);
                Send(client, GNetMsg.IGM_CONNECTION_RETRY, msg => msg
                    .WI(ticket.SAccess_target_ID)
                    .WUI(host)
                    .WT(transfer_ports)
                    .WI(ticket.SAccess_Group_ID)
                    .WT(ticket.SAccess_target_location_ID), "to 127.0.0.1:" + transfer_ports);
                CloseClient(client);
                return;
            }

            Client earlier;
            lock (clients)
            {
                earlier = clients.Find(other => other != client && other.PlayerId == ticket.SAccess_ID);
                client.PlayerId = ticket.SAccess_ID;
            }

            if (earlier != null)
            {
                string reason = "logged in from another place";
                Send(earlier, GNetMsg.IGM_MESSAGE_DIALOG, msg => msg.WI(GNetMsg.DLG_ERROR_END).WT(reason), reason);
                CloseClient(earlier);
            }

            Send(client, GNetMsg.IGM_SESSION, msg => msg.W(info), "player " + info.ID);
            Send(client, GNetMsg.IGM_REGISTRATION_END, null, "");
        }

        private void Echo(Client client, string logic_id, string parameters)
        {
            GNetMsgBase inner = new GNetMsgBase(silent);
            inner.WI(GNetMsg.IGM_GAME_LOGIC_MESSAGE).WT(logic_id).WT(parameters).A();
            int size = (int)inner.OutChunk.Length;

            if (size <= COMPRESS_OVER)
            {
                Send(client, GNetMsg.IGM_GAME_LOGIC_MESSAGE, msg => msg.WT(logic_id).WT(parameters), "'" + logic_id + "'");
                return;
            }

            MemoryStream compressed = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(inner.OutChunk.GetBuffer(), 0, size);

            Send(client, GNetMsg.IGM_COMPRESSED_MESSAGE, msg => msg.OutChunk.Write(compressed.ToArray()),
                String.Format("'{0}' {1} bytes in {2}", logic_id, size, compressed.Length));
        }

        private void Received(Client client, int msg_id, string text)
        {
            print(String.Format("recv #{0} {1} {2}", client.Number, GNetMsg.msg_names_static[msg_id], text).TrimEnd());
        }

        private void Send(Client client, int msg_id, Action<GNetMsgBase> body, string text)
        {
            lock (client.SendLock)
            {
                if (client.Closed)
                    return;

                GNetMsgBase msg = client.Msg.WI(msg_id);
                if (body != null)
                    body(msg);
                msg.A();

                try
                {
                    client.Socket.GetStream().Write(msg.OutChunk.GetBuffer(), 0, (int)msg.OutChunk.Length);
                }
                catch (IOException)
                {
                }
                catch (InvalidOperationException)
                {
                    // The peer has already closed the socket; its read loop closes the client.
                }
                msg.OutChunk.SetLength(0);
                msg.OutChunk.Position = 0;
            }
            print(String.Format("send #{0} {1} {2}", client.Number, GNetMsg.msg_names_static[msg_id], text).TrimEnd());
        }

        private void CloseClient(Client client)
        {
            lock (client.SendLock)
            {
                if (client.Closed)
                    return;

                client.Closed = true;
                client.Socket.Close();
            }
            lock (clients)
                clients.Remove(client);
            print("close #" + client.Number);
        }
    }
}
