/*
 * Extensions that return adjusted TexCoords copies: one swaps the U ends to mirror the image
 * horizontally, and the others pull both corners inward, by a given amount or by 0.01.
 */
using Engine;

namespace CarSetups
{
	public static class TexCoordsExtensions
	{
		public static TexCoords FlipHorizontal( this in TexCoords tc )
		{
			return new TexCoords( tc.TU2, tc.TV1, tc.TU1, tc.TV2 );
		}

		public static TexCoords Inset( this in TexCoords d, float grow )
		{
			return new TexCoords( d.TU1 + grow, d.TV1 + grow, d.TU2 - grow, d.TV2 - grow );
		}

		public static TexCoords InsetSlightly( this in TexCoords d )
		{
			return new TexCoords( d.TU1 + 0.01f, d.TV1 + 0.01f, d.TU2 - 0.01f, d.TV2 - 0.01f );
		}
	}
}
