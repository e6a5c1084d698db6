/*
 * Collects conversion and utility helpers: a lock-guarded shared Random, reflection-based copy and
 * diff of public members, ASCII and UTF-8 string/byte conversion with an optional trailing '\0'
 * marker, marshalling of structs to and from raw bytes, protobuf-net and Json.NET serialisation,
 * base-36 text for numbers, int packing with the most significant byte first, a binary-file sniff,
 * and working-directory helpers. Where a method wraps its work in try, a failure goes to a Log
 * call and comes back as null, false, zero or default(T), so callers must check results. Each
 * protobuf method calls ConfigureProtoDefaults first, which alters the default runtime model once
 * per process. The JSON byte helpers reuse the UTF-8 converters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using ProtoBuf;
using ProtoBuf.Meta;


namespace App.Telemetry
{
	public static class JsonStore
	{
		/// <summary>
		/// Digit alphabet for ToBase36 and FromBase36. A character's index is its digit value, so
		/// 'A' is 0, 'Z' is 25 and '0' is 26, and the string's length of 36 is the radix.
		/// </summary>
		private const  string         Base36Chars   = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
		/// <summary>
		/// One generator shared across threads. System.Random is not safe for concurrent use, so
		/// each method here touches it only while holding randomLock.
		/// </summary>
		private static readonly Random random = new Random();
		private static readonly object randomLock = new object();

		/// <summary>
		///     Get a pseudo random number between min and max (inclusive of min and exclusive of max).
		/// </summary>
		public static int RandomInt(int min, int max)
		{
			// Negative bounds or a max not above min call Log.K and return min instead of
			// throwing. Example: RandomInt(3, 7) yields 3, 4, 5 or 6.
			if (min < 0 || max < 0 || max <= min) {
				Log.K();
				return min;
			}
			lock (randomLock) {
				return random.Next(min, max);
			}
		}
		/// <summary>
		///     Get a pseudo random number between 0 (inclusive) and max (exclusive).
		/// </summary>
		public static int RandomInt(int max)
		{
			// A negative max returns 0. Max 0 passes the check, and Random.Next(0) also yields 0.
			if (max < 0) {
				Log.K();
				return 0;
			}
			lock (randomLock) {
				return random.Next(max);
			}
		}
		/// <summary>
		///     Get a pseudo random number greater than or equal to zero.
		/// </summary>
		public static int RandomInt()
		{
			lock (randomLock) {
				return random.Next();
			}
		}
		public static bool RandomBool()
		{
			lock (randomLock) {
				return random.Next(2) == 1;
			}
		}
		/// <summary>
		/// True whenever a non-negative random int leaves a non-zero remainder modulo chance + 1.
		/// Example: chance 1 gives remainder 0 or 1, so true about half the time; chance 9 is true
		/// unless the remainder is 0, about nine times in ten. Any chance below 1 is false.
		/// </summary>
		public static bool RandomChance(int chance)
		{
			if (chance < 1) {
				return false;
			}
			if (RandomInt() % (chance + 1) > 0) {
				return true;
			}
			return false;
		}






		/// <summary>
		/// Copies public fields and public properties by name from source onto target. Each member
		/// is looked up on target's own runtime type, so the two objects may be different
		/// subclasses of T. Constant fields and members absent on target are skipped. A null source
		/// calls Log.K and changes nothing.
		/// </summary>
		public static void CopyFieldsAndProperties<T>(this T target, T source) where T : class
		{
			if (source == null) {
				Log.K();
				return;
			}
			var sourceType = source.GetType();
			var targetType = target.GetType();
			foreach (var sourceField in sourceType.GetFields()) {
				var targetField = targetType.GetField(sourceField.Name);
				if (targetField != null && !targetField.IsLiteral) {
					targetField.SetValue(target, sourceField.GetValue(source));
				}
			}
			foreach (var sourceProperty in sourceType.GetProperties()) {
				var targetProperty = targetType.GetProperty(sourceProperty.Name);
				// A get-only property cannot be written by SetValue, so it is skipped.
				if (targetProperty != null && targetProperty.CanWrite) {
					targetProperty.SetValue(target, sourceProperty.GetValue(source, null), null);
				}
			}
		}
		/// <summary>
		/// One differing member found by DiffObjects: its name, its declared type, and the value
		/// read from the current object and from the other one.
		/// </summary>
		public class ChangeRecord
		{
			public string PropertyName;
			public Type   FieldType;
			public object OldValue;
			public object NewValue;

			public ChangeRecord(string propertyName, Type fieldType, object oldValue, object newValue)
			{
				PropertyName  = propertyName;
				FieldType  = fieldType;
				OldValue  = oldValue;
				NewValue = newValue;
			}
		}
		/// <summary>
		/// Compares public fields, then public properties, of current with the same-named members
		/// of other, and returns one ChangeRecord per difference. Non-null values are compared by
		/// their ToString text, so two distinct objects with equal text count as the same.
		/// stopAtFirst returns the list as soon as it holds one entry.
		/// </summary>
		public static List<ChangeRecord> DiffObjects<T>(this T current, T other, bool stopAtFirst) where T : class
		{
			if (other == null) {
				Log.K();
				return null;
			}
			var currentType = current.GetType();
			var otherType = other.GetType();
			var changes = new List<ChangeRecord>();
			foreach (var field in currentType.GetFields()) {
				var otherField = otherType.GetField(field.Name);
				if (otherField != null && !otherField.IsLiteral) {
					var newValue = otherField.GetValue(other);
					var oldValue = field.GetValue(current);
					// Both null counts as equal and exactly one null counts as a change. Two
					// non-null values fall through to the text comparison.
					if (oldValue == null || newValue == null) {
						if (oldValue != newValue) {
							changes.Add(new ChangeRecord(field.Name, field.FieldType, oldValue, newValue));
							if (stopAtFirst) {
								return changes;
							}
						}
					} else if (!newValue.ToString().Equals(oldValue.ToString())) {
						changes.Add(new ChangeRecord(field.Name, field.FieldType, oldValue, newValue));
						if (stopAtFirst) {
							return changes;
						}
					}
				}
			}
			// Unlike the field loop, properties are not filtered: every same-named property of
			// other is read.
			foreach (var property in currentType.GetProperties()) {
				var otherProperty = otherType.GetProperty(property.Name);
				if (otherProperty != null) {
					var newValue = otherProperty.GetValue(other, null);
					var oldValue = property.GetValue(current, null);
					if (oldValue == null || newValue == null) {
						if (oldValue != newValue) {
							changes.Add(new ChangeRecord(property.Name, property.PropertyType, oldValue, newValue));
							if (stopAtFirst) {
								return changes;
							}
						}
					} else if (!newValue.ToString().Equals(oldValue.ToString())) {
						changes.Add(new ChangeRecord(property.Name, property.PropertyType, oldValue, newValue));
						if (stopAtFirst) {
							return changes;
						}
					}
				}
			}
			// No differences is reported as null rather than an empty list, the same result a null
			// other gives.
			if (changes.Count == 0) {
				return null;
			}
			return changes;
		}

		/// <summary>
		///     Convert a string to a 1D byte array.
		/// </summary>
		/// <param name="text">
		///     The input string.
		/// </param>
		/// <param name="addTerminator">
		///     Whether to include an extra character so the end of the string can be detected.
		/// </param>
		public static byte[] StringToAsciiBytes(string text, bool addTerminator = false)
		{
			if (text == null) {
				Log.h("No string.");
				return null;
			}
			try {
				// The terminator is one '\0' appended before encoding, so the array is one byte
				// longer. Example: "ab" gives three bytes ending in 0. Characters outside ASCII
				// become '?' under the default encoder.
				if (addTerminator) {
					return Encoding.ASCII.GetBytes(text + "\0");
				}
				return Encoding.ASCII.GetBytes(text);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert a 1D byte array to a string.
		/// </summary>
		/// <param name="data">
		///     The byte array.
		/// </param>
		/// <param name="hasTerminator">
		///     Whether an extra character was included so the end of the string could be detected.
		/// </param>
		public static string AsciiBytesToString(byte[] data, bool hasTerminator = false)
		{
			if (data == null) {
				Log.h("No array.");
				return null;
			}
			try {
				// With hasTerminator set, the last decoded character must be '\0' and is dropped.
				// When the text is empty or ends otherwise, Log.h is called and the method repeats
				// without the flag, returning the whole text.
				if (hasTerminator) {
					var text = Encoding.ASCII.GetString(data);
					if (text.Length < 1) {
						Log.h("No end char.");
						return AsciiBytesToString(data);
					}
					if (text[text.Length - 1] != 0) {
						Log.h("End char is not 0.");
						return AsciiBytesToString(data);
					}
					return text.Substring(0, text.Length - 1);
				}
				return Encoding.ASCII.GetString(data);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		public static string AsciiBytesToStringRange(byte[] data, int index, int count, bool hasTerminator = false)
		{
			if (data == null) {
				Log.h("No array.");
				return null;
			}
			try {
				if (hasTerminator) {
					// Same terminator rule as AsciiBytesToString, applied to the slice from index
					// for count bytes. Slice bounds are left to Encoding, so an out-of-range slice
					// ends in the catch with null.
					var text = Encoding.ASCII.GetString(data, index, count);
					if (text.Length < 1) {
						Log.h("No end char.");
						return AsciiBytesToStringRange(data, index, count);
					}
					if (text[text.Length - 1] != 0) {
						Log.h("End char is not 0.");
						return AsciiBytesToStringRange(data, index, count);
					}
					return text.Substring(0, text.Length - 1);
				}
				return Encoding.ASCII.GetString(data, index, count);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert a string to a 1D byte array.
		/// </summary>
		/// <param name="text">
		///     The input string.
		/// </param>
		/// <param name="addTerminator">
		///     Whether to include an extra character so the end of the string can be detected.
		/// </param>
		public static byte[] StringToUtf8Bytes(string text, bool addTerminator = false)
		{
			if (text == null) {
				Log.h("No string.");
				return null;
			}
			try {
				// Same terminator rule as StringToAsciiBytes, but UTF-8 keeps non-ASCII
				// characters, each taking one to four bytes.
				if (addTerminator) {
					return Encoding.UTF8.GetBytes(text + "\0");
				}
				return Encoding.UTF8.GetBytes(text);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert a string to a 1D byte array.
		/// </summary>
		/// <param name="text">
		///     The input string.
		/// </param>
		/// <param name="padding">
		///     Amount of spare space to leave at the start.
		/// </param>
		/// <param name="addTerminator">
		///     Whether to include an extra character so the end of the string can be detected.
		/// </param>
		public static byte[] StringToPaddedBytes(string text, int padding, bool addTerminator = false)
		{
			if (text == null) {
				Log.h("No string.");
				return null;
			}
			// Padding must be at least 1; zero or a negative value calls Log.K and returns null.
			if (padding <= 0) {
				Log.K();
				return null;
			}
			try {
				if (addTerminator) {
					text += "\0";
				}
				// The buffer holds padding zero bytes followed by the encoded text. Example: "ab"
				// with padding 2 gives {0, 0, 'a', 'b'}, and with addTerminator a trailing 0
				// follows.
				var buffer = new byte[Encoding.UTF8.GetByteCount(text) + padding];
				var written = Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, padding);
				// Written bytes plus padding must exactly fill the buffer; any other count returns
				// null.
				if (written + padding != buffer.Length) {
					Log.h(string.Format("Problem getting bytes ({0} + {1} != {2}).", written, padding, buffer.Length));
					return null;
				}
				return buffer;
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert a 1D byte array to a string.
		/// </summary>
		/// <param name="data">
		///     The byte array.
		/// </param>
		/// <param name="hasTerminator">
		///     Whether an extra character was included so the end of the string could be detected.
		/// </param>
		public static string Utf8BytesToString(byte[] data, bool hasTerminator = false)
		{
			if (data == null) {
				Log.h("No array.");
				return null;
			}
			try {
				if (hasTerminator) {
					var text = Encoding.UTF8.GetString(data);
					if (text.Length < 1) {
						Log.h("No end char.");
						return Utf8BytesToString(data);
					}
					if (text[text.Length - 1] != 0) {
						Log.h("End char is not 0.");
						return Utf8BytesToString(data);
					}
					return text.Substring(0, text.Length - 1);
				}
				return Encoding.UTF8.GetString(data);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert a 1D byte array to a string.
		/// </summary>
		/// <param name="data">
		///     The byte array.
		/// </param>
		/// <param name="index">
		///     Where to start converting from.
		/// </param>
		/// <param name="count">
		///     Number of bytes to convert.
		/// </param>
		/// <param name="hasTerminator">
		///     Whether an extra character was included so the end of the string could be detected.
		/// </param>
		public static string Utf8BytesToStringRange(byte[] data, int index, int count, bool hasTerminator = false)
		{
			if (data == null) {
				Log.h("No array.");
				return null;
			}
			// Unlike the ASCII range version, bounds are checked up front: a negative index, a
			// count above the array length, or a slice running past the end returns null.
			if (index < 0 || count > data.Length) {
				Log.K();
				return null;
			}
			if (index + count > data.Length) {
				Log.h("Data is too small.");
				return null;
			}
			try {
				if (hasTerminator) {
					var text = Encoding.UTF8.GetString(data, index, count);
					if (text.Length < 1) {
						Log.h("No end char.");
						return Utf8BytesToStringRange(data, index, count);
					}
					if (text[text.Length - 1] != 0) {
						Log.h("End char is not 0.");
						return Utf8BytesToStringRange(data, index, count);
					}
					return text.Substring(0, text.Length - 1);
				}
				return Encoding.UTF8.GetString(data, index, count);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}

		/// <summary>
		///     Convert an object to an array of bytes.
		/// </summary>
		public static byte[] StructToBytes(object structure)
		{
			try {
				// Marshal.SizeOf gives the unmanaged size, which may differ from the managed one.
				// The struct is marshalled into fresh unmanaged memory and then copied into the
				// managed array.
				var size = Marshal.SizeOf(structure);
				var bytes = new byte[size];
				var pointer = Marshal.AllocHGlobal(size);
				try {
					// The memory is new, so there is no old structure in it to free.
					Marshal.StructureToPtr(structure, pointer, false);
					Marshal.Copy(pointer, bytes, 0, size);
				} finally {
					// Freed in finally, so a marshalling exception does not leak the block.
					Marshal.FreeHGlobal(pointer);
				}
				return bytes;
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Convert an array of bytes to an object.
		/// </summary>
		public static bool BytesToStructRef<T>(byte[] data, ref T structure, int offset = 0) where T : struct
		{
			try {
				// The array from offset to its end must be exactly the struct's unmanaged size;
				// longer or shorter input returns false. Example: an 8-byte struct at offset 2
				// needs a 10-byte array.
				var size = Marshal.SizeOf(structure);
				if (size != data.Length - offset) {
					Log.h(string.Format("Size of object {0} is not size of array ({1}) (Offset: {2}).", size, data.Length - offset, offset));
					return false;
				}
				var pointer = Marshal.AllocHGlobal(size);
				Marshal.Copy(data, offset, pointer, size);
				// The caller's struct is replaced only when the read succeeds; on any earlier
				// return it keeps its value.
				structure = (T)Marshal.PtrToStructure(pointer, structure.GetType());
				Marshal.FreeHGlobal(pointer);
				return true;
			} catch (Exception ex) {
				Log.A(ex);
				return false;
			}
		}
		/// <summary>
		///     Convert an array of bytes to an object.
		/// </summary>
		public static T BytesToStructOut<T>(byte[] data, out bool failed, int offset = 0) where T : struct
		{
			try {
				// Starts from a default T so Marshal.SizeOf has an instance to measure. failed is
				// assigned on every return path.
				var structure = new T();
				var size = Marshal.SizeOf(structure);
				if (size != data.Length - offset) {
					Log.h(string.Format("Size of object {0} is not size of array ({1}) (Offset: {2}).", size, data.Length - offset, offset));
					failed = true;
					return default(T);
				}
				var pointer = Marshal.AllocHGlobal(size);
				Marshal.Copy(data, offset, pointer, size);
				structure = (T)Marshal.PtrToStructure(pointer, structure.GetType());
				Marshal.FreeHGlobal(pointer);
				failed = false;
				return structure;
			} catch (Exception ex) {
				Log.A(ex);
				failed = true;
				return default(T);
			}
		}
		/// <summary>
		///     Convert an array of bytes to an object.
		/// </summary>
		public static T BytesToStruct<T>(byte[] data, int offset = 0) where T : struct
		{
			// This form discards the failed flag, so a failure cannot be told apart from a struct
			// whose fields are all default.
			bool failed;
			return BytesToStructOut<T>(data, out failed, offset);
		}
		/// <summary>
		/// Compares the marshalled byte images rather than the managed fields, so padding bytes
		/// between fields take part too. A marshalling failure on either side returns false.
		/// </summary>
		public static bool StructsEqual<T>(T first, T second) where T : struct
		{
			var firstBytes = StructToBytes(first);
			var secondBytes = StructToBytes(second);
			if (firstBytes == null || secondBytes == null) {
				return false;
			}
			if (firstBytes.Length != secondBytes.Length) {
				Log.h("Arrays do not have the same length.");
				return false;
			}
			for (var index = 0; index < firstBytes.Length; index++) {
				if (firstBytes[index] != secondBytes[index]) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Turns an exception from Marshal.SizeOf into null after passing it to Log.A.
		/// </summary>
		public static int? GetStructSizeOrNull(object structure)
		{
			try {
				return Marshal.SizeOf(structure);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		/// A failed size lookup becomes 0.
		/// </summary>
		public static int GetStructSize(object structure)
		{
			var size = GetStructSizeOrNull(structure);
			if (!size.HasValue) {
				return 0;
			}
			return size.Value;
		}
		/// <summary>
		/// Returns false, passing name to Log.I in the message, when the size cannot be read or
		/// differs from expectedSize. name appears only in those messages.
		/// </summary>
		public static bool CheckStructSize(object structure, string name, uint expectedSize, bool reserved = true)
		{
			var size = GetStructSizeOrNull(structure);
			if (!size.HasValue) {
				Log.I("Could not get structure size for '" + name + "'.");
				return false;
			}
			if (size.Value != expectedSize) {
				Log.I(string.Format("Size of '{0}' is {1} not {2}", name, size.Value, expectedSize));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Set once ConfigureProtoDefaults has run, even if attaching the handler threw, so the
		/// handler is attached at most once per process.
		/// </summary>
		private static bool protoConfigured = false;
		/// <summary>
		/// Holds HasByteArrayType's answer after the first call; null until then.
		/// </summary>
		private static bool? cachedHasByteArrayType;
		public static byte[] ProtoSerialize<T>(T obj, bool logNull = true) where T : new()
		{
			if (obj == null) {
				if (logNull) {
					Log.K();
				}
				return null;
			}
			// Attaches the model handler before the first protobuf-net call, so it is in place
			// when type metadata is first built.
			ConfigureProtoDefaults();
			try {
				using (var stream = new MemoryStream()) {
					Serializer.Serialize(stream, obj);
					return stream.ToArray();
				}
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}


		/// <summary>
		/// Replaces each null element with "" in place, and leaves a null or empty array untouched.
		/// With logNulls set, the position of each replaced element is passed to Log.g.
		/// </summary>
		public static void ReplaceNullStrings(string[] values, bool logNulls = false)
		{
			if (values == null) {
				return;
			}
			if (values.Length == 0) {
				return;
			}
			for (var index = 0; index < values.Length; index++) {
				if (values[index] == null) {
					if (logNulls) {
						Log.g(string.Format("Null found in array position {0}.", index));
					}
					values[index] = "";
				}
			}
		}
		/// <summary>
		/// Null input and any deserialisation error both return default(T), so a null result is
		/// ambiguous; ProtoDeserializeOut tells them apart.
		/// </summary>
		public static T ProtoDeserialize<T>(byte[] data, bool logNull = true) where T : new()
		{
			if (data == null) {
				if (logNull) {
					Log.K();
				}
				return default(T);
			}
			ConfigureProtoDefaults();
			try {
				using (var stream = new MemoryStream(data)) {
					return Serializer.Deserialize<T>(stream);
				}
			} catch (Exception ex) {
				Log.A(ex);
				return default(T);
			}
		}
		public static T ProtoDeserializeOut<T>(byte[] data, out bool success, bool logNull = true) where T : new()
		{
			// success starts false and becomes true only after Deserialize returns, so every early
			// exit and exception reports failure.
			success = false;
			if (data == null) {
				if (logNull) {
					Log.K();
				}
				return default(T);
			}
			ConfigureProtoDefaults();
			try {
				using (var stream = new MemoryStream(data)) {
					var result = Serializer.Deserialize<T>(stream);
					success    = true;
					return result;
				}
			} catch (Exception ex) {
				Log.A(ex);
				return default(T);
			}
		}
		public static T ProtoDeserializeRange<T>(byte[] data, int index, int count, bool logNull = true) where T : new()
		{
			if (data == null) {
				if (logNull) {
					Log.K();
				}
				return default(T);
			}
			ConfigureProtoDefaults();
			try {
				// Reads only count bytes starting at index. A slice outside the array makes the
				// MemoryStream constructor throw, and the catch turns that into default(T).
				using (var stream = new MemoryStream(data, index, count)) {
					return Serializer.Deserialize<T>(stream);
				}
			} catch (Exception ex) {
				Log.A(ex);
				return default(T);
			}
		}
		public static void ConfigureProtoDefaults()
		{
			if (protoConfigured) {
				return;
			}
			try {
				// Every type protobuf-net sets up after this point has each of its fields marked
				// IsRequired and OverwriteList, so deserialising into a list replaces its contents
				// rather than appending to them.
				RuntimeTypeModel.Default.AfterApplyDefaultBehaviour += (sender, args) => {
					foreach (ValueMember member in args.MetaType.GetFields()) {
						member.IsRequired = true;
						member.OverwriteList = true;
					}
				};
			} catch (Exception ex) {
				Log.A(ex);
			}
			protoConfigured = true;
		}


		/// <summary>
		///     Take the contents of the string text and put it in a fixed size array with size as the size.
		/// </summary>
		public static byte[] StringToFixedBytes(string text, int size, bool truncate)
		{
			try {
				// The buffer is always size bytes and zero-filled; null text returns it still
				// empty. Text longer than size characters is cut when truncate is set, and returns
				// null otherwise.
				var buffer = new byte[size];
				if (text == null) {
					return buffer;
				}
				if (text.Length > size) {
					if (truncate) {
						Log.g("Name too long: " + text + ". Truncating...");
						text = text.Substring(0, size);
					} else {
						Log.h("Name too long: " + text);
						return null;
					}
				}
				var bytes = Encoding.UTF8.GetBytes(text);
				// Text within size in characters can still take more bytes; truncate cuts those too.
				var count = truncate ? Math.Min(bytes.Length, size) : bytes.Length;
				// Bytes past count stay 0, so NullTerminatedToString reads the text back. Example:
				// "ab" with size 4 gives {'a', 'b', 0, 0}. Without truncate, an encoding longer
				// than size runs past the buffer, and the catch returns null.
				for (var index = 0; index < count; index++) {
					buffer[index] = bytes[index];
				}
				return buffer;
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		/// Decodes the whole array as UTF-8 and keeps the text up to the first '\0'; with no '\0',
		/// the whole text is returned.
		/// </summary>
		public static string NullTerminatedToString(byte[] data)
		{
			if (data == null) {
				return null;
			}
			try {
				var text = Encoding.UTF8.GetString(data, 0, data.Length);
				if (text == null) {
					return null;
				}
				for (var index = 0; index < text.Length; index++) {
					if (text[index] == 0) {
						return text.Substring(0, index);
					}
				}
				return text;
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}


		public static string ToJson<T>(T obj)
		{
			try {
				return JsonConvert.SerializeObject(obj);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		/// success records whether Json.NET threw. With logDetails, the input text and the
		/// exception go to Log.I and Log.A; otherwise only a short message goes to Log.h. A null
		/// json string also ends in the catch.
		/// </summary>
		public static T FromJsonOut<T>(string json, out bool success, bool logDetails = false, bool reserved = false)
		{
			try {
				var result = JsonConvert.DeserializeObject<T>(json);
				success = true;
				return result;
			} catch (Exception ex) {
				success = false;
				if (logDetails) {
					Log.I("An exception occurred deserialise the following text:");
					Log.I(json);
					Log.I("Exception is:");
					Log.A(ex);
				} else {
					Log.h("Deserialisation failed.");
				}
				return default(T);
			}
		}
		/// <summary>
		/// Folds failure into null, which is also what a successful parse of the JSON literal null
		/// returns.
		/// </summary>
		public static T FromJson<T>(string json, bool logDetails = false, bool reserved = false) where T : class
		{
			bool success;
			var result = FromJsonOut<T>(json, out success, logDetails);
			if (!success) {
				return null;
			}
			return result;
		}
		/// <summary>
		/// Serialises obj with Json.NET and encodes the JSON as UTF-8 without a terminator.
		/// </summary>
		public static byte[] JsonToBytes<T>(T obj)
		{
			try {
				if (obj == null) {
					Log.K();
					return null;
				}
				var json = JsonConvert.SerializeObject(obj);
				if (json == null) {
					return null;
				}
				return StringToUtf8Bytes(json);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		/// Same as JsonToBytes, but with padding zero bytes in front; a padding below 1 makes
		/// StringToPaddedBytes return null.
		/// </summary>
		public static byte[] JsonToPaddedBytes<T>(T obj, int padding)
		{
			try {
				if (obj == null) {
					Log.K();
					return null;
				}
				var json = JsonConvert.SerializeObject(obj);
				if (json == null) {
					return null;
				}
				return StringToPaddedBytes(json, padding);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		public static T BytesToJsonObject<T>(byte[] data) where T : class
		{
			if (data == null) {
				Log.K();
				return null;
			}
			try {
				// Decodes the whole array as UTF-8 without a terminator, matching the bytes
				// JsonToBytes produces.
				var json = Utf8BytesToString(data);
				if (json == null) {
					return null;
				}
				return JsonConvert.DeserializeObject<T>(json);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		/// Skips offset leading bytes, matching the padding JsonToPaddedBytes writes; offset 0 goes
		/// through BytesToJsonObject.
		/// </summary>
		public static T BytesToJsonObjectOffset<T>(byte[] data, int offset) where T : class
		{
			if (data == null) {
				Log.K();
				return null;
			}
			if (offset < 0) {
				Log.K();
				return null;
			}
			if (offset == 0) {
				return BytesToJsonObject<T>(data);
			}
			try {
				var json = Utf8BytesToStringRange(data, offset, data.Length - offset);
				if (json == null) {
					return null;
				}
				return JsonConvert.DeserializeObject<T>(json);
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		public static T BytesToJsonStructOut<T>(byte[] data, out bool success) where T : struct
		{
			if (data == null) {
				Log.K();
				success = false;
				return default(T);
			}
			try {
				var json = Utf8BytesToString(data);
				if (json == null) {
					success = false;
					return default(T);
				}
				// success is set before parsing, and the catch sets it back to false if Json.NET
				// throws.
				success = true;
				return JsonConvert.DeserializeObject<T>(json);
			} catch (Exception ex) {
				Log.A(ex);
				success = false;
				return default(T);
			}
		}
		public static T BytesToJsonStructOffsetOut<T>(byte[] data, int offset, out bool success) where T : struct
		{
			if (data == null) {
				Log.K();
				success = false;
				return default(T);
			}
			if (offset < 0) {
				Log.K();
				success = false;
				return default(T);
			}
			if (offset == 0) {
				return BytesToJsonStructOut<T>(data, out success);
			}
			try {
				var json = Utf8BytesToStringRange(data, offset, data.Length - offset);
				if (json == null) {
					success = false;
					return default(T);
				}
				success = true;
				return JsonConvert.DeserializeObject<T>(json);
			} catch (Exception ex) {
				Log.A(ex);
				success = false;
				return default(T);
			}
		}


		/// <summary>
		///     Convert a number into a string.
		/// </summary>
		public static string ToBase36(ulong number)
		{
			// Repeatedly takes the remainder by 36 as the next lowest digit and prepends it.
			// Example: 37 gives remainder 1 ('B') and leaves 1, which gives another 'B', so "BB".
			// 0 still yields "A" because the loop body runs once.
			var chars = Base36Chars.ToCharArray();
			var radix = chars.Length;
			var builder = new StringBuilder();
			var remaining = number;
			do {
				var digit = remaining % (ulong)radix;
				remaining /= (ulong)radix;
				builder.Insert(0, chars[digit]);
			} while (remaining != 0);
			return builder.ToString();
		}
		/// <summary>
		///     Convert a string into a number.
		/// </summary>
		public static ulong? FromBase36(string text)
		{
			// Empty text parses as 0. Digits are read right to left with a multiplier that grows
			// by 36 each step. Example: "BA" is 0×1 + 1×36 = 36. Any character outside
			// Base36Chars, lowercase included, returns null.
			if (text == null) {
				Log.K();
				return null;
			}
			if (text.Length == 0) {
				return 0;
			}
			ulong result = 0;
			var   radix = Base36Chars.Length;
			ulong multiplier = 1;
			for (var position = text.Length - 1; position >= 0; position--) {
				var digit = Base36Chars.IndexOf(text[position]);
				if (digit < 0) {
					Log.h(string.Format("Invalid char {0} ({1}) in '{2}'.", text[position], (int)text[position], text));
					return null;
				}
				result += multiplier * (ulong)digit;
				multiplier *=   (ulong)radix;
			}
			return result;
		}


		/// <summary>
		/// Overlays the four bytes of an int on IntValue, so each byte field reads or writes one
		/// byte of it in memory order. The byte at offset 0 is the least significant only on
		/// little-endian hosts.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct IntBytes
		{
			[FieldOffset(0)] public int IntValue;
			[FieldOffset(0)] public byte LowByte;
			[FieldOffset(1)] public byte SecondByte;
			[FieldOffset(2)] public byte ThirdByte;
			[FieldOffset(3)] public byte HighByte;
			public IntBytes(int value)
			{
				// A struct constructor must assign every field, so the bytes are zeroed first and
				// then all four are overwritten through IntValue.
				HighByte = (byte)(ThirdByte = (SecondByte = (LowByte = 0)));
				IntValue = value;
			}
			public static implicit operator int(IntBytes value)
			{
				return value.IntValue;
			}
			public static implicit operator IntBytes(int value)
			{
				return new IntBytes(value);
			}
		}
		/// <summary>
		/// Both branches put the most significant byte first. Example: 0x01020304 gives {1, 2, 3,
		/// 4} on any host.
		/// </summary>
		public static byte[] IntToBytes(int number)
		{
			var value = (IntBytes)number;
			if (!BitConverter.IsLittleEndian) {
				return new[] { value.LowByte, value.SecondByte, value.ThirdByte, value.HighByte };
			}

			return new[] { value.HighByte, value.ThirdByte, value.SecondByte, value.LowByte };
		}
		/// <summary>
		/// Inverse of IntToBytes: it needs exactly four bytes, most significant first. A null or
		/// wrong-length array returns 0, the same as an encoded zero.
		/// </summary>
		public static int BytesToInt(byte[] data)
		{
			if (data == null) {
				Log.K();
				return 0;
			}
			if (data.Length != 4) {
				Log.h("Array length is: " + data.Length);
				return 0;
			}
			var value = (IntBytes)0;
			if (BitConverter.IsLittleEndian) {
				value.HighByte = data[0];
				value.ThirdByte = data[1];
				value.SecondByte = data[2];
				value.LowByte = data[3];
				return value.IntValue;
			}
			value.LowByte = data[0];
			value.SecondByte = data[1];
			value.ThirdByte = data[2];
			value.HighByte = data[3];
			return value.IntValue;
		}


		/// <summary>
		///     Check whether the start of a file gives an early indication of a binary file.
		/// </summary>
		public static bool ContainsBinaryData(string path)
		{
			try {
				var info = new FileInfo(path);
				if (info.Length == 0) {
					return false;
				}
				// Examines at most the first 1000 characters as decoded by StreamReader. An empty
				// file is not binary, and any exception, such as a missing file, counts as binary.
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
					using (var reader = new StreamReader(stream)) {
						var count = 0L;
						int character;
						while ((character = reader.Read()) != -1 && count < 1000) {
							if (IsBinaryChar(character)) {
								return true;
							}
							count++;
						}
					}
				}
				return false;
			} catch (Exception ex) {
				Log.A(ex);
				return true;
			}
		}
		private static class ControlCharacters
		{
			public static char NullChar = (char)0;
			public static char Backspace = (char)8;
			public static char CarriageReturn = (char)13;
			public static char Substitute = (char)26;
		}


		/// <summary>
		///     Test whether the character indicates a binary file.
		/// </summary>
		private static bool IsBinaryChar(int character)
		{
			// A code from 1 to 7 or from 14 to 25 marks binary data. Null, backspace, tab, line
			// feed, vertical tab, form feed, carriage return, 26, escape and all printable text
			// pass.
			return character > ControlCharacters.NullChar && character < ControlCharacters.Backspace
			       || character > ControlCharacters.CarriageReturn
			       && character < ControlCharacters.Substitute;
		}

		/// <summary>
		///     Get the current working directory.
		/// </summary>
		public static string GetCurrentDirectoryName()
		{
			// Passes the working directory through PathUtil.B, unlike FolderPaths.GetCurrentPath,
			// which returns it raw.
			try {
				return PathUtil.B(Directory.GetCurrentDirectory());
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Change the working directory.
		/// </summary>
		public static bool SetCurrentDirectory(string path)
		{
			if (StringHelper.A(path)) {
				Log.K();
				return false;
			}
			try {
				Directory.SetCurrentDirectory(path);
				// Reads the directory back through GetCurrentDirectoryName and compares it with
				// path via StringHelper.A. A false from that check returns false after the change
				// has already been applied.
				if (!StringHelper.A(path, GetCurrentDirectoryName())) {
					Log.h("Current directory was not changed.");
					return false;
				}
				return true;
			} catch (Exception ex) {
				Log.A(ex);
				return false;
			}
		}
		/// <summary>
		///     Get the directory of the executing assembly.
		/// </summary>
		public static string GetExecutableDirectory()
		{
			try {
				// CodeBase is a file URI whose path part is unescaped, turning %20 into a space,
				// before the directory is taken from it.
				var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				return PathUtil.B(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)));
			} catch (Exception ex) {
				Log.A(ex);
				return null;
			}
		}
		/// <summary>
		///     Change the working directory to the executing directory.
		/// </summary>
		public static bool IsRunningFromExecutableDirectory()
		{
			// Returns true when StringHelper.A holds for the current and executable directories.
			// Otherwise it switches the working directory to the executable's and returns whether
			// that succeeded. If either path cannot be read, it returns false without changing
			// anything.
			var executableDirectory = GetExecutableDirectory();
			if (StringHelper.A(executableDirectory)) {
				return false;
			}
			var currentDirectory = GetCurrentDirectoryName();
			if (StringHelper.A(currentDirectory)) {
				return false;
			}
			if (StringHelper.A(currentDirectory, executableDirectory)) {
				return true;
			}
			return SetCurrentDirectory(executableDirectory);
		}


		/// <summary>
		///     Check whether this is a build by the obfuscator.
		/// </summary>
		public static bool HasByteArrayType(bool logResult)
		{
			// The first answer, including the one chosen after an exception, is cached for the
			// process, so logResult matters only on the call that computes it.
			if (cachedHasByteArrayType.HasValue) {
				return cachedHasByteArrayType.Value;
			}
			try {
				// Returns false when StringHelper.A holds for the runtime name of
				// CarSetups.BinarySerializer and "ByteArrays"; it returns true otherwise, and also
				// when that check throws.
				if (StringHelper.A(typeof(CarSetups.BinarySerializer).Name, "ByteArrays")) {
					if (logResult) {
						Log.I("OBF");
					}
					cachedHasByteArrayType = false;
					return false;
				}
				cachedHasByteArrayType = true;
				return true;
			} catch (Exception ex) {
				Log.A(ex);
				cachedHasByteArrayType = true;
				return true;
			}
		}


		/// <summary>
		///     Check whether null.
		/// </summary>
		[DebuggerStepThrough]
		public static bool ObjectExists<T>(T obj)
		{
			// A null, including an empty Nullable, returns false after T's name is passed to
			// Log.h; any other value returns true.
			if (obj == null) {
				Log.h(string.Format("Does not exist ({0}).", typeof(T)));
				return false;
			}
			return true;
		}
	}
}
