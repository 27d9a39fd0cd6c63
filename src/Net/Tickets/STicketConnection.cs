/*
 * Connection ticket exchanged through GNetMsgBase. R and W share one field order, which is the
 * wire layout: two ints, two length-prefixed strings, an int, two uints and a ushort. Changing one
 * method without the other misreads every later field.
 */
namespace Garvotia.SGS.Net.Tickets
{
    public class STicketConnection : INetStructure
    {
        public int SAccess_ID;
        public int SAccess_target_ID;
        /// <summary>
        /// The strings start empty so W works before R; WT writes an empty string as a lone 0
        /// length.
        /// </summary>
        public string SAccess_target_location_ID = "";
        public string SAccess_SID = "";
        public int SAccess_Group_ID;
        public uint SClientHost_addr_detected_by_server;
        public uint SServerHost_server_addr_connected_by_client;
        public ushort SServerHost_server_port_connected_by_client;

        public STicketConnection()
        {
            // The group defaults to 1 for writing; R overwrites it.
            SAccess_Group_ID = 1;
        }

        public void R(GNetMsgBase msg)
        {
            SAccess_ID = msg.RI();
            SAccess_target_ID = msg.RI();
            SAccess_target_location_ID = msg.RT();
            SAccess_SID = msg.RT();
            SAccess_Group_ID = msg.RI();
            SClientHost_addr_detected_by_server = msg.RUI();
            SServerHost_server_addr_connected_by_client = msg.RUI();
            SServerHost_server_port_connected_by_client = msg.RUS();
        }

        public GNetMsgBase W(GNetMsgBase msg)
        {
            msg
            .WI(SAccess_ID)
            .WI(SAccess_target_ID)
            .WT(SAccess_target_location_ID)
            .WT(SAccess_SID)
            .WI(SAccess_Group_ID);
            msg.WUI(SClientHost_addr_detected_by_server);

            // The port is written with WUS and read with RUS, the only 16-bit field here.
            msg.WUI(SServerHost_server_addr_connected_by_client).WUS(SServerHost_server_port_connected_by_client);

            return msg;
        }
    }
}
