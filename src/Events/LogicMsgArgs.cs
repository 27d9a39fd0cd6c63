/*
 * Event arguments for a message id and its data, assembly-settable.
 */
using System;

namespace Garvotia.SGS.Events
{
    public class LogicMsgArgs :EventArgs
    {
        public string MessageId { get; internal set; }

        public string Data { get; internal set; }
    }
}
