/*
 * Extension methods that derive new Dimension rectangles from an existing one: moving edges in or
 * out by absolute amounts, by fractions of the size or by a Margin, moving the rectangle, resizing
 * it around a kept anchor point or edge, and fitting an aspect ratio. Every method except
 * SetFromArray takes the source by in reference and returns a new value without changing the
 * source, so calls chain freely. SetFromArray writes through ref into the caller's variable. The
 * ContainsPoint overloads test whether a point lies inside. Bad input is reported through Log and
 * answered by returning the input.
 */
using System;
using App.Telemetry;
using Engine;

namespace CarSetups
{
	public static class DimensionExtensions
	{
		#region Public Methods

		/// <summary>
		/// Copies the array in the order X, Y, W, H into the caller's variable through ref. A null
		/// array, or any length other than four, logs a warning, returns false and leaves the
		/// variable as it was.
		/// </summary>
		public static bool SetFromArray( this ref Dimension me, float[] dimensions )
		{
			if ( dimensions == null ) {
				Log.Warning( "No array." );
				return false;
			}

			if ( dimensions.Length != 4 ) {
				Log.Warning( string.Format( "Array has length of {0}.", dimensions.Length ) );
				return false;
			}

			me.X = dimensions[ 0 ];
			me.Y = dimensions[ 1 ];
			me.W = dimensions[ 2 ];
			me.H = dimensions[ 3 ];

			return true;
		}

		/// <summary>
		/// Moves the left and top edges in by grow and the right and bottom edges in by the same
		/// amount, so W and H each lose twice grow: X 0, W 100 and grow 10 give X 10, W 80. Nothing
		/// is clamped, so a grow above half of W gives a negative width.
		/// </summary>
		public static Dimension Deflate( this in Dimension d, float grow )
		{
			return new Dimension( d.X + grow, d.Y + grow, d.W - grow - grow, d.H - grow - grow );
		}

		public static Dimension Deflate( this in Dimension d, Vector2 grow )
		{
			return new Dimension( d.X + grow.X, d.Y + grow.Y, d.W - grow.X - grow.X, d.H - grow.Y - grow.Y );
		}

		public static Dimension Deflate( this in Dimension d, float growX, float growY )
		{
			return new Dimension( d.X + growX, d.Y + growY, d.W - growX - growX, d.H - growY - growY );
		}

		/// <summary>
		/// Each side moves in by its own amount; the width loses left plus right, and the height
		/// loses top plus bottom.
		/// </summary>
		public static Dimension Deflate( this in Dimension d, float growLeft, float growTop, float growRight, float growBottom )
		{
			return new Dimension( d.X + growLeft, d.Y + growTop, d.W - growLeft - growRight, d.H - growTop - growBottom );
		}

		/// <summary>
		/// Works like the four-value overload, with the Margin's totals standing in for left plus
		/// right and top plus bottom.
		/// </summary>
		public static Dimension Deflate( this in Dimension d, in Margin margin )
		{ 
			return new Dimension( d.X + margin.Left, d.Y + margin.Top, d.W - margin.HorizontalTotal, d.H - margin.VerticalTotal );
		}

		public static Dimension DeflateWidth( this in Dimension d, float grow )
		{
			return new Dimension( d.X + grow, d.Y, d.W - grow - grow, d.H );
		}

		public static Dimension DeflateHeight( this in Dimension d, float grow )
		{
			return new Dimension( d.X, d.Y + grow, d.W, d.H - grow - grow );
		}

		/// <summary>
		/// Mirror of Deflate, with the edges moving outward: X 10, W 80 and shrink 10 give X 0, W
		/// 100.
		/// </summary>
		public static Dimension Inflate( this in Dimension d, float shrink )
		{
			return new Dimension( d.X - shrink, d.Y - shrink, d.W + shrink + shrink, d.H + shrink + shrink );
		}

		public static Dimension Inflate( this in Dimension d, Vector2 shrink )
		{
			return new Dimension( d.X - shrink.X, d.Y - shrink.Y, d.W + shrink.X + shrink.X, d.H + shrink.Y + shrink.Y );
		}

		public static Dimension Inflate( this in Dimension d, float shrinkX, float shrinkY )
		{
			return new Dimension( d.X - shrinkX, d.Y - shrinkY, d.W + shrinkX + shrinkX, d.H + shrinkY + shrinkY );
		}

