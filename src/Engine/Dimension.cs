namespace Engine
{
	/// <summary>
	/// A float rectangle with X and Y at the top-left and W and H as the size. Setting Bottom,
	/// CenterX or CenterY moves the rectangle and keeps its size.
	/// </summary>
	public struct Dimension
	{
		#region Public Attributes
		public float X;
		public float Y;
		public float W;
		public float H;
		#endregion // Public Attributes

		#region Public Constructors
		public Dimension( float x, float y, float w, float h )
		{
			X = x;
			Y = y;
			W = w;
			H = h;
		}
		#endregion //Public Constructors

		#region Public Properties
		public float Left {
			get { return X; }
		}

		public float Right {
			get { return X + W; }
		}

		public float Top {
			get { return Y; }
		}

		public float Bottom {
			get { return Y + H; }
			set { Y = value - H; }
		}

		public float CenterX {
			get { return X + W / 2; }
			set { X = value - W / 2; }
		}

		public float CenterY {
			get { return Y + H / 2; }
			set { Y = value - H / 2; }
		}
		#endregion // Public Properties
	}
}
