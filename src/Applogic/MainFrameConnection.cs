/*
 * Tracks one client connection through a LogicBase, turning its "socket_status" and
 * "message_notify" events into an internal handshake state and publishing ConnectionStatuses as
 * "connection_status" UIEvents on its own dispatcher. connect must run first, since it fills the
 * port list, subscribes both handlers and starts the socket; finalizeConnectionProcedure removes
 * the subscriptions. A socket error leads to a stored transfer, the next listed port, a handshake
 * retry or a limited reconnect before DISCONNECTED is reported. The last port that connected is
 * kept in a static field that every instance shares.
 */
using Garvotia.SGS.Events;
using Garvotia.SGS.Net;
using System;
using System.Collections.Generic;

namespace Garvotia.SGS.Applogic
{
	/// <summary>
	/// Detailed status carried in the "status" field of "connection_status" events;
	/// ConnectionStatusesHelper.Simplyfy folds it into five values.
	/// </summary>
	public enum ConnectionStatuses
	{
		CONNECTION_STATUS_NONE,
		CONNECTION_STATUS_CONNECTING,
		CONNECTION_STATUS_READY,
		CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS,
		CONNECTION_STATUS_DISCONNECTED,
		CONNECTION_STATUS_CONNECTING_TRANSFER,
		CONNECTION_STATUS_RECONNECTING
	}

	internal class MainFrameConnection : ILoggerSource
	{
		/// <summary>
		/// Numbered in groups: 0 idle, 10 opening the socket, 20 to 23 the handshake stages in
		/// order, 30 to 33 end states. Handlers compare exact members, never ranges, so a new
		/// member has to be added to each check that should accept it.
		/// </summary>
		internal enum EInternalStatuses
		{
			INTERNAL_CONNECTION_STATUS_NONE,
			INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET = 10,
			INTERNAL_CONNECTION_STATUS_CONNECTED_SOCKET = 20,
			INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET,
			INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED,
			INTERNAL_CONNECTION_STATUS_IN_CORRECT_GROUP,
			INTERNAL_CONNECTION_STATUS_FAILURE_CREDENTIALS_REJECTED = 30,
			INTERNAL_CONNECTION_STATUS_FAILURE_AFTER_CREDENTIALS_VALIDATED,
			INTERNAL_CONNECTION_STATUS_FAILURE_SOCKET_ERROR,
			INTERNAL_CONNECTION_STATUS_CLOSED_GENTLY,
		}

		/// <summary>
		/// Each incoming message is honoured only in the states tested at its case, so a message
		/// arriving in any other state leaves this value unchanged.
		/// </summary>
		public MainFrameConnection.EInternalStatuses connection_status;

		private EventDispatcher dispatcher = new EventDispatcher();
		/// <summary>
		/// Reconnect budget given to reconnectable clients when READY is reached.
		/// </summary>
		private const int MAX_RECONNECT_ATTEMPTS = 3;
		private ILogger logger;
		private ConnectionData connectionData { get; set; }
		
		/// <summary>
		/// Static and shared by every instance: the port of the last socket that reached
		/// ESS_CONNECTED, moved to the front on the next port selection; 0 means none yet.
		/// </summary>
		private static int last_connected_port;
		/// <summary>
		/// Port being tried; the handshake retry and the reconnects reuse it rather than picking
		/// another.
		/// </summary>
		private ushort currentPort { get; set; }
		/// <summary>
		/// Host and group of the server being connected: the transfer's once a transfer is tried,
		/// so that its remaining ports are tried on the transfer host.
		/// </summary>
		private string currentHost { get; set; }
		private int currentGroupId { get; set; }
		/// <summary>
		/// Starts as CONNECTION_STATUS_NONE; used to drop repeated statuses and to hold back
		/// DISCONNECTED after BAD_CREDENTIALS.
		/// </summary>
		private ConnectionStatuses last_dispatched_connection_status;
		/// <summary>
		/// Ports not yet tried on the current host. Each port selection replaces the list, and it
		/// is emptied once a socket connects, so later errors go to the retry or reconnect branches
		/// instead of other ports.
		/// </summary>
		private List<string> available_ports;
		private LogicBase current_logic;
		/// <summary>
		/// Stays 0 until IGM_REGISTRATION_END resets it, so a connection that never reached READY
		/// gets no reconnects; rejections, closes and flagged dialogs set it back to 0.
		/// </summary>
		private int _remaining_reconnects;
		/// <summary>
		/// Holds the parameters of a transfer message (IGM_CONNECTION_RETRY). A later socket error
		/// reconnects to that host instead of retrying the same server.
		/// </summary>
		private Dictionary<string, object> retry_connection;
		/// <summary>
		/// Reason attached to the next DISCONNECTED or BAD_CREDENTIALS event.
		/// </summary>
		private string last_disconnection_message = "";

