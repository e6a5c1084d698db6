using System.Text;

namespace App.Telemetry
{
	/// <summary>
	/// Text to bytes and back, as UTF-8 or as ASCII.
	/// </summary>
	public static class ByteConverter
	{
		public static byte[] ToBytes(string text, bool useUtf8)
		{
			if (text == null) { return null; }
			return useUtf8 ? Encoding.UTF8.GetBytes(text) : Encoding.ASCII.GetBytes(text);
		}
		public static string ToText(byte[] bytes, bool useUtf8)
		{
			if (bytes == null) { return null; }
			return useUtf8 ? Encoding.UTF8.GetString(bytes) : Encoding.ASCII.GetString(bytes);
		}
	}
}
