namespace App.Telemetry
{
	/// <summary>
	/// Booleans in log text.
	/// </summary>
	public static class BoolText
	{
		public static string b(bool value) { return value ? "True" : "False"; }
		public static string B(bool value) { return value ? "Yes" : "No"; }
	}
}
