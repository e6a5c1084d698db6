using System;
using System.IO;
using AcRaceMonitor;
using CarSetups;

namespace App.Telemetry
{
	public class LzmaCodec
	{
		/// <summary>
		/// Compress bytes with LZMA.
		/// </summary>
		/// <returns>Compressed bytes; null if there was a problem.</returns>
		public static byte[] Compress(byte[] bytes, bool showStats = false, bool useSimple = false)
		{
			if (bytes == null)
			{
				Log.Unexpected();
				return null;
			}

			// Simple mode always suppresses the statistics log, even if showStats was requested.
			if (useSimple) showStats = false;

			try
			{
				if (showStats)
				{
					byte[] result = CompressRaw(bytes);
					// Sizes use integer division, so 10240 bytes compressed to 2560 logs as 10 KB
					// to 2 KB, saving 100 - 256000/10240 = 75%.
					Log.Trace($"LZMA> Compressed from {bytes.Length / 1024} KB to {result.Length / 1024} KB ({(bytes.Length == 0 ? 0 : 100 - (result.Length * 100) / bytes.Length)}%).");
					return result;
				}
				else return CompressRaw(bytes);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// Decompress bytes with LZMA.
		/// </summary>
		/// <returns>Decompressed bytes; null if there was a problem.</returns>
		public static byte[] Decompress(byte[] bytes, bool showStats = false, bool useSimple = false)
		{
			if (bytes == null)
			{
				Log.Unexpected();
				return null;
			}

			if (useSimple) showStats = false;

			try
			{
				if (showStats)
				{
					byte[] result = DecompressRaw(bytes);
					// The percentage is the share of the output that the input saved: 2560 bytes
					// decompressing to 10240 also logs 75%.
					Log.Trace($"LZMA> Decompressed from {bytes.Length / 1024} KB to {result.Length / 1024} KB ({(result.Length == 0 ? 0 : 100 - (bytes.Length * 100) / result.Length)}%).");
					return result;
				}
				else return DecompressRaw(bytes);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// Compress file with LZMA.
		/// </summary>
		/// <param name="inputFilename">File exists.</param>
		/// <param name="outputFilename">File does not exist.</param>
		public static bool CompressFile(string inputFilename, string outputFilename)
		{
			if (StringHelper.IsEmpty(inputFilename) || StringHelper.IsEmpty(outputFilename))
			{
				Log.Unexpected();
				return false;
			}

			// Make sure input file exists
			if (!FileSystem.FileExists(inputFilename, true)) return false;

			try
			{
				CompressFileRaw(inputFilename, outputFilename);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return false;
			}
		}

		/// <summary>
		/// Decompress file with LZMA.
		/// </summary>
		/// <param name="inputFilename">File exists.</param>
		/// <param name="outputFilename">File does not exist.</param>
		public static bool DecompressFile(string inputFilename, string outputFilename)
		{
			if (StringHelper.IsEmpty(inputFilename) || StringHelper.IsEmpty(outputFilename))
			{
				Log.Unexpected();
				return false;
			}

			// Make sure input file exists
			if (!FileSystem.FileExists(inputFilename, true)) return false;

			try
			{
				DecompressFileRaw(inputFilename, outputFilename);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return false;
			}
		}

		/// <summary>
		/// Compress text with LZMA.
		/// </summary>
		/// <returns>A byte array; null if there was a problem.</returns>
		public static byte[] CompressText(string text, bool showStats = false, bool useSimple = false)
		{
			// Text is turned into bytes here; a null from the converter ends the call with null
			// before any compression.
			byte[] inBytes = ByteConverter.ToBytes(text, true);
			if (inBytes == null) return null;
			return LzmaCodec.Compress(inBytes, showStats, useSimple);
		}

		/// <summary>
		/// Decompress bytes with LZMA.
		/// </summary>
		/// <returns>A string; null if there was a problem.</returns>
		public static string DecompressText(byte[] inBytes, bool useUtf8 = true, bool showStats = false, bool useSimple = false)
		{
			if (inBytes == null)
			{
				Log.Unexpected();
				return null;
			}

			var outBytes = LzmaCodec.Decompress(inBytes, showStats, useSimple);
			if (outBytes == null) return null;
			return ByteConverter.ToText(outBytes, useUtf8);
		}

		// Compress a buffer with LZMA (properties and size header)
		private static byte[] CompressRaw(byte[] bytes)
		{
			// With the end marker stored, the size header is written as -1, and the decoder finds
			// the end of the data from the marker.
			bool eos = true; // true: end marker is stored in lzma file
			bool stdInMode = false;

			PacketKind[] properties;
			object[] values;
			GetCoderProperties(eos, false, out properties, out values);

			using (MemoryStream inStream = new MemoryStream(bytes))
			using (MemoryStream outStream = new MemoryStream())
			{
				var coder = new LzmaEncoder();
				coder.SetCoderProperties(properties, values);
				// The header is 5 property bytes followed by an 8-byte size, 13 bytes in all.
				// DecompressRaw reads it back in the same order, so both sides must change
				// together.
				coder.WriteCoderProperties(outStream);
				Int64 fileSize;
				if (eos || stdInMode) fileSize = -1;
				else fileSize = inStream.Length;
				// The size is written least significant byte first; -1 becomes eight 0xFF bytes.
				for (Int32 i = 0; i < 8; i++) outStream.WriteByte((Byte)(fileSize >> (8 * i)));
				coder.Code(inStream, outStream, -1, -1, null);

				return outStream.ToArray();
			}
		}

		// Decompress a buffer with LZMA
		private static byte[] DecompressRaw(byte[] bytes)
		{
			using (MemoryStream newInStream = new MemoryStream(bytes))
			using (MemoryStream outStream = new MemoryStream())
			{
				var decoder = new LzmaDecoder();

				var properties = new Byte[5];
				// A buffer shorter than the 5 property bytes throws, and Decompress turns that
				// into a null result.
				if (newInStream.Read(properties, 0, 5) != 5) throw new Exception("input .lzma is too short");
				decoder.SetDecoderProperties(properties);

				long outSize = 0;
				for (int i = 0; i < 8; i++)
				{
					int v = newInStream.ReadByte();
					if (v < 0) throw (new Exception("Can't Read 1"));
					// This rebuilds the little-endian size that CompressRaw wrote; -1 tells the
					// decoder to stop at the end marker.
					outSize |= ((long)(byte)v) << (8 * i);
				}
				// Everything after the 13-byte header is compressed payload.
				long compressedSize = newInStream.Length - newInStream.Position;
				decoder.Code(newInStream, outStream, compressedSize, outSize, null);

				return outStream.ToArray();
			}
		}

		// Compress a file with LZMA (properties and size header)
		private static void CompressFileRaw(string inputFilename, string outputFilename)
		{
			bool eos = true; // true: end marker is stored in lzma file
			bool stdInMode = false;

			PacketKind[] properties;
			object[] values;
			GetCoderProperties(eos, false, out properties, out values);

			using (FileStream inStream = new FileStream(inputFilename, FileMode.Open, FileAccess.Read))
			using (FileStream outStream = new FileStream(outputFilename, FileMode.Create))
			{
				var coder = new LzmaEncoder();
				coder.SetCoderProperties(properties, values);
				coder.WriteCoderProperties(outStream);
				Int64 fileSize;
				if (eos || stdInMode) fileSize = -1;
				else fileSize = inStream.Length;
				for (Int32 i = 0; i < 8; i++) outStream.WriteByte((Byte)(fileSize >> (8 * i)));
				coder.Code(inStream, outStream, -1, -1, null);
			}
		}

		// Decompress a file with LZMA
		private static void DecompressFileRaw(string inputFilename, string outputFilename)
		{
			using (FileStream inStream = new FileStream(inputFilename, FileMode.Open, FileAccess.Read))
			using (FileStream outStream = new FileStream(outputFilename, FileMode.Create))
			{
				var decoder = new LzmaDecoder();

				var properties = new Byte[5];
				// This is the same header layout as the buffer path, read from the file stream.
				if (inStream.Read(properties, 0, 5) != 5) throw new Exception("input .lzma is too short");
				decoder.SetDecoderProperties(properties);

				long outSize = 0;
				for (int i = 0; i < 8; i++)
				{
					int v = inStream.ReadByte();
					if (v < 0) throw (new Exception("Can't Read 1"));
					outSize |= ((long)(byte)v) << (8 * i);
				}
				long compressedSize = inStream.Length - inStream.Position;
				decoder.Code(inStream, outStream, compressedSize, outSize, null);
			}
		}

		// Coder properties shared by buffer and file compression
		private static void GetCoderProperties(bool eos, bool for32BitData, out PacketKind[] properties, out object[] values)
		{
			// The dictionary is 1 << 23 bytes, that is 8 MiB.
			Int32 dictionary = 1 << 23;
			Int32 posStateBits = 2;
			Int32 literalContextBits = 3; // for normal files
			Int32 literalPosStateBits = 0;
			Int32 algorithm = 2;
			Int32 numFastBytes = 128;
			// Every caller shown passes false, so these 32-bit settings are never applied here.
			if (for32BitData)
			{
				literalContextBits = 3;
				literalPosStateBits = 2;
			}
			string mf = "bt4";

			// Properties and values are matched by position: the eight entries here line up
			// one-to-one with the eight values below.
			properties = new PacketKind[]
			{
				PacketKind.IdleLegacy,
				PacketKind.StopLegacy,
				PacketKind.Pause,
				PacketKind.PauseLegacy,
				PacketKind.Status,
				PacketKind.Resume,
				PacketKind.ResumeLegacy,
				PacketKind.Error,
			};
			values = new object[] { dictionary, posStateBits, literalContextBits, literalPosStateBits, algorithm, numFastBytes, mf, eos };
		}
	}
}
