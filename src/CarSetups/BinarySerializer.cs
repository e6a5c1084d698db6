/*
 * Converts between values and fixed-size byte layouts. PacketReader walks a byte array forward
 * from offset 0, and PacketWriter fills an array of a size set up front. Both use BitConverter, so
 * multi-byte numbers take the running machine's byte order. Running past the end does not throw:
 * the call logs a warning, sets a failed flag that stays set, and returns 0, null or false, so
 * callers can check once at the end with HasFailed, IsFullyConsumed or GetBuffer. The generic
 * helpers run a caller's ValueReader over a PacketReader and accept the result only if the reader
 * succeeded and used every byte, so a layout must match the array length exactly.
 */
using System;
using System.Text;
using App.Telemetry;

namespace CarSetups
{
    /// <summary>
    /// Holds only nested types and static helpers; it has no fields of its own.
    /// </summary>
    public class BinarySerializer
    {
        #region Byte Array Readers/Writers
        /// <summary>
        /// Sequential reader: each Read call takes bytes at the current position and moves past
        /// them, so fields must be read in the same order and widths they were written. After a
        /// failed read, later reads that still fit keep going, so a layout reader can run to the
        /// end and report once.
        /// </summary>
        public class PacketReader
        {
            /// <summary>
            /// Only the reference is stored, not a copy, so later changes to the caller's array are
            /// seen by later reads.
            /// </summary>
            private byte[] data;
            /// <summary>
            /// Index of the next byte to read; it only moves forward and never passes data.Length.
            /// </summary>
            private int position;
            /// <summary>
            /// Set by any read that runs past the end and never cleared; while it is set,
            /// IsFullyConsumed returns false.
            /// </summary>
            private bool failed;

            #region Utilities
            public PacketReader(byte[] data)
            {
                this.data = data;
                position = 0;
                failed = false;
            }

            /// <summary>
            /// Past the end it returns 0, so a stored zero byte and a failure look the same unless
            /// HasFailed is checked.
            /// </summary>
            public byte ReadByte()
            {
                if (position >= data.Length)
                {
                    Log.Warning("Trying to read after the end of the array.");
                    failed = true;
                    return 0;
                }

                byte ret = data[position];
                position++;

                return ret;
            }

            /// <summary>
            /// If the whole request does not fit, nothing is read: the position stays put and null
            /// is returned. For example, with 3 bytes left, ReadBytes(4) reads nothing and sets
            /// failed.
            /// </summary>
            public byte[] ReadBytes(int size)
            {
                if (position + size > data.Length)
                {
                    Log.Warning("Trying to read " + size.ToString() + " bytes after the end of the array.");
                    failed = true;
                    return null;
                }

                byte[] ret = new byte[size];
                Array.Copy(data, position, ret, 0, size);
                position += size;

                return ret;
            }

            /// <summary>
            /// The cast keeps the bit pattern, so a stored 0xFF reads as -1.
            /// </summary>
            public sbyte ReadSByte()
            {
                return (sbyte)ReadByte();
            }

            /// <summary>
            /// Four bytes in machine byte order; on a short array it returns 0 and leaves the
            /// position where it was, and the other numeric readers below do the same.
            /// </summary>
            public int ReadInt32()
            {
                byte[] b = ReadBytes(4);
                if (b == null) return 0;
                return BitConverter.ToInt32(b, 0);
            }

            public uint ReadUInt32()
            {
                byte[] b = ReadBytes(4);
                if (b == null) return 0;
                return BitConverter.ToUInt32(b, 0);
            }

            public short ReadInt16()
            {
                byte[] b = ReadBytes(2);
                if (b == null) return 0;
                return BitConverter.ToInt16(b, 0);
            }

            public ushort ReadUInt16()
            {
                byte[] b = ReadBytes(2);
                if (b == null) return 0;
                return BitConverter.ToUInt16(b, 0);
            }

