/*
 * Runs the client side of the game protocol over one GNetLayer, and both share one
 * EventDispatcher. The layer's INIT event starts the handshake and ping timers and sends
 * IGM_CONNECT. PARSE drains the buffered input, and each complete message reaches HandleMessage
 * through IN_CHUNK_READY. IGM_ACCEPT stops the handshake timer and is answered with IGM_ACCESS
 * carrying ConnectionConfig, and IGM_SESSION fills OurInfo. Every incoming message, known or not,
 * is then dispatched again as a MESSAGE_NOTIFY NetMsgEvent with its id and any parsed fields.
 * Sends and timer changes all go through send_lock, because the caller and the timer callbacks all
 * write to the one shared outgoing message.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Garvotia.SGS.Applogic;
using Garvotia.SGS.Events;
using Garvotia.SGS.Net.Tickets;

namespace Garvotia.SGS.Net
{
    /// <summary>
    /// The message layer over one GNetLayer: handshake, keep-alive and game logic messages. Every
    /// message is size (I), message id (I), then its body:
    /// IGM_CONNECT, IGM_ACCEPT, IGM_PING, IGM_DISCONNECT, IGM_REGISTRATION_END: nothing;
    /// IGM_ACCESS: STicketConnection; IGM_SESSION: SPlayerInfo;
    /// IGM_CONNECTION_CLOSE, IGM_CONNECTION_REJECT: T reason;
    /// IGM_MESSAGE_DIALOG: I flags, T text;
    /// IGM_CONNECTION_RETRY: I gamestate_ID, UI host, T ports, I group_id, T location_ID;
    /// IGM_SET_SOCKET_INACTIVITY_TIMEOUT: UI milliseconds;
    /// IGM_GAME_LOGIC_MESSAGE: T message id, T parameters;
    /// IGM_COMPRESSED_MESSAGE: one whole message, size included, compressed with zlib.
    /// </summary>
    internal class GMsgLayer : ILoggerSource
    {
        private ILogger logger;
        private GNetLayer net_layer;
        // Guards the shared GNetMsgBase, the timers and closed.
        private object send_lock = new object();
        /// <summary>
        /// Both timers are created in OnInit and disposed by StopTimers; null means the timer is
        /// not running.
        /// </summary>
        private Timer ping_timer;
        private Timer handshake_timer;
        /// <summary>
        /// Milliseconds between IGM_PING sends. It is read only in OnInit, so it must be set before
        /// the connection starts; zero or less means no pings.
        /// </summary>
        private int ping_interval;
        /// <summary>
        /// Serves both as the net layer's connect timeout and as the one-shot handshake timeout, in
        /// milliseconds.
        /// </summary>
        private uint socket_connection_timeout;
        /// <summary>
        /// When true, no handshake timer is started, so this class sets no limit on waiting for
        /// IGM_ACCEPT.
        /// </summary>
        private bool hardcore_handshake_mode;
        /// <summary>
        /// Set by Close under send_lock; an INIT that arrives afterwards sees it and starts
        /// nothing.
        /// </summary>
        private bool closed;

        public EventDispatcher Dispatcher { get; private set; }
        /// <summary>
        /// Callers fill this ticket, and whatever it holds when IGM_ACCEPT arrives is what
        /// IGM_ACCESS sends.
        /// </summary>
        public STicketConnection ConnectionConfig { get; private set; }
        /// <summary>
        /// Replaced as a whole on each IGM_SESSION, so a reader sees either the old info or the new
        /// info.
        /// </summary>
        public SPlayerInfo OurInfo { get; private set; }

        public string ClassName
        {
            get { return "GMsgLayer"; }
        }

        public GMsgLayer(ILogger logger, uint socket_connection_timeout, bool hardcore_handshake_mode)
        {
            this.logger = logger;
            this.socket_connection_timeout = socket_connection_timeout;
            this.hardcore_handshake_mode = hardcore_handshake_mode;
            Dispatcher = new EventDispatcher();
            ConnectionConfig = new STicketConnection();
            OurInfo = new SPlayerInfo();
            // The net layer gets the same dispatcher, so its INIT, PARSE and IN_CHUNK_READY events
            // reach the listeners added below.
            net_layer = new GNetLayer(logger, Dispatcher, socket_connection_timeout);

            Dispatcher.AddListener<NetLayerEvent>(NetLayerEvent.INIT, OnInit);
            Dispatcher.AddListener<NetLayerEvent>(NetLayerEvent.PARSE, OnParse);
            Dispatcher.AddListener<GNetMessageEvent>(GNetMessageEvent.IN_CHUNK_READY, OnInChunkReady);
        }

        public void SetHost(string host)
        {
            net_layer.SetHost(host);
        }

        public void SetPort(ushort port)
        {
            net_layer.SetPort(port);
        }

        public void InitConnection()
        {
            net_layer.Connect();
        }

        public void ClientSuspended()
        {
            net_layer.ClientSuspended();
        }

        public void ClientResumed()
        {
            net_layer.ClientResumed();
        }

        /// <summary>
        /// Changes only the local value; SyncSocketInactivityTimeout is what sends it to the
        /// server.
        /// </summary>
        public void SetSocketInactivityTimeout(uint timeout_ms)
        {
            net_layer.SocketInactivityTimeout = timeout_ms;
        }

        public void SetPingInterval(int interval_ms)
        {
            ping_interval = interval_ms;
        }

        public void SyncSocketInactivityTimeout()
        {
            // Sends whatever value the net layer holds now, so SetSocketInactivityTimeout must
            // come first.
            Send(GNetMsg.IGM_SET_SOCKET_INACTIVITY_TIMEOUT, msg => msg.WUI(net_layer.SocketInactivityTimeout));
        }

        public void SendLogicMessage(string msg_id, string parameters)
        {
            Send(GNetMsg.IGM_GAME_LOGIC_MESSAGE, msg => msg.WT(msg_id).WT(parameters));
        }

        public void Close()
        {
            // Marking closed and stopping the timers under the lock means a concurrent OnInit or
            // OnHandshakeTimedOut either finishes first or finds everything stopped. Monitor locks
            // are reentrant, so the nested lock in Send does not block.
            lock (send_lock)
            {
                closed = true;
                StopTimers();

                // IGM_DISCONNECT goes out only over a live connection, and before the socket is
                // closed below.
                if (net_layer.Connected)
                    Send(GNetMsg.IGM_DISCONNECT);
            }

            net_layer.Close();
        }

        private void Send(int msg_id, Action<GNetMsgBase> body = null)
        {
            // The id, the body and A() run under one lock, so two senders cannot mix their bytes
            // in the shared net_layer.Msg.
            lock (send_lock)
            {
                GNetMsgBase msg = net_layer.Msg.WI(msg_id);

                if (body != null)
                    body(msg);

                msg.A();
            }
        }

        private void StopTimers()
        {
            if (ping_timer != null)
                ping_timer.Dispose();

            ping_timer = null;
            StopHandshakeTimer();
        }

        // Under send_lock. False when the timer was not running: IGM_ACCEPT came or the layer closed.
        private bool StopHandshakeTimer()
        {
            if (handshake_timer == null)
                return false;

            handshake_timer.Dispose();
            handshake_timer = null;
            return true;
        }

        private void OnInit(NetLayerEvent e)
        {
            lock (send_lock)
            {
                // Close has already run, so a layer that is shutting down gets no timers and no
                // IGM_CONNECT.
                if (closed)
                    return;

                // One-shot: it fires once after socket_connection_timeout ms unless IGM_ACCEPT or
                // Close disposes it first.
                if (!hardcore_handshake_mode)
                    handshake_timer = new Timer(OnHandshakeTimedOut, null, (int)socket_connection_timeout, Timeout.Infinite);

                // The first ping comes after one interval and then one every interval. For
                // example, 5000 sends IGM_PING at 5 s, 10 s and 15 s after INIT.
                if (ping_interval > 0)
                    ping_timer = new Timer(OnPing, null, ping_interval, ping_interval);

                Send(GNetMsg.IGM_CONNECT);
            }
        }

        private void OnPing(object state)
        {
            // Runs on a timer thread; Send takes send_lock itself.
            if (net_layer.Connected)
                Send(GNetMsg.IGM_PING);
        }

        private void OnHandshakeTimedOut(object state)
        {
            lock (send_lock)
            {
                // Only the caller that removes the timer under the lock carries on. A timeout that
                // races with IGM_ACCEPT or Close therefore either fails the handshake or does
                // nothing.
                if (!StopHandshakeTimer())
                    return;
            }

            logger.Log("Handshake timed out", this);
            // Listeners learn of the timeout before the socket is closed.
            Dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent { Name = NetLayerEvent.HANDSHAKE_TIMED_OUT });
            net_layer.Close();
        }

        private void OnParse(NetLayerEvent e)
        {
            // Parse is repeated until it returns false, so several complete messages that arrived
            // together are all taken in one PARSE event.
            while (net_layer.Msg.Parse())
            {
            }
        }

        private void OnInChunkReady(GNetMessageEvent e)
        {
            HandleMessage(e.Msg);
        }

        private void HandleMessage(GNetMsgBase msg)
        {
            // size counts the whole message, including these two 4-byte header fields.
            int size = msg.RI();
            int msg_id = msg.RI();
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // Only ids with a known name are logged. Other ids still pass through the switch and
            // are notified with empty parameters.
            if (GNetMsg.msg_names_static.ContainsKey(msg_id))
                logger.Log(String.Format("{0} {1} size: {2}", "<----- ", GNetMsg.msg_names_static[msg_id], size), this);

            switch (msg_id)
            {
                case GNetMsg.IGM_ACCEPT:
                    // Stopping the timer first keeps it from firing after the handshake has
                    // succeeded.
                    lock (send_lock)
                        StopHandshakeTimer();
                    Send(GNetMsg.IGM_ACCESS, out_msg => out_msg.W(ConnectionConfig));
                    break;

                case GNetMsg.IGM_SESSION:
                    SPlayerInfo info = new SPlayerInfo();
                    // The info is read into a fresh object and only then published, so OurInfo
                    // never points at a partly read one.
                    msg.R(info);
                    OurInfo = info;
                    break;

                case GNetMsg.IGM_CONNECTION_CLOSE:
                case GNetMsg.IGM_CONNECTION_REJECT:
                    // Listeners find these fields under these keys in the NetMsgEvent's
                    // parameters.
                    parameters["s"] = msg.RT();
                    break;

                case GNetMsg.IGM_MESSAGE_DIALOG:
                    parameters["flags"] = msg.RI();
                    parameters["s"] = msg.RT();
                    break;

                case GNetMsg.IGM_CONNECTION_RETRY:
                    parameters["gamestate_ID"] = msg.RI();
                    parameters["host"] = msg.RUI();
                    parameters["ports"] = msg.RT();
                    parameters["group_id"] = msg.RI();
                    parameters["location_ID"] = msg.RT();
                    break;

                case GNetMsg.IGM_GAME_LOGIC_MESSAGE:
                    UIEvent logic_message = new UIEvent(UIEvent.GAME_LOGIC_MESSAGE);
                    logic_message.data["msg_id"] = msg.RT();
                    logic_message.data["parameters"] = msg.RT();
                    Dispatcher.Dispatch<UIEvent>(logic_message);
                    break;

                case GNetMsg.IGM_COMPRESSED_MESSAGE:
                    GNetMsgBase inner = new GNetMsgBase(logger);
                    // The compressed bytes are everything after the 8-byte header; a message with
                    // size 120 carries 112 of them.
                    inner.InChunk.Write(msg.InChunk.ReadBytes(size - 8));
                    // Rewound so that Uncompress inflates from the start. Afterwards the chunk
                    // holds a whole inner message, size and id included, which HandleMessage reads
                    // like any other.
                    inner.InChunk.Position = 0;
                    inner.InChunk.Uncompress();
                    // The inner message is handled and notified first. The outer message is then
                    // still notified as IGM_COMPRESSED_MESSAGE with empty parameters.
                    HandleMessage(inner);
                    break;
            }

            // Every message ends here, whether the switch handled it or not.
            Dispatcher.Dispatch<NetMsgEvent>(new NetMsgEvent(NetMsgEvent.MESSAGE_NOTIFY, msg_id, msg, parameters));
        }
    }
}
