using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using CarSetups;
using Newtonsoft.Json;

namespace App.Telemetry
{
    /// <summary>
    /// Each instance owns at most one open stream, with an optional StreamReader or StreamWriter on
    /// top of it. Static members open and close their own instance per call. Failures are logged
    /// and returned as false, null or default(T) rather than thrown.
    /// </summary>
    public class FileSystem
    {
        private bool isContentFile;
        /// <summary>
        /// The stream is the open state. IsOpen and every read and write check test it.
        /// </summary>
        private Stream stream;
        private StreamReader reader;
        private StreamWriter writer;

        /// <summary>
        /// Windows line endings.
        /// </summary>
        public static bool UseWindowsNewLines;

        /// <summary>
        /// Are relative paths allowed?
        /// </summary>
        public static bool AllowRelativePaths;

        public bool IsOpen()
        {
            return stream != null;
        }

        public bool IsReaderReady()
        {
            return reader != null;
        }

        public FileSystem()
        {
        }

        /// <summary>
        /// Releases the handle if the owner never called Close. Close returns at once when nothing
        /// is open, so an explicit Close before this costs nothing. The stream may have been
        /// finalized first; the writer's flush onto it then throws, and that is dropped here, as
        /// an exception leaving a finalizer ends the process.
        /// </summary>
        ~FileSystem()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a file.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        public bool OpenFile(string fileName, bool report = true)
        {
            // A regular file is opened for read and write. OpenRead gives read-only access
            // instead.
            if (IsContentPath(fileName))
            {
                return OpenContentExisting(fileName, report);
            }

            return OpenStreamExisting(fileName, false, report);
        }

        /// <summary>
        /// Opens a file if it exists.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        public bool TryOpenFile(string fileName, bool report = false)
        {
            // The existence check never reports. A missing file returns false quietly even when
            // report is true, and report only affects errors from the open itself.
            if (!FileExists(fileName, false))
            {
                return false;
            }

            if (IsContentPath(fileName))
            {
                return OpenContentExisting(fileName, report);
            }

            return OpenStreamExisting(fileName, false, report);
        }

        /// <summary>
        /// Opens an existing content file.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        private bool OpenContentExisting(string fileName, bool report = true)
        {
            if (IsOpen())
            {
                Log.Error("File was already opened: " + fileName);
                Close();
            }

            isContentFile = false;

            if (String.IsNullOrEmpty(fileName))
            {
                if (report)
                {
                    Log.Error("No fileName specified");
                }
                return false;
            }

            try
            {
                // not supported for NO_XNA
                throw new Exception("OpenContentFile: Not implemented for NO_XNA (yet).");
            }
            catch (Exception e)
            {
                if (report)
                {
                    Log.Exception(e, null);
                }
                return false;
            }
        }

        /// <summary>
        /// Opens an existing regular file.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="readOnly">Open for reading only.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        private bool OpenStreamExisting(string fileName, bool readOnly, bool report)
        {
            // An open stream is logged and closed, so this instance switches to the new file.
            // OpenStreamNew and OpenStreamAppend refuse instead and keep the current file.
            if (IsOpen())
            {
                Log.Error("File was already opened: " + fileName);
                Close();
            }

            if (String.IsNullOrEmpty(fileName))
            {
                if (report)
                {
                    Log.Error("No file name specified");
                }
                return false;
            }

            bool success = true;

            try
            {
                if (readOnly)
                {
                    // Read access opens read-only files too. Sharing is still none, so other opens
                    // of the file fail until Close.
                    stream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    // File.Open without an access argument asks for read and write access with no
                    // sharing. Read-only files fail to open, and other opens of the same file fail
                    // while this stream lives.
                    stream = File.Open(fileName, FileMode.Open);
                }
            }
            catch (Exception e)
            {
                if (report)
                {
                    Log.Exception(e, null);
                }
                success = false;
            }

            if (!success)
            {
                return false;
            }

            // This is set only after the open succeeds. A failed open leaves stream null and
            // IsOpen false.
            isContentFile = false;

            return true;
        }

        /// <summary>
        /// Creates a new file for read/write.
        /// Overwrites already existing.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="force">Whether to create even for a content path.</param>
        /// <returns>Success?</returns>
        public bool CreateFile(string fileName, bool force = false)
        {
            if (IsContentPath(fileName))
            {
                // With force set, a path that looks like content is opened as a regular file,
                // resolved against the working directory like any relative path.
                if (force)
                {
                    return OpenStreamNew(fileName);
                }
                Log.Error("Cannot create in content.");
                return false;
            }

            return OpenStreamNew(fileName);
        }

        /// <summary>
        /// Opens a regular file for read/write.
        /// Overwrites already existing.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Success?</returns>
        private bool OpenStreamNew(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                Log.Error("No fileName specified");
                return false;
            }

            // The instance is refused rather than closed, unlike in OpenStreamExisting, so the
            // current file stays open.
            if (IsOpen())
            {
                Log.Error("File was already opened: " + fileName);
                return false;
            }

            bool success = true;

            try
            {
                // FileMode.Create truncates an existing file to zero length at once. An existing
                // file's contents are lost even if the following write fails, and the parent
                // directory must already exist.
                stream = File.Open(fileName, FileMode.Create);

            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                success = false;
            }

            if (!success)
            {
                return false;
            }

            isContentFile = false;

            return true;
        }

