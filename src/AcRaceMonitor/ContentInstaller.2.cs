/*
 * Nested helper types for ContentInstaller: a label and count pair, predicates that test track
 * entries, content files and cars against the track and car ids in the TrackAndCar settings, and a
 * matcher that compares content files with a reference file.
 */
using App.Telemetry;
using CarSetups;

namespace AcRaceMonitor {
	internal static partial class ContentInstaller {
		private class ChecksumEntry {
			public string Label;
			public int Count;
			public ChecksumEntry (string b, int c) {
				Label = b;
				Count = c;
			}
		}

		private sealed class InstallContext {
			public TrackAndCar Settings;

			public InstallContext () { }

			internal bool MatchesSource (Tracks.TrackEntry b) {
				return StringHelper.SameText (b.Id, Settings.TrackId);
			}

			internal bool MatchesSourceStrict (Tracks.TrackEntry b) {
				return StringHelper.SameText (b.Id, Settings.TrackId);
			}

			/// <summary>
			/// A file matches only when its owner is the track id and it has no layout.
			/// </summary>
			internal bool MatchesEntry (Hashing.ContentFile b) {
				return StringHelper.SameText (b.OwnerId, Settings.TrackId) && StringHelper.IsEmpty (b.Layout);
			}

			/// <summary>
			/// A file matches only when its owner is the track id and its layout equals the track
			/// layout.
			/// </summary>
			internal bool MatchesEntryStrict (Hashing.ContentFile b) {
				return StringHelper.SameText (b.OwnerId, Settings.TrackId) && StringHelper.SameText (b.Layout, Settings.TrackLayout);
			}

			internal bool MatchesKey (CarRegistry.Car b) {
				return StringHelper.SameText (b.Id, Settings.CarId);
			}

			internal bool MatchesKeyStrict (CarRegistry.Car b) {
				return StringHelper.SameText (b.Id, Settings.CarId);
			}

			/// <summary>
			/// The file owner is compared with the car id here, not the track id.
			/// </summary>
			internal bool MatchesEntryByMode (Hashing.ContentFile b) {
				return StringHelper.SameText (b.OwnerId, Settings.CarId);
			}
		}

		private sealed class EntryMatcher {
			public Hashing.ContentFile Reference;

			public EntryMatcher () { }

			/// <summary>
			/// True when the file names the same content as the reference by owner, category,
			/// layout and file name, but its checksum differs.
			/// </summary>
			internal bool Matches (Hashing.ContentFile b) {
				return StringHelper.SameText (b.OwnerId, Reference.OwnerId) && StringHelper.SameOptional (b.Category, Reference.Category) && StringHelper.SameOptional (b.Layout, Reference.Layout) && StringHelper.SameText (b.FileName, Reference.FileName) && !StringHelper.SameText (b.Checksum, Reference.Checksum);
			}
		}
	}
}
