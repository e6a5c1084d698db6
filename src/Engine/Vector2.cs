namespace Engine
{
	/// <summary>
	/// A float point or offset.
	/// </summary>
	public struct Vector2
	{
		public float X;
		public float Y;
	}
}
