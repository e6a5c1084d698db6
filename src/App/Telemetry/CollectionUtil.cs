using System.Collections.Generic;

namespace App.Telemetry
{
	/// <summary>
	/// Null-safe list checks, the list counterparts of ArrayHelper's.
	/// </summary>
	public static class CollectionUtil
	{
		public static bool IsNullOrEmpty<T>(List<T> list) { return list == null || list.Count == 0; }
		public static bool A<T>(List<T> list) { return list == null || list.Count == 0; }
		public static bool HasItems<T>(List<T> list) { return list != null && list.Count > 0; }
		public static bool a<T>(List<T> list) { return list != null && list.Count > 0; }

		/// <summary>
		/// The count, 0 for null.
		/// </summary>
		public static int B<T>(List<T> list, bool logErrors = true)
		{
			if (list == null) {
				if (logErrors) { Log.NullArgument(null); }
				return 0;
			}
			return list.Count;
		}
	}
}
