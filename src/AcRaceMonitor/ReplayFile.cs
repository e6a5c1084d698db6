/*
 * Reads and writes replay files laid out as two uint32 header values, then four
 * int32-length-prefixed strings (driver, track, optional config, car). These are followed by the
 * lap time in ms, an entry count and entries of nine 4x4 float matrices, 576 bytes each.
 * ParseReplay either decodes the matrices into Entries or, with readArray false, keeps them as
 * RawData. ToBytes writes the same fields back in the same order, choosing Entries or RawData by
 * the flag given at construction. ExportReplay and SerializeWithName parse into raw data, replace
 * DriverName and reserialize, so the entry bytes are written back as read.
 */
using static CarSetups.BinarySerializer;
using AcTools.Numerics;
using App.Telemetry;

namespace AcRaceMonitor
{
	public class ReplayFile
	{
		/// <summary>
		/// Returns null when the file is missing, cannot be read or fails parsing.
		/// </summary>
		public static ReplayData LoadReplay(string path, bool readArray)
		{
			if (!FileSystem.FileExists(path, true))
			{
				return null;
			}
			byte[] array = FileSystem.ReadAllBytes(path);
			if (array == null)
			{
				return null;
			}
			return ParseReplay(array, readArray);
		}

		public static ReplayData ParseReplay(byte[] bytes, bool readArray)
		{
			if (ArrayHelper.A(bytes, false))
			{
				Log.K(null);
				return null;
			}
			PacketReader reader = new PacketReader(bytes);
			ReplayData replay = new ReplayData(readArray)
			{
				HeaderOne = reader.ReadUInt32(),
				HeaderTwo = reader.ReadUInt32()
			};
			// Unexpected header values are only logged; parsing continues.
			if (replay.HeaderOne != 4)
			{
				Log.g("H1 is: " + replay.HeaderOne);
			}
			if (replay.HeaderTwo != 1)
			{
				Log.g("H2 is: " + replay.HeaderTwo);
			}
			int num = reader.ReadInt32();
			replay.DriverName = reader.ReadString(num);
			if (StringHelper.A(replay.DriverName))
			{
				return null;
			}
			int num2 = reader.ReadInt32();
			replay.TrackName = reader.ReadString(num2);
			if (StringHelper.A(replay.TrackName))
			{
				return null;
			}
			int num3 = reader.ReadInt32();
			// A config length of 0 or less leaves TrackConfig as an empty string and reads
			// nothing.
			replay.TrackConfig = "";
			if (num3 > 0)
			{
				replay.TrackConfig = reader.ReadString(num3);
				if (StringHelper.A(replay.TrackConfig))
				{
					return null;
				}
			}
			int num4 = reader.ReadInt32();
			replay.CarModel = reader.ReadString(num4);
			if (StringHelper.A(replay.CarModel))
			{
				return null;
			}
			replay.LapTimeMs = reader.ReadUInt32();
			replay.EntryCount = reader.ReadUInt32();
			// With no entries the header must end the data exactly; Entries and RawData stay null.
			if (replay.EntryCount == 0)
			{
				if (!reader.IsFullyConsumed())
				{
					return null;
				}
				return replay;
			}
			int num5 = reader.Remaining();
			if (num5 <= 0)
			{
				Log.h("No data remaining.");
				return null;
			}
			if (num5 % 16 != 0)
			{
				Log.h("Incorrect data remaining: " + num5);
				return null;
			}
			// 576 is 9 matrices × 16 floats × 4 bytes, so EntryCount 3 needs 1728 bytes. The count
			// comes from integer division, and any remainder left over fails the final
			// IsFullyConsumed check.
			int num6 = num5 / 576;
			if (num6 != replay.EntryCount)
			{
				Log.h($"{num6} != {replay.EntryCount} * 9)");
				return null;
			}
			if (readArray)
			{
				replay.Entries = new ReplayData.ReplayEntry[num6];
				for (int i = 0; i < num6; i++)
				{
					replay.Entries[i] = default(ReplayData.ReplayEntry);
					replay.Entries[i].Matrices = new Mat4x4[9];
					for (int j = 0; j < 9; j++)
					{
						replay.Entries[i].Matrices[j] = default(Mat4x4);
						ref Mat4x4 result = ref replay.Entries[i].Matrices[j];
						// Floats are read row by row, M11 through M44; WriteTo writes them in this
						// same order, so both must change together.
						result.M11 = reader.ReadSingle();
						result.M12 = reader.ReadSingle();
						result.M13 = reader.ReadSingle();
						result.M14 = reader.ReadSingle();
						result.M21 = reader.ReadSingle();
						result.M22 = reader.ReadSingle();
						result.M23 = reader.ReadSingle();
						result.M24 = reader.ReadSingle();
						result.M31 = reader.ReadSingle();
						result.M32 = reader.ReadSingle();
						result.M33 = reader.ReadSingle();
						result.M34 = reader.ReadSingle();
						result.M41 = reader.ReadSingle();
						result.M42 = reader.ReadSingle();
						result.M43 = reader.ReadSingle();
						result.M44 = reader.ReadSingle();
					}
				}
			}
			else
			{
				// Raw mode copies the entry bytes without parsing them, which is the form the
				// export paths reserialize.
				replay.RawData = reader.ReadBytes(num6 * 576);
			}
			if (!reader.IsFullyConsumed())
			{
				return null;
			}
			return replay;
		}

