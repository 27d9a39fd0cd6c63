using System;
using System.Timers;

namespace Garvotia.SGS.Applogic
{
	//
	// Summary:
	//     Component that is responsible to check for inactivity of player and fires events.
	public class InactivityDetector : IDisposable
	{
		#region Events
		//
		// Summary:
		//     Event that is fired when no effective user interaction happens so the player is
		//     considered inactive.
		public event EventHandler InactivityDetected;
		//
		// Summary:
		//     Event that is fired when an effective user interaction happens so the player
		//     is considered active.
		public event EventHandler ActivityResumeDetected;
		#endregion

		/// <summary>
		/// When false, ticks do nothing at all, so no state changes or events occur while the timer
		/// keeps running.
		/// </summary>
		public ThreadSafeValue<bool> ShouldCheck = new ThreadSafeValue<bool>(true);

		//
		// Summary:
		//     Constructs a new InactivityDetector.
		//
		// Parameters:
		//   inactivtyThresholdSecs:
		//     The seconds after which the player must be considered inactive, since the last
		//     activity tick.
		public InactivityDetector(int inactivtyThresholdSecs = 60)
		{
			this.inactivtyThreshold = TimeSpan.FromSeconds(inactivtyThresholdSecs);
			// Polls once per second, so detection can trail the threshold by up to a second.
			// Elapsed runs on a thread-pool thread.
			this.timer = new Timer(1000.0);
			this.timer.Elapsed += new ElapsedEventHandler(this.TimerElapsed);
		}

		//
		// Summary:
		//     Finalizer of this object.
		~InactivityDetector()
		{
			this.Dispose();
		}

		//
		// Summary:
		//     Disposes this object's resources.
		public void Dispose()
		{
			this.timer.Stop();
			this.timer.Dispose();
		}

		//
		// Summary:
		//     Starts the inactivity detector.
		public void Start()
		{
			// Begins a fresh idle period.
			this.lastActivityTickTimestamp.Value = DateTime.Now;
			this.timer.Start();
			this.isActive.Value = true;
		}

		//
		// Summary:
		//     Stops the inactivity detector.
		public void Stop()
		{
			this.timer.Stop();
			this.isActive.Value = false;
		}

		//
		// Summary:
		//     Updates the activity timestamp of this component, prolonging the activy timer.
		public void ActivityTick()
		{
			this.lastActivityTickTimestamp.Value = DateTime.Now;
		}

		// Summary:
		//     Check if the player is considered active, at a specified time.
		//
		// Parameters:
		//   now:
		//     The time of the check.
		//
		// Returns:
		//     True if the player is considered active at time now, false otherwise.
		private bool CheckIsActive(DateTime now)
		{
			// Inclusive bound: with the default 60 seconds, a gap of exactly 60 seconds already
			// counts as inactive.
			if (now - this.lastActivityTickTimestamp.Value >= this.inactivtyThreshold)
			{
				return false;
			}
			return true;
		}
		// Private members
		private readonly TimeSpan inactivtyThreshold;
		private Timer timer;
		private ThreadSafeValue<DateTime> lastActivityTickTimestamp = new ThreadSafeValue<DateTime>(DateTime.Now);
		private ThreadSafeValue<bool> isActive = new ThreadSafeValue<bool>(true);

		private void TimerElapsed(object sender, ElapsedEventArgs e)
		{
			if (this.ShouldCheck.Value)
			{
				// The state flips to inactive only while a handler is subscribed. With none,
				// isActive stays true.
				if (this.isActive.Value && !this.CheckIsActive(DateTime.Now) && this.InactivityDetected != null)
				{
					this.isActive.Value = false;
					this.InactivityDetected(this, null);
				}
				else if (!this.isActive.Value && this.CheckIsActive(DateTime.Now))
				{
					// The state returns to active whether or not a resume handler is subscribed.
					this.isActive.Value = true;
					if (this.ActivityResumeDetected != null)
					{
						this.ActivityResumeDetected(this, null);
					}
				}
			}
		}
	}
}
