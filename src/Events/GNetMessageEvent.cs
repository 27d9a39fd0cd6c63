/*
 * Event wrapping a GNetMsgBase; its Name, such as the two chunk-ready constants, selects which
 * listeners receive it.
 */
using Garvotia.SGS.Net;

namespace Garvotia.SGS.Events
{
    public class GNetMessageEvent : IEventClass
    {
        public const string OUT_CHUNK_READY = "GNetMsgBaseOutChunkReady";
        public const string IN_CHUNK_READY = "GNetMsgBaseInChunkReady";

        public string Name{ get; set; }
        public GNetMsgBase Msg;

        public GNetMessageEvent (string name, GNetMsgBase Msg)
        {
            this.Name = name;
            this.Msg = Msg;
        }
    }
}
