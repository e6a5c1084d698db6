/*
 * Copies, slices, joins and grows arrays, and compares them for tests. Every method returns a new
 * array except CopyInto, which writes into an existing one, and AppendRange, which replaces the
 * caller's array with a longer one. Each method checks its arguments first. On bad input or a
 * caught exception it logs through Log and returns null or false instead of throwing. ArraysEqual
 * handles the null and length cases, and the typed comparers call it before comparing entries one
 * by one. Each comparison keeps its name in a small struct, which a matching LabelPrefix overload
 * turns into a prefix for log messages.
 */
namespace App.Telemetry {
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Static class for array operations.
    /// </summary>
    public static class ArrayUtil {
        /// <summary>
        /// Creates an array from a range of an existing array (width 'count').
        /// </summary>
        public static T[] SubArray<T>(T[] array, int startIndex, int count, bool reportErrors = true, int padCount = 0) {
            // reportErrors only silences the null-array message; the later index, range and
            // padding checks log regardless of it.
            if (array == null) {
                if (reportErrors) {
                    Log.InvalidArgument();
                }
                return null;
            }
            if (startIndex < 0) {
                Log.InvalidArgument();
                return null;
            }
            // The range is checked before Array.Copy is reached, so a range past the end returns
            // null; for a 5-element array, start 3 with count 3 gives 6 > 5.
            if ((startIndex + count) > array.Length) {
                Log.Error(("Range not in source: " + startIndex) + " + " + count + " > " + array.Length);
                return null;
            }
            if (padCount < 0) {
                Log.InvalidArgument();
                return null;
            }
            try {
                // Without padding the result holds exactly the requested range and nothing else.
                if (padCount <= 0) {
                    var destinationArray = new T[count];
                    System.Array.Copy(array, startIndex, destinationArray, 0, count);
                    return destinationArray;
                }
                // With padding, the copied range is shifted right by padCount and the leading
                // slots keep default(T). Example: a source of length 5 with startIndex 1, count 3
                // and padCount 2 gives a 5-element result whose indices 0 and 1 are default and
                // whose indices 2 to 4 hold source entries 1 to 3.
                var destinationArray2 = new T[count + padCount];
                System.Array.Copy(array, startIndex, destinationArray2, padCount, count);
                return destinationArray2;
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Creates an array of an existing array.
        /// </summary>
        public static T[] CloneArray<T>(T[] array, bool reportErrors = true) {
            if (array == null) {
                if (reportErrors) {
                    Log.NullArgument();
                }
                return null;
            }
            try {
                // Every element is copied into a fresh array of the same length, so replacing an
                // entry in one array leaves the other unchanged; for reference types both arrays
                // point at the same element objects.
                var destinationArray = new T[array.Length];
                System.Array.Copy(array, 0, destinationArray, 0, array.Length);
                return destinationArray;
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Creates an array from a list.
        /// </summary>
        public static T[] ToArray<T>(List<T> list, bool reportErrors = true) {
            if (list == null) {
                if (reportErrors) {
                    Log.NullArgument();
                }
                return null;
            }
            try {
                // list.ToArray already yields a new array; passing it through CloneArray gives the
                // result the same null handling and exception logging as the other methods, at the
                // cost of a second copy.
                return ArrayUtil.CloneArray(list.ToArray(), reportErrors);
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Concatenate two arrays into one new array.
        /// </summary>
        public static T[] Concat<T>(T[] array1, T[] array2, bool reportErrors = true) {
            if ((array1 == null) || (array2 == null)) {
                if (reportErrors) {
                    Log.NullArgument();
                }
                return null;
            }
            try {
                // The result length is the sum of both lengths and array2 starts at index
                // array1.Length; lengths 2 and 3 give a 5-element array with array2 at indices 2
                // to 4. Empty arrays are accepted here.
                var destinationArray = new T[array1.Length + array2.Length];
                System.Array.Copy(array1, 0, destinationArray, 0, array1.Length);
                System.Array.Copy(array2, 0, destinationArray, array1.Length, array2.Length);
                return destinationArray;
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Concatenate two arrays into one new array.
        /// </summary>
        public static T[] ConcatRanges<T>(T[] array1, int array1StartIndex, int array1Count, T[] array2, int array2StartIndex, int array2Count, bool reportErrors = true) {
            if ((array1 == null) || (array2 == null)) {
                if (reportErrors) {
                    Log.NullArgument();
                }
                return null;
            }
            // Unlike Concat, each range must hold at least one element, so an empty range from
            // either source is logged and rejected.
            if ((array1StartIndex < 0) || (array1Count <= 0) || (array2StartIndex < 0) || (array2Count <= 0)) {
                Log.InvalidArgument();
                return null;
            }
            // Each range is checked against its own source before anything is allocated, and the
            // message names which source failed.
            if ((array1StartIndex + array1Count) > array1.Length) {
                Log.Error(string.Format("Bad source1 parameters ({0} + {1} > {2}).", array1StartIndex, array1Count, array1.Length));
                return null;
            }
            if ((array2StartIndex + array2Count) > array2.Length) {
                Log.Error(string.Format("Bad source2 parameters ({0} + {1} > {2}).", array2StartIndex, array2Count, array2.Length));
                return null;
            }
            try {
                var destinationArray = new T[array1Count + array2Count];
                System.Array.Copy(array1, array1StartIndex, destinationArray, 0, array1Count);
                // The second range lands right after the first, at index array1Count; counts 2 and
                // 4 give a 6-element array with the second range at indices 2 to 5.
                System.Array.Copy(array2, array2StartIndex, destinationArray, array1Count, array2Count);
                return destinationArray;
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Copy a sub-array into an array.
        /// </summary>
        public static bool CopyInto<T>(ref T[] destinationArray, int destinationStartIndex, T[] sourceArray, int sourceStartIndex, int count) {
            // Both arrays must be set, both indices non-negative and count positive; any failure
            // logs one generic message and returns false.
            if ((((destinationArray == null) || (destinationStartIndex < 0)) || (sourceArray == null)) || ((sourceStartIndex < 0) || (count <= 0))) {
                Log.InvalidArgument();
                return false;
            }
            // The destination is never grown, so a range past its end is rejected; destination
            // length 4 with start 2 and count 3 gives 5 > 4 and returns false.
            if ((destinationStartIndex + count) > destinationArray.Length) {
                Log.Error((("Range not in dest: " + destinationStartIndex) + " + " + count + " > ") + destinationArray.Length);
                return false;
            }
            if ((sourceStartIndex + count) > sourceArray.Length) {
                Log.Error((("Range not in source: " + sourceStartIndex) + " + " + count + " > ") + sourceArray.Length);
                return false;
            }
            try {
                // The copy overwrites destination entries in place; entries outside the range keep
                // their values.
                System.Array.Copy(sourceArray, sourceStartIndex, destinationArray, destinationStartIndex, count);
            } catch (Exception exception) {
                Log.Report(exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copy a sub-array into and append that to an array resizing it.
        /// </summary>
        public static bool AppendRange<T>(ref T[] destinationArray, T[] sourceArray, int sourceStartIndex, int count) {
            if ((((destinationArray == null) || (sourceArray == null)) || (sourceStartIndex < 0)) || (count <= 0)) {
                Log.InvalidArgument();
                return false;
            }
            if ((sourceStartIndex + count) > sourceArray.Length) {
                Log.Error((("Range not in source: " + sourceStartIndex) + " + " + count + " > ") + sourceArray.Length);
                return false;
            }
            // The old length is saved before resizing because it is the index where the appended
            // elements begin.
            var lengthBefore = destinationArray.Length;
            try {
                // Array.Resize allocates a new array, copies the old contents and stores it
                // through the ref parameter. The caller's variable sees the longer array, while
                // other references still point at the old one. Length 4 with count 3 becomes
                // length 7 with the new entries at 4 to 6.
                System.Array.Resize(ref destinationArray, lengthBefore + count);
                System.Array.Copy(sourceArray, sourceStartIndex, destinationArray, lengthBefore, count);
            } catch (Exception exception) {
                Log.Report(exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if the two arrays are both set and have the same length.
        /// </summary>
        public static bool ArraysEqual<T>(T[] array1, T[] array2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            // Only nulls and lengths are checked here; the typed helpers compare entries.
            // structReturn decides whether two null arrays count as equal, and
            // printErrorOnlyInStruct turns on logging for a single null or a length mismatch.
            var label = new ComparisonLabelB<T>();
            label.Label = comparisonName;
            // With structReturn false, two null arrays count as unequal and the case is logged.
            if ((array1 == null) && (array2 == null)) {
                if (!structReturn) {
                    Log.Error(LabelPrefix<T>(ref label) + "Both arrays are null.");
                    return false;
                }
                // Equal, both null.
                return true;
            }
            if (array1 == null) {
                // A single null array is logged when structReturn is false or
                // printErrorOnlyInStruct is true; the result is false either way.
                if (!structReturn || printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + "Array 1 is null");
                }
                return false;
            }
            if (array2 == null) {
                if (!structReturn || printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + "Array 2 is null");
                }
                return false;
            }
            // A length mismatch is logged only when printErrorOnlyInStruct is true; lengths 3 and
            // 4 return false and log "Lengths not the same (3, 4)." only in that case.
            if (array1.Length != array2.Length) {
                if (printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + string.Format("Lengths not the same ({0}, {1}).", array1.Length, array2.Length));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compare two arrays of sbytes by comparing entries. Used for unit tests.
        /// </summary>
        public static bool SByteArraysEqual(sbyte[] array1, sbyte[] array2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            var label = new ComparisonLabelE();
            label.Label = comparisonName;
            // The same flags are passed on, so the null and length rules match ArraysEqual. Once
            // it returns true both lengths are equal, so the loop can index array2 with array1's
            // indices.
            if (!ArrayUtil.ArraysEqual<sbyte>(array1, array2, label.Label, structReturn, printErrorOnlyInStruct)) {
                return false;
            }
            if (array1 == null) {
                // Equal, both null. Already checked in above line that both are null.
                return true;
            }
            // Stops at the first differing entry and always logs its index and both values,
            // whatever printErrorOnlyInStruct says.
            for (var i = 0; i < array1.Length; i++) {
                if (array1[i] != array2[i]) {
                    Log.Error(LabelPrefix(ref label) + string.Format("Entry {0} is different ({1} != {2}).", i, array1[i], array2[i]));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compare two arrays of bytes by comparing entries. Used for unit tests.
        /// </summary>
        public static bool ByteArraysEqual(byte[] array1, byte[] array2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            var label = new ComparisonLabelC();
            label.Label = comparisonName;
            // Same pre-check as the other typed comparers, with the same flags.
            if (!ArrayUtil.ArraysEqual(array1, array2, label.Label, structReturn, printErrorOnlyInStruct)) {
                return false;
            }
            if (array1 == null) {
                // Equal, both null. Already checked in above line that both are null.
                return true;
            }
            // Unlike the sbyte, ushort and char comparers, a differing byte is logged only when
            // printErrorOnlyInStruct is true; the result is false either way.
            for (var i = 0; i < array1.Length; i++) {
                if (array1[i] != array2[i]) {
                    if (printErrorOnlyInStruct) {
                        Log.Error(LabelPrefix(ref label) + string.Format("Entry {0} is different ({1} != {2}).", i, array1[i], array2[i]));
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compare two arrays of ushorts by comparing entries. Used for unit tests.
        /// </summary>
        public static bool UShortArraysEqual(ushort[] array1, ushort[] array2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            var label = new ComparisonLabelA();
            label.Label = comparisonName;
            if (!ArrayUtil.ArraysEqual<ushort>(array1, array2, label.Label, structReturn, printErrorOnlyInStruct)) {
                return false;
            }
            if (array1 == null) {
                // Equal, both null. Already checked in above line that both are null.
                return true;
            }
            // Stops at the first differing entry and always logs its index and both values.
            for (var i = 0; i < array1.Length; i++) {
                if (array1[i] != array2[i]) {
                    Log.Error(LabelPrefix(ref label) + string.Format("Entry {0} is different ({1} != {2}).", i, array1[i], array2[i]));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compare two arrays of chars by comparing entries. Used for unit tests.
        /// </summary>
        public static bool CharArraysEqual(char[] array1, char[] array2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            var label = new ComparisonLabelD();
            label.Label = comparisonName;
            if (!ArrayUtil.ArraysEqual<char>(array1, array2, label.Label, structReturn, printErrorOnlyInStruct)) {
                return false;
            }
            if (array1 == null) {
                // Equal, both null. Already checked in above line that both are null.
                return true;
            }
            // Chars are compared as UTF-16 code units with !=, so no culture or case rules apply.
            for (var i = 0; i < array1.Length; i++) {
                if (array1[i] != array2[i]) {
                    Log.Error(LabelPrefix(ref label) + string.Format("Entry {0} is different ({1} != {2}).", i, array1[i], array2[i]));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Return a stringified version of the array. Used for unit tests.
        /// The format is value1, value2, ...
        /// </summary>
        public static string ArrayToString<T>(T[] array) {
            // Null and empty arrays get marker text instead of an empty string, so the two cases
            // can be told apart in test output.
            if (array == null) {
                return "(null)";
            }
            if (array.Length == 0) {
                return "(empty)";
            }
            var builder = new StringBuilder();
            // Entries are joined with ", " and no trailing separator; {1, 2, 3} gives "1, 2, 3".
            for (var i = 0; i < array.Length; i++) {
                builder.Append(array[i].ToString());
                if (i < (array.Length - 1)) {
                    builder.Append(", ");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Prefix for messages naming the comparison, or "" if it has no name.
        /// </summary>
        private static string LabelPrefix<T>(ref ComparisonLabelB<T> label) {
            // A label without text gives no prefix, so messages start with their own text; the
            // label "speeds" gives "(speeds) ".
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        /// <summary>
        /// Same prefix rule as the generic overload; each label struct has its own overload so
        /// every comparer formats its messages the same way.
        /// </summary>
        private static string LabelPrefix(ref ComparisonLabelE label) {
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        /// <summary>
        /// Same prefix rule, for the byte comparer's label.
        /// </summary>
        private static string LabelPrefix(ref ComparisonLabelC label) {
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        /// <summary>
        /// Same prefix rule, for the ushort comparer's label.
        /// </summary>
        private static string LabelPrefix(ref ComparisonLabelA label) {
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        /// <summary>
        /// Same prefix rule, for the char comparer's label.
        /// </summary>
        private static string LabelPrefix(ref ComparisonLabelD label) {
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        /// <summary>
        /// Carries the comparison name used by ArraysEqual's messages; LayoutKind.Auto lets the
        /// runtime choose the field layout.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ComparisonLabelB<T>
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// Carries the comparison name for SByteArraysEqual messages, read through its own
        /// LabelPrefix overload.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ComparisonLabelE
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// Carries the comparison name for ByteArraysEqual messages.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ComparisonLabelC
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// Carries the comparison name for UShortArraysEqual messages.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ComparisonLabelA
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// Carries the comparison name for CharArraysEqual messages.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ComparisonLabelD
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }
    }
}
