/*
 * Logger contract: messages with an optional source, plus added output channels.
 */
namespace Garvotia.SGS.Applogic
{
	public interface ILogger
	{
		void Log(string message, ILoggerSource source = null);

		void AddChannel(ILoggerChannel channel);
	}
}
