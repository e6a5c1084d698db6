/*
 * A texture sub-rectangle, held as U and V values for two opposite corners. It can be built
 * directly, from a flag, by copy, or from a pixel rectangle and an image size. Reset and
 * IsFullTexture treat 0,0 to 1,1 as the whole image.
 */
using App.Telemetry;

namespace Engine
{
	public struct TexCoords
	{
		#region Public Attributes
		public float TU1;
		public float TV1;
		public float TU2;
		public float TV2;
		#endregion // Public Attributes

		#region Public Constructors
		public TexCoords( float u1, float v1, float u2, float v2 )
		{
			TU1 = u1;
			TV1 = v1;
			TU2 = u2;
			TV2 = v2;
		}

		/// <summary>
		/// true gives the full 0 to 1 range; false gives all zeros, an empty area at the origin.
		/// </summary>
		public TexCoords( bool fullImage )
		{
			TU1 = 0.0f;
			TV1 = 0.0f;
			if ( fullImage ) {
				TU2 = 1.0f;
				TV2 = 1.0f;
			} else {
				TU2 = 0.0f;
				TV2 = 0.0f;
			}
		}

		public TexCoords( in TexCoords tcs )
		{
			TU1 = tcs.TU1;
			TV1 = tcs.TV1;
			TU2 = tcs.TU2;
			TV2 = tcs.TV2;
		}

		/// <summary>
		/// The pixel rectangle's corners divided by the image size. For example, x 10 and w 20 on an
		/// image 100 wide give TU1 0.1 and TU2 0.3.
		/// </summary>
		public TexCoords( float x, float y, float w, float h, float imageWidth, float imageHeight )
		{
			// An image size of zero or less logs an error and falls back to the full texture
			// instead of dividing by that size.
			if ( imageWidth <= 0.0f || imageHeight <= 0.0f ) {
				Log.Error( null );
				TU1 = 0.0f;
				TV1 = 0.0f;
				TU2 = 1.0f;
				TV2 = 1.0f;
				return;
			}

			TU1 = x / imageWidth;
			TV1 = y / imageHeight;
			TU2 = ( x + w ) / imageWidth;
			TV2 = ( y + h ) / imageHeight;
		}
		#endregion // Public Constructors

		#region Public Functions
		public void CopyFrom( in TexCoords tcs )
		{
			TU1 = tcs.TU1;
			TV1 = tcs.TV1;
			TU2 = tcs.TU2;
			TV2 = tcs.TV2;
		}

		public void Set( float u1, float v1, float u2, float v2 )
		{
			TU1 = u1;
			TV1 = v1;
			TU2 = u2;
			TV2 = v2;
		}

		public void Reset()
		{
			TU1 = 0.0f;
			TV1 = 0.0f;
			TU2 = 1.0f;
			TV2 = 1.0f;
		}

		public bool IsFullTexture()
		{
			// Uses exact comparison, so values from division that only come close to 0 or 1 do not
			// count as the full texture.
			return TU1 == 0.0f && TV1 == 0.0f && TU2 == 1.0f && TV2 == 1.0f;
		}
		#endregion // Public Functions
	}
}