		public static Dimension Inflate( this in Dimension d, float shrinkLeft, float shrinkTop, float shrinkRight, float shrinkBottom )
		{
			return new Dimension( d.X - shrinkLeft, d.Y - shrinkTop, d.W + shrinkLeft + shrinkRight, d.H + shrinkTop + shrinkBottom );
		}

		public static Dimension Inflate( this in Dimension d, in Margin shrink )
		{
			return new Dimension( d.X - shrink.Left, d.Y - shrink.Top, d.W + shrink.HorizontalTotal, d.H + shrink.VerticalTotal );
		}

		/// <summary>
		/// percent is used as a fraction of the size, not a count out of 100: W 200 and percent 0.1
		/// give an offset of 20, so X grows by 20 and W becomes 160. The offsets come from the
		/// source size before any edge moves.
		/// </summary>
		public static Dimension DeflateRelative( this in Dimension d, float percent )
		{
			float offsetX = percent * d.W,
				  offsetY = percent * d.H;
			return new Dimension( d.X + offsetX, d.Y + offsetY, d.W - offsetX - offsetX, d.H - offsetY - offsetY );
		}

		public static Dimension DeflateRelative( this in Dimension d, Vector2 percent )
		{
			float offsetX = percent.X * d.W,
				  offsetY = percent.Y * d.H;
			return new Dimension( d.X + offsetX, d.Y + offsetY, d.W - offsetX - offsetX, d.H - offsetY - offsetY );
		}

		public static Dimension DeflateRelative( this in Dimension d, float percentX, float percentY )
		{
			float offsetX = percentX * d.W,
				  offsetY = percentY * d.H;
			return new Dimension( d.X + offsetX, d.Y + offsetY, d.W - offsetX - offsetX, d.H - offsetY - offsetY );
		}

		/// <summary>
		/// Horizontal offsets scale with W and vertical ones with H, so equal fractions give
		/// unequal amounts on a non-square rectangle.
		/// </summary>
		public static Dimension DeflateRelative( this in Dimension d, float percentLeft, float percentTop, float percentRight, float percentBottom )
		{
			float offsetLeft = percentLeft * d.W,
				  offsetRight = percentRight * d.W,
				  offsetTop = percentTop * d.H,
				  offsetBottom = percentBottom * d.H;
			return new Dimension( d.X + offsetLeft, d.Y + offsetTop, d.W - offsetLeft - offsetRight, d.H - offsetTop - offsetBottom );
		}

		/// <summary>
		/// Outward counterpart of DeflateRelative; 0.1 on W 200 adds 20 on each side, for W 240.
		/// </summary>
		public static Dimension InflateRelative( this in Dimension d, float percent )
		{
			float offsetX = percent * d.W,
				offsetY = percent * d.H;
			return new Dimension( d.X - offsetX, d.Y - offsetY, d.W + offsetX + offsetX, d.H + offsetY + offsetY );
		}

		public static Dimension InflateRelative( this in Dimension d, Vector2 percent )
		{
			float offsetX = percent.X * d.W,
				  offsetY = percent.Y * d.H;
			return new Dimension( d.X - offsetX, d.Y - offsetY, d.W + offsetX + offsetX, d.H + offsetY + offsetY );
		}

		public static Dimension InflateRelative( this in Dimension d, float percentX, float percentY )
		{
			float offsetX = percentX * d.W,
				  offsetY = percentY * d.H;
			return new Dimension( d.X - offsetX, d.Y - offsetY, d.W + offsetX + offsetX, d.H + offsetY + offsetY );
		}

		public static Dimension InflateRelative( this in Dimension d, float percentLeft, float percentTop, float percentRight, float percentBottom )
		{
			float offsetLeft = percentLeft * d.W,
				  offsetRight = percentRight * d.W,
				  offsetTop = percentTop * d.H,
				  offsetBottom = percentBottom * d.H;
			return new Dimension( d.X - offsetLeft, d.Y - offsetTop, d.W + offsetLeft + offsetRight, d.H + offsetTop + offsetBottom );
		}

		public static Dimension Translate( this in Dimension d, in Vector2 v )
		{
			return new Dimension( d.X + v.X, d.Y + v.Y, d.W, d.H );
		}

		public static Dimension Translate( this in Dimension d, float x, float y )
		{
			return new Dimension( d.X + x, d.Y + y, d.W, d.H );
		}

