// Stand-in for the LZMA SDK's coder classes (7-Zip LZMA SDK, public domain: Compression.LZMA.Encoder and
// Decoder), under the names LzmaCodec uses: LzmaEncoder and LzmaDecoder with the SDK's members
// SetCoderProperties, WriteCoderProperties, Code and SetDecoderProperties. They also implement the SDK's
// interfaces that this code base holds renamed (IRecordWriter, IDataSink, IPacketEncoder, IBlockWriter,
// ITimeSink, PacketKind in CarSetups). The coding itself is SharpCompress's LZMA (LzmaStream, Decoder).
using System;
using System.IO;
using CarSetups;
using SharpCompress.Compressors.LZMA;

namespace App.Telemetry
{
	public class LzmaEncoder : IPacketEncoder, IRecordWriter, IDataSink
	{
		// SharpCompress's encoder takes the dictionary size, the fast bytes and the end marker; the other
		// settings are fixed there at these values (the SDK's defaults).
		private const int PosStateBits = 2, LitContextBits = 3, LitPosBits = 0, Algorithm = 2;
		private const string MatchFinder = "bt4";

		private int dictionarySize = 1 << 22;
		private int numFastBytes = 32;
		private bool writeEndMarker;

		/// <summary>Takes the settings by property id (PacketKind stands for the SDK's CoderPropID).</summary>
		public void SetCoderProperties(PacketKind[] propIDs, object[] properties)
		{
			for (int i = 0; i < propIDs.Length; i++)
			{
				object value = properties[i];
				switch ((int)propIDs[i])
				{
					case 1: dictionarySize = (int)value; break;   // DictionarySize
					case 8: numFastBytes = (int)value; break;     // NumFastBytes
					case 14: writeEndMarker = (bool)value; break; // EndMarker
					case 5: Require(value, PosStateBits); break;  // PosStateBits
					case 6: Require(value, LitContextBits); break; // LitContextBits
					case 7: Require(value, LitPosBits); break;    // LitPosBits
					case 12: Require(value, Algorithm); break;    // Algorithm
					case 9: Require(((string)value).ToLowerInvariant(), MatchFinder); break; // MatchFinder
					default: throw new ArgumentException("Unsupported LZMA property " + propIDs[i]);
				}
			}
		}

		private static void Require(object value, object supported)
		{
			if (!supported.Equals(value)) { throw new ArgumentException("Unsupported LZMA setting " + value); }
		}

		/// <summary>Writes the 5 property bytes of the LZMA header: lc/lp/pb, then the dictionary size.</summary>
		public void WriteCoderProperties(Stream outStream)
		{
			outStream.WriteByte((byte)((PosStateBits * 5 + LitPosBits) * 9 + LitContextBits));
			for (int i = 0; i < 4; i++) { outStream.WriteByte((byte)(dictionarySize >> (8 * i))); }
		}

		/// <summary>Compresses inStream (from its position to its end) onto outStream, without a header.</summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ITimeSink progress)
		{
			long start = outStream.Position, read = 0;
			var settings = new LzmaEncoderProperties(writeEndMarker, dictionarySize, numFastBytes);
			using (var lzma = new LzmaStream(settings, false, outStream))
			{
				var buffer = new byte[1 << 16];
				int n;
				while ((inSize < 0 || read < inSize) &&
					(n = inStream.Read(buffer, 0, inSize < 0 ? buffer.Length : (int)Math.Min(buffer.Length, inSize - read))) > 0)
				{
					lzma.Write(buffer, 0, n);
					read += n;
				}
			}
			progress?.SetRange(read, outStream.Position - start);
		}

		void IRecordWriter.WriteRecords(PacketKind[] kinds, object[] values) => SetCoderProperties(kinds, values);
		void IDataSink.Receive(Stream stream) => WriteCoderProperties(stream);
		void IPacketEncoder.Encode(Stream input, Stream output, long inputSize, long outputSize, ITimeSink progress) =>
			Code(input, output, inputSize, outputSize, progress);
	}

	public class LzmaDecoder : IPacketEncoder, IBlockWriter
	{
		private readonly Decoder decoder = new Decoder();

		/// <summary>Takes the 5 property bytes of the LZMA header.</summary>
		public void SetDecoderProperties(byte[] properties) => decoder.SetDecoderProperties(properties);

		/// <summary>Decompresses inSize bytes of inStream onto outStream; an outSize of -1 reads to the end marker.</summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ITimeSink progress)
		{
			decoder.Code(inStream, outStream, inSize, outSize, progress == null ? null : new Progress(progress));
		}

		void IBlockWriter.WriteBlock(byte[] data) => SetDecoderProperties(data);
		void IPacketEncoder.Encode(Stream input, Stream output, long inputSize, long outputSize, ITimeSink progress) =>
			Code(input, output, inputSize, outputSize, progress);

		private class Progress : ICodeProgress
		{
			private readonly ITimeSink sink;
			public Progress(ITimeSink sink) { this.sink = sink; }
			public void SetProgress(long inSize, long outSize) => sink.SetRange(inSize, outSize);
		}
	}
}
