using System;

namespace Common
{
	/// <summary>
	/// Measures elapsed time.
	/// </summary>
	public class Timer
	{
		protected DateTime StartTime;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Timer"/> class.
		/// </summary>
		public Timer()
		{
			Start();
		}
		
		/// <summary>
		/// Start / Restart the timer.
		/// </summary>
		public void Start()
		{
			// Local wall-clock time is used, so a clock change while timing will skew the result.
			StartTime = DateTime.Now;
		}
		
		/// <summary>
		/// Returns the elapsed time.
		/// </summary>
		public TimeSpan Elapsed()
		{
			return DateTime.Now - StartTime;
		}
		
		/// <summary>
		/// Prints the amount of elapsed time to the screen, preceeded by a given prefix
		/// </summary>
		/// <param name="prefix">Prefix.</param>
		public void PrintElapsed(string prefix)
		{
			TimeSpan elapsed = Elapsed();
			// Days are not printed, so a run longer than 24 hours shows only the remainder.
			string str_time = String.Format("{0:00}:{1:00}:{2:00}.{3:000}",elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds);
			Logger.Notice(prefix + " took " + str_time + ".");
		}
	}
}
