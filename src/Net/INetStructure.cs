/*
 * Structure with R and W methods taking a GNetMsgBase; W returns one.
 */
namespace Garvotia.SGS.Net
{
    public interface INetStructure
    {
        void R(GNetMsgBase msg);

        GNetMsgBase W(GNetMsgBase msg);
    }
}
