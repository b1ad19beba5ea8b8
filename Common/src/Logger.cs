using System;

namespace Common
{
	/// <summary>
	/// Logger interface.
	/// Default implementation uses stderr to output messages.
	/// </summary>
	public static class Logger
	{
	
		/// <summary>
		/// Outputs a notice.
		/// </summary>
		/// <param name="message">Message.</param>
		public static void Notice(string message)
		{
			// All levels go to stderr, so messages never mix with data written to stdout.
			Console.Error.WriteLine("Notice: " + message);
		}
		
		/// <summary>
		/// Outputs a warning.
		/// </summary>
		/// <param name="message">Message.</param>
		public static void Warning(string message)
		{
			Console.Error.WriteLine("Warning: " + message);
		}
		
		/// <summary>
		/// Outputs a message signaling an error.
		/// </summary>
		/// <param name="message">Message.</param>
		public static void Error(string message)
		{
			// This only writes a message; it does not throw or stop the program.
			Console.Error.WriteLine("Error: " + message);
		}
		
		/// <summary>
		/// Debug - this message associated with debugging
		/// </summary>
		/// <param name="message">Message.</param>
		public static void Debug(string message)
		{
			Console.Error.WriteLine("Debug: " + message);
		}
	}
}
