using System;
using System.Globalization;

namespace App.Telemetry
{
	public static class TimeFormat
	{
		/// <summary>
		/// "HH:mm:ss.fff " - the time column of a log line.
		/// </summary>
		public static string ToLogString(ref DateTime time) { return time.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture); }
	}
}
