namespace App.Telemetry {
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Extension methods.
    /// </summary>
    public static class TextExtensions {
        /// <summary>
        /// Return the value by itself.
        /// </summary>
        public static string GetText(this TextHolder text) {
            // A null holder and a holder whose value is null both give null, so callers cannot
            // tell the two apart.
            if (text == null) {
                return null;
            }
            return text.Text;
        }

        /// <summary>
        /// Return the length of the value in characters.
        /// </summary>
        public static int GetLength(this TextHolder text) {
            if (text == null) {
                return 0;
            }
            // A null holder, a null value and an empty string all report length 0.
            if (text.Text == null) {
                return 0;
            }
            return text.Text.Length;
        }

        /// <summary>
        /// Return true if this is null or the value is null or empty.
        /// </summary>
        public static bool IsEmpty(this TextHolder text) {
            if (text == null) {
                return true;
            }
            return StringHelper.IsNullOrEmpty(text.Text);
        }

        /// <summary>
        /// Return true if this is not null and the value is not null and is not an empty string.
        /// </summary>
        public static bool HasText(this TextHolder text) {
            if (text == null) {
                return false;
            }
            return StringHelper.HasText(text.Text);
        }

        /// <summary>
        /// Return true if this has the same value as another.
        /// This will prevent errors if either this or the other is null.
        /// </summary>
        public static bool TextEquals(this TextHolder text, TextHolder other) {
            // A null holder is never equal to anything, not even to another null holder. Only a
            // null value inside a holder is left to StringHelper.AreEqual.
            if (text == null) {
                return false;
            }
            if (other == null) {
                return false;
            }
            return StringHelper.AreEqual(text.Text, other.Text);
        }

        /// <summary>
        /// Return true if this has the same value as the string.
        /// This will prevent errors if this is null.
        /// </summary>
        public static bool TextEquals(this TextHolder text, string other) {
            if (text == null) {
                return false;
            }
            return StringHelper.AreEqual(text.Text, other);
        }

        /// <summary>
        /// Return true if the value matches the string.
        /// This will prevent errors if this is null.
        /// </summary>
        public static bool TextMatches(this TextHolder text, string other) {
            if (text == null) {
                return false;
            }
            return StringHelper.Matches(text.Text, other);
        }

        /// <summary>
        /// Return true if the value matches the other.
        /// This will prevent errors if either this or the other is null.
        /// </summary>
        public static bool TextMatches(this TextHolder text, TextHolder other) {
            if (text == null) {
                return false;
            }
            if (other == null) {
                return false;
            }
            return StringHelper.Matches(text.Text, other.Text);
        }

        /// <summary>
        /// Compare the value with the string.
        /// This will prevent errors if this is null.
        /// </summary>
        public static int CompareText(this TextHolder text, string other) {
            // A null holder compares as 0, meaning tied with any string. TextEquals, by contrast,
            // returns false for a null holder.
            if (text == null) {
                return 0;
            }
            return StringHelper.Compare(text.Text, other);
        }

        /// <summary>
        /// Compare the value with the other.
        /// This will prevent errors if either this or the other is null.
        /// </summary>
        public static int CompareText(this TextHolder text, TextHolder other) {
            if (text == null) {
                return 0;
            }
            // A null other also compares as 0, so when sorting, a null holder ties with every
            // element.
            if (other == null) {
                return 0;
            }
            return StringHelper.Compare(text.Text, other.Text);
        }
    }
}
