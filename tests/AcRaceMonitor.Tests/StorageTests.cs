/*
 * Covers the program's storage helpers on temporary folders: SecureStorage saving objects and
 * structs under a password with a salt in front, the Blowfish and CipherHelper round trips, and
 * the ASCII range decoder. It also covers reflective copying, LZMA compression of bytes, text and
 * files, the FileSystem wrapper's bool-returning calls, and which paths FileSystem treats as
 * content paths. StoredLap, LapNote and NamedLap are the shapes fed to these helpers, and
 * TempFolder gives each test its own folder, deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using App.Telemetry;
using ProtoBuf;
using Xunit;

namespace AcRaceMonitor.Tests
{
	/// <summary>
	/// Protobuf contract for the object tests; the member numbers define its wire format.
	/// </summary>
	[ProtoContract]
	public class StoredLap
	{
		[ProtoMember(1)] public string Track;
		[ProtoMember(2)] public int LapTime;
		[ProtoMember(3)] public List<int> Sectors = new List<int>();
	}

	/// <summary>
	/// Label has only a getter, so a copy can change it only through Track and Lap.
	/// </summary>
	public class LapNote
	{
		public string Track;
		public int Lap { get; set; }
		public string Label { get { return Track + " #" + Lap; } }
		public string Driver { get; set; }
	}

	/// <summary>
	/// A struct with a string field, saved whole through SecureStorage's struct path.
	/// </summary>
	public struct NamedLap
	{
		public string Driver;
		public int LapTime;
	}

	public sealed class TempFolder : IDisposable
	{
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "acrm-" + Guid.NewGuid().ToString("N"));
		public TempFolder() { Directory.CreateDirectory(Path); }
		public string File(string name) { return System.IO.Path.Combine(Path, name); }
		/// <summary>
		/// An IOException while deleting is ignored, so a file still held open does not fail the
		/// test.
		/// </summary>
		public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
	}

	public class StorageTests
	{
		private static StoredLap Lap() { return new StoredLap { Track = "spa/gp", LapTime = 138250, Sectors = new List<int> { 40100, 52000, 46150 } }; }

		private static void AssertLap(StoredLap expected, StoredLap actual)
		{
			Assert.NotNull(actual);
			Assert.Equal(expected.Track, actual.Track);
			Assert.Equal(expected.LapTime, actual.LapTime);
			Assert.Equal(expected.Sectors, actual.Sectors);
		}

		[Fact]
		public void SecureStorageSavesAndLoadsAnObjectWithItsPasswordOnly()
		{
			using (var folder = new TempFolder()) {
				string path = folder.File("lap.bin");
				Assert.True(new SecureStorage("pa55word", false).SaveObjectToPath(path, Lap()));
				// The bytes after the salt differ from the plain protobuf bytes of the same lap.
				Assert.NotEqual(JsonStore.ProtoSerialize(Lap()), File.ReadAllBytes(path).Skip(SecureStorage.SaltSize).ToArray());

				AssertLap(Lap(), new SecureStorage("pa55word", false).LoadObject<StoredLap>(path));
				StoredLap wrong = new SecureStorage("other-pw", false).LoadObject<StoredLap>(path);
				// A wrong password either fails to load or yields a different object.
				Assert.True(wrong == null || wrong.Track != Lap().Track);

				// The JSON path (EncryptJson/DecryptJson) and the encoded password form.
				Assert.True(new SecureStorage("pa55word", false).SaveObject(folder.File("lap.json"), Lap()));
				// Reads the file back with the second argument true, and ok reports that the load
				// succeeded.
				AssertLap(Lap(), new SecureStorage("rc77yqtf", true).LoadObjectFromPath<StoredLap>(folder.File("lap.json"), out bool ok));
				Assert.True(ok);
			}
		}

		[Fact]
		public void SecureStorageSavesAStructWithAStringField()
		{
			using (var folder = new TempFolder()) {
				var storage = new SecureStorage("pa55word", false);
				string path = folder.File("named.bin");
				// Twenty saves go to the same path with names of varying length, then CheckValue
				// is given the struct's marshalled size.
				for (int i = 0; i < 20; i++) {
					Assert.True(storage.SaveStructToPath(path, new NamedLap { Driver = "driver " + i, LapTime = 138250 + i }));
				}
				Assert.True(storage.CheckValue(path, (uint)Marshal.SizeOf(typeof(NamedLap))));
			}
		}

		[Fact]
		public void BlowfishHelpersCodeWholeBlocksInPlace()
		{
			// Of the 21 bytes, two whole 8-byte blocks take the first 16 and the last 5 are left
			// as they were.
			byte[] plain = Enumerable.Range(1, 21).Select(i => (byte)i).ToArray();
			byte[] data = (byte[])plain.Clone();
			Assert.True(SecureStorage.EncryptWithBlowfish("blowfish-key", data));
			Assert.NotEqual(plain.Take(16), data.Take(16));
			Assert.Equal(plain.Skip(16), data.Skip(16));
			Assert.True(SecureStorage.DecryptWithBlowfish("blowfish-key", data));
			Assert.Equal(plain, data);
			// A key as short as "short" is refused.
			Assert.False(SecureStorage.EncryptWithBlowfish("short", data));

			// A range inside the buffer: its whole blocks are encrypted, the bytes around it kept.
			Assert.True(CipherHelper.EncryptRangeInPlace("blowfish-key", data, 2, 17));
			Assert.Equal(plain.Take(2), data.Take(2));
			Assert.NotEqual(plain.Skip(2).Take(16), data.Skip(2).Take(16));
			Assert.Equal(plain.Skip(18), data.Skip(18));
			Assert.True(SecureStorage.DecryptWithBlowfishRange("blowfish-key", data, 2, 17));
			Assert.Equal(plain, data);
		}

		/// <summary>
		/// 16 is a whole number of 8-byte blocks and 13 is not, so each pair is run on both.
		/// </summary>
		[Theory]
		[InlineData(16)]
		[InlineData(13)]
		public void WireCipherPairsRoundTrip(int length)
		{
			byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
			const string key = "wire-key-1";

			byte[] packed = CipherHelper.EncryptAndCompressBytes(key, data, true);
			Assert.Equal(data, CipherHelper.DecryptAndDecompressBytes(key, packed));
			// The wrong key must not give back the data, whatever it returns.
			Assert.NotEqual(data, CipherHelper.DecryptAndDecompressBytes("wrong-key-2", packed));

			byte[] encrypted = CipherHelper.EncryptBytesFromOffset(key, data);
			Assert.NotEqual(data, encrypted);
			Assert.Equal(data, CipherHelper.DecryptCopiedBytes(key, encrypted));

			string text = CipherHelper.EncryptCompressToText(key, data);
			Assert.DoesNotContain("+", text);
			Assert.DoesNotContain("/", text);
			Assert.Equal(data, CipherHelper.DecryptAndDecompress(key, text));
		}

		[Fact]
		public void TextRangesDecodeOnlyTheirOwnBytes()
		{
			byte[] data = Encoding.ASCII.GetBytes("spa\0monza");
			// The range 0 to 4 holds the NUL at index 3, and decoding stops there.
			Assert.Equal("spa", JsonStore.AsciiBytesToStringRange(data, 0, 4, true));
			// No terminator at the end of the range: the range is decoded as it is.
			Assert.Equal("monz", JsonStore.AsciiBytesToStringRange(data, 4, 4, true));
		}

		[Fact]
		public void CopyTakesFieldsAndWritablePropertiesOnly()
		{
			var copy = new LapNote();
			copy.CopyFieldsAndProperties(new LapNote { Track = "spa/gp", Lap = 4, Driver = "Ana" });
			// The label is rebuilt from the copied Track field and Lap property.
			Assert.Equal("spa/gp #4", copy.Label);
			Assert.Equal("Ana", copy.Driver);
		}

		[Fact]
		public void TextFileHeldOpenForReadingIsCheckedAsText()
		{
			using (var folder = new TempFolder()) {
				string path = folder.File("setup.ini");
				File.WriteAllText(path, "[FUEL]\nVALUE=40\n");
				// The file is held open with read sharing, and the check must still be able to
				// open it.
				using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					Assert.False(JsonStore.ContainsBinaryData(path));
				}
			}
		}

		[Fact]
		public void LzmaRoundTripsBytesTextAndFiles()
		{
			// Values cycle through 0 to 250, so the data repeats and must compress below 5000
			// bytes.
			byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
			byte[] packed = LzmaCodec.Compress(bytes);
			Assert.True(packed.Length < bytes.Length);
			Assert.Equal(bytes, LzmaCodec.Decompress(packed));
			// 5 property bytes, then the size as eight bytes (-1: the end marker closes the data).
			Assert.Equal(Enumerable.Repeat((byte)0xFF, 8), packed.Skip(5).Take(8));

			// The ü checks that non-ASCII text survives the round trip.
			string text = "Nürburgring " + string.Concat(Enumerable.Repeat("lap ", 300));
			Assert.Equal(text, LzmaCodec.DecompressText(LzmaCodec.CompressText(text)));

			using (var folder = new TempFolder()) {
				File.WriteAllBytes(folder.File("in.bin"), bytes);
				// Inputs held open for reading elsewhere are still read.
				using (new FileStream(folder.File("in.bin"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
					Assert.True(LzmaCodec.CompressFile(folder.File("in.bin"), folder.File("in.lzma")));
				}
				using (new FileStream(folder.File("in.lzma"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
					Assert.True(LzmaCodec.DecompressFile(folder.File("in.lzma"), folder.File("out.bin")));
				}
				Assert.Equal(bytes, File.ReadAllBytes(folder.File("out.bin")));
				// A missing input gives false instead of throwing.
				Assert.False(LzmaCodec.CompressFile(folder.File("missing.bin"), folder.File("x.lzma")));
			}
		}

		[Fact]
		public async Task FilesAndObjectsOnDisk()
		{
			using (var folder = new TempFolder()) {
				string sub = Path.Combine(folder.Path, "setups", "spa");
				Assert.False(FileSystem.DirectoryExists(sub));
				Assert.True(FileSystem.CreateDirectory(sub));

				string a = Path.Combine(sub, "a.bin"), b = Path.Combine(sub, "b.bin");
				Assert.True(FileSystem.WriteAllBytes(a, new byte[] { 1, 2, 3 }));
				Assert.Equal(new byte[] { 1, 2, 3 }, FileSystem.ReadAllBytes(a));
				Assert.Equal(new byte[] { 1, 2, 3 }, await FileSystem.ReadAllBytesAsync(a));
				Assert.Equal(3L, FileSystem.GetFileSize(a));
				Assert.True(FileSystem.MoveFile(a, b));
				Assert.False(FileSystem.FileExists(a));
				Assert.True(FileSystem.FileExists(b));
				Assert.True(FileSystem.DeleteFile(b));
				Assert.False(FileSystem.FileExists(b));
				// Deleting a file that is already gone still returns true.
				Assert.True(FileSystem.DeleteFileIfExists(b));

				string lines = Path.Combine(sub, "setup.ini");
				Assert.True(FileSystem.WriteListLines(lines, new List<string> { "[FUEL]", "VALUE=40" }));
				Assert.Equal(new[] { "[FUEL]", "VALUE=40" }, FileSystem.ReadAllLines(lines));
				Assert.Equal(new[] { "[FUEL]", "VALUE=40" }, await FileSystem.ReadAllLinesAsync(lines));

				string proto = folder.File("lap.pb"), json = folder.File("lap.json");
				Assert.True(FileSystem.SaveObject(proto, Lap()));
				AssertLap(Lap(), FileSystem.LoadObject<StoredLap>(proto));
				AssertLap(Lap(), FileSystem.LoadObjectChecked<StoredLap>(proto, out bool error));
				Assert.False(error);
				// A missing file gives null with the error flag set, while a good load clears the
				// flag.
				Assert.Null(FileSystem.LoadObjectChecked<StoredLap>(folder.File("missing.pb"), out error));
				Assert.True(error);
				Assert.True(FileSystem.WriteJsonFile(json, Lap()));
				AssertLap(Lap(), FileSystem.ReadJson<StoredLap>(json));

				// Lists are replaced, not appended to, when protobuf reads into a filled object.
				var filled = Lap();
				Serializer.Merge(new MemoryStream(JsonStore.ProtoSerialize(Lap())), filled);
				Assert.Equal(3, filled.Sectors.Count);
			}
		}

		[Fact]
		public void ContentPathsAreRelativeOnesUnlessMarkedNative()
		{
			// AllowRelativePaths is static, so it is saved and restored for the other tests.
			bool saved = FileSystem.AllowRelativePaths;
			try {
				FileSystem.AllowRelativePaths = false;
				// With relative paths off, rooted paths (Unix, drive letter, leading backslash)
				// are not content paths, while relative ones, even "./", are.
				Assert.False(FileSystem.IsContentPath("/tmp/a.bin"));
				Assert.False(FileSystem.IsContentPath("C:\\a.bin"));
				Assert.False(FileSystem.IsContentPath("\\a.bin"));
				Assert.True(FileSystem.IsContentPath("content/cars/a.json"));
				Assert.True(FileSystem.IsContentPath("Content/a.xnb"));
				Assert.True(FileSystem.IsContentPath("setup.json"));
				Assert.True(FileSystem.IsContentPath("./a.bin"));
				// A content path is refused for writing, and nothing appears on disk.
				Assert.False(FileSystem.WriteAllBytes("./acrm-never-written.bin", new byte[] { 1 }));
				Assert.False(File.Exists("acrm-never-written.bin"));

				FileSystem.AllowRelativePaths = true;
				// With relative paths on, a leading "./" or ".\" marks a native path, while other
				// relative paths remain content paths.
				Assert.False(FileSystem.IsContentPath("./a.bin"));
				Assert.False(FileSystem.IsContentPath(".\\a.bin"));
				Assert.True(FileSystem.IsContentPath("setup.json"));
				Assert.True(FileSystem.IsContentPath("content/cars/a.json"));
			} finally {
				FileSystem.AllowRelativePaths = saved;
			}
		}
	}
}
