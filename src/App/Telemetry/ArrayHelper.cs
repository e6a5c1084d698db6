using App.Telemetry;

/// <summary>
/// Null-safe array checks. The copy functions are ArrayUtil's.
/// </summary>
public static class ArrayHelper
{
	public static bool IsNullOrEmpty<T>(T[] array, bool logErrors = true) { return array == null || array.Length == 0; }
	public static bool A<T>(T[] array, bool logErrors = true) { return array == null || array.Length == 0; }
	public static bool IsNotNullOrEmpty<T>(T[] array, bool logErrors = true) { return array != null && array.Length > 0; }
	public static bool a<T>(T[] array, bool logErrors = true) { return array != null && array.Length > 0; }

	/// <summary>
	/// True only for an array of length 0; a null array is logged and is not empty.
	/// </summary>
	public static bool IsEmpty<T>(T[] array, bool logErrors = true)
	{
		if (array == null) {
			if (logErrors) { Log.NullArgument(null); }
			return false;
		}
		return array.Length == 0;
	}

	/// <summary>
	/// The length, 0 for null.
	/// </summary>
	public static int GetLength<T>(T[] array, bool logErrors = true) { return array == null ? 0 : array.Length; }
	public static int B<T>(T[] array, bool logErrors = true) { return array == null ? 0 : array.Length; }

	/// <summary>
	/// The element at index, or 0 when the array is null or too short.
	/// </summary>
	public static float a(float[] array, int index, bool logNull, bool logRange)
	{
		if (array == null) {
			if (logNull) { Log.NullArgument(null); }
			return 0f;
		}
		if (index < 0 || index >= array.Length) {
			if (logRange) { Log.InvalidArgument(null); }
			return 0f;
		}
		return array[index];
	}
}
