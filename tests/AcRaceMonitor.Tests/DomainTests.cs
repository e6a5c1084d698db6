/*
 * Exercises the domain code that sits around the game. It covers parsing, saving and comparing car
 * setup files, finding or registering cars and tracks from a content folder, and round-tripping
 * server lap messages through JsonStore's ProtoSerialize and ProtoDeserialize. It also covers
 * parsing and formatting timestamps and scoring assist settings. Tests that touch content build
 * their own folders under a TempFolder, using ids made unique per run. CarRegistry keeps the cars
 * it creates and hands back the same instance for the same id later in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Telemetry;
using CarSetups;
using Xunit;
using CarSetup = CarSetups.CarSetupFile.CarSetup;

namespace AcRaceMonitor.Tests
{
	public class DomainTests
	{
		/// <summary>
		/// Eight hex characters of a GUID keep ids apart from cars or tracks registered by other
		/// tests in the same process.
		/// </summary>
		private static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

		private static void WriteUi(string folder, string fileName, string name)
		{
			Directory.CreateDirectory(folder);
			// Writes a minimal UI json with a name and one tag; the name is what the tests below
			// read back.
			File.WriteAllText(Path.Combine(folder, fileName), "{ \"name\": \"" + name + "\", \"tags\": [ \"x\" ] }");
		}

		[Fact]
		public void CarSetupIsParsedSavedAndReadBackWithEveryKey()
		{
			using (var folder = new TempFolder()) {
				string ini = folder.File("setup.ini");
				// Blank lines between sections are accepted. NEW_KEY has no matching CarSetup
				// field, yet the parse still succeeds, with FUEL and CAMBER_LF read.
				File.WriteAllLines(ini, new[] { "[CAR]", "MODEL=ks_mazda_miata", "", "[FUEL]", "VALUE=30", "", "[CAMBER_LF]", "VALUE=-15", "[NEW_KEY]", "VALUE=4", "" });
				CarSetup parsed = CarSetupFile.ParseText(ini);
				Assert.Equal(30, parsed.FUEL);
				Assert.Equal(-15, parsed.CAMBER_LF);
				// A section absent from the file leaves its field null, not zero.
				Assert.Null(parsed.ARB_FRONT);

				// Every key is written and parsed back into its own field.
				var full = new CarSetup();
				var fields = typeof(CarSetup).GetFields();
				// Gives every field a distinct value, 1 upward in reflection order, so a key
				// parsed into the wrong field fails the comparison. This assumes every public
				// field of CarSetup is an int?.
				for (int i = 0; i < fields.Length; i++) { fields[i].SetValue(full, (int?)(i + 1)); }
				string saved = folder.File("saved.ini");
				Assert.True(CarSetupFile.SaveFile("ks_mazda_miata", saved, full));
				// The saved file opens with the CAR section and MODEL, then a blank line, then
				// ARB_FRONT holding 1, the value given to the first field.
				Assert.Equal(new[] { "[CAR]", "MODEL=ks_mazda_miata", "", "[ARB_FRONT]", "VALUE=1" }, File.ReadLines(saved).Take(5));
				CarSetup reloaded = CarSetupFile.ParseText(saved);
				Assert.All(fields, field => Assert.Equal(field.GetValue(full), field.GetValue(reloaded)));
			}
		}

		[Fact]
		public void MalformedSetupLinesFailTheWholeFile()
		{
			// Each of these inputs fails the whole file: a non-integer value, a section with no
			// VALUE line, a header followed at once by another header, a VALUE before any section,
			// an empty section name, and a key other than VALUE.
			Assert.Null(CarSetupFile.ParseLines(new[] { "[FUEL]", "VALUE=1.5" }));
			Assert.Null(CarSetupFile.ParseLines(new[] { "[FUEL]", "VALUE=1", "[ABS]" }));
			Assert.Null(CarSetupFile.ParseLines(new[] { "[FUEL]", "[ABS]", "VALUE=1" }));
			Assert.Null(CarSetupFile.ParseLines(new[] { "VALUE=1" }));
			Assert.Null(CarSetupFile.ParseLines(new[] { "[]", "VALUE=1" }));
			Assert.Null(CarSetupFile.ParseLines(new[] { "[FUEL]", "OTHER=1" }));
		}

		[Fact]
		public void SetupDifferencesRateFuelApartAndLeaveOutDriverAids()
		{
			var left = new CarSetup { FUEL = 30, CAMBER_LF = -15, ABS = 1 };
			var right = new CarSetup { FUEL = 30, CAMBER_LF = -15, ABS = 0, TRACTION_CONTROL = 2 };
			// The level is 0 even though ABS and TRACTION_CONTROL differ, because driver aids are
			// not compared.
			Assert.Equal(0, CarSetupFile.GetDifferenceLevel(left, right));
			Assert.Empty(CarSetupFile.DescribeDifferences(left, right));

			right.FUEL = 40;
			// When fuel is the only difference the level is 1. Passing true as the third argument
			// to DescribeDifferences drops fuel from the list.
			Assert.Equal(1, CarSetupFile.GetDifferenceLevel(left, right));
			Assert.Equal(new[] { "FUEL: 30 -> 40" }, CarSetupFile.DescribeDifferences(left, right));
			Assert.Empty(CarSetupFile.DescribeDifferences(left, right, true));

			right.CAMBER_LF = null;
			// A non-fuel difference raises the level to 2. Here the field is set on one side and
			// null on the other, and the null side prints as nothing after the arrow.
			Assert.Equal(2, CarSetupFile.GetDifferenceLevel(left, right));
			// Ordered so the check does not depend on the order in which differences are listed.
			Assert.Equal(new[] { "CAMBER_LF: -15 -> ", "FUEL: 30 -> 40" }, CarSetupFile.DescribeDifferences(left, right).OrderBy(s => s));
		}

		[Fact]
		public void CarsAreFoundByIdOrCreatedFromTheContentFolder()
		{
			using (var root = new TempFolder()) {
				Assert.Equal("Mazda Miata NA", CarRegistry.FindOrCreateCar(root.Path, "ks_mazda_miata").DisplayName);
				Assert.Equal(Records.Category.Class5, CarRegistry.FindOrCreateCar(root.Path, "ks_ferrari_488_gt3").Tier);

				string id = Unique("acrm_car_");
				WriteUi(Path.Combine(root.Path, "content", "cars", id, "ui"), "ui_car.json", "Test Roadster");
				// The folder written just above supplies the name, so DisplayName comes from
				// ui_car.json.
				CarRegistry.Car created = CarRegistry.FindOrCreateCar(root.Path, id);
				Assert.Equal("Test Roadster", created.DisplayName);
				Assert.Equal(Records.CarType.Type0, created.Class);
				// A repeat lookup returns the very same instance, and FindCreatedCarById finds it
				// without the root path.
				Assert.Same(created, CarRegistry.FindOrCreateCar(root.Path, id));
				Assert.Same(created, CarRegistry.FindCreatedCarById(id));

				// A car without a folder is still registered, without a name.
				string missing = Unique("acrm_none_");
				// The car is registered even though nothing was written for it; its Id is kept and
				// its DisplayName stays null.
				CarRegistry.Car unnamed = CarRegistry.FindOrCreateCar(root.Path, missing);
				Assert.Equal(missing, unnamed.Id);
				Assert.Null(unnamed.DisplayName);
				// ValidateCarFolder gives false for a car whose content folder does not exist.
				Assert.False(CarRegistry.ValidateCarFolder(unnamed, root.Path));
			}
		}

		[Fact]
		public void TracksAreFoundWithAndWithoutLayoutOrGiveNull()
		{
			using (var root = new TempFolder()) {
				Assert.Equal("Monza", Tracks.A(root.Path, new TrackAndCar("monza", null, "ks_mazda_miata")).gS);

				string id = Unique("acrm_track_");
				string ui = Path.Combine(root.Path, "content", "tracks", id, "ui");
				// The track's ui folder holds its own json plus a short subfolder with the
				// layout's json. The requests below use an empty, a named and a null layout, then
				// a layout and a track with no folder at all.
				WriteUi(ui, "ui_track.json", "Test Ring");
				WriteUi(Path.Combine(ui, "short"), "ui_track.json", "Test Ring Short");
				Tracks.TrackEntry plain = Tracks.A(root.Path, new TrackAndCar(id, "", "ks_mazda_miata"));
				Assert.Equal("Test Ring", plain.gS);
				Tracks.TrackEntry layout = Tracks.A(root.Path, new TrackAndCar(id, "short", "ks_mazda_miata"));
				Assert.Equal("Test Ring Short", layout.gS);
				Assert.Equal("short", layout.Layout);
				Assert.Same(plain, Tracks.A(root.Path, new TrackAndCar(id, null, "ks_mazda_miata")));

				Assert.Null(Tracks.A(root.Path, new TrackAndCar(id, "long", "ks_mazda_miata")));
				Assert.Null(Tracks.A(root.Path, new TrackAndCar(Unique("acrm_none_"), null, "ks_mazda_miata")));
			}
		}

		[Fact]
		public void ServerMessagesRoundTripOnTheWireAndCopy()
		{
			var lap = new Protocol.LapRecord(0, 76561198000000001UL, "Driver One", "IT", 83456, SessionAttempt.A(20230407153000UL), true, false);
			var summary = new Protocol.LapSummary {
				TrackAndCar2 = new TrackAndCar("ks_vallelunga", "club_circuit", "ks_mazda_miata"),
				Laps = new List<Protocol.LapRecord> { lap, new Protocol.LapRecord(1, 2, "Driver Two", "GB", 84000, SessionAttempt.A(20221231235959UL), false, true) },
				TimeCount = 2, Sequence = 5, IsValid = true
			};
			// Serializes to bytes and back. The objects received are new instances, so they are
			// compared through ToString and scalar fields.
			Protocol.LapSummary received = JsonStore.ProtoDeserialize<Protocol.LapSummary>(JsonStore.ProtoSerialize(summary));
			Assert.True(received.TrackAndCar2.Matches(summary.TrackAndCar2));
			// The cast is needed because Sequence is not of TimeCount's uint type.
			Assert.Equal(new uint[] { 2, 5 }, new[] { received.TimeCount, (uint)received.Sequence });
			Assert.Equal(2, received.Laps.Count);
			Assert.Equal(lap.ToString(), received.Laps[0].ToString());
			Assert.Equal(20230407153000UL, received.Laps[0].Session.c());
			Assert.Equal(76561198000000001UL, received.Laps[0].SteamId);
			Assert.Equal(summary.Laps[1].ToString(), received.Laps[1].ToString());

			// The copy constructor copies deeply: it makes a new list and new lap objects whose
			// text is equal to the originals.
			var copy = new Protocol.LapSummary(received);
			Assert.Equal(received.ToString(), copy.ToString());
			Assert.NotSame(received.Laps, copy.Laps);
			Assert.NotSame(received.Laps[0], copy.Laps[0]);
			Assert.Equal(received.Laps[1].ToString(), copy.Laps[1].ToString());
			// TrackAndCar's copy constructor keeps the track id, layout and car id, in that order.
			var tac = new TrackAndCar(received.TrackAndCar2);
			Assert.True(tac.Matches("ks_vallelunga", "club_circuit", "ks_mazda_miata"));
		}

		[Fact]
		public void DatesParseFormatAndPackIntoNumbers()
		{
			// ParseTimestamp returns a nullable, and Value unwraps it. The invalid inputs below
			// return null instead of throwing: February 29 in a non-leap year, hour 24, and a
			// written-out form.
			SessionAttempt parsed = DateUtil.ParseTimestamp("2023-04-07 15:30:09").Value;
			Assert.Equal("2023-04-07 15:30:09", parsed.ToString());
			Assert.Equal(20230407153009UL, parsed.c());
			Assert.Equal(parsed, SessionAttempt.A(parsed.c()));
			Assert.Equal(new CalendarDate(2023, 4, 7), parsed.Date);
			Assert.Null(DateUtil.ParseTimestamp("2023-02-29 10:00:00"));
			Assert.Null(DateUtil.ParseTimestamp("2023-04-07 24:00:00"));
			Assert.Null(DateUtil.ParseTimestamp("7 April 2023"));

			// The flag picks month-first or day-first order. The year is appended as two digits
			// only when the date's year differs from the year passed in.
			Assert.Equal("4/7", DateUtil.FormatDate(parsed.Date, true, 2023));
			Assert.Equal("7/4", DateUtil.FormatDate(parsed.Date, false, 2023));
			Assert.Equal("4/7/23", DateUtil.FormatDate(parsed.Date, true, 2024));
			Assert.Equal("7/4/23", DateUtil.FormatDate(parsed.Date, false, 2024));
		}

		[Fact]
		public void AssistBalanceScoresEachAssistAndCapsTheTotal()
		{
			// The expected scores below all come from this key, and the test changes only
			// IdealLineWeight.
			var key = new SettingsChecker.SettingsKey {
				IdealLineWeight = 10, StabilityControlWeight = 20, StabilityControlMax = 50,
				TractionControlLow = 5, TractionControlHigh = 15, AbsLow = 4, AbsHigh = 8,
				DamageWeight = 20, DamageMin = 50, DamageMax = 0,
				TyreTempWeight = 30, TyreTempMin = 70, TyreTempMax = 100, TyreTempTolerance = 20
			};
			var state = new Protocol.ChannelSettings { Channel1 = 1, Channel2 = 25, Channel3 = 2, Channel4 = 1, Channel5 = 25, Channel6 = 110 };
			Protocol.ChannelSettings score = SettingsChecker.Balance(key, state);
			// Channel8 is the total of the six scores: 10 + 10 + 15 + 4 + 10 + 15 = 64.
			Assert.Equal(new byte[] { 10, 10, 15, 4, 10, 15, 64 }, new[] { score.Channel1, score.Channel2, score.Channel3, score.Channel4, score.Channel5, score.Channel6, score.Channel8 });

			state = new Protocol.ChannelSettings { Channel1 = 1, Channel2 = 200, Channel3 = 1, Channel4 = 2, Channel5 = 0, Channel6 = 20 };
			score = SettingsChecker.Balance(key, state);
			// The total again sums the six scores: 10 + 20 + 5 + 8 + 20 + 30 = 93.
			Assert.Equal(new byte[] { 10, 20, 5, 8, 20, 30, 93 }, new[] { score.Channel1, score.Channel2, score.Channel3, score.Channel4, score.Channel5, score.Channel6, score.Channel8 });
			key.IdealLineWeight = 90;
			// An ideal line weight of 90 would push the sum to 173, so the total is capped at 100.
			Assert.Equal(100, SettingsChecker.Balance(key, state).Channel8);
			Assert.Equal(0, SettingsChecker.Balance(key, new Protocol.ChannelSettings { Channel5 = 80, Channel6 = 80 }).Channel8);

			// The tracker's weights from an assists file without the optional TYRE_WEAR and SLIPSTREAM.
			var tracker = new RaceTracker(new LocalMessageBridge(), false, 0);
			tracker.SetWeightsKey(key);
			// The private fields assists and data are set by reflection, so BuildAssistsWeights
			// runs without reading an assists file or live data.
			typeof(RaceTracker).GetField("assists", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(tracker, new RaceTracker.AssistConfig { IdealLine = 1, StabilityControl = 25, TractionControl = 2, Abs = 1, Damage = 25 });
			typeof(RaceTracker).GetField("data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(tracker, new SharedMemoryData());
			LocalMessageBridge.AssistsWeightsLocalMessage weights = tracker.BuildAssistsWeights();
			// The ideal line weight is the key's value after it was raised to 90. CurTyreWear is
			// -1 because the config has no tyre wear entry.
			Assert.Equal(90f, weights.IdealLine);
			Assert.Equal(-1f, weights.CurTyreWear);
		}
	}
}
