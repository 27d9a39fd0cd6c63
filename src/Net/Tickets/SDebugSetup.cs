/*
 * Debug setup record: two ints, then config and gamestate as length-prefixed text, with R and W in
 * matching order.
 */
namespace Garvotia.SGS.Net.Tickets
{
    public class SDebugSetup : INetStructure
    {
        public int fake_ID;
        public int gamestate_ID;
        public string config;
        public string gamestate;
        /// <summary>
        /// Only the IDs are set here; config and gamestate must be assigned before W, since WT
        /// reads their Length.
        /// </summary>
        public SDebugSetup()
        {
            fake_ID = gamestate_ID = 0;
        }

        public void R(GNetMsgBase msg)
        {
            fake_ID = msg.RI();
            gamestate_ID = msg.RI();
            config = msg.RT();
            gamestate = msg.RT();
        }

        public GNetMsgBase W(GNetMsgBase msg)
        {
            msg
            .WI(fake_ID)
            .WI(gamestate_ID)
            .WT(config)
            .WT(gamestate);

            return msg;
        }

    }
}
