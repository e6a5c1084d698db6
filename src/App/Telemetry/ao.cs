using System;

namespace App.Telemetry
{
	public static class ao
	{
		/// <summary>
		/// A time span for the log: "12.3 s", "4 min 05 s" or "2 h 07 min"; negative spans get a
		/// leading "-".
		/// </summary>
		public static string A(TimeSpan span)
		{
			string sign = span < TimeSpan.Zero ? "-" : "";
			span = span.Duration();
			if (span.TotalMinutes < 1) {
				return sign + span.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
			}
			if (span.TotalHours < 1) {
				return string.Format("{0}{1} min {2:D2} s", sign, (int)span.TotalMinutes, span.Seconds);
			}
			return string.Format("{0}{1} h {2:D2} min", sign, (int)span.TotalHours, span.Minutes);
		}
	}
}
