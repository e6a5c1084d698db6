// Stand-in for the racing game and the player's account client (GameHost, see Program.cs).
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AcRaceMonitor;
using App.Telemetry;
using Microsoft.Win32;

namespace GameHost {
	/// <summary>
	/// The player's game: its install folder and the player's documents folder, laid out under the
	/// names the program computes, its three shared-memory pages, the player's account, and what
	/// driving does to them. Paths the program joins with backslashes are joined the same way here,
	/// so under Mono they are the same literal file names.
	/// </summary>
	public class Game {
		public const string AppName = "SetupsAndTimes";
		public const string ExeName = "AcRaceMonitor.exe";
		/// <summary>How long a state is held so the program, which polls every 0.1 s, sees it.</summary>
		private const int HoldMs = 300;

		public readonly string GameFolder;
		/// <summary>The documents folder joined with "\Assetto Corsa", as the program joins it.</summary>
		public readonly string AcFolder;
		public readonly string Track;
		public readonly string Layout;
		public readonly string Car;
		public readonly string Player;
		/// <summary>The race event the session runs; null for a hotlap session.</summary>
		public RaceEvent Race;

		public PhysicsPage Physics;
		public GraphicsPage Graphics;
		public StaticPage Static;
		private MemoryMappedFile physicsFile;
		private MemoryMappedFile graphicsFile;
		private MemoryMappedFile staticFile;

		public Game(string gameFolder, string documentsFolder, string track, string layout, string car, string player) {
			GameFolder = gameFolder;
			AcFolder = documentsFolder + @"\Assetto Corsa";
			Track = track;
			Layout = layout ?? "";
			Car = car;
			Player = player;
		}

		/// <summary>The app's folder in the game; its sounds are in app/sounds.</summary>
		public string AppFolder => GameFolder + "/apps/python/" + AppName;
		/// <summary>Where the program's exe runs from: a folder whose path ends with "SetupsAndTimes\app".</summary>
		public string ExeFolder => AppFolder + @"\app";
		public string GhostPath => AcFolder + @"\GhostCar\" + Track + @"\GHOST_CAR_" + Player + "_" + Car + (Layout == "" ? "" : "_" + Layout) + ".ghost";
		public string SetupFolder => AcFolder + @"\setups\" + Car + @"\" + Track;
		public string LastIniPath => AcFolder + @"\setups\" + Car + @"\generic\last.ini";
		public string TrackContentFolder => GameFolder + "/content/tracks/" + Track + (Layout == "" ? "" : "/" + Layout);
		public string CarContentFolder => GameFolder + "/content/cars/" + Car;

		/// <summary>
		/// A race event as the program that sets up the race starts it in the game: the event's
		/// numbers, the race's laps and cars (the player and the opponents "Opponent 1".."Opponent n")
		/// and the opponents' AI level.
		/// </summary>
		public class RaceEvent {
			/// <summary>The key the tracker passes to CipherHelper for SAT_RACE_DATA (RaceTracker.LoadRaceConfig).</summary>
			public const string RaceDataKey = "<RACE_DATA_KEY>";
			public int EventType = 1;
			public ulong EventId;
			public int RaceType = 1;
			public int RaceNumber = 1;
			public int Laps = 3;
			public int Cars = 3;
			public int AiLevel = 90;
			/// <summary>The normalized car position of the player's place on the grid, behind the line.</summary>
			public const float GridPosition = 0.97f;
			/// <summary>The session time left while the cars wait on the grid.</summary>
			public const float WaitMs = 60000;

			public static string Opponent(int car) => "Opponent " + car;
		}

