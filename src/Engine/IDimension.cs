/*
 * An integer rectangle made of a top-left position and a size, with mutators, edge and center
 * getters, a conversion to the float Dimension and a text form.
 */
using CarSetups;

namespace Engine
{
	public struct IDimension
	{
		#region Public Attributes
		public int X;
		public int Y;
		public int W;
		public int H;
		#endregion // Public Attributes

		#region Public Constructors
		public IDimension( int x, int y, int w, int h )
		{
			X = x;
			Y = y;
			W = w;
			H = h;
		}

		public IDimension( in IDimension d )
		{
			X = d.X;
			Y = d.Y;
			W = d.W;
			H = d.H;
		}
		#endregion //Public Constructors

		#region Public Functions
		public void CopyFrom( in IDimension d )
		{
			X = d.X;
			Y = d.Y;
			W = d.W;
			H = d.H;
		}

		public void Set( int x, int y, int w, int h )
		{
			X = x;
			Y = y;
			W = w;
			H = h;
		}

		public void Reset()
		{
			X = 0;
			Y = 0;
			W = 0;
			H = 0;
		}

		public Dimension ToDimension()
		{
			return new Dimension( X, Y, W, H );
		}
		#endregion // Public Functions

		#region Public Properties
		/// <summary>
		/// The derived getters are excluded from Json.NET serialization, so only X, Y, W and H are
		/// written.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public int Left {
			get { return X; }
		}

		[Newtonsoft.Json.JsonIgnore]
		public int Right {
			get { return X + W; }
		}

		[Newtonsoft.Json.JsonIgnore]
		public int Top {
			get { return Y; }
		}

		[Newtonsoft.Json.JsonIgnore]
		public int Bottom {
			get { return Y + H; }
		}

		/// <summary>
		/// Integer division truncates, so W 5 at X 0 gives CenterX 2.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public int CenterX {
			get { return X + W / 2; }
		}

		[Newtonsoft.Json.JsonIgnore]
		public int CenterY {
			get { return Y + H / 2; }
		}
		#endregion // Public Properties

		#region Public Functions Overwritten
		/// <summary>
		/// Formats the position, then the size, for example 3,4 10x20.
		/// </summary>
		public override string ToString()
		{ 
			return X.ToString() + "," + Y.ToString() + " " + W.ToString() + "x" + H.ToString();
		}
		#endregion // Public Functions Overwritten
	}
}
