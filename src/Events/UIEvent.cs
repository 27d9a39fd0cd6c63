/*
 * Event for the UI side, routed by Name; payload values go in the data dictionary.
 */
using System;
using System.Collections.Generic;

namespace Garvotia.SGS.Events
{
	internal class UIEvent : IEventClass
	{
		internal const string SOCKET_STATUS = "socket_status";
		internal const string CONNECTION_STATUS = "connection_status";
		internal const string GAME_LOGIC_MESSAGE = "game_logic_message";

        /// <summary>
        /// Keyed by string; "socket_status" events put their ESocketStatuses value under "status".
        /// </summary>
        internal Dictionary<string, object> data = new Dictionary<string, object>();

		internal Action DispatchAction { get; set; }

		public string Name { get; set; }

		internal UIEvent(string name)
		{
			this.Name = name;
		}
	}
}
