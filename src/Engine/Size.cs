namespace Engine
{
	/// <summary>
	/// A float width and height.
	/// </summary>
	public struct Size
	{
		public float W;
		public float H;
	}
}
