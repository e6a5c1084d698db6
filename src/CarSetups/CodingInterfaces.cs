/*
 * Declares contracts and small enums: sinks for time ranges, stream data, records and blocks; an
 * encoder taking input and output streams with their sizes and a progress sink; and the internal
 * IStreamSource. PacketFormat, EncodingMode and ChannelState are byte-backed, so each fits in one
 * byte.
 */
namespace CarSetups
{
	public interface ITimeSink
	{
		void SetRange(long start, long end);
	}
	/// <summary>
	/// Each kind except Error is paired with a Legacy value directly after it.
	/// </summary>
	public enum PacketKind
	{
		Idle = 0,
		IdleLegacy = 1,
		Start = 2,
		StartLegacy = 3,
		Stop = 4,
		StopLegacy = 5,
		Pause = 6,
		PauseLegacy = 7,
		Resume = 8,
		ResumeLegacy = 9,
		Reset = 10,
		ResetLegacy = 11,
		Status = 12,
		StatusLegacy = 13,
		Error = 14
	}
	public interface IDataSink
	{
		void Receive(global::System.IO.Stream stream);
	}
	internal interface IStreamSource
	{
		void ReadFrom(global::System.IO.Stream stream);
		void Open();
		void Close();
		byte ReadByte(int index);
		uint ReadUInt(int index, uint distance, uint limit);
		uint GetLength();
	}
	public enum PacketFormat : byte
	{
		None = 0,
		Basic = 1,
		Extended = 2,
		Full = 3
	}
	public enum EncodingMode : byte
	{
		Default = 0,
		Compact = 1,
		Wide = 2,
		Fixed = 3
	}
	public interface IPacketEncoder
	{
		void Encode(global::System.IO.Stream input, global::System.IO.Stream output, long inputSize, long outputSize, ITimeSink progress);
	}
	public interface IRecordWriter
	{
		void WriteRecords(PacketKind[] kinds, object[] values);
	}
	public interface IBlockWriter
	{
		void WriteBlock(byte[] data);
	}
	public enum ChannelState : byte
	{
		Closed = 0,
		Open = 1
	}
}
