using System.Collections.Generic;
using System.Linq;
using App.Telemetry;
using Newtonsoft.Json;

namespace CarSetups {
	/// <summary>
	/// The track counterpart of CarRegistry: the game's base and DLC tracks, and entries made at
	/// run time for other tracks and for layouts, named from the track's ui json.
	/// </summary>
	public static class Tracks {
		public static TrackEntry[] BaseTracks = {
			new TrackEntry("drift", null, "Drift"),
			new TrackEntry("imola", null, "Imola"),
			new TrackEntry("magione", null, "Magione"),
			new TrackEntry("monza", null, "Monza"),
			new TrackEntry("mugello", null, "Mugello"),
			new TrackEntry("spa", null, "Spa"),
			new TrackEntry("trento-bondone", null, "Trento-Bondone"),
			new TrackEntry("ks_barcelona", null, "Barcelona"),
			new TrackEntry("ks_black_cat_county", null, "Black Cat County"),
			new TrackEntry("ks_drag", null, "Drag Strip"),
			new TrackEntry("ks_highlands", null, "Highlands"),
			new TrackEntry("ks_nurburgring", null, "Nurburgring"),
			new TrackEntry("ks_silverstone", null, "Silverstone"),
			new TrackEntry("ks_vallelunga", null, "Vallelunga"),
			new TrackEntry("ks_zandvoort", null, "Zandvoort"),
		};

		public static TrackEntry[] DlcTracks = {
			new TrackEntry("ks_brands_hatch", null, "Brands Hatch"),
			new TrackEntry("ks_laguna_seca", null, "Laguna Seca"),
			new TrackEntry("ks_monza66", null, "Monza 1966"),
			new TrackEntry("ks_nordschleife", null, "Nordschleife"),
			new TrackEntry("ks_red_bull_ring", null, "Red Bull Ring"),
			new TrackEntry("ks_silverstone1967", null, "Silverstone 1967"),
		};

		private static List<TrackEntry> createdTracks = new List<TrackEntry>();

		/// <summary>
		/// Whether the track (and its layout) has a folder under gameRoot/content/tracks. An entry
		/// without a name gets it from ui/ui_track.json, or ui/&lt;layout&gt;/ui_track.json.
		/// </summary>
		public static bool A(TrackEntry track, string gameRoot) {
			if (track == null || StringHelper.A(gameRoot) || StringHelper.A(track.Id)) {
				Log.K();
				return false;
			}
			string trackFolder = gameRoot + "/content/tracks/" + track.Id;
			if (!FileSystem.DirectoryExists(trackFolder, false)) {
				return false;
			}
			if (StringHelper.a(track.gS)) {
				return true;
			}
			string uiFile = trackFolder + "/ui/" + (StringHelper.IsEmpty(track.Layout) ? "" : track.Layout + "/") + "ui_track.json";
			string text = FileSystem.FileExists(uiFile, false) ? FileSystem.ReadAllText(uiFile) : null;
			if (StringHelper.A(text)) {
				Log.h("No track ui file: " + uiFile);
				return false;
			}
			var info = JsonStore.FromJsonOut<UiTrackInfo>(text, out bool success, true, false);
			if (info == null || !success || StringHelper.A(info.Name)) {
				Log.h("No track name for track: " + track);
				return false;
			}
			track.gS = info.Name;
			return true;
		}

		/// <summary>
		/// The entry for the report's track and layout: a known one, or a new one when the track is
		/// in the content folder. Null when it is not.
		/// </summary>
		public static TrackEntry A(string gameRoot, TrackAndCar report) {
			if (report == null || StringHelper.A(report.TrackId)) {
				Log.K();
				return null;
			}
			var found = createdTracks.Concat(BaseTracks).Concat(DlcTracks).FirstOrDefault(track => StringHelper.A(track.Id, report.TrackId) && StringHelper.SameOptional(track.Layout, report.TrackLayout));
			if (found != null) return found;
			var newTrack = new TrackEntry(report.TrackId, report.TrackLayout, null);
			if (!A(newTrack, gameRoot)) {
				return null;
			}
			createdTracks.Add(newTrack);
			return newTrack;
		}

		public class TrackEntry {
			public string Id;
			public string Layout;
			/// <summary>The full name.</summary>
			public string gS;

			public TrackEntry(string id, string layout, string fullName) {
				Id = id;
				Layout = layout;
				gS = fullName;
			}

			public override string ToString() {
				return Id + (StringHelper.IsEmpty(Layout) ? "" : " (" + Layout + ")");
			}
		}

		/// <summary>
		/// Only the "name" key of ui_track.json is bound here.
		/// </summary>
		private class UiTrackInfo {
			[JsonProperty("name")]
			public string Name;
		}
	}
}
