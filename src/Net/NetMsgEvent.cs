/*
 * An Event carrying a message id, the message object and an optional parameter dictionary; only
 * the name is required, and the rest default to 0 or null.
 */
using System;
using System.Collections.Generic;

using Garvotia.SGS.Events;

namespace Garvotia.SGS.Net
{
    class NetMsgEvent: Event
    {
        public const string NEW_MESSAGE = "new_message";
        public const string MESSAGE_NOTIFY = "message_notify";

        public int Msgid;
        public GNetMsgBase Msg;
        public Dictionary<string, Object> Parameters;

        public NetMsgEvent(string name, int msgid = 0, GNetMsgBase msg = null, Dictionary<string, object> parameters = null)
            : base(name)
        {
            Msgid = msgid;
            Msg = msg;
            Parameters = parameters;
        }
    }
}
