/*
 * Wraps a GMsgLayer and turns its network events into events on this object's own Dispatcher. The
 * constructor builds the layer through init_msg_layer, which also wires its listeners, so connect
 * can run right away. connect copies identifiers into the layer's config, sets host, port,
 * inactivity timeout and ping interval, then starts the connection. Init, error and destroy events
 * become "socket_status" UIEvents carrying an ESocketStatuses value; net messages and UI events
 * pass through unchanged. close dispatches a gentle-close status before shutting the layer.
 */
using System;
using Garvotia.SGS.Net;
using Garvotia.SGS.Net.Tickets;
using Garvotia.SGS.Events;

namespace Garvotia.SGS.Applogic
{
    // Handle messages received from game server 
    internal class LogicBase : ILoggerSource
    {
        public ushort Port { get; private set; }
        private ILogger logger;

        // send/receive events
        public GMsgLayer msg_layer;

        /// <summary>
        /// Values run 1, 2, 3; one is stored boxed under data["status"] of each "socket_status"
        /// event raised here.
        /// </summary>
        internal enum ESocketStatuses{
            ESS_CONNECTED = 1,
            ESS_ERROR,
            ESS_CLOSED_GENTLY
        }
        
        /// <summary>
        /// Copy of the struct last passed to connect.
        /// </summary>
        private ConnectionData connectionData;

        public EventDispatcher Dispatcher{ get; private set;}
        /// <summary>
        /// Set by the layer's handshake timeout event and reset at the start of each connect;
        /// reconnect leaves it as is.
        /// </summary>
        public bool handshake_timed_out;

        public LogicBase(ILogger logger)
        {
            this.logger = logger;
            Dispatcher = new EventDispatcher();

            init_msg_layer ();
        }
        /// <summary>
        /// The status is dispatched first, so listeners hear of the gentle close before the layer
        /// is closed.
        /// </summary>
        public void close()
        {
            var socket_status = new UIEvent ("socket_status");
            socket_status.data ["status"] = ESocketStatuses.ESS_CLOSED_GENTLY;

            Dispatcher.Dispatch (socket_status);

            msg_layer.Close();
        }

        public void connect(string host, ushort port, int groupId, ConnectionData connectionData)
        {
            this.connectionData = connectionData;

            Port = port;

            logger.Log ("CONNECTING....", this);

            // set initial connection params based on data passed by the client
            msg_layer.ConnectionConfig.SAccess_ID = connectionData.Id;
            msg_layer.ConnectionConfig.SAccess_target_ID = connectionData.TargetId;
            msg_layer.ConnectionConfig.SAccess_target_location_ID = connectionData.TargetLocationId;
            msg_layer.ConnectionConfig.SAccess_SID = connectionData.Sid;
            // The group id comes from the groupId argument, and host and port from their
            // arguments, not from connectionData.
            msg_layer.ConnectionConfig.SAccess_Group_ID = groupId;
            handshake_timed_out = false;

            string msg = "Target id is " + ( (connectionData.TargetLocationId != "") ?  connectionData.TargetLocationId : connectionData.TargetId.ToString() );
            msg += ", group: " + groupId + ", host: " + host + ", port: " + port;
            logger.Log (msg, this);

            // set connection host and port
			msg_layer.SetHost (host);
			msg_layer.SetPort (port);

            // Must run before InitConnection so the timeout and ping interval apply to the new
            // socket.
            set_socket_inactivity_timeout(connectionData.SocketInactivityTimeoutMsec);

            // connect socket
            msg_layer.InitConnection();
        }

        internal void ClientResumed()
        {
            msg_layer.ClientResumed();
        }

        internal void ClientSuspended()
        {
            msg_layer.ClientSuspended();
        }

        /// <summary>
        /// Ping interval is the square root of the timeout in whole seconds, floored, in ms;
        /// timeout_ms / 1000 is integer division first. Example: 30000 gives 30, sqrt 5.47, floor
        /// 5, so 5000 ms; below 1000 gives 0.
        /// </summary>
        void set_socket_inactivity_timeout(uint timeout_ms)
        {
            var ping_rate = 1000 * Math.Floor(Math.Sqrt( (timeout_ms) / 1000 ));

            msg_layer.SetSocketInactivityTimeout( timeout_ms );
            msg_layer.SetPingInterval( (int)ping_rate );
        }

