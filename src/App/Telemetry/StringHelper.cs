using System;

namespace App.Telemetry
{
	/// <summary>
	/// Null-safe string checks. Empty means null or ""; text that is only white space is blank
	/// but not empty.
	/// </summary>
	public static class StringHelper
	{
		public static bool IsNullOrEmpty(string s) { return string.IsNullOrEmpty(s); }
		public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }
		public static bool A(string s) { return string.IsNullOrEmpty(s); }
		public static bool IsNotEmpty(string s) { return !string.IsNullOrEmpty(s); }
		public static bool HasText(string s) { return !string.IsNullOrEmpty(s); }
		public static bool a(string s) { return !string.IsNullOrEmpty(s); }
		public static bool IsBlank(string s) { return string.IsNullOrWhiteSpace(s); }

		/// <summary>
		/// Null for display: a null string becomes "".
		/// </summary>
		public static string b(string s) { return s ?? ""; }

		/// <summary>
		/// The length, 0 for null.
		/// </summary>
		public static int B(string s) { return s == null ? 0 : s.Length; }

		/// <summary>
		/// Exact (ordinal) equality; two nulls are equal, null and "" are not.
		/// </summary>
		public static bool AreEqual(string s1, string s2) { return string.Equals(s1, s2, StringComparison.Ordinal); }
		public static bool A(string s1, string s2) { return string.Equals(s1, s2, StringComparison.Ordinal); }

		/// <summary>
		/// Equality that ignores case; two nulls are equal.
		/// </summary>
		public static bool Matches(string s1, string s2) { return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase); }
		public static bool EqualsIgnoreCase(string s1, string s2) { return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase); }
		public static bool SameText(string s1, string s2) { return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase); }
		public static bool B(string s1, string s2) { return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase); }

		/// <summary>
		/// Like SameText, but null and "" count as the same missing value.
		/// </summary>
		public static bool SameOptional(string s1, string s2) { return SameText(s1 ?? "", s2 ?? ""); }

		/// <summary>
		/// Ordinal order; null sorts before any string.
		/// </summary>
		public static int Compare(string s1, string s2) { return string.CompareOrdinal(s1, s2); }
	}
}