        /// <summary>
        /// Creates a new file in a writing mode.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="force">Whether to create even for a content path.</param>
        /// <returns>Success?</returns>
        public bool CreateForWriting(string fileName, bool force = false)
        {
            if (!CreateFile(fileName, force))
            {
                return false;
            }

            if (!PrepareWriter())
            {
                // The stream is closed before deleting because File.Open holds the file without
                // sharing, and File.Delete fails while the handle lives. Deleting removes the file
                // that was just created or truncated, so no empty file is left behind.
                Close();
                DeleteFileIfExists(fileName, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a regular file for read/write.
        /// Appends existing files.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Success?</returns>
        public bool AppendFile(string fileName)
        {
            if (IsContentPath(fileName))
            {
                Log.InvalidOperation(null);
                return false;
            }

            return OpenStreamAppend(fileName);
        }

        /// <summary>
        /// Opens a regular file for read/write.
        /// Appends existing files. Does not create directories.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Success?</returns>
        private bool OpenStreamAppend(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                Log.Error("No fileName specified");
                return false;
            }

            // An open instance is refused here as well and keeps its current file.
            if (IsOpen())
            {
                Log.Error("File was already opened: " + fileName);
                return false;
            }

            try
            {
                stream = File.Open(fileName, FileMode.Append);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            isContentFile = false;

            return true;
        }

        /// <summary>
        /// Prepares to normally read text lines.
        /// </summary>
        /// <returns>Success?</returns>
        public bool PrepareReader()
        {
            if (!IsOpen())
            {
                Log.Error("File is not open.");
                return false;
            }

            if (IsReaderReady())
            {
                Log.Error("Already prepared.");
                return false;
            }

            try
            {
                // The StreamReader honours a byte-order mark and otherwise reads UTF-8.
                reader = new StreamReader(stream);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares to normally write text lines.
        /// </summary>
        /// <returns>Success?</returns>
        public bool PrepareWriter()
        {
            if (!IsOpen())
            {
                Log.Error("File is not open.");
                return false;
            }

            if (writer != null)
            {
                Log.Error("Already prepared.");
                return false;
            }

            try
            {
                // A StreamWriter created without an encoding writes UTF-8 without a byte-order
                // mark. It buffers text until it is flushed, which Close does by disposing it.
                writer = new StreamWriter(stream);
                // Every WriteLine on this writer uses the NewLine set here.
                if (UseWindowsNewLines)
                {
                    writer.NewLine = "\r\n";
                }
                else
                {
                    writer.NewLine = "\n";
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares a text file to read lines.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        public bool OpenRead(string fileName, bool report = true)
        {
            if (IsContentPath(fileName))
            {
                return PrepareContentText(fileName, report);
            }

            return PrepareStreamText(fileName, report);
        }

        /// <summary>
        /// Opens a content file and prepares to normally read text lines.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        private bool PrepareContentText(string fileName, bool report = true)
        {
            if (!OpenContentExisting(fileName, report))
            {
                return false;
            }

            if (!PrepareReader())
            {
                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a regular file and prepares to normally read text lines.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Success?</returns>
        private bool PrepareStreamText(string fileName, bool report = true)
        {
            // The file is opened read-only and a reader is prepared. If preparing the reader
            // fails, the stream is closed again so the instance is never left half open.
            if (!OpenStreamExisting(fileName, true, report))
            {
                return false;
            }

            if (!PrepareReader())
            {
                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares a text file to read lines without reporting errors.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Success?</returns>
        public bool OpenReadQuiet(string fileName)
        {
            return OpenRead(fileName, false);
        }

        /// <summary>
        /// Reads a text line.
        /// </summary>
        /// <returns>A line we read.</returns>
        public string ReadLine()
        {
            if (stream == null)
            {
                Log.Error("File is not opened.");
                return null;
            }

            if (reader == null)
            {
                Log.Error("File is not ready for reading.");
                return null;
            }

            try
            {
                // null means end of file as well as any failure, so callers cannot tell the two
                // apart from the return value.
                return reader.ReadLine();
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Writes a text line.
        /// </summary>
        /// <param name="line">A line to output.</param>
        /// <returns>Success?</returns>
        public bool WriteLine(string line)
        {
            if (stream == null)
            {
                Log.Error("File is not opened.");
                return false;
            }

            if (writer == null)
            {
                Log.Error("File is not ready for writing.");
                return false;
            }

            try
            {
                // The line may stay in the writer's buffer until Close disposes the writer.
                writer.WriteLine(line);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Allow deserialization of different data.
        /// </summary>
        public sealed class SharedAssemblyBinder : SerializationBinder
        {
            /// <summary>
            /// Every stored type is resolved against the executing assembly, whatever assembly name
            /// the stream recorded.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // This must match, character for character, the name BindToName writes, because it
                // is replaced as plain text.
                string exeAssembly = "SharedAssembly, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

                System.Reflection.Assembly executing = System.Reflection.Assembly.GetExecutingAssembly();

                // The assembly name recorded in the stream is discarded.
                assemblyName = executing.FullName;

                // The plain-text replace also rewrites this name wherever it appears inside
                // generic arguments of typeName.
                typeName = typeName.Replace(exeAssembly, assemblyName);

                // Type.GetType with only a name returns null rather than throwing when the type is
                // not found.
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));

                // Only types declared in the executing assembly are accepted. Any type the
                // formatter asks to bind that lives elsewhere, framework types included, throws
                // here, and the throw aborts the whole Deserialize call.
                if (type == null || type.Assembly != executing)
                {
                    throw new SerializationException("Type cannot be bound: " + typeName);
                }

                return type;
            }

            /// <summary>
            /// Writes types under the shared assembly name.
            /// </summary>
            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                base.BindToName(serializedType, out assemblyName, out typeName);
                // Every serialized type is recorded under this fixed assembly name instead of the
                // executing assembly's real name, so BindToType can map it back when reading. Only
                // the assembly part is replaced, and the type name is kept as the base returns it.
                assemblyName = "SharedAssembly, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
            }
        }

        /// <summary>
        /// Writes objects as indented JSON text.
        /// </summary>
        public static class JsonFileWriter
        {
            public static string ToJson<T>(T value)
            {
                // The invariant culture keeps the writer's formatting independent of the machine
                // locale. 256 is only the starting capacity of the buffer.
                StringWriter text = new StringWriter(new StringBuilder(256), CultureInfo.InvariantCulture);
                // JsonTextWriter takes its line breaks from the underlying writer's NewLine, so
                // this flag decides the JSON file's line endings.
                if (UseWindowsNewLines)
                {
                    text.NewLine = "\r\n";
                }
                else
                {
                    text.NewLine = "\n";
                }

                JsonSerializer serializer = JsonSerializer.CreateDefault();
                using (JsonTextWriter jsonWriter = new JsonTextWriter(text))
                {
                    jsonWriter.Formatting = Formatting.Indented;
                    // Indentation is one tab per nesting level.
                    jsonWriter.IndentChar = '\t';
                    jsonWriter.Indentation = 1;
                    // A null value writes the JSON literal null.
                    serializer.Serialize(jsonWriter, value, typeof(T));
                }

                // Disposing the JsonTextWriter also closes the StringWriter, and ToString still
                // returns the text after that.
                return text.ToString();
            }
        }

        /// <summary>
        /// Get the formatter we use for binary objects.
        /// </summary>
        /// <returns>Formatter to be used.</returns>
        public static BinaryFormatter CreateFormatter()
        {
            // A new formatter with SharedAssemblyBinder is built on each call. LoadData and
            // WriteSerialized both use it, so files written here read back only through the same
            // name mapping.
            return new BinaryFormatter() { Binder = new SharedAssemblyBinder() };
        }

        /////////////////
        /// Binary.
        /////////////////

        /// <summary>
        /// Read class data from the currently open file.
        /// </summary>
        /// <typeparam name="T">Type of class.</typeparam>
        /// <param name="error">(Out) whether there was an error.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Loaded data.</returns>
        public T LoadData<T>(out bool error, bool report = true)
        {
            if (stream == null)
            {
                Log.Error("File is not opened.");
                error = true;
                return default(T);
            }

            // A StreamReader reads ahead into its own buffer. Once one exists, the stream position
            // no longer marks where the caller is, so binary reads are refused on a file prepared
            // for text.
            if (IsReaderReady())
            {
                Log.Error("File should not be prepared for stream reading.");
                error = true;
                return default(T);
            }

            try
            {
                error = false;
                // The cast throws InvalidCastException when the stored root object is not a T. The
                // catch turns that into error = true and default(T).
                return (T)CreateFormatter().Deserialize(stream);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                error = true;
                return default(T);
            }
        }

        /// <summary>
        /// Writes class data into the currently open file.
        /// </summary>
        /// <typeparam name="T">Type of class.</typeparam>
        /// <param name="data">Data to be written.</param>
        /// <returns>Success.</returns>
        public bool WriteSerialized<T>(T data)
        {
            if (isContentFile)
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            if (stream == null)
            {
                Log.Error("File has not been opened for writing.");
                return false;
            }

            // Binary writes are refused for the same reason as binary reads. After a reader's
            // read-ahead, the stream position is not where text reading left off.
            if (IsReaderReady())
            {
                Log.Error("File has been prepared for reading.");
                return false;
            }

            // Casting to object lets the null test compile for an unconstrained T.
            if ((object)data == null)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            try
            {
                CreateFormatter().Serialize(stream, data);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read bytes from the current position of the file.
        /// </summary>
        /// <param name="count">How many bytes to read.</param>
        /// <returns>Bytes read or null.</returns>
        public byte[] ReadBytes(int count)
        {
            if (stream == null)
            {
                Log.Error("File is not opened.");
                return null;
            }

            // count must be at least 1. Zero or a negative value is refused.
            if (count < 1)
            {
                Log.InvalidArgument(null);
                return null;
            }

            try
            {
                byte[] ret = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[count];
                    // Only one Read call is made. A short read, including reaching the end of the
                    // file, logs and returns null after the stream has already moved past the
                    // bytes that were read.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read != count)
                    {
                        Log.Error("Read " + read + " bytes, not " + count + ".");
                        return null;
                    }
                    ms.Write(buffer, 0, read);
                    ret = ms.ToArray();
                    if (ret.Length != count)
                    {
                        Log.Unexpected(null);
                        return null;
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Read bytes from the current position of the file.
        /// </summary>
        /// <param name="count">How many bytes to read.</param>
        /// <returns>Bytes read or null.</returns>
        public async Task<byte[]> ReadBytesAsync(int count)
        {
            if (stream == null)
            {
                Log.Error("File is not opened.");
                return null;
            }

            if (count < 1)
            {
                Log.InvalidArgument(null);
                return null;
            }

            try
            {
                byte[] ret = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[count];
                    // This follows the same single-read rule as ReadBytes, so a short read returns
                    // null.
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (read != count)
                    {
                        Log.Error("Read " + read + " bytes, not " + count + ".");
                        return null;
                    }
                    await ms.WriteAsync(buffer, 0, read);
                    ret = ms.ToArray();
                    if (ret.Length != count)
                    {
                        Log.Unexpected(null);
                        return null;
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads count bytes into the byte array from the current position.
        /// </summary>
        /// 
        /// <param name="array">Array to read into.</param>
        /// <param name="offset">Starting position in the array.</param>
        /// <param name="count">How many bytes to read.</param>
        /// 
        /// <returns>Success.</returns>
        public bool ReadIntoBuffer(byte[] array, int offset = 0, int? count = null)
        {
            if (stream == null)
            {
                Log.Error("File has not been opened.");
                return false;
            }

            // An empty array is refused even when count would be 0.
            if (array == null || array.Length == 0)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            if (count == null)
            {
                // The count defaults to the rest of the array. A length of 16 with an offset of 4
                // gives a count of 12.
                count = array.Length - offset;
            }

            // offset may equal array.Length only when count is 0, which reads nothing and
            // succeeds. A negative count passes this check, and Stream.Read then throws into the
            // catch, which returns false.
            if (offset < 0 || offset > array.Length || offset + count.Value > array.Length)
            {
                Log.Error("Array not big enough. [" + offset + ", " + count.Value + ", " + array.Length);
                return false;
            }

            try
            {
                int readCount = stream.Read(array, offset, count.Value);
                // Stream.Read may return fewer bytes than asked, even before the end of the file.
                // No second read is tried, so any short read fails the call with the stream
                // already moved forward by readCount.
                if (readCount < count.Value)
                {
                    Log.Error("Only read " + readCount + ", not " + count.Value);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes count bytes from the byte array starting at the current position.
        /// </summary>
        /// 
        /// <param name="array">Array to write from.</param>
        /// <param name="offset">Starting position in the array.</param>
        /// <param name="count">How many bytes to write.</param>
        /// 
        /// <returns>Success.</returns>
        public bool WriteBytes(in byte[] array, int offset = 0, int? count = null)
        {
            if (isContentFile)
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            if (stream == null)
            {
                Log.Error("File has not been opened for writing.");
                return false;
            }

            if (IsReaderReady())
            {
                Log.Error("File has been prepared for reading.");
                return false;
            }

            if (array == null || array.Length == 0)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            if (count == null)
            {
                // The count defaults to the rest of the array. A length of 16 with an offset of 4
                // writes 12 bytes.
                count = array.Length - offset;
            }

            if (offset < 0 || offset > array.Length || offset + count.Value > array.Length)
            {
                Log.Error("Array not big enough. [" + offset + ", " + count.Value + ", " + array.Length);
                return false;
            }

            try
            {
                stream.Write(array, offset, count.Value);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes count bytes from the byte array starting at the current position.
        /// </summary>
        /// 
        /// <param name="array">Array to write from.</param>
        /// <param name="offset">Starting position in the array.</param>
        /// <param name="count">How many bytes to write.</param>
        /// 
        /// <returns>Success.</returns>
        public async Task<bool> WriteBytesAsync(byte[] array, int offset = 0, int? count = null)
        {
            if (isContentFile)
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            if (stream == null)
            {
                Log.Error("File has not been opened for writing.");
                return false;
            }

            if (IsReaderReady())
            {
                Log.Error("File has been prepared for reading.");
                return false;
            }

            if (array == null || array.Length == 0)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            if (count == null)
            {
                count = array.Length - offset;
            }

            if (offset < 0 || offset > array.Length || offset + count.Value > array.Length)
            {
                Log.Error("Array not big enough. [" + offset + ", " + count.Value + ", " + array.Length);
                return false;
            }

            try
            {
                await stream.WriteAsync(array, offset, count.Value);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes bytes to path.
        /// </summary>
        /// <param name="path">Path to write.</param>
        /// <param name="bytes">Bytes to be written.</param>
        /// <param name="force">Whether to create even for a content path.</param>
        /// <returns>Success?</returns>
        public static bool WriteAllBytes(string path, byte[] bytes, bool force = false)
        {
            if (StringHelper.IsNullOrEmpty(path))
            {
                Log.InvalidArgument(null);
                return false;
            }

            FileSystem data = new FileSystem();

            if (!data.CreateFile(path, force))
            {
                return false;
            }

            // With no count, the whole array is written. A null or empty array fails, and the new
            // file is deleted again.
            if (!data.WriteBytes(in bytes))
            {
                // The file is closed first so the handle no longer blocks the delete. A failed
                // write leaves no partial file.
                data.Close();
                DeleteFile(path, true);
                return false;
            }

            // Close releases the handle and flushes bytes still held in the FileStream's buffer.
            // Until then, other opens of the file fail.
            data.Close();
            return true;
        }

        /// <summary>
        /// Writes bytes to path unless a platform is given in debug mode.
        /// </summary>
        /// 
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path of file.</param>
        /// <param name="bytes">Bytes of file.</param>
        /// <param name="backUp">Unused.</param>
        /// <returns>Success?</returns>
        public static bool WriteBytesForPlatform(string platform, string path, byte[] bytes, bool backUp = false)
        {
            // The file is written unless the build is in debug mode and a platform is named.
            // Outside debug the platform is ignored, and in debug an empty platform also writes.
            if (!PermissionChecks.IsDebug() || StringHelper.IsNullOrEmpty(platform))
            {
                return WriteAllBytes(path, bytes, false);
            }

            Log.NotSupported(null);
            return false;
        }

        /// <summary>
        /// Writes bytes to path.
        /// </summary>
        /// <param name="path">Path to write.</param>
        /// <param name="bytes">Bytes to be written.</param>
        /// <returns>Success?</returns>
        public static async Task<bool> WriteAllBytesAsync(string path, byte[] bytes)
        {
            if (StringHelper.IsNullOrEmpty(path))
            {
                Log.InvalidArgument(null);
                return false;
            }

            FileSystem data = new FileSystem();

            if (!data.CreateFile(path, false))
            {
                return false;
            }

            if (!await data.WriteBytesAsync(bytes))
            {
                // The file is closed before deleting, as in WriteAllBytes.
                data.Close();
                DeleteFile(path, true);
                return false;
            }

            data.Close();
            return true;
        }

        /// <summary>
        /// Writes bytes to path unless a platform is given in debug mode.
        /// </summary>
        /// 
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path of file.</param>
        /// <param name="bytes">Bytes of file.</param>
        /// <returns>Success?</returns>
        public static async Task<bool> WriteBytesForPlatformAsync(string platform, string path, byte[] bytes)
        {
            if (!PermissionChecks.IsDebug() || StringHelper.IsNullOrEmpty(platform))
            {
                return await WriteAllBytesAsync(path, bytes);
            }

            Log.NotSupported(null);
            return false;
        }

        /// <summary>
        /// Read data from the currently open file.
        /// </summary>
        /// <typeparam name="T">Type of structure.</typeparam>
        /// <param name="data">(Out) the data to load into.</param>
        /// <returns>Success?</returns>
        public bool ReadStruct<T>(ref T data) where T : struct
        {
            // The buffer size comes from GetStructSizeOrNull. A null, zero or negative size stops
            // here before any bytes are read.
            int? count = JsonStore.GetStructSizeOrNull(data);

            if (count == null || count <= 0)
            {
                Log.Error("No struct size.");
                return false;
            }

            byte[] bytes = new byte[count.Value];

            // A null count reads the whole buffer. A short read returns false and leaves data
            // untouched, because the conversion below never runs.
            if (!ReadIntoBuffer(bytes, 0, null))
            {
                return false;
            }

            if (!JsonStore.BytesToStructRef(bytes, ref data, 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read data from the currently open file.
        /// </summary>
        /// 
        /// <typeparam name="T">Type of structure.</typeparam>
        /// 
        /// <param name="data">(Out) the data to load into.</param>
        /// <param name="valueReader">Reader that fills the data from bytes.</param>
        /// 
        /// <returns>Success?</returns>
        public bool ReadStructWith<T>(ref T data, BinarySerializer.ValueReader<T> valueReader) where T : struct
        {
            // This follows the same sizing and reading rules as ReadStruct. Only the conversion
            // differs, going through valueReader in BinarySerializer.TryReadInto.
            int? count = JsonStore.GetStructSizeOrNull(data);

            if (count == null || count <= 0)
            {
                Log.Error("No struct size.");
                return false;
            }

            byte[] bytes = new byte[count.Value];

            if (!ReadIntoBuffer(bytes, 0, null))
            {
                return false;
            }

            if (!BinarySerializer.TryReadInto(bytes, ref data, valueReader))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a structure.
        /// </summary>
        /// <typeparam name="T">Type of data.</typeparam>
        /// <param name="structure">Data to be written.</param>
        /// <returns>Success?</returns>
        public bool WriteStruct<T>(in T structure) where T : struct
        {
            byte[] array = JsonStore.StructToBytes(structure);

            if (array == null)
            {
                return false;
            }

            return WriteBytes(in array, 0, null);
        }

        /// <summary>
        /// Writes a structure to path.
        /// </summary>
        /// <param name="path">Path to write.</param>
        /// <param name="structure">Data to be written.</param>
        /// <returns>Success?</returns>
        public static bool WriteStructToFile<T>(string path, in T structure) where T : struct
        {
            FileSystem data = new FileSystem();

            if (!data.CreateFile(path, false))
            {
                return false;
            }

            if (!data.WriteStruct(in structure))
            {
                // The file is closed before deleting, as in WriteAllBytes.
                data.Close();
                DeleteFile(path, true);
                return false;
            }

            data.Close();
            return true;
        }

        /////////////////
        /// Misc.
        /////////////////

        /// <summary>
        /// Skipping is not supported.
        /// </summary>
        /// <returns>Always false.</returns>
        public bool TrySkip()
        {
            Log.Write(Log.LogCategory.NotImplemented);
            return false;
        }

        /// <summary>
        /// Seeking from the start is not supported.
        /// </summary>
        /// <param name="position">How far from start to seek.</param>
        /// <returns>Always false.</returns>
        public bool TrySeekTo(ulong position)
        {
            Log.Write(Log.LogCategory.NotImplemented);
            return false;
        }

        /// <summary>
        /// Seeking from the current position is not supported.
        /// </summary>
        /// <param name="count">How many bytes to seek.</param>
        /// <returns>Always false.</returns>
        public bool TrySeekFrom(ulong count)
        {
            Log.Write(Log.LogCategory.NotImplemented);
            return false;
        }

        /// <summary>
        /// Rewinding is not supported.
        /// </summary>
        /// <returns>Always false.</returns>
        public bool TryRewind()
        {
            Log.Write(Log.LogCategory.NotImplemented);
            return false;
        }

        /// <summary>
        /// Position of read/write cursor is not supported.
        /// </summary>
        /// <returns>Always zero.</returns>
        public ulong GetPosition()
        {
            Log.Write(Log.LogCategory.NotImplemented);
            return 0;
        }

        /// <summary>
        /// Checks if we're at the end of the file.
        /// </summary>
        /// <returns>True if we're at the end.</returns>
        public bool IsAtEnd()
        {
            if (stream == null)
            {
                Log.Error("Not opened.");
                return false;
            }

            // This is measured on the stream itself. With a reader prepared, read-ahead can bring
            // the position to the end while lines are still buffered, so for text the end test is
            // ReadLine returning null.
            if (stream.Position >= stream.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the streams.
        /// </summary>
        public void Close()
        {
            // Without a stream there is nothing to release. Reader and writer are only ever
            // created while a stream is open.
            if (!IsOpen())
            {
                return;
            }

            // The reader, then the writer, then the stream are released in this order, and stream
            // is set to null last. Until then IsOpen stays true, so the checks in other members
            // see a consistent state while Close runs.
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }

            // Disposing the writer flushes text that WriteLine left in its buffer into the stream.
            // It must run before the stream is disposed, or that text is not written.
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }

            // Disposing a StreamReader or StreamWriter also disposes the stream under it, so this
            // may run on a stream that is already closed. Disposing a FileStream a second time has
            // no effect.
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }

            isContentFile = false;
        }

        /// <summary>
        /// Reads the file as a single string.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>The whole file as a string or null on error.</returns>
        public static string ReadAllText(string fileName)
        {
            if (IsContentPath(fileName))
            {
                return ReadAllTextFromContentFile(fileName);
            }

            return ReadAllTextFromFile(fileName);
        }

        /// <summary>
        /// Reads the whole content file.
        /// </summary>
        /// <param name="content">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        private static string ReadAllTextFromContentFile(string content)
        {
            try
            {
                // not supported for NO_XNA
                throw new Exception("ReadAllTextFromContentFile: Not implemented for NO_XNA (yet).");
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// <param name="path">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        private static string ReadAllTextFromFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads the file to form an array of lines.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Array of lines.</returns>
        public static string[] ReadAllLines(string fileName)
        {
            // Both branches read through File.ReadAllLines, so a content path is read as a file
            // relative to the working directory.
            if (IsContentPath(fileName))
            {
                return ReadLinesDirect(fileName);
            }

            return ReadLinesFromDisk(fileName);
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// <param name="fileName">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        public static async Task<string[]> ReadAllLinesAsync(string fileName)
        {
            // Both branches read through Engine.FileEx.ReadAllLinesAsync.
            if (IsContentPath(fileName))
            {
                return await ReadAllLinesFromFileAsync(fileName);
            }

            return await ReadAllLinesFromDiskAsync(fileName);
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// <param name="path">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        public static string[] ReadLinesDirect(string path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// 
        /// <param name="path">Path to a file.</param>
        /// 
        /// <returns>Whole file contents.</returns>
        public static async Task<string[]> ReadAllLinesFromFileAsync(string path)
        {
            try
            {
                return await Engine.FileEx.ReadAllLinesAsync(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// <param name="path">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        public static string[] ReadLinesFromDisk(string path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file.
        /// </summary>
        /// <param name="path">Path to a file.</param>
        /// <returns>Whole file contents.</returns>
        public static async Task<string[]> ReadAllLinesFromDiskAsync(string path)
        {
            try
            {
                return await Engine.FileEx.ReadAllLinesAsync(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static byte[] ReadAllBytes(string path)
        {
            // Both branches read through File.ReadAllBytes, so a content path is read as a file
            // relative to the working directory.
            if (IsContentPath(path))
            {
                return ReadBytesDirect(path);
            }

            return ReadBytesFromDisk(path);
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static async Task<byte[]> ReadAllBytesAsync(string path)
        {
            if (IsContentPath(path))
            {
                return await ReadBytesDirectAsync(path);
            }

            return await ReadBytesFromDiskAsync(path);
        }

        /// <summary>
        /// Loads file into a byte array unless a platform is given in debug mode.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static byte[] ReadBytesForPlatform(string platform, string path)
        {
            // This uses the same gate as WriteBytesForPlatform. In debug with a platform named,
            // nothing is read and null is returned.
            if (!PermissionChecks.IsDebug() || StringHelper.IsNullOrEmpty(platform))
            {
                return ReadAllBytes(path);
            }

            Log.InvalidOperation(null);
            return null;
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static byte[] ReadBytesFromDisk(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static async Task<byte[]> ReadBytesFromDiskAsync(string path)
        {
            try
            {
                return await Engine.FileEx.ReadAllBytesAsync(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static byte[] ReadBytesDirect(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Loads file into a byte array.
        /// </summary>
        /// <param name="path">Path to file.</param>
        /// <returns>File contents or null.</returns>
        public static async Task<byte[]> ReadBytesDirectAsync(string path)
        {
            try
            {
                return await Engine.FileEx.ReadAllBytesAsync(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return null;
            }
        }

        /// <summary>
        /// Reads a JSON file into a class.
        /// </summary>
        /// <typeparam name="T">Class to read.</typeparam>
        /// <param name="path">Path of file.</param>
        /// <param name="report">Report errors.</param>
        /// <returns>Default value on error.</returns>
        public static T ReadJson<T>(string path, bool report = true)
        {
            try
            {
                // ReadAllText logs its own failure and returns null. DeserializeObject then throws
                // on the null, and the catch returns default(T), logging again only when report is
                // true.
                return JsonConvert.DeserializeObject<T>(ReadAllText(path));
            }
            catch (Exception e)
            {
                if (report)
                {
                    Log.Exception(e, null);
                }
                return default(T);
            }
        }

        /// <summary>
        /// Reads a JSON file into a class.
        /// </summary>
        /// <typeparam name="T">Class to read.</typeparam>
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path of file.</param>
        /// <param name="success">(Out) whether reading succeeded.</param>
        /// <returns>Default value on error.</returns>
        public static T ReadJsonForPlatform<T>(string platform, string path, out bool success)
        {
            return ReadJsonFile<T>(path, out success);
        }

        /// <summary>
        /// Reads a JSON file into a class.
        /// </summary>
        /// <typeparam name="T">Type of class</typeparam>
        /// <param name="path">Path to read from.</param>
        /// <param name="success">(Out) whether reading succeeded.</param>
        /// <returns>Default value on error.</returns>
        public static T ReadJsonFile<T>(string path, out bool success)
        {
            try
            {
                // success is set before the read and reset in the catch. A file holding only
                // 'null' still succeeds, with default(T).
                success = true;
                return JsonConvert.DeserializeObject<T>(ReadAllText(path));
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                success = false;
                return default(T);
            }
        }

        /// <summary>
        /// Writes as a JSON file.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="path">Path to write to.</param>
        /// <param name="value">Object to write.</param>
        /// <returns>Success?</returns>
        public static bool WriteJsonFile<T>(string path, T value)
        {
            if (IsContentPath(path))
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            try
            {
                string written = JsonFileWriter.ToJson<T>(value);
                // File.WriteAllText writes UTF-8 without a byte-order mark and replaces any
                // existing file.
                File.WriteAllText(path, written);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Writes as a JSON file.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path to write to.</param>
        /// <param name="value">Object to write.</param>
        /// <returns>Success?</returns>
        public static bool WriteJsonForPlatform<T>(string platform, string path, T value)
        {
            return WriteJsonFile(path, value);
        }

        /// <summary>
        /// Reads a serialized object.
        /// </summary>
        /// <typeparam name="T">Whole file as class.</typeparam>
        /// <param name="file">File to read.</param>
        /// <returns>Loaded object.</returns>
        public static T LoadObject<T>(string file) where T : new()
        {
            if (StringHelper.IsNullOrEmpty(file))
            {
                Log.InvalidArgument(null);
                return default(T);
            }

            // ReadAllBytes chooses the content or disk routine and logs its own failures, so a
            // null here returns default(T) without a second message.
            byte[] bytes = ReadAllBytes(file);

            if (bytes == null)
            {
                return default(T);
            }

            return JsonStore.ProtoDeserialize<T>(bytes, true);
        }

        /// <summary>
        /// Reads a serialized object.
        /// </summary>
        /// <typeparam name="T">Whole file as class</typeparam>
        /// <param name="file">File to read.</param>
        /// <param name="e">(Out) whether there was an error.</param>
        /// <returns>Loaded object.</returns>
        public static T LoadObjectChecked<T>(string file, out bool e) where T : new()
        {
            e = true;

            if (StringHelper.IsNullOrEmpty(file))
            {
                Log.InvalidArgument(null);
                return default(T);
            }

            byte[] bytes = ReadAllBytes(file);

            if (bytes == null)
            {
                return default(T);
            }

            T loaded = JsonStore.ProtoDeserializeOut<T>(bytes, out bool success, true);
            e = !success;
            return loaded;
        }

        /// <summary>
        /// Reads a serialized object.
        /// </summary>
        /// <typeparam name="T">Type of class.</typeparam>
        /// <param name="file">File to read.</param>
        /// <returns>Loaded object.</returns>
        public static async Task<T> LoadObjectAsync<T>(string file) where T : new()
        {
            if (StringHelper.IsNullOrEmpty(file))
            {
                Log.InvalidArgument(null);
                return default(T);
            }

            byte[] bytes = await ReadAllBytesAsync(file);

            if (bytes == null)
            {
                return default(T);
            }

            return JsonStore.ProtoDeserialize<T>(bytes, true);
        }

        /// <summary>
        /// Reads a serialized object.
        /// </summary>
        /// <typeparam name="T">Whole file as class.</typeparam>
        /// <param name="platform">Platform name.</param>
        /// <param name="file">File to read.</param>
        /// <returns>Loaded object.</returns>
        public static T LoadObjectForPlatform<T>(string platform, string file) where T : new()
        {
            return LoadObject<T>(file);
        }

        /// <summary>
        /// Reads a serialized object.
        /// </summary>
        /// <typeparam name="T">Whole file as class.</typeparam>
        /// <param name="platform">Platform name.</param>
        /// <param name="file">File to read.</param>
        /// <param name="e">(Out) whether there was an error.</param>
        /// <returns>Loaded object.</returns>
        public static T LoadObjectForPlatformChecked<T>(string platform, string file, out bool e) where T : new()
        {
            return LoadObjectChecked<T>(file, out e);
        }

        /// <summary>
        /// Writes a serialized object.
        /// </summary>
        /// <typeparam name="T">Type of data.</typeparam>
        /// <param name="file">File to write.</param>
        /// <param name="data">Data to be written.</param>
        /// <returns>Success?</returns>
        public static bool SaveObject<T>(string file, T data) where T : new()
        {
            if (StringHelper.IsNullOrEmpty(file))
            {
                Log.InvalidArgument(null);
                return false;
            }

            // Casting to object lets the null test compile for any T. For value types it never
            // matches.
            if ((object)data == null)
            {
                Log.InvalidArgument(null);
                return false;
            }

            byte[] bytes = JsonStore.ProtoSerialize<T>(data, true);

            if (bytes == null)
            {
                return false;
            }

            // WriteAllBytes deletes the file again if the write fails. A content path is refused
            // there, because force is false.
            return WriteAllBytes(file, bytes, false);
        }

        /// <summary>
        /// Writes a serialized object.
        /// </summary>
        /// <typeparam name="T">Type of data.</typeparam>
        /// <param name="platform">Platform name.</param>
        /// <param name="file">File to write.</param>
        /// <param name="data">Data to be written.</param>
        /// <returns>Success?</returns>
        public static bool SaveObjectForPlatform<T>(string platform, string file, T data) where T : new()
        {
            return SaveObject(file, data);
        }

        /// <summary>
        /// Reads a structure from a file whose size matches the structure.
        /// </summary>
        /// <typeparam name="T">Type of data.</typeparam>
        /// <param name="file">File to read.</param>
        /// <param name="data">Data to be read into.</param>
        /// <returns>Success?</returns>
        public static bool LoadStruct<T>(string file, ref T data) where T : struct
        {
            if (string.IsNullOrEmpty(file))
            {
                Log.Error("No fileName specified");
                return false;
            }

            // A zero size is not refused here, unlike in ReadStruct. It then fails the size match
            // unless the file is empty, and ReadStruct refuses it in that case.
            int? structSize = JsonStore.GetStructSizeOrNull(data);

            if (structSize == null)
            {
                return false;
            }

            long? length = GetFileSize(file, true);

            if (length == null)
            {
                return false;
            }

            // The file must be exactly the struct size. A 64-byte struct needs a 64-byte file, and
            // one byte more or less fails here before the file is opened.
            if (structSize.Value != length.Value)
            {
                Log.Error("File size is " + length.Value + " not " + structSize.Value);
                return false;
            }

            FileSystem w = new FileSystem();

            // OpenRead opens the file read-only and also builds a StreamReader. A StreamReader
            // reads nothing until it is first used, so ReadStruct still starts at byte 0.
            if (!w.OpenRead(file, true))
            {
                Log.Error("Could not open file: " + file);
                return false;
            }

            if (!w.ReadStruct(ref data))
            {
                Log.Error("Could not read from file : " + file);
                w.Close();
                return false;
            }

            w.Close();
            return true;
        }

        /// <summary>
        /// Reads a structure from a file whose size matches the structure.
        /// </summary>
        /// <typeparam name="T">Type of data.</typeparam>
        /// <param name="file">File to read.</param>
        /// <param name="data">Data to be read into.</param>
        /// <param name="valueReader">Reader that fills the data from bytes.</param>
        /// <returns>Success?</returns>
        public static bool LoadStructWith<T>(string file, ref T data, BinarySerializer.ValueReader<T> valueReader) where T : struct
        {
            if (string.IsNullOrEmpty(file))
            {
                Log.Error("No fileName specified");
                return false;
            }

            int? structSize = JsonStore.GetStructSizeOrNull(data);

            if (structSize == null)
            {
                return false;
            }

            long? fLen = GetFileSize(file, true);

            if (fLen == null)
            {
                return false;
            }

            if (structSize.Value != fLen.Value)
            {
                Log.Error("File size is " + fLen.Value + " not " + structSize.Value);
                return false;
            }

            FileSystem w = new FileSystem();

            if (!w.OpenRead(file, true))
            {
                Log.Error("Could not open file: " + file);
                return false;
            }

            if (!w.ReadStructWith(ref data, valueReader))
            {
                Log.Error("Could not read from file : " + file);
                w.Close();
                return false;
            }

            w.Close();
            return true;
        }

        /// <summary>
        /// Writes data to a file.
        /// </summary>
        /// 
        /// <param name="path">Path to write to.</param>
        /// <param name="data">Data to write.</param>
        /// 
        /// <returns>Success?</returns>
        public static bool WriteText(string path, string data)
        {
            if (IsContentPath(path))
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            try
            {
                // A null data string writes an empty file.
                File.WriteAllText(path, data);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Writes lines to a file.
        /// </summary>
        /// <param name="path">Path to write to.</param>
        /// <param name="lines">Lines to write.</param>
        /// <returns>Success?</returns>
        public static bool WriteLines(string path, string[] lines)
        {
            if (IsContentPath(path))
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            // Only null is refused. An empty array gives an empty file.
            if (lines == null)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            try
            {
                // File.WriteAllLines ends every line, including the last, with
                // Environment.NewLine. UseWindowsNewLines does not apply here.
                File.WriteAllLines(path, lines);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Writes lines to a file.
        /// </summary>
        /// <param name="path">Path to write to.</param>
        /// <param name="lines">Lines to write.</param>
        /// <returns>Success?</returns>
        public static bool WriteListLines(string path, List<string> lines)
        {
            if (IsContentPath(path))
            {
                Log.Error("Cannot write to content.");
                return false;
            }

            if (lines == null)
            {
                Log.Error("Nothing to write.");
                return false;
            }

            try
            {
                // Line endings follow Environment.NewLine here too, not UseWindowsNewLines.
                File.WriteAllLines(path, lines);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Creates a directory.
        /// </summary>
        /// <param name="path">Path to the new directory.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Whether succeeded.</returns>
        public static bool CreateDirectory(string path, bool report = true)
        {
            // This is logged whatever report says.
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No fileName specified");
                return false;
            }

            if (IsContentPath(path))
            {
                Log.Write(Log.LogCategory.NotApplicable);
                return false;
            }

            try
            {
                // Every missing parent directory is created too, and an existing directory counts
                // as success.
                if (Directory.CreateDirectory(path) == null)
                {
                    Log.Error("No DI.");
                    return false;
                }
            }
            catch (Exception e)
            {
                if (report)
                {
                    Log.Exception(e, null);
                }
                return false;
            }

            // The directory's existence is checked again after the call. A failure here is logged
            // only when report is true.
            if (!DirectoryExists(path, false))
            {
                if (report)
                {
                    Log.Error("Directory was not created : " + path);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a directory if one does not yet exist.
        /// </summary>
        /// <param name="path">Path to the new directory.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Whether succeeded.</returns>
        public static bool EnsureDirectory(string path, bool report = true)
        {
            // The existence check is silent. Only creation errors follow report.
            if (DirectoryExists(path, false))
            {
                return true;
            }

            return CreateDirectory(path, report);
        }

        /// <summary>
        /// Gets the size of a file.
        /// </summary>
        /// 
        /// <param name="path">File's path.</param>
        /// 
        /// <param name="report">Whether to report errors.</param>
        /// 
        /// <returns>Length in bytes or null.</returns>
        public static long? GetFileSize(string path, bool report = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No fileName specified");
                return null;
            }

            long? length = null;

            try
            {
                FileInfo info = new FileInfo(path);

                // FileInfo.Length throws for a missing file. That error is caught below and null
                // is returned.
                length = info.Length;
            }
            catch (NotSupportedException)
            {
                if (report)
                {
                    Log.Error("Getting the file size is not supported.");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
            }

            return length;
        }

        /// <summary>
        /// Reveals the file or directory's last write time in UTC.
        /// </summary>
        /// 
        /// <param name="path">Path to file or directory.</param>
        /// 
        /// <returns>Found time or null.</returns>
        public static DateTime? GetLastWriteTimeUtc(string path)
        {
            DateTime? time = GetLastWriteTimeInternal(path);

            if (time == null)
            {
                return null;
            }

            // File.GetLastWriteTime returns local time, so the value is converted here.
            return time.Value.ToUniversalTime();
        }

        private static DateTime? GetLastWriteTimeInternal(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No fileName specified");
                return null;
            }

            DateTime? time = null;

            try
            {
                // For a missing path this does not throw. It returns a fixed placeholder time,
                // which is passed on like a real one.
                time = File.GetLastWriteTime(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
            }

            return time;
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// 
        /// <param name="path">Path to the file.</param>
        /// <param name="report">Unused.</param>
        /// 
        /// <returns>Success?</returns>
        public static bool DeleteFile(string path, bool report = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No fileName specified");
                return false;
            }

            if (IsContentPath(path))
            {
                Log.Error("Not supported for content.");
                return false;
            }

            bool ok = true;

            try
            {
                // File.Delete does not throw for a missing file, so deleting an absent file
                // returns true. It does throw for a read-only file or one held open without delete
                // sharing.
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// 
        /// <param name="platform">Platform name.</param>
        /// <param name="path">File's path.</param>
        /// <param name="report">Unused.</param>
        /// 
        /// <returns>Success?</returns>
        public static bool DeleteFileByPath(string platform, string path, bool report = true)
        {
            return DeleteFile(path, report);
        }

        public static bool DeleteUnsupported(string platform, string path, bool report = true)
        {
            Log.NotSupported(null);
            return false;
        }

        /// <summary>
        /// Deletes a file if it exists.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <param name="report">Unused.</param>
        /// <returns>Success?</returns>
        public static bool DeleteFileIfExists(string path, bool report = true)
        {
            // A missing file counts as success.
            if (!FileExists(path, false))
            {
                return true;
            }

            return DeleteFile(path, report);
        }

        /// <summary>
        /// Deletes a file if it exists.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path to the file.</param>
        /// <param name="report">Unused.</param>
        /// <returns>Success?</returns>
        public static bool ReplaceFile(string platform, string path, bool report = true)
        {
            // An existing file is only deleted here. platform is just passed through.
            if (!FileExistsAtPath(platform, path, false))
            {
                return true;
            }

            return DeleteFileByPath(platform, path, report);
        }

        /// <summary>
        /// Deletes an empty directory.
        /// </summary>
        /// <param name="path">Path to the directory.</param>
        /// <returns>Success?</returns>
        public static bool DeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No name specified");
                return false;
            }

            if (IsContentPath(path))
            {
                Log.Error("Not supported for content.");
                return false;
            }

            bool ok = true;

            try
            {
                // The delete is not recursive. A directory with any entry throws IOException, and
                // false is returned.
                Directory.Delete(path);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Checks whether path is a content file path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>Whether the content file.</returns>
        public static bool IsContentPath(string path)
        {
            // Null or empty is reported as not content. Callers then fall through to the native
            // routine and hit its own empty-name check, so the problem is logged twice.
            if (StringHelper.IsNullOrEmpty(path))
            {
                Log.InvalidArgument(null);
                return false;
            }

            // A drive letter followed by ':' means a native path.
            if (path.Length >= 2 && path[1] == ':')
            {
                return false;
            }

            // A leading separator, as PathChars.IsSeparator defines it, marks a rooted native
            // path.
            if (path.Length >= 1 && PathChars.IsSeparator(path[0]))
            {
                return false;
            }

            // Prefixes are compared case-sensitively and with '/' only. 'content/a.xnb' and
            // 'Content\\a.xnb' do not match here.
            if (path.StartsWith(PermissionChecks.ContentDirectory + "/"))
            {
                return true;
            }

            if(path.StartsWith("Content/"))
            {
                return true;
            }

            // './' and '.\\' mark native relative paths only when AllowRelativePaths is set.
            // Otherwise they fall through to the content case below.
            if (AllowRelativePaths)
            {
                if (path.StartsWith("./") || path.StartsWith(".\\"))
                {
                    return false;
                }
            }

            // Any remaining path is logged and then treated as content. This covers 'setup.json'
            // and 'cars/gt3.json', so callers take their content branch for plain relative names.
            Log.Error("Content file does not start with 'Content/' or '" + PermissionChecks.ContentDirectory + "'.");
            return true;
        }

        /// <summary>
        /// Gets the content name of a file.
        /// </summary>
        /// <param name="path">Content path of the file.</param>
        /// <param name="strip">Whether to strip the content directory and the .xnb extension.</param>
        /// <returns>Content name, or the original path.</returns>
        public static string GetContentName(string path, bool strip)
        {
            if (StringHelper.IsNullOrEmpty(path))
            {
                Log.InvalidArgument(null);
                return path;
            }

            // This checks the same two prefixes as IsContentPath, without its drive-letter or
            // separator checks.
            if (!path.StartsWith("Content/") && !path.StartsWith(PermissionChecks.ContentDirectory + "/"))
            {
                Log.Error("File does not start with 'Content/' or '" + PermissionChecks.ContentDirectory + "/': " + path);
                return path;
            }

            string ret = null;

            if (strip)
            {
                // 'Content/' is eight characters, so 'Content/cars/gt3.xnb' becomes 'cars/gt3.xnb'
                // here and 'cars/gt3' below.
                if (path[0] == 'C')
                {
                    ret = path.Substring(8);
                }
                else
                {
                    ret = path.Substring(7);
                }

                // The extension test ignores case, so '.XNB' is stripped as well.
                if (ret.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase))
                {
                    ret = ret.Substring(0, ret.Length - 4);
                }
            }
            else
            {
                // With strip false, the path is returned unchanged even though its prefix is
                // valid.
                return path;
            }

            return ret;
        }

        /// <summary>
        /// Checks whether the file exists.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Whether exists or not.</returns>
        public static bool FileExists(string path, bool report = false)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No fileName specified");
                return false;
            }

            if (IsContentPath(path))
            {
                try
                {
                    // not supported for NO_XNA
                    throw new Exception("Exists: Not implemented for content files for NO_XNA (yet).");
                }
                catch (Exception)
                {
                    if (report)
                    {
                        Log.Error("Content file does not exist: " + path);
                    }
                    return false;
                }
            }

            if (!File.Exists(path))
            {
                if (report)
                {
                    Log.Error("File does not exist: " + path);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether the file exists.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="path">Path to the file.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Whether exists or not.</returns>
        public static bool FileExistsAtPath(string platform, string path, bool report = false)
        {
            return FileExists(path, report);
        }

        /// <summary>
        /// Checks if the directory exists.
        /// </summary>
        /// <param name="path">Path to the directory.</param>
        /// <param name="report">Whether to report errors.</param>
        /// <returns>Whether exists or not.</returns>
        public static bool DirectoryExists(string path, bool report = false)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No path specified");
                return false;
            }

            if (!Directory.Exists(path))
            {
                if (report)
                {
                    Log.Error("Directory does not exist: " + path);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies a file.
        /// </summary>
        /// 
        /// <param name="fileSrc">Source path.</param>
        /// <param name="fileDst">Destination path.</param>
        /// 
        /// <param name="noOverwrite">Whether to refuse existing destination files.</param>
        /// <param name="info">Whether to log the copy.</param>
        /// <returns>Success?</returns>
        public static bool CopyFile(string fileSrc, string fileDst, bool noOverwrite, bool info = false)
        {
            if (!FileExists(fileSrc, false))
            {
                Log.Error("File does not exist:" + fileSrc);
                return false;
            }

            // The destination is checked first so the refusal gets a plain log message. File.Copy
            // would also throw for an existing destination when overwrite is false.
            if (noOverwrite && FileExists(fileDst, false))
            {
                Log.Error("File already exists:" + fileDst);
                return false;
            }

            if (IsContentPath(fileDst))
            {
                Log.Error("Not supported for content files.");
                return false;
            }


            try
            {
                // overwrite is the inverse of noOverwrite. Even with overwrite, a read-only
                // destination makes File.Copy throw.
                File.Copy(fileSrc, fileDst, !noOverwrite);

                if (info)
                {
                    // This is logged only after File.Copy has returned.
                    Log.Info("'" + fileSrc + "' -> '" + fileDst + "'.");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            // The copy counts as done only if the destination exists afterwards.
            if (!FileExists(fileDst, false))
            {
                Log.Error("File was not copied: " + fileSrc + " to " + fileDst);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies file to directory.
        /// </summary>
        /// <param name="fileSrc">Path to a file.</param>
        /// <param name="toDirectory">Directory to copy to.</param>
        /// <param name="noOverwrite">Whether to refuse existing destination files.</param>
        /// <returns>Success?</returns>
        public static bool CopyFileToDirectory(string fileSrc, string toDirectory, bool noOverwrite)
        {
            if (!FileExists(fileSrc, false))
            {
                Log.Error("File does not exist:" + fileSrc);
                return false;
            }

            // The target is toDirectory, then '/', then what PathUtil.GetFileName returns.
            // toDirectory must already exist, because File.Copy does not create it.
            string copyTo = toDirectory + "/" + PathUtil.GetFileName(fileSrc);

            if (noOverwrite && FileExists(copyTo, false))
            {
                Log.Error("File already exists:" + copyTo);
                return false;
            }

            if (IsContentPath(copyTo))
            {
                Log.Error("Not supported for content files.");
                return false;
            }

            bool ok = true;

            try
            {
                File.Copy(fileSrc, copyTo, !noOverwrite);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                ok = false;
            }

            if (!ok)
            {
                return false;
            }

            if (!FileExists(copyTo, false))
            {
                Log.Error("File was not copied: " + fileSrc + " to " + copyTo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves a file.
        /// </summary>
        /// 
        /// <param name="fromPath">Path to the existing file.</param>
        /// <param name="newPath">Path to the new file.</param>
        /// 
        /// <returns>Success</returns>
        public static bool MoveFile(string fromPath, string newPath)
        {
            if (!FileExists(fromPath, false))
            {
                Log.Error("File does not exist:" + fromPath);
                return false;
            }

            // File.Move refuses an existing destination, so it is checked first for a plain
            // message.
            if (FileExists(newPath, false))
            {
                Log.Error("New file exists:" + newPath);
                return false;
            }

            if (IsContentPath(fromPath) || IsContentPath(newPath))
            {
                Log.Error("Not supported for content files.");
                return false;
            }

            try
            {
                // Across volumes, File.Move copies the file and then deletes the source.
                File.Move(fromPath, newPath);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            if (!FileExists(newPath, false))
            {
                Log.Error("File was not moved: " + fromPath + " to " + newPath);
                return false;
            }

            // Both post-checks must pass: the new path exists and the old one is gone.
            if (FileExists(fromPath, false))
            {
                Log.Error("Existing file still exists: " + fromPath + " to " + newPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves a directory.
        /// </summary>
        /// <param name="fromPath">Path to the existing directory.</param>
        /// <param name="newPath">Path to the new directory.</param>
        /// <returns>Success.</returns>
        public static bool MoveDirectory(string fromPath, string newPath)
        {
            if (!DirectoryExists(fromPath, false))
            {
                Log.Error("Directory does not exist:" + fromPath);
                return false;
            }

            if (DirectoryExists(newPath, false))
            {
                Log.Error("New directory exists:" + newPath);
                return false;
            }

            if (IsContentPath(fromPath) || IsContentPath(newPath))
            {
                Log.Error("Not supported for content directories.");
                return false;
            }

            try
            {
                // Directory.Move works only within one volume and fails when the parent of newPath
                // is missing.
                Directory.Move(fromPath, newPath);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            if (!DirectoryExists(newPath, false))
            {
                Log.Error("Directory was not moved: " + fromPath + " to " + newPath);
                return false;
            }

            // Both post-checks must pass: the new directory exists and the old one is gone.
            if (DirectoryExists(fromPath, false))
            {
                Log.Error("Existing directory still exists: " + fromPath + " to " + newPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Renames a directory.
        /// </summary>
        /// <param name="fromPath">Path to the current directory.</param>
        /// <param name="newPath">Path to the new directory.</param>
        /// <returns>Success.</returns>
        public static bool RenameDirectory(string fromPath, string newPath)
        {
            if (string.IsNullOrEmpty(fromPath) || string.IsNullOrEmpty(newPath))
            {
                Log.Error("Invalid parameters");
                return false;
            }

            // The destination is checked before the source, so when both checks fail, only the
            // existing destination is logged.
            if (DirectoryExists(newPath, false))
            {
                Log.Error("Directory" + newPath + " exists");
                return false;
            }

            if (!DirectoryExists(fromPath, false))
            {
                Log.Error("Directory " + fromPath + " does not exist");
                return false;
            }

            if (IsContentPath(fromPath) || IsContentPath(newPath))
            {
                Log.Error("Not supported for content.");
                return false;
            }

            try
            {
                Directory.Move(fromPath, newPath);
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }

            if (!DirectoryExists(newPath, false))
            {
                Log.Error("Directory was not renamed: " + fromPath + " to " + newPath);
            }

            if (DirectoryExists(fromPath, false))
            {
                Log.Error("Existing directory still exists:  " + fromPath + " to " + newPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a file and reports that the operation is not supported.
        /// </summary>
        /// <param name="fileName">Any file.</param>
        /// <returns>Always false.</returns>
        public static bool UnsupportedFileOperation(string fileName)
        {
            // The result is always false. The checks only decide which message is logged.
            if (string.IsNullOrEmpty(fileName))
            {
                Log.Error("No fileName");
                return false;
            }

            if (!FileExists(fileName, false))
            {
                Log.Error("File does not exist");
                return false;
            }

            if (IsContentPath(fileName))
            {
                Log.Error("Not supported for content.");
                return false;
            }

            Log.NotSupported(null);
            return false;
        }

        /// <summary>
        /// Gets the name of a file without any extensions.
        /// </summary>
        /// <param name="file">Name with extensions.</param>
        /// <returns>File name without extensions.</returns>
        public static string GetFileNameWithoutExtension(string file)
        {
            if (file == null)
            {
                Log.InvalidArgument(null);
                return null;
            }

            if (file.Length == 0)
            {
                Log.Error("Empty file name.");
                return file;
            }

            // The name is cut at the first dot, not the last, so 'gt3.race.json' gives 'gt3'.
            int dotPos = file.IndexOf(".");

            // A name without a dot is returned unchanged after logging.
            if (dotPos < 0)
            {
                Log.Error("No extension in file name.");
                return file;
            }

            if (dotPos == 0)
            {
                Log.Error("File name starts with a dot.");
                // The result is an empty string rather than the input, so '.json' gives ''.
                return "";
            }

            return file.Substring(0, dotPos);
        }
    }
}