		public static Dimension Grow( this in Dimension d, float x, float y )
		{
			return new Dimension( d.X, d.Y, d.W + x, d.H + y );
		}

		public static Dimension Grow( this in Dimension d, in Size s )
		{
			return new Dimension( d.X, d.Y, d.W + s.W, d.H + s.H );
		}

		public static Dimension Grow( this in Dimension d, in Vector2 v )
		{
			return new Dimension( d.X, d.Y, d.W + v.X, d.H + v.Y );
		}

		public static Dimension GrowHeight( this in Dimension d, float x )
		{
			return new Dimension( d.X, d.Y, d.W, d.H + x );
		}

		/// <summary>
		/// Keeps the source's center and sets the size outright, so the new X is CenterX minus half
		/// of w.
		/// </summary>
		public static Dimension ResizeAroundCenter( this in Dimension d, float w, float h )
		{
			float w2 = w / 2,
				  h2 = h / 2;
			return new Dimension( d.CenterX - w2, d.CenterY - h2, w, h );
		}

		public static Dimension SetWidthCentered( this in Dimension d, float w )
		{
			float w2 = w / 2;
			return new Dimension( d.CenterX - w2, d.Y, w, d.H );
		}

		/// <summary>
		/// Keeps the right edge and sets the width to x, so the new left edge is Right minus x.
		/// </summary>
		public static Dimension AnchorRight( this in Dimension d, float x )
		{
			return new Dimension( d.Right - x, d.Y, x, d.H );
		}

		public static Dimension SetHeight( this in Dimension d, float h )
		{
			return new Dimension( d.X, d.Y, d.W, h );
		} 

		public static Dimension AnchorBottom( this in Dimension d, float y )
		{
			return new Dimension( d.X, d.Bottom - y, d.W, y );
		}

		/// <summary>
		/// Sets the top edge to y and leaves the bottom where it was, so the height becomes Bottom
		/// minus y. A y greater than Bottom gives a negative height.
		/// </summary>
		public static Dimension MoveTopEdge( this in Dimension d, float y )
		{
			return new Dimension( d.X, y, d.W, d.Bottom - y );
		}

		/// <summary>
		/// whp and hhp multiply the width and height, and the result is placed so that its center
		/// lands on the source's CenterX and CenterY.
		/// </summary>
		public static Dimension ScaleAroundCenter( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			return new Dimension( d.CenterX - w / 2, d.CenterY - h / 2, w, h );
		}

		public static Dimension ScaleAroundCenter( this in Dimension d, float hp )
		{
			float w = d.W * hp,
				  h = d.H * hp;
			return new Dimension( d.CenterX - w / 2, d.CenterY - h / 2, w, h );
		}

		public static Dimension ScaleCenterXBottomUniform( this in Dimension d, float hp )
		{
			return d.ScaleCenterXBottom( hp, hp );
		}

		public static Dimension ScaleAnchorLeft( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			float y = d.CenterY - h / 2;
			return new Dimension( d.Left, y, w, h );
		}

		public static Dimension ScaleAnchorRight( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			float y = d.CenterY - h / 2;
			return new Dimension( d.Right - w, y, w, h );
		}

		public static Dimension ScaleCenterXTop( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			float y = d.Top;
			return new Dimension( d.CenterX - w / 2, y, w, h );
		}

		/// <summary>
		/// Keeps the horizontal center and the bottom edge, so with hhp below 1 the rectangle
		/// shrinks toward Bottom.
		/// </summary>
		public static Dimension ScaleCenterXBottom( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			float y = d.Bottom - h;
			return new Dimension( d.CenterX - w / 2, y, w, h );
		}

		public static Dimension ScaleAroundCenterUniform( this in Dimension d, float p )
		{
			return d.ScaleAroundCenter( p, p );
		}

		public static Dimension ScaleTopLeft( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			return new Dimension( d.Left, d.Top, w, h );
		}

		public static Dimension ScaleWidthCentered( this in Dimension d, float whp )
		{
			float w = d.W * whp;
			return new Dimension( d.CenterX - w / 2, d.Y, w, d.H );
		}

		/// <summary>
		/// hp is a fraction of the current height, and the bottom edge stays put: H 100 with hp
		/// 0.25 leaves a strip 25 high along the bottom.
		/// </summary>
		public static Dimension SetHeightFromBottom( this in Dimension d, float hp )
		{
			float h = d.H * hp;
			float y = d.Bottom - h;
			return new Dimension( d.X, y, d.W, h );
		}

