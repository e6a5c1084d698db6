/*
 * Stores a colour as three float components, which most methods treat as 0 to 1, and converts to
 * and from 0–255 byte values. Scaled, Offset and Reduced return clamped copies, while the * and /
 * operators and Desaturate do not clamp, so their results can leave that range. Equality compares
 * components exactly, and the hash gives exactly equal colours the same value. The struct is a
 * protobuf-net contract with three tagged members.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using App.Telemetry;
using CarSetups;

namespace Engine
{
    /// <summary>
    /// Tags 1 to 3 identify Red, Green and Blue in serialized data, so they must not be renumbered.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public struct ColourRGB
    {
        [ProtoBuf.ProtoMember(1)]
        public float Red;
        [ProtoBuf.ProtoMember(2)]
        public float Green;
        [ProtoBuf.ProtoMember(3)]
        public float Blue;

        /// <summary>
        /// Stores the values as given, without clamping.
        /// </summary>
        public ColourRGB(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>
        /// Divides each byte by 255, so 0 maps to 0, 255 maps to 1, and 128 maps to about 0.502.
        /// </summary>
        public ColourRGB(byte red, byte green, byte blue)
        {
            Red = ((float)red) / 255;
            Green = ((float)green) / 255;
            Blue = ((float)blue) / 255;
        }

        /// <summary>
        /// The in parameter passes the source by reference and cannot be changed.
        /// </summary>
        public ColourRGB(in ColourRGB col)
        {
            Red = col.Red;
            Green = col.Green;
            Blue = col.Blue;
        }

        #region Assignment
        /// <summary>
        /// Assign another colour.
        /// </summary>
        public void CopyFrom(in ColourRGB c)
        {
            Red = c.Red;
            Green = c.Green;
            Blue = c.Blue;
        }

        /// <summary>
        /// Interpret three values for the colour, (not 0 to 255 RGB).
        /// </summary>
        public void Set(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>
        /// Set colour to black.
        /// </summary>
        public void SetBlack()
        {
            Red = 0f;
            Green = 0f;
            Blue = 0f;
        }

        /// <summary>
        /// Set colour to white
        /// </summary>
        public void SetWhite()
        {
            Red = 1f;
            Green = 1f;
            Blue = 1f;
        }
        #endregion

        /// <summary>
        /// Multiply a colour by a real number, all components.
        /// </summary>
        public ColourRGB Scaled(float v)
        {
            // Clamps the result, unlike operator *, which multiplies without clamping.
            ColourRGB ret = new ColourRGB(Red * v, Green * v, Blue * v);
            ret.Clamp();
            return ret;
        }

        /// <summary>
        /// Add a real number to each component of a colour.
        /// </summary>
        public ColourRGB Offset(float v)
        {
            // Each component is clamped on its own, so (0.8, 0.2, 0.5) offset by 0.3 gives (1,
            // 0.5, 0.8).
            ColourRGB ret = new ColourRGB(Red + v, Green + v, Blue + v);
            ret.Clamp();
            return ret;
        }

        /// <summary>
        /// Subtract a real number from each component of a colour.
        /// </summary>
        public ColourRGB Reduced(float v)
        {
            // Components that fall below 0 become 0; a negative v raises the components instead.
            ColourRGB ret = new ColourRGB(Red - v, Green - v, Blue - v);
            ret.Clamp();
            return ret;
        }

        public static ColourRGB operator *(ColourRGB c, float v)
        {
            // No clamping, so a component can leave the 0..1 range.
            return new ColourRGB(c.Red * v, c.Green * v, c.Blue * v);
        }

        public static ColourRGB operator /(ColourRGB c, float v)
        {
            // Dividing by 0 follows float rules and gives infinite or NaN components instead of
            // throwing.
            return new ColourRGB(c.Red / v, c.Green / v, c.Blue / v);
        }

        public ColourRGB Desaturate(float a = 1f)
        {
            // Z is the midpoint of the smallest and largest components, scaled by a, and each
            // component becomes c·(1−a) + Z, which moves it a of the way towards that midpoint.
            // With a = 1, (1, 0, 0) gives the grey (0.5, 0.5, 0.5); with a = 0 the colour is
            // unchanged. The result is not clamped.
            float Z = (Math.Min(Red, Math.Min(Green, Blue)) + Math.Max(Red, Math.Max(Green, Blue))) * 0.5f;
            Z *= a;

            float W = 1f - a;

            return new ColourRGB(Red * W + Z, Green * W + Z, Blue * W + Z);
        }

        /// <summary>
        /// Hue in degrees, from the largest and smallest components. A grey, where delta is 0,
        /// returns 0. For example, (0, 1, 0) gives 2 × 60 = 120; (1, 0, 1) takes the red branch,
        /// which is tested first, giving −60 and then 300.
        /// </summary>
        public float Hue()
        {
            float max = Red;
            if (Green > max)
                max = Green;
            if (Blue > max)
                max = Blue;

            float min = Red;
            if (Green < min)
                min = Green;
            if (Blue < min)
                min = Blue;

            float delta = max - min;

            if (delta <= 0)
                return 0;

            float hue;
            // Ties go to the first test, so when red and blue share the maximum, the red formula
            // is used.
            if (Red == max)
                hue = (Green - Blue) / delta;
            else if (Green == max)
                hue = 2 + (Blue - Red) / delta;
            else
                hue = 4 + (Red - Green) / delta;
            hue *= 60;

            if (hue < 0)
                hue += 360;

            return hue;
        }

        public float MaxComponent()
        {
            return Math.Max(Math.Max(Red, Green), Blue);
        }

        /// <summary>
        /// Equality between two colours can produce odd results because of floating point accuracy
        /// </summary>
        public bool IsEqualTo(in ColourRGB c)
        {
            return (Red == c.Red && Green == c.Green && Blue == c.Blue);
        }

        /// <summary>
        /// Keep all values in the zero to one range.
        /// </summary>
        private void Clamp()
        {
            // A NaN component fails both tests and stays NaN.
            if (Red < 0)
                Red = 0;
            if (Red > 1)
                Red = 1;

            if (Green < 0)
                Green = 0;
            if (Green > 1)
                Green = 1;

            if (Blue < 0)
                Blue = 0;
            if (Blue > 1)
                Blue = 1;
        }

        /// <summary>
        /// Use this as a dictionary.
        /// </summary>
        /// <param name="comp">Red, 0, Green, 1; Blue, 2</param>
        public float GetComponent(int comp)
        {
            // Any index other than 0, 1 or 2 is logged and returns 0, which looks the same as a
            // zero component.
            if (comp == 0)
                return Red;
            if (comp == 1)
                return Green;
            if (comp == 2)
                return Blue;

            Log.Warning("Bad component: " + comp.ToString());
            return 0;
        }

        /// <summary>
        /// Use this as a dictionary.
        /// </summary>
        /// <param name="comp">Red, 0, Green, 1; Blue, 2</param>
        public void SetComponent(int comp, float value)
        {
            // An index other than 0, 1 or 2 is logged and changes nothing; a valid index stores
            // the value without clamping.
            if (comp == 0)
            {
                Red = value;
                return;
            }
            if (comp == 1)
            {
                Green = value;
                return;
            }
            if (comp == 2)
            {
                Blue = value;
                return;
            }

            Log.Warning("Bad component: " + comp.ToString());
        }

        /// <summary>
        /// Generate a string expressing the colour in RGB
        /// </summary>
        public string ToByteString()
        {
            // Multiplies by 255 and rounds with Math.Round, which rounds halves to even, so 0.5
            // gives 127.5 and then 128. Components outside 0..1 give numbers outside 0..255.
            return String.Format("{0}, {1}, {2}", Math.Round(Red * 255), Math.Round(Green * 255), Math.Round(Blue * 255));
        }

        public override string ToString()
        {
            // Two decimals per component using the current culture, so 0.5 prints as 0.50 or 0,50
            // depending on the decimal separator.
            return Red.ToString("F2") + ", " + Green.ToString("F2") + ", " + Blue.ToString("F2");
        }

        public static bool operator ==(ColourRGB c1, ColourRGB c2)
        {
            // Both operators compare exactly through IsEqualTo.
            return c1.IsEqualTo(ref c2);
        }

        public static bool operator !=(ColourRGB c1, ColourRGB c2)
        {
            return !c1.IsEqualTo(ref c2);
        }

        public override bool Equals(object obj)
        {
            // Only a boxed ColourRGB can be equal; any other type or null gives false.
            if (obj != null && obj.GetType() == GetType())
            {
                ColourRGB other = (ColourRGB)obj;
                return this.IsEqualTo(ref other);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Adds the components times 255 and truncates to int, so exactly equal colours always
            // get the same hash. Different colours can share one: (1, 0, 0) and (0, 1, 0) both
            // give 255.
            return (int)(Red * 255 + Green * 255 + Blue * 255);
        }
    }
}