		/// <summary>
		/// Lays out the game folder (content, the app with its sounds and the program's exe taken from
		/// programFolder) and the documents folder (cfg, setups, ghost cars).
		/// </summary>
		public void LayOut(string programFolder) {
			WriteText(CarContentFolder + "/ui/ui_car.json", "{ \"name\": \"" + Car.ToUpper() + "\" }");
			WriteText(CarContentFolder + "/data.acd", "physics of " + Car);
			WriteText(GameFolder + "/content/tracks/" + Track + "/ui/" + (Layout == "" ? "" : Layout + "/") + "ui_track.json", "{ \"name\": \"" + Track.ToUpper() + "\" }");
			WriteText(TrackContentFolder + "/data/surfaces.ini", "[SURFACE_0]\nKEY=ROAD\nFRICTION=0.98");
			Directory.CreateDirectory(AppFolder + "/app/sounds");
			foreach (string sound in Directory.GetFiles(programFolder + "/sounds", "*.wav")) {
				File.Copy(sound, AppFolder + "/app/sounds/" + Path.GetFileName(sound), true);
			}
			Directory.CreateDirectory(ExeFolder);
			foreach (string file in Directory.GetFiles(programFolder)) {
				if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith(ExeName)) {
					File.Copy(file, ExeFolder + "/" + Path.GetFileName(file), true);
				}
			}
			WriteText(AcFolder + "/cfg/assists.ini", "[ASSISTS]\nIDEAL_LINE=0\nAUTO_BLIP=1\nSTABILITY_CONTROL=0\nAUTO_BRAKE=0\nAUTO_SHIFTER=0\nABS=1\nTRACTION_CONTROL=1\nAUTO_CLUTCH=1\nVISUALDAMAGE=1\nDAMAGE=100\nFUEL_RATE=1\nTYRE_WEAR=1\nTYRE_BLANKETS=1\nSLIPSTREAM=1");
			if (Race != null) {
				WriteRaceIni(Race.Cars, Race.AiLevel);
			} else {
				WriteText(AcFolder + "/cfg/race.ini", "[RACE]\nTRACK=" + Track + "\nCONFIG_TRACK=" + Layout + "\nMODEL=" + Car + "\nCARS=1\nPENALTIES=1\n\n[SESSION_0]\nNAME=Hotlap\nTYPE=4\n\n[CAR_0]\nMODEL=" + Car + "\nDRIVER_NAME=" + Player);
			}
			Directory.CreateDirectory(AcFolder + @"\GhostCar");
			Directory.CreateDirectory(AcFolder + @"\setups");
			Directory.CreateDirectory(AcFolder + @"\setups\" + Car);
			Directory.CreateDirectory(AcFolder + @"\setups\" + Car + @"\generic");
			Directory.CreateDirectory(SetupFolder);
		}

		/// <summary>Logs the player's account in: its 32-bit id, where the account client keeps it.</summary>
		public static void LogIn(uint accountId) {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valve\Steam\ActiveProcess")) {
				key.SetValue("ActiveUser", unchecked((int)accountId), RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Creates the three pages: a live hotlap session on lap 0, P1, penalties on; for a race,
		/// a race session of the race's laps and cars with the player last on the grid, waiting for
		/// the start.
		/// </summary>
		public void OpenPages() {
			physicsFile = MemoryMappedFile.CreateNew(@"Local\acpmf_physics", Marshal.SizeOf(typeof(PhysicsPage)));
			graphicsFile = MemoryMappedFile.CreateNew(@"Local\acpmf_graphics", Marshal.SizeOf(typeof(GraphicsPage)));
			staticFile = MemoryMappedFile.CreateNew(@"Local\acpmf_static", Marshal.SizeOf(typeof(StaticPage)));
			Physics = Blank<PhysicsPage>();
			Graphics = Blank<GraphicsPage>();
			Static = Blank<StaticPage>();
			Static.Title = Car;
			Static.Subtitle = Track;
			Static.Summary = Layout;
			Static.Description = Player;
			Static.Flags = 1;
			Static.Slots = 1;
			Graphics.eX = LapFlag.Yellow;
			Graphics.ex = GearState.Second;
			Graphics.Fa = 1;
			Physics.AirTemp = 26;
			Physics.RoadTemp = 32;
			if (Race != null) {
				Graphics.ex = GearState.FirstAlt;
				Static.Flags = Race.Cars;
				Graphics.FF = Race.Laps;
				ToGrid();
			}
			Publish();
		}

		/// <summary>
		/// Writes cfg\race.ini as the race's set-up does: the race with cars cars (the session's car
		/// count stays), the opponents at opponentsAiLevel, and the event's numbers in SAT_RACE_DATA,
		/// encrypted with the tracker's key.
		/// </summary>
		public void WriteRaceIni(int cars, int opponentsAiLevel) {
			string data = string.Join("_", Race.EventType, Race.EventId, Race.RaceType, Race.RaceNumber, cars, Race.Laps, Race.AiLevel, 20, 26, 32, 95, 2, 10, 50);
			string text = "[RACE]\nTRACK=" + Track + "\nCONFIG_TRACK=" + Layout + "\nMODEL=" + Car + "\nCARS=" + cars + "\nAI_LEVEL=" + Race.AiLevel + "\nPENALTIES=1\nRACE_LAPS=" + Race.Laps
				+ "\n\n[TEMPERATURE]\nAMBIENT=26\nROAD=32\n\n[DYNAMIC_TRACK]\nSESSION_START=95\nRANDOMNESS=2\nLAP_GAIN=10\nSESSION_TRANSFER=50"
				+ "\n\n[SESSION_0]\nNAME=Race\nTYPE=3\nLAPS=" + Race.Laps + "\nSTARTING_POSITION=" + cars
				+ "\nSAT_RACE_DATA=" + CipherHelper.EncryptCompressToText(RaceEvent.RaceDataKey, JsonStore.StringToUtf8Bytes(data, false), false);
			for (int car = 0; car < cars; car++) {
				text += "\n\n[CAR_" + car + "]\nMODEL=" + Car + "\nSKIN=red_" + car + "\nDRIVER_NAME=" + (car == 0 ? Player : RaceEvent.Opponent(car))
					+ (car == 0 ? "" : "\nAI_LEVEL=" + opponentsAiLevel + "\nAI_AGGRESSION=20") + "\nRESTRICTOR=0\nBALLAST=0";
			}
			WriteText(AcFolder + "/cfg/race.ini", text);
		}

		/// <summary>Puts the car on the grid, last, waiting for the start: lap 0, no time, no flag or damage.</summary>
		private void ToGrid() {
			Graphics.FA = 0;
			Graphics.FB = 0;
			Graphics.Fb = 0;
			Graphics.FC = 0;
			Graphics.Fa = Race.Cars;
			Graphics.Fc = RaceEvent.WaitMs;
			Graphics.Fg = RaceEvent.GridPosition;
			Graphics.FI = WeatherKind.Clear;
			Physics.CarDamage[4] = 0;
		}

		/// <summary>
		/// The start of the race: the session time left turns negative and the car moves off the
		/// grid, over the line and on to a tenth of the lap.
		/// </summary>
		public void Start() {
			Change(() => Graphics.Fc = -1);
			Thread.Sleep(HoldMs);
			Change(() => { Graphics.FB = 1000; Graphics.Fg = 0.01f; Physics.SpeedKmh = 80; });
			Thread.Sleep(HoldMs);
			Change(() => { Graphics.FB = 4000; Graphics.Fg = 0.1f; Physics.SpeedKmh = 150; });
			Thread.Sleep(HoldMs);
		}

		/// <summary>A restart of the race: back on the grid waiting for the start.</summary>
		public void Restart() {
			Change(ToGrid);
			Thread.Sleep(HoldMs);
		}

		/// <summary>Leaves the track at speed (all four tyres out) for ms, then comes back on.</summary>
		public void LeaveTrack(int ms) {
			Change(() => { Physics.NumberOfTyresOut = 4; Physics.SpeedKmh = 120; });
			Thread.Sleep(ms);
			Change(() => Physics.NumberOfTyresOut = 0);
			Thread.Sleep(HoldMs);
		}

		/// <summary>Shows a change (position, damage, autopilot, flag) long enough for the program to see it.</summary>
		public void Hold(Action change) {
			Change(change);
			Thread.Sleep(HoldMs);
		}

		/// <summary>Changes the game's state and shows it on the pages.</summary>
		public void Change(Action change) {
			lock (this) {
				change();
				Publish();
			}
		}

		private void Publish() {
			lock (this) {
				Put(physicsFile, Physics);
				Put(graphicsFile, Graphics);
				Put(staticFile, Static);
			}
		}

		/// <summary>
		/// Drives one lap of lapTime ms, leaving the track half way round when told. A valid lap
		/// faster than the session's best is recorded as the ghost car in a hotlap session.
		/// </summary>
		public void DriveLap(int lapTime, bool leaveTrack) {
			Change(() => {
				Graphics.FB = lapTime / 2;
				Graphics.Fg = 0.5f;
			});
			Thread.Sleep(HoldMs);
			if (leaveTrack) {
				Change(() => Physics.NumberOfTyresOut = 4);
				Thread.Sleep(HoldMs);
				Change(() => Physics.NumberOfTyresOut = 0);
			}
			bool best = !leaveTrack && (Graphics.FC == 0 || lapTime < Graphics.FC);
			Change(() => {
				Graphics.FA++;
				Graphics.Fb = lapTime;
				Graphics.FB = 0;
				Graphics.Fg = 0;
				if (best) {
					Graphics.FC = lapTime;
				}
			});
			if (best && Graphics.ex == GearState.Second) {
				WriteGhost(lapTime);
			}
			Thread.Sleep(HoldMs);
		}

		/// <summary>Writes the ghost car of a lap: a replay with one entry (9 matrices) per 10 s.</summary>
		public void WriteGhost(int lapTime) {
			int entries = lapTime / 10000 + 1;
			var ghost = new ReplayFile.ReplayData(false) {
				DriverName = Player, TrackName = Track, TrackConfig = Layout, CarModel = Car, LapTimeMs = (uint)lapTime, EntryCount = (uint)entries, RawData = new byte[entries * 576]
			};
			for (int i = 0; i < entries; i++) {
				Buffer.BlockCopy(BitConverter.GetBytes((float)i / entries), 0, ghost.RawData, i * 576 + 48, 4);
			}
			ghost.WriteHeader();
			Directory.CreateDirectory(AcFolder + @"\GhostCar\" + Track);
			File.WriteAllBytes(GhostPath, ghost.ToBytes());
		}

		/// <summary>Rewrites the car's last setup, as the game does when the player leaves the session.</summary>
		public void WriteLastIni(int fuel) {
			WriteText(LastIniPath, "[CAR]\nMODEL=" + Car + "\n\n[FUEL]\nVALUE=" + fuel + "\n\n[WING_1]\nVALUE=4\n\n[PRESSURE_LF]\nVALUE=26\n\n[PRESSURE_RF]\nVALUE=26");
		}

		/// <summary>
		/// Runs the program's own exe (its Main) in a domain of this process, so it opens the pages
		/// created here, with the game folder as working directory. Returns its exit code.
		/// </summary>
		public int RunProgram(params string[] args) {
			Directory.SetCurrentDirectory(GameFolder);
			string exe = ExeFolder + "/" + ExeName;
			AppDomain domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = ExeFolder, ConfigurationFile = exe + ".config" });
			try {
				return domain.ExecuteAssembly(exe, args);
			} finally {
				AppDomain.Unload(domain);
			}
		}

		private static void WriteText(string path, string text) {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text.Replace("\n", "\r\n"));
		}

		/// <summary>A page with every fixed-size array allocated and every string empty.</summary>
		private static T Blank<T>() where T : struct {
			object page = new T();
			foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
				if (field.FieldType == typeof(string)) {
					field.SetValue(page, "");
				} else if (field.FieldType.IsArray) {
					field.SetValue(page, Array.CreateInstance(field.FieldType.GetElementType(), field.GetCustomAttribute<MarshalAsAttribute>().SizeConst));
				}
			}
			return (T)page;
		}

		private static void Put<T>(MemoryMappedFile file, T page) where T : struct {
			int size = Marshal.SizeOf(typeof(T));
			byte[] bytes = new byte[size];
			GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try {
				Marshal.StructureToPtr(page, handle.AddrOfPinnedObject(), false);
			} finally {
				handle.Free();
			}
			using (MemoryMappedViewAccessor view = file.CreateViewAccessor(0, size)) {
				view.WriteArray(0, bytes, 0, size);
			}
		}
	}
}
