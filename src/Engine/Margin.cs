/*
 * Four per-side float amounts that shrink or grow a Dimension through the totals they expose.
 * Equality compares all four sides with exact float comparison in IsEqualTo, which the operators
 * and Equals share.
 */
using CarSetups;
using System;

namespace Engine
{
	public struct Margin
	{
		#region Public Attributes
		
		public float Left;		
		public float Top;
		public float Right;
		public float Bottom;
	
		#endregion // Public Attributes

		#region Public Constructors

		public Margin( float margins )
		{
			Left = margins;
			Top = margins;
			Right = margins;
			Bottom = margins;
		}

		/// <summary>
		/// horz fills Left and Right, and vert fills Top and Bottom.
		/// </summary>
		public Margin( float horz, float vert )
		{
			Left = horz;
			Top = vert;
			Right = horz;
			Bottom = vert;
		}

		public Margin( float left, float top, float right, float bottom )
		{
			Left = left; 
			Top = top;
			Right = right;
			Bottom = bottom;
		}
		#endregion // Public Constructors

		#region Public Functions

		public void CopyFrom( in Margin m )
		{
			Left = m.Left;
			Top = m.Top;
			Right = m.Right;
			Bottom = m.Bottom;
		}

		public void Set( float left, float top, float right, float bottom )
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public void Reset()
		{
			Left = 0.0f;
			Top = 0.0f;
			Right = 0.0f;
			Bottom = 0.0f;
		}

		public bool IsEqualTo( Margin m )
		{ 
			if ( m.Left == Left && m.Top == Top && m.Right == Right && m.Bottom == Bottom ) {
				return true;
			}

			return false;
		}
		#endregion // Public Functions

		#region Public Properties

		[Newtonsoft.Json.JsonIgnore]
		public float HorizontalTotal {
			get { return Left + Right; }
		}

		[Newtonsoft.Json.JsonIgnore]
		public float VerticalTotal {
			get { return Top + Bottom; }
		}
		#endregion // Public Properties

		#region Public Functions Virtual

		/// <summary>
		/// Gives the shortest form that still names every value: 5 when all sides match, 5, 3 when
		/// left equals right and top equals bottom, and otherwise all four.
		/// </summary>
		public override string ToString()
		{
			if ( Left == Top && Left == Right && Left == Bottom ) {
				return Left.ToString();
			}

			if ( Left == Right && Top == Bottom ) {
				return string.Format( "{0}, {1}", Left, Top );
			}

			return string.Format( "{0}, {1}, {2}, {3}", Left, Top, Right, Bottom );			
		}

		public string ToRoundedString()
		{
			// Math.Round rounds halves to the nearest even number, so 2.5 prints as 2.
			return string.Format( "{0}, {1}, {2}, {3}", Math.Round( Left ), Math.Round( Top ), 
				Math.Round( Right ), Math.Round( Bottom ) );
		}
		#endregion // Public Functions Virtual

		#region Public Operators

		public static bool operator == ( Margin m0, Margin m1 )
		{
			return m0.IsEqualTo( m1 );
		}

		public static bool operator !=(Margin m0, Margin m1)
		{
			return !m0.IsEqualTo( m1 );
		}

		public override bool Equals( object m )
		{	
			// Only a boxed Margin can match; null or any other type returns false.
			return m != null && m.GetType() == GetType() && IsEqualTo( (Margin)m );
		}

		public override int GetHashCode()
		{
			// Equal margins sum to the same value, so the hash agrees with Equals. The cast
			// truncates the sum toward zero.
			return (int)( Left + Top + Right + Bottom );
		}
		#endregion // Public Operators
	}
}
