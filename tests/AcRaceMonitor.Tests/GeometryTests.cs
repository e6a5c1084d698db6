/*
 * Checks the rectangle, margin, texture-coordinate and colour value types. Each test traces small
 * inputs through a method and compares every field at once, exactly, as a tuple.
 */
using CarSetups;
using Engine;
using Xunit;

namespace AcRaceMonitor.Tests
{
	public class GeometryTests
	{
		static (float, float, float, float) R(Dimension d) => (d.X, d.Y, d.W, d.H);
		static (float, float, float, float) T(TexCoords t) => (t.TU1, t.TV1, t.TU2, t.TV2);
		static (float, float, float) C(ColourRGB c) => (c.Red, c.Green, c.Blue);

		[Fact]
		public void RectangleLayoutMaths()
		{
			var d = new Dimension(0, 0, 100, 50);
			// Deflate(10) moves X and Y in by 10 and takes 20 off W and H, so 100x50 becomes 80x30
			// at (10, 10).
			Assert.Equal((10f, 10f, 80f, 30f), R(d.Deflate(10)));
			Assert.Equal((0f, 0f, 100f, 50f), R(d.Deflate(10).Inflate(10)));
			Assert.Equal((5f, -5f, 100f, 50f), R(d.Translate(5, -5)));
			Assert.Equal((25f, 25f, 50f, 50f), R(new Dimension(0, 0, 100, 100).ScaleAroundCenter(0.5f)));
			// The width of 50 stays centred on x 50, so X is 25. The height of 25 keeps the bottom
			// at 50, so Y is 25.
			Assert.Equal((25f, 25f, 50f, 25f), R(d.ScaleCenterXBottom(0.5f, 0.5f)));
			Assert.Equal((50f, 0f, 50f, 50f), R(d.ScaleAnchorRight(0.5f, 1)));
			// The largest 1:1 box in 200x100 is 100x100, centred at X 50. Ratio 2 in 100x100 gives
			// 100x50 resting on the bottom, so Y is 50.
			Assert.Equal((50f, 0f, 100f, 100f), R(new Dimension(0, 0, 200, 100).FitAspectRatioCentered(1)));
			Assert.Equal((0f, 50f, 100f, 50f), R(new Dimension(0, 0, 100, 100).FitAspectRatioBottom(2)));
			// Left and top edges count as inside, right and bottom edges do not, so (100, 0) and
			// (50, 50) fall outside a 100x50 rectangle.
			Assert.True(d.ContainsPoint(0, 0));
			Assert.True(d.ContainsPoint(new Vector2 { X = 99.5f, Y = 49.5f }));
			Assert.False(d.ContainsPoint(new IVector2d { X = 100, Y = 0 }));
			Assert.False(d.ContainsPoint(50, 50));
		}

		[Fact]
		public void RectangleRejectsBadInputUnchanged()
		{
			var d = new Dimension(1, 2, 3, 4);
			Assert.False(d.SetFromArray(new float[] { 9, 9, 9 }));
			Assert.False(d.SetFromArray(null));
			Assert.Equal((1f, 2f, 3f, 4f), R(d));
			Assert.Equal((1f, 2f, 3f, 4f), R(d.FitAspectRatioCentered(0)));
			Assert.Equal((1f, 2f, 0f, 4f), R(new Dimension(1, 2, 0, 4).FitAspectRatioBottom(2)));
			Assert.True(d.SetFromArray(new float[] { 5, 6, 7, 8 }));
			Assert.Equal((5f, 6f, 7f, 8f), R(d));
		}