        public void sync_socket_inactivity_timout()
        {
            msg_layer.SyncSocketInactivityTimeout ();
        }

        /// <summary>
        /// Reads from the current layer, so after init_msg_layer it reflects the new one.
        /// </summary>
        public SPlayerInfo our_info
        {
            get
            {
                return msg_layer.OurInfo;
            }
        }

        public string ClassName
        {
            get
            {
                return "LogicBase";
            }
        }

        /// <summary>
        /// Reuses the config, host and port set by the last connect on the current layer.
        /// </summary>
        public void reconnect()
        {
            msg_layer.InitConnection();
        }

        /// <summary>
        /// Listeners are stripped from the old layer before it is closed, so nothing it raises
        /// reaches this object's handlers; the new layer is then built and wired.
        /// </summary>
        public void init_msg_layer (bool hardcore_handshake_mode = false, uint socket_connection_timeout = 5000)
        {
            if (msg_layer != null)
            {
                // remove all known event handlers
                msg_layer.Dispatcher.RemoveAllListeners();
                msg_layer.Close();
            }

            msg_layer = new GMsgLayer(logger, socket_connection_timeout, hardcore_handshake_mode);

            // catch important message_layer events
            msg_layer.Dispatcher.AddListener<NetLayerEvent> ("OnInit", on_init);
            msg_layer.Dispatcher.AddListener<NetLayerEvent> ("OnDestroy", on_destroy);
            msg_layer.Dispatcher.AddListener<NetLayerEvent> ("OnErrorStatus", on_error);
            msg_layer.Dispatcher.AddListener<NetLayerEvent> ("OnHandshakeTimedOut", on_handshake_timed_out);

            // forward net messages
            msg_layer.Dispatcher.AddListener<NetMsgEvent> ("message_notify", on_net_msg_event_passthrough);
            msg_layer.Dispatcher.AddListener<NetMsgEvent> ("new_message", on_net_msg_event_passthrough);

            // forward ui events
            msg_layer.Dispatcher.AddListener<UIEvent> ("connection_status", on_ui_event_passthrough);
            msg_layer.Dispatcher.AddListener<UIEvent> ("game_logic_message", on_ui_event_passthrough);
            msg_layer.Dispatcher.AddListener<UIEvent> ("socket_status", on_ui_event_passthrough);
        }

        void on_ui_event_passthrough(UIEvent obj)
        {
            Dispatcher.Dispatch (obj);
        }

        void on_net_msg_event_passthrough(NetMsgEvent obj)
        {
            Dispatcher.Dispatch (obj);
        }

        /// <summary>
        /// Only records the timeout; no status event is dispatched.
        /// </summary>
        void on_handshake_timed_out(NetLayerEvent obj)
        {
            handshake_timed_out = true;
        }

        void on_error(NetLayerEvent obj)
        {
            logger.Log ("on_error()", this);

            var socket_status = new UIEvent ("socket_status");
            socket_status.data ["status"] = ESocketStatuses.ESS_ERROR;

            Dispatcher.Dispatch (socket_status);
        }

        /// <summary>
        /// A destroyed layer is reported the same way as an error, as ESS_ERROR.
        /// </summary>
        void on_destroy(NetLayerEvent obj)
        {
            logger.Log ("on_destroy()", this);

            // connection error. 
            var socket_status = new UIEvent ("socket_status");
            socket_status.data ["status"] = ESocketStatuses.ESS_ERROR;

            Dispatcher.Dispatch (socket_status);
        }

        void on_init(NetLayerEvent obj)
        {
            logger.Log ("on_init()", this);

            var socket_status = new UIEvent ("socket_status");
            socket_status.data ["status"] = ESocketStatuses.ESS_CONNECTED;

            Dispatcher.Dispatch (socket_status);
        }
    }
}
