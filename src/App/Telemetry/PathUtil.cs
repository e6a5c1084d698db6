namespace App.Telemetry
{
	/// <summary>
	/// Path text helpers. Both '/' and '\' count as separators.
	/// </summary>
	public static class PathUtil
	{
		/// <summary>
		/// Uses '/' throughout and drops trailing separators: "C:\a\b\" becomes "C:/a/b".
		/// </summary>
		public static string Normalize(string path)
		{
			if (path == null) { return null; }
			string normalized = path.Replace('\\', '/');
			while (normalized.Length > 1 && normalized.EndsWith("/")) {
				normalized = normalized.Substring(0, normalized.Length - 1);
			}
			return normalized;
		}
		public static string B(string path) { return Normalize(path); }

		/// <summary>
		/// The part after the last separator.
		/// </summary>
		public static string GetFileName(string path)
		{
			if (path == null) { return null; }
			int index = path.LastIndexOfAny(new[] { '/', '\\' });
			return index < 0 ? path : path.Substring(index + 1);
		}
	}

	public static class PathChars
	{
		public static bool IsSeparator(char c) { return c == '/' || c == '\\'; }
	}
}
