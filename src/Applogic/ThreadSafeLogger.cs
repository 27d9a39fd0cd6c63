/*
 * Builds each log line from the current time and, when a source is given, its class name and the
 * calling thread's hash code, then prints it to every added channel while holding a lock on the
 * logger.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garvotia.SGS.Applogic
{
	public class ThreadSafeLogger : ILogger
	{
		private List<ILoggerChannel> channels = new List<ILoggerChannel>();

		public void AddChannel(ILoggerChannel channel)
		{
			this.channels.Add (channel);
		}

		public void Log(string message, ILoggerSource source = null)
		{
			lock (this) {
				if (this.channels.Count > 0) {
					var msg = string.Format ("[{0}]", DateTime.Now.ToString ("HH:mm:ss.fff"));
					if (source != null) {
						// The class tag is left-aligned and padded to 25 characters and the thread
						// hash to 5, so messages line up in columns.
						msg += string.Format ("{0,-25}{1, -5}", "[" + source.ClassName + "]", Thread.CurrentThread.GetHashCode ());
					}
					msg += " " + message;

					this.channels.ForEach ((ILoggerChannel channel) => {
						channel.Print (msg);
					});
				}
			}
		}
	}
}
