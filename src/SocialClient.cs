/*
 * Each Init builds a fresh LogicBase and MainFrameConnection from the given settings, subscribes
 * to the connection's status events and the logic's message events, and then connects. Status
 * events become the public events by comparing each status with the one before it: READY after
 * RECONNECTING is a reconnection success, and a disconnect after RECONNECTING is a reconnection
 * timeout. A final disconnect status, or a call to Disconnect, closes the LogicBase and clears the
 * field. SendLogicMessage then needs a new Init.
 */
using Garvotia.SGS.Applogic;
using Garvotia.SGS.Events;
using System;

namespace Garvotia.SGS
{
	/// <summary>
	/// The game's way in: joins a LogicBase and a MainFrameConnection and turns their
	/// connection statuses and game logic messages into the ISocialClient events.
	/// </summary>
	public class SocialClient : ISocialClient, ILoggerSource
	{
		private ILogger logger;
		private MainFrameConnection connection;
		private LogicBase logic;
		/// <summary>
		/// Status from the previous CONNECTION_STATUS event. It is reset on each Init, so the first
		/// READY counts as a connect.
		/// </summary>
		private ConnectionStatuses last_status;

		public event EventHandler<LogicMsgArgs> OnLogicMessageRecived;

		[Obsolete]
		public event EventHandler<ConnectionStatusArgs> OnConnectionStatusChanged;

		public event EventHandler<ConnectionStatusArgs> OnConnect;

		public event EventHandler<ConnectionStatusArgs> OnDisconnect;

		public event EventHandler<ConnectionStatusArgs> OnReconnectionBegin;

		public event EventHandler<ConnectionStatusArgs> OnReconnectionSuccess;

		public event EventHandler<ConnectionStatusArgs> OnReconnectionTimeout;

		public SocialClient(ILogger logger)
		{
			this.logger = logger;
		}

		public string Version
		{
			get
			{
				return typeof(SocialClient).Assembly.GetName().Version.ToString();
			}
		}

		public string ClassName
		{
			get
			{
				return "SocialClient";
			}
		}

		public void Init(string host, string ports, int player_id, string target_location_id, string sid, int group_id = 1, bool reconnectable = false, uint socketInactivityTimoutMsec = 10000u)
		{
			// Targets a location, with the gamestate id set to 0.
			this.start(host, ports, player_id, 0, target_location_id, sid, group_id, reconnectable, socketInactivityTimoutMsec);
		}

		public void Init(string host, string ports, int player_id, int target_gamestate_id, string sid, int group_id = 1, bool reconnectable = false, uint socketInactivityTimoutMsec = 10000u)
		{
			// Targets a gamestate, with an empty location id.
			this.start(host, ports, player_id, target_gamestate_id, "", sid, group_id, reconnectable, socketInactivityTimoutMsec);
		}

		public void Disconnect()
		{
			this.release_logic();
		}

		public void SendLogicMessage(string msg_id, string parameters)
		{
			// Needs a live LogicBase: before Init, or after Disconnect or a final disconnect
			// status, logic is null.
			this.logic.msg_layer.SendLogicMessage(msg_id, parameters);
		}

		private void start(string host, string ports, int player_id, int target_id, string target_location_id, string sid, int group_id, bool reconnectable, uint socket_inactivity_timeout_msec)
		{
			ConnectionData connectionData = new ConnectionData
			{
				Host = host,
				Ports = ports,
				Id = player_id,
				TargetId = target_id,
				TargetLocationId = target_location_id,
				Sid = sid,
				GroupId = group_id,
				Reconnectable = reconnectable,
				SocketInactivityTimeoutMsec = socket_inactivity_timeout_msec
			};
			this.last_status = ConnectionStatuses.CONNECTION_STATUS_NONE;
			this.logic = new LogicBase(this.logger);
			this.connection = new MainFrameConnection(this.logger, connectionData);
			// Listeners are added before connect, so no early status or message is missed.
			this.connection.Dispatcher.AddListener<UIEvent>(UIEvent.CONNECTION_STATUS, this.on_connection_status);
			this.logic.Dispatcher.AddListener<UIEvent>(UIEvent.GAME_LOGIC_MESSAGE, this.on_game_logic_message);
			this.connection.connect(this.logic);
		}

		/// <summary>
		/// Closes the current connection gently, once, so that its socket worker stops.
		/// </summary>
		private void release_logic()
		{
			LogicBase released = this.logic;
			// The field is cleared before close, so a second call, such as Disconnect after a
			// final status, closes nothing.
			this.logic = null;
			if (released != null)
			{
				released.close();
			}
		}

		private void on_connection_status(UIEvent uiEvent)
		{
			ConnectionStatuses status = (ConnectionStatuses)uiEvent.data["status"];
			ConnectionStatuses previous = this.last_status;
			this.last_status = status;
			ConnectionStatusArgs args = new ConnectionStatusArgs();
#pragma warning disable 612, 618
			args.Status = status;
#pragma warning restore 612, 618
			args.SimpleStatus = status.Simplyfy();
			// reason is optional; a missing key or a value that is not a string gives null.
			args.Reason = uiEvent.data.ContainsKey("reason") ? uiEvent.data["reason"] as string : null;
			this.logger.Log("status " + status + " after " + previous, this);

#pragma warning disable 612, 618
			this.raise(this.OnConnectionStatusChanged, args);
#pragma warning restore 612, 618
			// Statuses not listed here reach only OnConnectionStatusChanged.
			switch (status)
			{
			case ConnectionStatuses.CONNECTION_STATUS_READY:
				this.raise(previous == ConnectionStatuses.CONNECTION_STATUS_RECONNECTING ? this.OnReconnectionSuccess : this.OnConnect, args);
				break;
			case ConnectionStatuses.CONNECTION_STATUS_RECONNECTING:
				this.raise(this.OnReconnectionBegin, args);
				break;
			case ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED:
			case ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS:
				this.raise(previous == ConnectionStatuses.CONNECTION_STATUS_RECONNECTING ? this.OnReconnectionTimeout : this.OnDisconnect, args);
				// The OnDisconnect or OnReconnectionTimeout handlers run before the logic is
				// closed.
				this.release_logic();
				break;
			}
		}

		private void on_game_logic_message(UIEvent uiEvent)
		{
			LogicMsgArgs args = new LogicMsgArgs();
			args.MessageId = uiEvent.data["msg_id"] as string;
			args.Data = uiEvent.data["parameters"] as string;
			this.raise(this.OnLogicMessageRecived, args);
		}

		private void raise<T>(EventHandler<T> handler, T args)
		{
			// With no subscribers the event is null. Handlers run synchronously on the thread that
			// dispatched the UIEvent.
			if (handler != null)
			{
				handler(this, args);
			}
		}
	}
}
