using System;

namespace App.Telemetry
{
	public static class MathHelper
	{
		/// <summary>
		/// Rounds to the nearest whole number, halves away from zero.
		/// </summary>
		public static float Round(float value) { return (float)Math.Round(value, MidpointRounding.AwayFromZero); }
		public static int a(float value) { return (int)Math.Round(value, MidpointRounding.AwayFromZero); }

		public static float A(float value) { return Math.Abs(value); }

		/// <summary>
		/// Where value lies between min (0) and max (1); not clamped. Equal bounds give 0.
		/// </summary>
		public static float InverseLerp(float min, float max, float value)
		{
			if (max == min) { return 0f; }
			return (value - min) / (max - min);
		}
	}
}
