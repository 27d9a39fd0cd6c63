/*
 * Player record exchanged through GNetMsgBase, where the R and W order is the wire layout: three
 * ints, two length-prefixed strings, three ints and a uint. Both methods must change together, or
 * every later field is misread.
 */
namespace Garvotia.SGS.Net.Tickets
{
    public class SPlayerInfo : INetStructure
    {
        public int RID;
        public int ID;
        public int target_ID;
        public string target_location_ID;
        public string SID;
        public int unused;
        public int game_instance;
        public int access;
        public uint SInfo_addr_detected_by_server;

        public SPlayerInfo()
        {
            // Zero sets both strings to empty, so W can be called on a new record, since WT reads
            // each string's Length.
            Zero();
        }

        public void R(GNetMsgBase msg)
        {
            RID = msg.RI();
            ID = msg.RI();
            target_ID = msg.RI();
            target_location_ID = msg.RT();
            SID = msg.RT();
            // Read and written like every other field, so it holds its slot and keeps the later
            // fields aligned.
            unused = msg.RI();
            game_instance = msg.RI();
            access = msg.RI();
            SInfo_addr_detected_by_server = msg.RUI();
        }

        public GNetMsgBase W(GNetMsgBase msg)
        {
            msg
            .WI(RID)
            .WI(ID)
            .WI(target_ID)
            .WT(target_location_ID)
            .WT(SID);

            msg.WI(unused);
            msg.WI(game_instance);
            msg.WI(access);
            msg.WUI(SInfo_addr_detected_by_server);

            return msg;
        }

        public void Zero()
        {
            RID = 0;
            ID = 0;
            target_ID = 0;
            target_location_ID = "";
            SID = "";
            unused = 0;
            game_instance = 0;
            access = 0;
            SInfo_addr_detected_by_server = 0;
        }
    }
}