		public MainFrameConnection(ILogger logger, ConnectionData connectionData)
		{
			this.logger = logger;
			this.connectionData = connectionData;
		}

		/// <summary>
		/// Subscribers receive "connection_status" UIEvents carrying "status" and, for the two
		/// disconnect statuses, "reason".
		/// </summary>
		public EventDispatcher Dispatcher
		{
			get
			{
				return this.dispatcher;
			}
		}

		/// <summary>
		/// Must run before any socket or message event is handled, because the handlers rely on the
		/// available_ports and current_logic values set here.
		/// </summary>
		public void connect(LogicBase logic)
		{
			this.currentPort = get_available_port(this.connectionData.Ports);
			this.currentHost = this.connectionData.Host;
			this.currentGroupId = this.connectionData.GroupId;
			this.current_logic = logic;
			logic.Dispatcher.AddListener<NetMsgEvent>("message_notify", new Action<NetMsgEvent>(this.on_net_msg_notify));
			logic.Dispatcher.AddListener<UIEvent>("socket_status", new Action<UIEvent>(this.on_socket_status));
			this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET;
			// Clears any transfer left from an earlier session, so an error during this attempt
			// retries ports instead of an old transfer host.
			this.retry_connection = null;
			this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_CONNECTING);
			this.current_logic.connect(this.connectionData.Host, this.currentPort, this.connectionData.GroupId, this.connectionData);
		}

		/// <summary>
		/// Replaces available_ports with the comma-separated list, moves last_connected_port to the
		/// front if it is listed, then removes and returns the first entry. Example:
		/// "8000,8001,8002" with last port 8001 returns 8001 and leaves [8000, 8002]. A non-numeric
		/// entry throws FormatException; this includes the single empty entry produced by an empty
		/// string. A value above 65535 throws OverflowException.
		/// </summary>
		private ushort get_available_port(string port_str)
		{
			this.available_ports = new List<string>(port_str.Split(new char[]
			{
				','
			}));
			if (MainFrameConnection.last_connected_port > 0)
			{
				for (int i = 0; i < this.available_ports.Count; i++)
				{
					if (Convert.ToInt32(this.available_ports[i]) == MainFrameConnection.last_connected_port)
					{
						string item = this.available_ports[i];
						this.available_ports.RemoveAt(i);
						this.available_ports.Insert(0, item);
						break;
					}
				}
			}
			string result = this.available_ports[0];
			this.available_ports.RemoveAt(0);
			return Convert.ToUInt16(result);
		}

		/// <summary>
		/// Drops two cases: a repeat of the last dispatched status, and a plain DISCONNECTED right
		/// after BAD_CREDENTIALS. Otherwise it records the status, attaches
		/// last_disconnection_message for the two disconnect statuses, and dispatches.
		/// </summary>
		private void dispatch_connection_status(ConnectionStatuses connection_status)
		{
			this.logger.Log("dcs(" + connection_status + ")", this);
			if (this.last_dispatched_connection_status == ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS)
			{
				if (connection_status == ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED)
				{
					return;
				}
			}
			if (connection_status != this.last_dispatched_connection_status)
			{
				this.last_dispatched_connection_status = connection_status;
				UIEvent statusEvent = new UIEvent("connection_status");
				statusEvent.data["status"] = connection_status;
				if (connection_status == ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED || connection_status == ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS)
				{
					statusEvent.data["reason"] = this.last_disconnection_message;
				}
				this.Dispatcher.Dispatch<UIEvent>(statusEvent);
				// Cleared only when something was dispatched, so a reason set before a dropped
				// duplicate carries over to the next status that is sent.
				this.last_disconnection_message = "";
			}
		}

