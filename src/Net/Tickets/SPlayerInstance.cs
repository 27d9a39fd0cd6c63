/*
 * Player-instance record: R and W both use user_id, gamestate_ID, then location_ID as
 * length-prefixed text.
 */
namespace Garvotia.SGS.Net.Tickets
{
    public class SPlayerInstance : INetStructure
    {
        public int user_id;
        public int gamestate_ID;
        public string location_ID;

        public SPlayerInstance()
        {
            // Zeroing here leaves location_ID empty rather than null, so a new record can be
            // written at once.
            Zero();
        }

        public void Zero()
        {
            user_id = 0;
            gamestate_ID = 0;
            location_ID = "";
        }

        public void R(GNetMsgBase msg)
        {
            user_id = msg.RI();
            gamestate_ID = msg.RI();
            location_ID = msg.RT();
        }

        public GNetMsgBase W(GNetMsgBase msg)
        {
            msg.WI(user_id).WI(gamestate_ID).WT(location_ID);
            return msg;
        }
    }
}
