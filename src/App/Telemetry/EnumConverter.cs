namespace App.Telemetry
{
	public static class EnumConverter
	{
		/// <summary>
		/// A count or flag sent as a signed byte: any value above 0 is true.
		/// </summary>
		public static bool A(sbyte value) { return value > 0; }
	}
}