		/// <summary>
		/// DriverName is overwritten with newNameFile before writing. With wipe set, any existing
		/// destination file is deleted first.
		/// </summary>
		public static bool ExportReplay(string originalFullPath, string destinationPath, bool wipe, string newNameFile)
		{
			ReplayData replay = LoadReplay(originalFullPath, false);
			if (replay == null)
			{
				return false;
			}
			replay.DriverName = newNameFile;
			byte[] array = replay.ToBytes();
			if (array == null)
			{
				return false;
			}
			if (wipe)
			{
				FileSystem.DeleteFileIfExists(destinationPath, true);
			}
			if (!FileSystem.WriteAllBytes(destinationPath, array, false))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Applies the same rename to a replay held in memory; returns null if parsing fails.
		/// </summary>
		public static byte[] SerializeWithName(byte[] data, string carDir)
		{
			ReplayData replay = ParseReplay(data, false);
			if (replay == null)
			{
				return null;
			}
			replay.DriverName = carDir;
			return replay.ToBytes();
		}

		/// <summary>
		/// _readArray must match how the data was parsed: ToBytes writes Entries when it is true
		/// and RawData when it is false, ignoring the other.
		/// </summary>
		public class ReplayData
		{
			private bool _readArray;

			public uint HeaderOne;

			public uint HeaderTwo;

			public string DriverName;

			public string TrackName;

			public string TrackConfig;

			public string CarModel;

			public uint LapTimeMs;

			public uint EntryCount;

			public ReplayEntry[] Entries;

			public byte[] RawData;

			public ReplayData(bool readArray)
			{
				_readArray = readArray;
			}

			/// <summary>
			/// Sets the header values that ParseReplay accepts without warnings.
			/// </summary>
			public void WriteHeader()
			{
				HeaderOne = 4u;
				HeaderTwo = 1u;
			}

			public byte[] ToBytes()
			{
				// The capacity adds 12 for both headers and the driver-name length prefix, 4 for
				// each of the other three length prefixes, and 8 for lap time and entry count. It
				// also adds StringHelper.B of each string and 576 bytes per entry.
				PacketWriter writer = new PacketWriter(12 + StringHelper.B(DriverName) + 4 + StringHelper.B(TrackName) + 4 + StringHelper.B(TrackConfig) + 4 + StringHelper.B(CarModel) + 4 + 4 + (int)EntryCount * 576);
				writer.WriteUInt32(HeaderOne);
				writer.WriteUInt32(HeaderTwo);
				writer.WriteInt32(StringHelper.B(DriverName));
				writer.WriteString(DriverName, StringHelper.B(DriverName));
				writer.WriteInt32(StringHelper.B(TrackName));
				writer.WriteString(TrackName, StringHelper.B(TrackName));
				writer.WriteInt32(StringHelper.B(TrackConfig));
				// Config text is written only for a positive value, mirroring ParseReplay, which
				// reads it only when the length is above 0.
				if (StringHelper.B(TrackConfig) > 0)
				{
					writer.WriteString(TrackConfig, StringHelper.B(TrackConfig));
				}
				writer.WriteInt32(StringHelper.B(CarModel));
				writer.WriteString(CarModel, StringHelper.B(CarModel));
				writer.WriteUInt32(LapTimeMs);
				writer.WriteUInt32(EntryCount);
				if (_readArray)
				{
					if (ArrayHelper.a(Entries, false))
					{
						ReplayEntry[] array = Entries;
						foreach (ReplayEntry entry in array)
						{
							entry.Write(writer);
						}
					}
				}
				else if (ArrayHelper.a(RawData, false))
				{
					writer.WriteBytes(RawData, null);
				}
				return writer.GetBuffer();
			}

			/// <summary>
			/// For 83456 ms: 1 whole minute, 23456 ms left, 23 seconds, 456 ms, giving "1:23.456".
			/// </summary>
			public string FormatLapTime()
			{
				uint num = LapTimeMs / 60000;
				uint num2 = LapTimeMs - num * 60000;
				uint num3 = num2 / 1000;
				num2 -= num3 * 1000;
				return $"{num}:{num3:D2}.{num2:D3}";
			}

			public override string ToString()
			{
				return $"[ {TrackName}, {StringHelper.b(TrackConfig)}, {CarModel} ] ({DriverName}) - {EntryCount} Entries - {FormatLapTime()}";
			}

			public struct ReplayEntry
			{
				public Mat4x4[] Matrices;

				internal void Write(PacketWriter b)
				{
					if (ArrayHelper.A(Matrices, false))
					{
						return;
					}
					Mat4x4[] matrices = Matrices;
					foreach (Mat4x4 mat4x in matrices)
					{
						Mat4x4 mat = mat4x;
						mat.WriteTo(b);
					}
				}
			}
		}
	}
	public static class Mat4x4Extensions
	{
		public static void WriteTo(this in Mat4x4 mat, PacketWriter b)
		{
			b.WriteSingle(mat.M11);
			b.WriteSingle(mat.M12);
			b.WriteSingle(mat.M13);
			b.WriteSingle(mat.M14);
			b.WriteSingle(mat.M21);
			b.WriteSingle(mat.M22);
			b.WriteSingle(mat.M23);
			b.WriteSingle(mat.M24);
			b.WriteSingle(mat.M31);
			b.WriteSingle(mat.M32);
			b.WriteSingle(mat.M33);
			b.WriteSingle(mat.M34);
			b.WriteSingle(mat.M41);
			b.WriteSingle(mat.M42);
			b.WriteSingle(mat.M43);
			b.WriteSingle(mat.M44);
		}

		/// <summary>
		/// Writes the fourth-row elements M41 to M43 and leaves every other element unchanged;
		/// Translate adds to the same three instead.
		/// </summary>
		public static void SetTranslation(this ref Mat4x4 mat, float x, float y, float z)
		{
			mat.M41 = x;
			mat.M42 = y;
			mat.M43 = z;
		}

		public static void Translate(this ref Mat4x4 mat, float x, float y, float z)
		{
			mat.M41 += x;
			mat.M42 += y;
			mat.M43 += z;
		}
	}
}