		/// <summary>
		/// Moves the handshake from CONNECTED_SOCKET to ACCEPTED_SOCKET, CREDENTIALS_VALIDATED and
		/// IN_CORRECT_GROUP on IGM_ACCEPT, IGM_SESSION and IGM_REGISTRATION_END in turn, and
		/// handles the failure and transfer messages in between.
		/// </summary>
		private void on_net_msg_notify(NetMsgEvent netMsgEvent)
		{
			this.logger.Log("omn(" + netMsgEvent.Msgid + ")", this);
			switch (netMsgEvent.Msgid)
			{
			case GNetMsg.IGM_ACCEPT:
				if (this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTED_SOCKET)
				{
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET;
				}
				break;
			// IGM_CONNECTION_CLOSE counts as a rejection only while a socket is live or after a
			// socket error. It ends all reconnect attempts.
			case GNetMsg.IGM_CONNECTION_CLOSE:
				if (this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTED_SOCKET && this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET && this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED && this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_IN_CORRECT_GROUP && this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_SOCKET_ERROR)
				{
					break;
				}
				this._remaining_reconnects = 0;
				if (netMsgEvent.Parameters.ContainsKey("s"))
				{
					// The as cast yields null if "s" holds another type, and that null becomes the
					// event's reason.
					this.last_disconnection_message = (netMsgEvent.Parameters["s"] as string);
				}
				this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_CREDENTIALS_REJECTED;
				this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED);
				break;
			// IGM_CONNECTION_REJECT means the credentials were rejected. It is accepted only right
			// after the socket is accepted or after a socket error. It is reported as bad
			// credentials, which blocks the later plain disconnect status.
			case GNetMsg.IGM_CONNECTION_REJECT:
				if (this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET && this.connection_status != EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_SOCKET_ERROR)
				{
					break;
				}
				this._remaining_reconnects = 0;
				if (netMsgEvent.Parameters.ContainsKey("s"))
				{
					this.last_disconnection_message = (netMsgEvent.Parameters["s"] as string);
				}
				this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_CREDENTIALS_REJECTED;
				this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS);
				break;
			// Only a dialog whose flags share a bit with 160 counts. It zeroes the budget and
			// keeps the text but dispatches nothing, so the text goes out with a later
			// DISCONNECTED, such as one from a gentle close or an exhausted socket error. The
			// flags lookup and int cast run first, so a missing or non-int flags value throws in
			// any state.
			case GNetMsg.IGM_MESSAGE_DIALOG:
				if (((int)netMsgEvent.Parameters["flags"] & 160) != 0 && (this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTED_SOCKET || this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET || this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED || this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_IN_CORRECT_GROUP || this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_SOCKET_ERROR))
				{
					this._remaining_reconnects = 0;
					if (netMsgEvent.Parameters.ContainsKey("s"))
					{
						this.last_disconnection_message = (netMsgEvent.Parameters["s"] as string);
					}
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_AFTER_CREDENTIALS_VALIDATED;
				}
				break;
			case GNetMsg.IGM_SESSION:
				if (this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_ACCEPTED_SOCKET)
				{
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED;
				}
				break;
			case GNetMsg.IGM_REGISTRATION_END:
				// The inactivity timeout sync runs for every IGM_REGISTRATION_END, even outside
				// CREDENTIALS_VALIDATED.
				this.current_logic.sync_socket_inactivity_timout();
				if (this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED)
				{
					// The only place the reconnect budget is refilled, before READY is dispatched.
					this.reset_reconnect_attempts();
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_IN_CORRECT_GROUP;
					this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_READY);
				}
				break;
			// Matches when location_ID equals TargetLocationId, or is empty while gamestate_ID
			// equals TargetId, or equals "gamestate." plus TargetId; with TargetId 42 that last
			// form is "gamestate.42". The parameters are only stored here and are used at the next
			// ESS_ERROR.
			case GNetMsg.IGM_CONNECTION_RETRY:
				if ((this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CREDENTIALS_VALIDATED || this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_IN_CORRECT_GROUP) && (netMsgEvent.Parameters["location_ID"].ToString() == this.connectionData.TargetLocationId || (netMsgEvent.Parameters["location_ID"].ToString() == "" && (int)netMsgEvent.Parameters["gamestate_ID"] == this.connectionData.TargetId) || netMsgEvent.Parameters["location_ID"].ToString() == "gamestate." + this.connectionData.TargetId))
				{
					this.retry_connection = netMsgEvent.Parameters;
				}
				break;
			}
		}

		/// <summary>
		/// Socket status values without a case here are ignored.
		/// </summary>
		private void on_socket_status(UIEvent uiEvent)
		{
			this.logger.Log("oss(" + uiEvent.data["status"] + ")", this);
			LogicBase.ESocketStatuses socketStatus = (LogicBase.ESocketStatuses)uiEvent.data["status"];
			switch (socketStatus)
			{
			case LogicBase.ESocketStatuses.ESS_CONNECTED:
				if (this.connection_status == EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET)
				{
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTED_SOCKET;
					// Recorded statically so that the next get_available_port call, in any
					// instance, tries this port first.
					MainFrameConnection.last_connected_port = this.current_logic.Port;
					this.available_ports.Clear();
				}
				// is_reconnecting is true whenever the budget is below 3, including the 0 it holds
				// before the first READY, so CONNECTING is dispatched here only while the budget
				// is a full 3.
				if (!this.is_reconnecting)
				{
					this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_CONNECTING);
				}
				break;
			case LogicBase.ESocketStatuses.ESS_CLOSED_GENTLY:
				this._remaining_reconnects = 0;
				// finalizeConnectionProcedure sets NONE and drops the logic, so CLOSED_GENTLY has
				// to be written after it.
				this.finalizeConnectionProcedure();
				this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CLOSED_GENTLY;
				this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED);
				break;
			// Checked in order: a stored transfer, then remaining ports on currentHost; once the
			// ports are used up, a handshake retry, then a budgeted reconnect, else DISCONNECTED.
			case LogicBase.ESocketStatuses.ESS_ERROR:
				if (this.retry_connection != null)
				{
					uint address = (uint)this.retry_connection["host"];
					string host = (address & 255u)
						+ "." + (address >> 8 & 255u)
						+ "." + (address >> 16 & 255u)
						+ "." + (address >> 24 & 255u);
					// Overwrites available_ports with the transfer's list, using the same
					// last_connected_port ordering as connect.
					ushort port = this.get_available_port(this.retry_connection["ports"].ToString());
					int group_id = (int)this.retry_connection["group_id"];
					// Cleared before connecting, so a failure on the transfer host does not
					// trigger the same transfer again.
					this.retry_connection = null;
					this.currentHost = host;
					this.currentGroupId = group_id;
					this.current_logic.init_msg_layer(false, 5000u);
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET;
					this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_CONNECTING_TRANSFER);
					this.current_logic.connect(host, port, group_id, this.connectionData);
					return;
				}
				if (this.available_ports.Count == 0)
				{
					// A timed-out handshake is retried on the configured host and group with the
					// current port, without dispatching a status or spending the budget;
					// currentHost is not used here.
					if (this.current_logic.handshake_timed_out)
					{
						this.current_logic.init_msg_layer(true, 5000u);
						this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET;
						this.current_logic.connect(this.connectionData.Host, this.currentPort, this.connectionData.GroupId, this.connectionData);
						return;
					}
					// With a budget of 3, the first error leaves 2 and reconnects at once, the
					// second and third leave 1 and 0 and each wait one second, and the fourth
					// finds 0 and reports DISCONNECTED. Repeated RECONNECTING statuses are dropped
					// by dispatch_connection_status.
					if (this.can_reconnect)
					{
						this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_RECONNECTING);
						this._remaining_reconnects--;
						this.logger.Log(string.Format("Reconnecting... Remaining reconnects: {0}", this._remaining_reconnects), this);
						this.current_logic.init_msg_layer(true, 4000u);
						this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET;
						if (this.is_first_reconnect_attempt())
						{
							this.current_logic.connect(this.connectionData.Host, this.currentPort, this.connectionData.GroupId, this.connectionData);
							return;
						}
						// System.Timers.Timer raises Elapsed on a thread-pool thread, so this
						// connect runs off the thread that handled the error; AutoReset false
						// makes it fire once.
						System.Timers.Timer timer = new System.Timers.Timer(1000.0);
						timer.AutoReset = false;
						timer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs e)
						{
							this.current_logic.connect(this.connectionData.Host, this.currentPort, this.connectionData.GroupId, this.connectionData);
						};
						timer.Start();
						return;
					}
					else
					{
						// Reached when the budget is spent or was never granted; the text from an
						// earlier flagged dialog, if any, goes out with this status.
						this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_FAILURE_SOCKET_ERROR;
						this.dispatch_connection_status(ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED);
					}
				}
				else
				{
					// Next port on currentHost and currentGroupId, which hold the transfer's
					// values once a transfer has been tried.
					this.current_logic.init_msg_layer(false, 5000u);
					string item = this.available_ports[0];
					this.available_ports.RemoveAt(0);
					this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_CONNECTING_SOCKET;
					this.currentPort = Convert.ToUInt16(item);
					this.current_logic.connect(this.currentHost, this.currentPort, this.currentGroupId, this.connectionData);
				}
				break;
			}
		}

		private bool is_reconnecting
		{
			get
			{
				// True whenever the budget is below its maximum. This includes 0 after a failure,
				// and also clients that are not reconnectable.
				return this._remaining_reconnects < MAX_RECONNECT_ATTEMPTS;
			}
		}

		/// <summary>
		/// Called only on reaching READY; non-reconnectable clients get 0, so can_reconnect stays
		/// false.
		/// </summary>
		private void reset_reconnect_attempts()
		{
			this._remaining_reconnects = (this.connectionData.Reconnectable ? MAX_RECONNECT_ATTEMPTS : 0);
		}

		/// <summary>
		/// Unsubscribes the two handlers added by connect and drops the logic; a second call finds
		/// current_logic null and only resets the status to NONE.
		/// </summary>
		public void finalizeConnectionProcedure()
		{
			if (this.current_logic != null)
			{
				this.current_logic.Dispatcher.RemoveListener<NetMsgEvent>("message_notify", new Action<NetMsgEvent>(this.on_net_msg_notify));
				this.current_logic.Dispatcher.RemoveListener<UIEvent>("socket_status", new Action<UIEvent>(this.on_socket_status));
				this.current_logic = null;
			}
			this.connection_status = EInternalStatuses.INTERNAL_CONNECTION_STATUS_NONE;
		}

		private int reconnect_attempt_counter
		{
			get
			{
				// Number of reconnects used so far, from 0 to MAX_RECONNECT_ATTEMPTS.
				return MAX_RECONNECT_ATTEMPTS - this._remaining_reconnects;
			}
		}

		/// <summary>
		/// True for the attempt that has just left 2 of 3; that attempt connects immediately and
		/// later ones wait one second.
		/// </summary>
		private bool is_first_reconnect_attempt()
		{
			return this.reconnect_attempt_counter == 1;
		}

		private bool can_reconnect
		{
			get
			{
				return this._remaining_reconnects > 0;
			}
		}

		/// <summary>
		/// Source name used in this class's own log calls.
		/// </summary>
		public string ClassName
		{
			get
			{
				return "MainFrameConnection";
			}
		}
	}
}
