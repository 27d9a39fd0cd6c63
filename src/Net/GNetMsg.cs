/*
 * Adds the protocol's numeric codes to GNetMsgBase: dialog kinds, commands, resource ids and the
 * IGM_* message types, plus a table of message-type names. The type is the int written right after
 * a message's size header. GNetMsgBase.A looks that type up in msg_names_static to log outgoing
 * messages by name; types missing from the table are sent without a log line.
 */
using System.Collections.Generic;

using Garvotia.SGS.Applogic;

namespace Garvotia.SGS.Net
{
  public class GNetMsg : GNetMsgBase
  {
    public GNetMsg(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// DLG_END is a separate bit above the power-of-two base kinds, so adding it equals OR-ing it
    /// on, e.g. DLG_ERROR_END = 4 + 0x80 = 0x84.
    /// </summary>
    public const int DLG_END = 0x80;
    public const int DLG_INFO = 1;
    public const int DLG_WARNING = 2;
    public const int DLG_ERROR = 4;
    public const int DLG_TIMEOUT = 8;
    public const int DLG_ERROR_VERSION = 16;
    public const int DLG_ROOM_LIST = 32;
    public const int DLG_INFO_END = DLG_INFO + DLG_END;
    public const int DLG_WARNING_END = DLG_WARNING + DLG_END;
    public const int DLG_ERROR_END = DLG_ERROR + DLG_END;
    public const int DLG_TIMEOUT_END = DLG_TIMEOUT + DLG_END;
    public const int DLG_ERROR_VERSION_END = DLG_ERROR_VERSION + DLG_END;
    public const int DLG_DATA_GAME_CHIPS_TOO_LOW = -1;
    public const int EACMD_CHANGE_STATE = 0;
    public const int EACMD_DISCONNECT_RID = 1;
    public const int EUCMD_CHANGE_PLAYERS_INFO_ON_TABLE = 14;
    /// <summary>
    /// The groups below reuse values, e.g. RESID_FRIENDS and RESID_ADD are both 0, so a value has
    /// meaning only within its own field.
    /// </summary>
    public const int IREJECT_SINGLE = 0;
    public const int RESID_FRIENDS = 0;
    public const int RESID_ENEMIES = 1;
    public const int RESID_ADD = 0;
    public const int RESID_DELETE = 1;
    /// <summary>
    /// Message types run from 1 to 19 without gaps. A new type needs an entry in msg_names_static
    /// to be logged by name.
    /// </summary>
    public const int IGM_CONNECT = 1;
    public const int IGM_ACCEPT = 2;
    public const int IGM_ACCEPT_ERROR = 3;
    public const int IGM_SECRET = 4;
    public const int IGM_PING = 5;
    public const int IGM_DISCONNECT = 6;
    public const int IGM_ACCESS = 7;
    public const int IGM_CONNECTION_CLOSE = 8;
    public const int IGM_CONNECTION_REJECT = 9;
    public const int IGM_CONNECTION_ACCEPT = 10;
    public const int IGM_MESSAGE_DIALOG = 11;
    public const int IGM_SESSION = 12;
    public const int IGM_REGISTRATION_END = 13;
    public const int IGM_COMPRESSED_MESSAGE = 14;
    public const int IGM_GAME_LOGIC_MESSAGE = 15;
    public const int IGM_GAME_DEBUG_SETUP = 16;
    public const int IGM_GAME_DEBUG_MESSAGE = 17;
    public const int IGM_CONNECTION_RETRY = 18;
    public const int IGM_SET_SOCKET_INACTIVITY_TIMEOUT = 19;


    /// <summary>
    /// Keyed by type value; each string repeats the constant's name.
    /// </summary>
    public static Dictionary<int, string> msg_names_static = new Dictionary<int, string>{
            {IGM_CONNECT,"IGM_CONNECT"},
            {IGM_ACCEPT,"IGM_ACCEPT"},
            {IGM_ACCEPT_ERROR,"IGM_ACCEPT_ERROR"},
            {IGM_SECRET,"IGM_SECRET"},
            {IGM_PING,"IGM_PING"},
            {IGM_DISCONNECT,"IGM_DISCONNECT"},
            {IGM_ACCESS,"IGM_ACCESS"},
            {IGM_CONNECTION_CLOSE,"IGM_CONNECTION_CLOSE"},
            {IGM_CONNECTION_REJECT,"IGM_CONNECTION_REJECT"},
            {IGM_CONNECTION_ACCEPT,"IGM_CONNECTION_ACCEPT"},
            {IGM_MESSAGE_DIALOG,"IGM_MESSAGE_DIALOG"},
            {IGM_SESSION,"IGM_SESSION"},
            {IGM_REGISTRATION_END,"IGM_REGISTRATION_END"},
            {IGM_COMPRESSED_MESSAGE,"IGM_COMPRESSED_MESSAGE"},
            {IGM_GAME_LOGIC_MESSAGE,"IGM_GAME_LOGIC_MESSAGE"},
            {IGM_GAME_DEBUG_SETUP,"IGM_GAME_DEBUG_SETUP"},
            {IGM_GAME_DEBUG_MESSAGE,"IGM_GAME_DEBUG_MESSAGE"},
            {IGM_CONNECTION_RETRY,"IGM_CONNECTION_RETRY"},
            {IGM_SET_SOCKET_INACTIVITY_TIMEOUT,"IGM_SET_SOCKET_INACTIVITY_TIMEOUT"}
        };
  }
}
