using System;
using System.Diagnostics;

namespace App.Telemetry
{
	/// <summary>
	/// The part of the older logging API that Log has no counterpart for.
	/// </summary>
	public static class ErrorLog
	{
		/// <summary>
		/// Times a piece of work from its creation; Stop logs the time taken.
		/// </summary>
		public class LogSource
		{
			private readonly string name;
			private readonly string details;
			private readonly bool verbose;
			private readonly Stopwatch watch = Stopwatch.StartNew();

			public LogSource(string name, string details, bool verbose)
			{
				this.name = name;
				this.details = details;
				this.verbose = verbose;
			}

			public void Stop(string module, string caller, int count, string text)
			{
				watch.Stop();
				string line = string.Format("{0}{1}: {2} ({3} ms{4})", name, details == null ? "" : " " + details, text, watch.ElapsedMilliseconds, count > 0 ? ", " + count + " item(s)" : "");
				if (verbose) { Log.Trace(line); } else { Log.Print(line); }
			}
		}
	}
}
