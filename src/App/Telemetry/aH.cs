namespace App.Telemetry
{
	public static class aH
	{
		/// <summary>
		/// Text for a column of the given width: padded with spaces on the right when pad is set,
		/// cut to the width when clip is set. Null gives an empty column.
		/// </summary>
		public static string A(string text, int width, bool pad, bool clip)
		{
			text = StringHelper.b(text);
			if (clip && text.Length > width) {
				text = text.Substring(0, width);
			}
			if (pad && text.Length < width) {
				text = text.PadRight(width);
			}
			return text;
		}
	}
}
