namespace Engine
{
	/// <summary>
	/// An integer point.
	/// </summary>
	public struct IVector2d
	{
		public int X;
		public int Y;
	}
}