		[Fact]
		public void IntegerRectanglesTakeMargins()
		{
			var id = new IDimension(0, 0, 5, 4);
			Assert.Equal((5, 4, 2, 2), (id.Right, id.Bottom, id.CenterX, id.CenterY));
			var d = id.ToDimension();
			Assert.Equal(2.5f, d.CenterX);
			Assert.Equal((1f, 1f, 3f, 2f), R(d.Deflate(new Margin(1))));
			// Margins run left, top, right, bottom. Inflate(2, 1) gives X -2 and W 5 + 4 = 9.
			// Deflate(1, 2, 3, 4) gives W 5 - 4 = 1 and H 4 - 6 = -2, so sizes are not clamped.
			Assert.Equal((-2f, -1f, 9f, 6f), R(d.Inflate(new Margin(2, 1))));
			Assert.Equal((1f, 2f, 1f, -2f), R(d.Deflate(new Margin(1, 2, 3, 4))));
			Assert.True(new Margin(2, 1) == new Margin(2, 1, 2, 1));
			Assert.False(new Margin(2, 1).Equals(new Dimension()));
			Assert.Equal("1", new Margin(1).ToString());
			Assert.Equal("2, 1", new Margin(2, 1).ToString());
			Assert.Equal("1, 2, 3, 4", new Margin(1, 2, 3, 4).ToString());
			Assert.Equal("2, 4, 0, 1", new Margin(2.5f, 3.5f, 0.4f, 0.6f).ToRoundedString());
		}

		[Fact]
		public void TextureCoordinatesFromPixelRectangle()
		{
			// Each value is pixels over texture size: u1 is 64/256, v1 is 32/128, u2 is
			// (64+128)/256 and v2 is (32+64)/128.
			var t = new TexCoords(64, 32, 128, 64, 256, 128);
			Assert.Equal((0.25f, 0.25f, 0.75f, 0.75f), T(t));
			Assert.Equal((0.75f, 0.25f, 0.25f, 0.75f), T(t.FlipHorizontal()));
			Assert.Equal((0.375f, 0.375f, 0.625f, 0.625f), T(t.Inset(0.125f)));
			Assert.True(new TexCoords(0, 0, 256, 128, 256, 128).IsFullTexture());
			Assert.True(new TexCoords(1, 1, 2, 2, 0, 128).IsFullTexture());
		}

		[Fact]
		public void ColourMaths()
		{
			var c = new ColourRGB(0.75f, 0.25f, 0.5f);
			// Scaled and Offset clamp at 1 (1.5 and 1.25 both become 1) and Reduced clamps at 0.
			// The * operator does not clamp.
			Assert.Equal((1f, 0.5f, 1f), C(c.Scaled(2)));
			Assert.Equal((1.5f, 0.5f, 1f), C(c * 2));
			Assert.Equal((1f, 0.75f, 1f), C(c.Offset(0.5f)));
			Assert.Equal((0.25f, 0f, 0f), C(c.Reduced(0.5f)));
			Assert.Equal((0.75f, 0.5f, 0.25f), C(new ColourRGB(1f, 0.5f, 0f).Desaturate(0.5f)));
			Assert.Equal((0.5f, 0.5f, 0.5f), C(new ColourRGB(1f, 0.5f, 0f).Desaturate()));
			Assert.Equal(120f, new ColourRGB(0f, 1f, 0f).Hue());
			// Blue is the largest component, so the hue is 60 × (4 + (red − green) / (max − min))
			// = 60 × 3.5 = 210.
			Assert.Equal(210f, new ColourRGB(0f, 0.5f, 1f).Hue());
			Assert.Equal(330f, new ColourRGB(1f, 0f, 0.5f).Hue());
			Assert.Equal(0f, new ColourRGB(0.5f, 0.5f, 0.5f).Hue());
			Assert.Equal(0.75f, c.MaxComponent());
			Assert.Equal(0.25f, c.GetComponent(1));
			Assert.Equal(0f, c.GetComponent(3));
			c.SetComponent(2, 0.125f);
			Assert.Equal((0.75f, 0.25f, 0.125f), C(c));
			Assert.Equal("128, 255, 0", new ColourRGB(0.5f, 1f, 0f).ToByteString());
			Assert.True(new ColourRGB((byte)255, (byte)0, (byte)255) == new ColourRGB(1f, 0f, 1f));
			Assert.True(new ColourRGB(in c) == c);
			// c was changed by SetComponent above, so it no longer equals its first value.
			Assert.True(c != new ColourRGB(0.75f, 0.25f, 0.5f));
			Assert.False(c.Equals(new Margin(1)));
		}
	}
}
