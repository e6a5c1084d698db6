// Stand-in for AcTools.Numerics.Mat4x4, the 4x4 float matrix of an outside library that no
// package serves: the sixteen fields the ghost car file reads and writes, row by row.
namespace AcTools.Numerics
{
	public struct Mat4x4
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;
	}
}
