/*
 * String event names for network-layer status, carried in Name; TCPSocketThread dispatches it with
 * Name set to INIT, PARSE, ERROR_STATUS or DESTROY.
 */
using System;

using Garvotia.SGS.Events;

namespace Garvotia.SGS.Net
{
    public class NetLayerEvent : IEventClass
    {
        public const String INIT = "OnInit";
        public const String PING_STATUS = "OnPingStatus";
        public const String CONNECTION_STATUS = "OnConnectionStatus";
        public const String ERROR_STATUS = "OnErrorStatus";
        public const String DESTROY = "OnDestroy";
        public const String PARSE = "OnParse";
        public const String HANDSHAKE_TIMED_OUT = "OnHandshakeTimedOut";

        public String Name { get; set; }
    }
}
