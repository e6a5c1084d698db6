/*
 * Reads a whole file asynchronously as bytes or as text lines, opening it read-only with shared
 * reading and awaiting without resuming on the caller's context.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Engine
{
	/// <summary>
	/// Asynchronous whole-file reads (the framework's File class has none). Like File.ReadAll*,
	/// they throw when the file cannot be read.
	/// </summary>
	public static class FileEx
	{
		public static async Task<byte[]> ReadAllBytesAsync(string path)
		{
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
			{
				// The buffer is sized once from the length at open time, so bytes appended later
				// are not read.
				var bytes = new byte[stream.Length];
				int offset = 0;
				while (offset < bytes.Length)
				{
					int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset).ConfigureAwait(false);
					// A zero read before the buffer fills means the file shrank, so an incomplete
					// array is never returned.
					if (read == 0) { throw new EndOfStreamException(path); }
					offset += read;
				}
				return bytes;
			}
		}

		public static async Task<string[]> ReadAllLinesAsync(string path)
		{
			var lines = new List<string>();
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
			using (var reader = new StreamReader(stream, Encoding.UTF8, true))
			{
				string line;
				// An empty file yields an empty array; a byte-order mark overrides the UTF-8
				// default.
				while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
				{
					lines.Add(line);
				}
			}
			return lines.ToArray();
		}
	}
}
