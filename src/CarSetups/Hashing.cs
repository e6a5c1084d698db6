using System;
using System.IO;
using System.Security.Cryptography;
using App.Telemetry;
using ProtoBuf;

namespace CarSetups {
	public static class Hashing {
		/// <summary>
		/// The MD5 of a file as lower-case hex, or null when it cannot be read.
		/// </summary>
		public static string GetFileMd5(string path) {
			try {
				using (var md5 = MD5.Create())
				using (var stream = File.OpenRead(path)) {
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
				}
			} catch (Exception ex) {
				Log.Exception(ex);
				return null;
			}
		}

		/// <summary>
		/// One file of a track or car that the content check expects, as the server lists it.
		/// Hash is the file's MD5; an entry without one names a file that must not exist.
		/// </summary>
		[ProtoContract]
		public class ContentFile {
			/// <summary>The track or car id the file belongs to.</summary>
			[ProtoMember(1)]
			public string OwnerId;
			[ProtoMember(2)]
			public string ContentId;
			/// <summary>The sub-folder of the file (e.g. "data"), may be empty.</summary>
			[ProtoMember(3)]
			public string Category;
			/// <summary>The track layout the file belongs to, empty for every layout.</summary>
			[ProtoMember(4)]
			public string Layout;
			[ProtoMember(5)]
			public string FileName;
			/// <summary>Tells versions of the same file apart.</summary>
			[ProtoMember(6)]
			public string Checksum;
			[ProtoMember(7)]
			public string Hash;
			/// <summary>The file may be missing.</summary>
			[ProtoMember(8)]
			public bool Optional;
			/// <summary>The file is checked only in a forced (race) check.</summary>
			[ProtoMember(9)]
			public bool Skippable;

			/// <summary>
			/// owner[/layout][/category]/file, relative to the game's tracks or cars folder.
			/// </summary>
			public string GetRelativePath() {
				string path = OwnerId;
				if (StringHelper.IsNotEmpty(Layout)) path += "/" + Layout;
				if (StringHelper.IsNotEmpty(Category)) path += "/" + Category;
				return path + "/" + FileName;
			}

			public bool IsOptional() {
				return Optional;
			}

			public bool IsSkippable() {
				return Skippable;
			}
		}
	}
}
