// Stand-in for two members of a patched Ionic.Zlib (DotNetZip) that CipherHelper calls and the DotNetZip
// 1.16.0 package does not offer: Ionic.Zlib.Extra.EnsureUsingCorrectVersion() and a public
// Ionic.Zlib.ZlibBaseStream.UncompressBuffer(byte[], Stream) (the package's ZlibBaseStream is internal, so
// this class of the same name does not clash with it). The rest of Ionic.Zlib is the package.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ionic.Zlib
{
	public static class Extra
	{
		private static bool checkedVersion;

		/// <summary>
		/// Throws when the Ionic.Zlib assembly loaded is not the version this program was built against.
		/// </summary>
		public static void EnsureUsingCorrectVersion()
		{
			if (checkedVersion) { return; }
			AssemblyName loaded = typeof(ZlibStream).Assembly.GetName();
			AssemblyName built = typeof(Extra).Assembly.GetReferencedAssemblies().FirstOrDefault(a => a.Name == loaded.Name);
			if (built != null && built.Version != loaded.Version)
			{
				throw new InvalidOperationException($"{loaded.Name} {loaded.Version} is loaded, {built.Version} is needed.");
			}
			checkedVersion = true;
		}
	}

	public static class ZlibBaseStream
	{
		/// <summary>
		/// Reads the decompressing stream to its end and returns what it gives; the stream is disposed.
		/// The compressed buffer is the one the stream reads from.
		/// </summary>
		public static byte[] UncompressBuffer(byte[] compressed, Stream decompressor)
		{
			byte[] working = new byte[1024];
			using (var output = new MemoryStream())
			{
				using (decompressor)
				{
					int n;
					while ((n = decompressor.Read(working, 0, working.Length)) != 0)
					{
						output.Write(working, 0, n);
					}
				}
				return output.ToArray();
			}
		}
	}
}
