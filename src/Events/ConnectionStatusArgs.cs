/*
 * Event arguments carrying a connection status, a simpler status and a reason, settable only
 * inside the assembly.
 */
using System;
using Garvotia.SGS.Applogic;

namespace Garvotia.SGS.Events
{
    public class ConnectionStatusArgs : EventArgs
    {
        [Obsolete]public ConnectionStatuses Status { get; internal set; }

        public SimpleConnectionStatuses SimpleStatus { get; internal set; }

        public string Reason { get; internal set; }
    }
}
