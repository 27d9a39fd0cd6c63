/*
 * Public client surface: Init takes the host, comma-separated ports, player, target and sid, and
 * events report logic messages and connection changes. The two Init overloads differ in naming the
 * target by location string or by gamestate number. Reconnecting is off by default, the socket
 * inactivity timeout defaults to 10000, and OnConnectionStatusChanged is marked Obsolete.
 */
using Garvotia.SGS.Events;
using System;

namespace Garvotia.SGS
{
	public interface ISocialClient
	{
		event EventHandler<LogicMsgArgs> OnLogicMessageRecived;

		[Obsolete]
		event EventHandler<ConnectionStatusArgs> OnConnectionStatusChanged;

		event EventHandler<ConnectionStatusArgs> OnConnect;

		event EventHandler<ConnectionStatusArgs> OnDisconnect;

		event EventHandler<ConnectionStatusArgs> OnReconnectionBegin;

		event EventHandler<ConnectionStatusArgs> OnReconnectionSuccess;

		event EventHandler<ConnectionStatusArgs> OnReconnectionTimeout;

		string Version
		{
			get;
		}

		void Init(string host, string ports, int player_id, string target_location_id, string sid, int group_id = 1, bool reconnectable = false, uint socketInactivityTimoutMsec = 10000u);

		void Init(string host, string ports, int player_id, int target_gamestate_id, string sid, int group_id = 1, bool reconnectable = false, uint socketInactivityTimoutMsec = 10000u);

		void Disconnect();

		void SendLogicMessage(string msg_id, string parameters);
	}
}
