/*
 * Declares two int-backed enums that pair values with alternates, and IUIntBuffer, which extends
 * IStreamSource with quad writes, block reads and skipping.
 */
namespace AcRaceMonitor
{
	public enum GearState
	{
		Reverse = -1,
		Neutral = 0,
		First = 1,
		FirstAlt = 2,
		Second = 3,
		SecondAlt = 4,
		Third = 5,
		ThirdAlt = 6
	}
	public enum TyreState
	{
		Off = 0,
		On = 1,
		OnAlt = 2,
		Unknown = 3
	}
	internal interface IUIntBuffer : global::CarSetups.IStreamSource
	{
		void WriteQuad(uint first, uint second, uint third, uint fourth);
		uint ReadBlock(uint[] values);
		void Skip(uint count);
	}
}