            /// <summary>
            /// A failed read returns 0f, which looks the same as a stored zero.
            /// </summary>
            public float ReadSingle()
            {
                byte[] b = ReadBytes(4);
                if (b == null) return 0;
                return BitConverter.ToSingle(b, 0);
            }

            /// <summary>
            /// Any non-zero byte reads as true, not just 1.
            /// </summary>
            public bool ReadBool()
            {
                if (ReadByte() == 0)
                    return false;
                return true;
            }

            /// <summary>
            /// Reads a field of exactly width bytes, converts it with JsonStore.Utf8BytesToString
            /// and strips trailing '\0' characters, which removes the zero padding that WriteString
            /// adds. Returns null when fewer than width bytes remain.
            /// </summary>
            public string ReadString(int width)
            {
                byte[] b = ReadBytes(width);
                if (b == null) return null;

                return JsonStore.Utf8BytesToString(b, false).TrimEnd('\0');
            }

            /// <summary>
            /// Six bytes: a 4-byte year, then two signed bytes, passed to the CalendarDate
            /// constructor in that order. WriteDate writes Year, Month and Day in the same layout.
            /// </summary>
            public CalendarDate ReadDate()
            {
                return new CalendarDate(ReadInt32(), ReadSByte(), ReadSByte());
            }

            /// <summary>
            /// Two bytes in all: the value, then one padding byte that is thrown away without
            /// checking that it is zero.
            /// </summary>
            public byte ReadByteWithPad1()
            {
                byte ret = ReadByte();
                ReadByte();
                return ret;
            }

