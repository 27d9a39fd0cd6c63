/*
 * Output target for log text that can be switched on or off.
 */
namespace Garvotia.SGS.Applogic
{
	public interface ILoggerChannel
	{
		bool Enabled { get; set; }
		void Print(string msg);
	}
}
