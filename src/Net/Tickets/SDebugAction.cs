/*
 * A debug command record read and written through GNetMsgBase. R and W share one field order,
 * which is the wire layout: int access, a long timestamp, two ints, then command and parameters as
 * length-prefixed text.
 */
namespace Garvotia.SGS.Net.Tickets
{
    public class SDebugAction : INetStructure
    {
        public int access;
        public long timestamp;
        public int fake_ID;
        public int gamestate_ID;
        public string command;
        public string parameters;

        public void R(GNetMsgBase msg)
        {
            access = msg.RI();
            timestamp = msg.RBI();
            fake_ID = msg.RI();
            gamestate_ID = msg.RI();
            command = msg.RT();
            parameters = msg.RT();
        }

        public GNetMsgBase W(GNetMsgBase msg)
        {
            msg
            .WI(access)
            .WBI(timestamp)
            .WI(fake_ID)
            .WI(gamestate_ID)
            .WT(command)
            .WT(parameters);

            return msg;
        }
    }
}