		public static Dimension ScaleTopRight( this in Dimension d, float whp, float hhp )
		{
			float w = d.W * whp,
				  h = d.H * hhp;
			return new Dimension( d.Right - w, d.Top, w, h );
		}

		/// <summary>
		/// Returns d unchanged when the width or height is zero or less. A ratio of zero or less
		/// logs an error and also returns d. The ratio is width over height.
		/// </summary>
		public static Dimension FitAspectRatioCentered( this in Dimension d, float aspectRatio )
		{
			if ( d.W <= 0 || d.H <= 0 ) {
				return d;
			}

			if ( aspectRatio <= 0 ) {
				Log.Error( null );
				return d;
			}

			// Starts from a candidate based on the width, then clamps in two passes. With d 200 by
			// 100 and ratio 2, r.W of 400 exceeds 200, so r becomes 200 by 100, which passes the
			// height check. With ratio 0.5, r starts at 100 by 200; the height 200 exceeds 100, so
			// r becomes 50 by 100.
			var r = d;
			r.W = d.W * aspectRatio;
			r.H = d.W;
			if ( r.W > d.W ) {
				r.W = d.W;
				r.H = d.W / aspectRatio;
			}

			if ( r.H > d.H ) {
				r.H = d.H;
				r.W = d.H * aspectRatio;
			}

			// The size is settled first, and only then is r placed so that its center matches d's.
			r.CenterX = d.CenterX;
			r.CenterY = d.CenterY;
			return r;
		}

		/// <summary>
		/// Sizes the result exactly as FitAspectRatioCentered does; only the final placement
		/// differs.
		/// </summary>
		public static Dimension FitAspectRatioBottom( this in Dimension d, float aspectRatio )
		{
			if ( d.W <= 0 || d.H <= 0 ) {
				return d;
			}

			if ( aspectRatio <= 0 ) {
				Log.Error( null );
				return d;
			}

			var r = d;
			r.W = d.W * aspectRatio;
			r.H = d.W;
			if ( r.W > d.W ) {
				r.W = d.W;
				r.H = d.W / aspectRatio;
			}

			if ( r.H > d.H ) {
				r.H = d.H;
				r.W = d.H * aspectRatio;
			}

			// Centers the result horizontally but aligns it to d's bottom edge instead of its
			// vertical center.
			r.CenterX = d.CenterX;
			r.Bottom = d.Bottom;
			return r;
		}

		/// <summary>
		/// Each non-null argument is added to the matching field, and null keeps the field, so
		/// Vary(null, 5, null, null) adds 5 to Y and changes nothing else.
		/// </summary>
		public static Dimension Vary( this in Dimension d, float? x, float? y, float? w, float? h )
		{ 
			return new Dimension( x == null ? d.X : d.X + x.Value,
								  y == null ? d.Y : d.Y + y.Value,
								  w == null ? d.W : d.W + w.Value,
								  h == null ? d.H : d.H + h.Value );
		}

		/// <summary>
		/// Like Vary, but a non-null argument replaces the field instead of being added to it.
		/// </summary>
		public static Dimension Replace( this in Dimension d, float? x, float? y, float? w, float? h )
		{ 
			return new Dimension( x == null ? d.X : x.Value,
				y == null ? d.Y : y.Value,
				w == null ? d.W : w.Value,
				h == null ? d.H : h.Value );
		}

		/// <summary>
		/// Half-open test: the left and top edges count as inside, Right and Bottom as outside, so
		/// two rectangles that share an edge do not both claim a point on it.
		/// </summary>
		public static bool ContainsPoint( this in Dimension d, in Vector2 p )
		{
			return p.X >= d.X && p.Y >= d.Y && p.X < d.Right && p.Y < d.Bottom;
		}

		public static bool ContainsPoint( this in Dimension d, in IVector2d p )
		{
			return p.X >= d.X && p.Y >= d.Y && p.X < d.Right && p.Y < d.Bottom;
		}

		public static bool ContainsPoint( this in Dimension d, float x, float y )
		{
			return x >= d.X && y >= d.Y && x < d.Right && y < d.Bottom;
		}

		#endregion // Public Methods
	}
}
