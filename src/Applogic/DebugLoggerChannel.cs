/*
 * Logger channel that writes each message to the console while Enabled is true, which the
 * constructor sets.
 */
using System;

namespace Garvotia.SGS.Applogic
{
    public class DebugLoggerChannel : ILoggerChannel
    {
        public bool Enabled {get; set;}

        public DebugLoggerChannel()
        {
            Enabled = true;
        }

        public void Print(string msg)
        {
            if (Enabled)
                Console.WriteLine (msg);
        }
	}
}
