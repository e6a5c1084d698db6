namespace App.Telemetry {
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Static class for list operations.
    /// </summary>
    public static class ListUtil {
        /// <summary>
        /// Creates a list of an existing list.
        /// </summary>
        public static List<T> CloneList<T>(List<T> list, bool reportErrors = true) {
            // The copy is shallow: same order, and reference-type elements are shared with the
            // source list.
            if (list == null) {
                if (reportErrors) {
                    Log.NullArgument();
                }
                return null;
            }
            try {
                var destinationList = new List<T>();
                // Changing the list during enumeration makes foreach throw
                // InvalidOperationException. The catch logs it and returns null.
                foreach (var element in list) {
                    destinationList.Add(element);
                }
                return destinationList;
            } catch (Exception exception) {
                Log.Report(exception);
                return null;
            }
        }

        /// <summary>
        /// Check if the two lists are both set and have the same length.
        /// </summary>
        public static bool ListsEqual<T>(List<T> list1, List<T> list2, string comparisonName = null, bool structReturn = true, bool printErrorOnlyInStruct = false) {
            // Same rules as ArraysEqual: only null-ness and Count are compared, never the
            // elements. structReturn decides whether two nulls count as equal.
            var label = new ListComparisonLabel<T>();
            label.Label = comparisonName;
            if ((list1 == null) && (list2 == null)) {
                if (!structReturn) {
                    Log.Error(LabelPrefix<T>(ref label) + "Both lists are null.");
                    return false;
                }
                // Equal, both null.
                return true;
            }
            if (list1 == null) {
                if (!structReturn || printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + "List 1 is null");
                }
                return false;
            }
            if (list2 == null) {
                if (!structReturn || printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + "List 2 is null");
                }
                return false;
            }
            if (list1.Count != list2.Count) {
                // A count mismatch is logged only when printErrorOnlyInStruct is true.
                if (printErrorOnlyInStruct) {
                    Log.Error(LabelPrefix<T>(ref label) + string.Format("Lengths not the same ({0}, {1}).", list1.Count, list2.Count));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Return a stringified version of the list. Used for unit tests.
        /// The format is value1, value2, ...
        /// </summary>
        public static string ListToString<T>(List<T> list) {
            if (list == null) {
                return "(null)";
            }
            if (list.Count == 0) {
                return "(empty)";
            }
            var builder = new StringBuilder();
            for (var i = 0; i < list.Count; i++) {
                // A null element throws from ToString, and nothing here catches it. Example: [1,2]
                // gives "1, 2".
                builder.Append(list[i].ToString());
                if (i < (list.Count - 1)) {
                    builder.Append(", ");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Prefix for messages naming the comparison, or "" if it has no name.
        /// </summary>
        private static string LabelPrefix<T>(ref ListComparisonLabel<T> label) {
            if (!StringHelper.HasText(label.Label)) {
                return "";
            }
            return "(" + label.Label + ") ";
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ListComparisonLabel<T>
        {
            /// <summary>
            /// The name of the comparison.
            /// </summary>
            public string Label;
        }
    }
}