            public sbyte ReadSByteWithPad1()
            {
                sbyte ret = ReadSByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Four bytes in all: the value, then three padding bytes that are thrown away.
            /// </summary>
            public byte ReadByteWithPad3()
            {
                byte ret = ReadByte();
                ReadByte();
                ReadByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Three bytes in all: the signed value, then two padding bytes.
            /// </summary>
            public sbyte ReadSByteWithPad2()
            {
                sbyte ret = ReadSByte();
                ReadByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Any non-zero value byte gives true; the two padding bytes after it are skipped
            /// without checking.
            /// </summary>
            public bool ReadBoolWithPad2()
            {
                bool ret = ReadBool();
                ReadByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Four bytes in all: the signed value, then three padding bytes.
            /// </summary>
            public sbyte ReadSByteWithPad3()
            {
                sbyte ret = ReadSByte();
                ReadByte();
                ReadByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Reads the same 4-byte layout that WriteBoolWithPad3 writes.
            /// </summary>
            public bool ReadBoolWithPad3()
            {
                bool ret = ReadBool();
                ReadByte();
                ReadByte();
                ReadByte();
                return ret;
            }

            /// <summary>
            /// Moves past two bytes without returning them; past the end it sets failed, like any
            /// other read.
            /// </summary>
            public void SkipTwoBytes()
            {
                ReadByte();
                ReadByte();
            }

            /// <summary>
            /// A layout reader is expected to finish with this check. It returns true only if no
            /// read failed and every byte was used. For a 10-byte array read as 8 bytes, it logs
            /// "Read 8 not 10." and returns false; a failed reader returns false without logging
            /// here.
            /// </summary>
            public bool IsFullyConsumed()
            {
                if (failed)
                    return false;

                if (position == data.Length)
                    return true;

                Log.Warning("Read " + position.ToString() + " not " + data.Length.ToString() + ".");
                return false;
            }

            /// <summary>
            /// Never negative, since position cannot pass the array length.
            /// </summary>
            public int Remaining()
            {
                return data.Length - position;
            }

            public bool HasFailed()
            {
                return failed;
            }
            #endregion
        }

        /// <summary>
        /// Writes into a buffer whose size is fixed at construction. GetBuffer returns the buffer
        /// only once exactly that many bytes have been written, so the size must equal the layout's
        /// total width, padding included.
        /// </summary>
        public class PacketWriter
        {
            /// <summary>
            /// Allocated in the constructor, so it starts as all zeros.
            /// </summary>
            private byte[] buffer;
            /// <summary>
            /// Index of the next byte to write.
            /// </summary>
            private int position;
            /// <summary>
            /// Set by any write that is refused or throws, and never cleared; while it is set,
            /// GetBuffer returns null.
            /// </summary>
            private bool failed;

            #region Utilities
            public PacketWriter(int size)
            {
                buffer = new byte[size];
                position = 0;
                failed = false;
            }

            /// <summary>
            /// A full buffer returns false and sets failed; the catch guards the store itself.
            /// </summary>
            public bool WriteByte(byte b)
            {
                if (position >= buffer.Length)
                {
                    Log.Warning("Trying to write after the end of the array.");
                    failed = true;
                    return false;
                }

                try
                {
                    buffer[position] = b;
                    position++;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                    failed = true;
                    return false;
                }
            }

            /// <summary>
            /// Copies data at the current position. A null data with a positive expectedLength
            /// writes that many zero bytes instead, which is how WriteString fills an empty field;
            /// null with no length or a length of 0 is logged as an error and fails. An array that
            /// would overrun the buffer is refused whole, and the position is left unchanged.
            /// </summary>
            public bool WriteBytes(byte[] data, uint? expectedLength)
            {
                if (data == null)
                {
                    if (expectedLength != null && expectedLength.Value > 0)
                    {
                        data = new byte[expectedLength.Value];
                    }
                    else
                    {
                        Log.Error(null);
                        failed = true;
                        return false;
                    }
                }

                if (position + data.Length > buffer.Length)
                {
                    Log.Warning("Trying to write " + buffer.Length.ToString() + " bytes after the end of the array.");
                    failed = true;
                    return false;
                }

                try
                {
                    Array.Copy(data, 0, buffer, position, data.Length);
                    position += data.Length;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                    failed = true;
                    return false;
                }
            }

            /// <summary>
            /// The cast keeps the bit pattern, so -1 is stored as 0xFF.
            /// </summary>
            public bool WriteSByte(sbyte b)
            {
                return WriteByte((byte)b);
            }

            /// <summary>
            /// Each numeric writer writes BitConverter's bytes in machine byte order, matching the
            /// PacketReader method of the same type. A value that does not fit is refused whole and
            /// writes nothing.
            /// </summary>
            public bool WriteInt32(int i)
            {
                return WriteBytes(BitConverter.GetBytes(i), null);
            }

            public bool WriteUInt32(uint ui)
            {
                return WriteBytes(BitConverter.GetBytes(ui), null);
            }

            public bool WriteInt16(short h)
            {
                return WriteBytes(BitConverter.GetBytes(h), null);
            }

            public bool WriteUInt16(ushort uh)
            {
                return WriteBytes(BitConverter.GetBytes(uh), null);
            }

            public bool WriteSingle(float f)
            {
                return WriteBytes(BitConverter.GetBytes(f), null);
            }

            /// <summary>
            /// Writes the value, then one zero byte, 2 bytes in all; if the value write fails, the
            /// padding is not tried.
            /// </summary>
            public bool WriteByteWithPad1(byte b)
            {
                if (!WriteByte(b))
                    return false;

                return WritePadding1();
            }

            public bool WriteSByteWithPad1(sbyte b)
            {
                if (!WriteSByte(b))
                    return false;

                return WritePadding1();
            }

            /// <summary>
            /// Three bytes in all: the signed value, then two zero bytes.
            /// </summary>
            public bool WriteSByteWithPad2(sbyte b)
            {
                if (!WriteSByte(b))
                    return false;

                return WritePadding2();
            }

            /// <summary>
            /// Four bytes in all: the value, then three zero bytes.
            /// </summary>
            public bool WriteByteWithPad3(byte b)
            {
                if (!WriteByte(b))
                    return false;

                return WritePadding3();
            }

            public bool WriteSByteWithPad3(sbyte b)
            {
                if (!WriteSByte(b))
                    return false;

                return WritePadding3();
            }

            /// <summary>
            /// Writes 1 or 0, then three zero bytes; ReadBoolWithPad3 reads the same 4 bytes.
            /// </summary>
            public bool WriteBoolWithPad3(bool b)
            {
                if (!WriteBool(b))
                    return false;

                return WritePadding3();
            }

            /// <summary>
            /// Checks for room before storing a single zero byte.
            /// </summary>
            public bool WritePadding1()
            {
                if (position >= buffer.Length)
                {
                    Log.Warning("Trying to write after the end of the array.");
                    failed = true;
                    return false;
                }

                try
                {
                    buffer[position++] = 0;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                    failed = true;
                    return false;
                }
            }

            /// <summary>
            /// Both bytes must fit before either is written, so a failure never leaves one padding
            /// byte behind.
            /// </summary>
            public bool WritePadding2()
            {
                if (position + 2 > buffer.Length)
                {
                    Log.Warning("Trying to write after the end of the array.");
                    failed = true;
                    return false;
                }

                try
                {
                    buffer[position++] = 0;
                    buffer[position++] = 0;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                    failed = true;
                    return false;
                }
            }

            /// <summary>
            /// All three bytes must fit before any is written.
            /// </summary>
            public bool WritePadding3()
            {
                if (position + 3 > buffer.Length)
                {
                    Log.Warning("Trying to write after the end of the array.");
                    failed = true;
                    return false;
                }

                try
                {
                    buffer[position++] = 0;
                    buffer[position++] = 0;
                    buffer[position++] = 0;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                    failed = true;
                    return false;
                }
            }

            /// <summary>
            /// true is stored as 1 and false as 0; ReadBool treats any non-zero byte as true.
            /// </summary>
            public bool WriteBool(bool b)
            {
                return WriteByte((byte)(b ? 1 : 0));
            }

            /// <summary>
            /// On success it writes exactly width bytes. Null or empty text, or a null result from
            /// the conversion, writes width zero bytes through WriteBytes; with width 0 this path
            /// fails instead, because WriteBytes rejects a null with no length. Otherwise the bytes
            /// from JsonStore.StringToUtf8Bytes are copied into a zeroed field: a 3-byte result
            /// with width 5 gives those 3 bytes, then 2 zeros. A longer result is logged and cut to
            /// its first width bytes.
            /// </summary>
            public bool WriteString(string s, uint width)
            {
                if (StringHelper.IsNullOrEmpty(s))
                {
                    return WriteBytes(null, width);
                }
                else
                {
                    byte[] ss = JsonStore.StringToUtf8Bytes(s, false);
                    if (ss == null)
                    {
                        return WriteBytes(null, width);
                    }
                    else
                    {
                        if (ss.Length > width)
                        {
                            Log.Warning("String is too long: " + s);
                        }

                        byte[] sb = new byte[width];
                        for (int i = 0; i < width; ++i)
                        {
                            if (i < ss.Length)
                            {
                                sb[i] = ss[i];
                            }
                            else
                            {
                                sb[i] = 0;
                            }
                        }

                        return WriteBytes(sb, null);
                    }
                }
            }

            /// <summary>
            /// Casts width to uint and passes the call on.
            /// </summary>
            public bool WriteString(string s, int width)
            {
                return WriteString(s, (uint)width);
            }

            /// <summary>
            /// Six bytes: a 4-byte year, then one signed byte each for month and day. It stops at
            /// the first failed write.
            /// </summary>
            public bool WriteDate(CalendarDate d)
            {
                if (!WriteInt32(d.Year))
                    return false;
                if (!WriteSByte(d.Month))
                    return false;
                if (!WriteSByte(d.Day))
                    return false;

                return true;
            }

            /// <summary>
            /// Returns the internal array itself, not a copy, and only when nothing failed and
            /// every byte was filled. Writing 6 bytes into an 8-byte writer logs "Only 6 of 8 were
            /// written." and returns null.
            /// </summary>
            public byte[] GetBuffer()
            {
                if (failed)
                    return null;

                if (position != buffer.Length)
                {
                    Log.Warning("Only " + position.ToString() + " of " + buffer.Length.ToString() + " were written.");
                    return null;
                }

                return buffer;
            }

            /// <summary>
            /// Replaces the buffer with an empty array and rewinds, and leaves failed as it was.
            /// After this, any write of one byte or more is refused, and GetBuffer returns the
            /// empty array unless the writer had already failed.
            /// </summary>
            public void Reset()
            {
                buffer = new byte[0];
                position = 0;
            }

            /// <summary>
            /// S is the buffer size and P the write position; " (error)" is added once failed is
            /// set.
            /// </summary>
            public override string ToString()
            {
                if (buffer == null)
                    return "(not setup)";
                if (failed)
                    return "S: " + buffer.Length + ", P: " + position.ToString() + " (error)";
                return "S: " + buffer.Length + ", P: " + position.ToString();
            }
            #endregion
        }
        #endregion

        #region Readers/Writers for Generic Values
        /// <summary>
        /// A function that reads one value's fields from the reader into val and returns false to
        /// reject the data. val is passed by ref, so the function fills the caller's instance in
        /// place.
        /// </summary>
        public delegate bool ValueReader<T>(PacketReader buf, ref T val);

        /// <summary>
        /// Fills original from array using func. It fails on a null argument, when
        /// JsonStore.GetStructSize reports 0 for the value, when func returns false, or when bytes
        /// are left over or a read ran past the end. Because original is updated in place, after a
        /// failure it may already hold fields that func wrote.
        /// </summary>
        public static bool TryReadInto<T>(byte[] array, ref T original, ValueReader<T> func) where T : struct
        {
            if (array == null || func == null)
            {
                Log.Error(null);
                return false;
            }

            if (JsonStore.GetStructSize(original) == 0)
                return false;

            PacketReader buf = new PacketReader(array);
            if (!func(buf, ref original))
                return false;
            if (!buf.IsFullyConsumed())
                return false;

            return true;
        }

        /// <summary>
        /// Works like TryReadInto but starts from a new T and returns it. error is set to true
        /// first and becomes false only on the success path; every failure returns default(T).
        /// </summary>
        public static T Read<T>(byte[] array, ValueReader<T> func, out bool error) where T : struct
        {
            error = true;
            if (array == null || func == null)
            {
                Log.Error(null);
                return default(T);
            }

            T def = new T();
            if (JsonStore.GetStructSize(def) == 0)
                return default(T);

            PacketReader buf = new PacketReader(array);
            if (!func(buf, ref def))
                return default(T);
            if (!buf.IsFullyConsumed())
                return default(T);

            error = false;
            return def;
        }

        /// <summary>
        /// Reads from cfile exactly the number of bytes JsonStore.GetStructSize reports for
        /// original, then parses them as TryReadInto does, so func must use exactly that many
        /// bytes. A null from cfile.ReadBytes fails before original is touched.
        /// </summary>
        public static bool TryReadFromSource<T>(FileSystem cfile, ref T original, ValueReader<T> func) where T : struct
        {
            if (cfile == null || func == null)
            {
                Log.Error(null);
                return false;
            }

            int size = JsonStore.GetStructSize(original);
            if (size == 0)
                return false;

            byte[] data = cfile.ReadBytes(size);
            if (data == null)
                return false;

            PacketReader buf = new PacketReader(data);
            if (!func(buf, ref original))
                return false;
            if (!buf.IsFullyConsumed())
                return false;

            return true;
        }
        #endregion
    }
}
