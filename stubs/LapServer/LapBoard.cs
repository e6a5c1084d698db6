// Stand-in for the remote lap-time server that LocalMessageBridge.SendRequest talks to (host
// lapboard.example, port 7940): the game's server, which is not rebuilt. It answers the bridge's
// requests through the project's own MessageServer (container mode, the bridge's key), from the
// laps, setups, ghost cars and race results it has been sent; the event it runs comes from a
// settings file (LapBoardSettings, see hotlap.json and race.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Telemetry;
using CarSetups;
using Newtonsoft.Json;

namespace LapServer {
	/// <summary>
	/// What the server decides for itself: the event it runs and what it allows and expects.
	/// </summary>
	public class LapBoardSettings {
		/// <summary>0 for no event; a race event needs a non-zero type and id.</summary>
		public ChannelState EventType;
		public ulong EventId;
		/// <summary>Null for a hotlap event; set, the event is a race of this type.</summary>
		public EncodingMode? RaceType;
		/// <summary>An init from an older app version is answered with a version problem.</summary>
		public int MinAppVersion;
		/// <summary>The assist settings the event allows.</summary>
		public SettingsChecker.SettingsKey Assists;
		/// <summary>Track and car files are checked against TrackFiles / CarFiles.</summary>
		public bool ContentLocked;
		public bool ContentHidden;
		public Hashing.ContentFile[] TrackFiles;
		public Hashing.ContentFile[] CarFiles;
		/// <summary>How long the program may keep times, standings and race results (0: its default).</summary>
		public int TimesCacheSeconds;
		public int StandingsCacheSeconds;
		public int RaceResultsCacheSeconds;

		public static LapBoardSettings Load(string path) {
			return JsonConvert.DeserializeObject<LapBoardSettings>(File.ReadAllText(path));
		}
	}

	/// <summary>
	/// The server: Start listens on the port and answers on a background thread until Stop.
	/// </summary>
	public class LapBoard {
		public const ushort DefaultPort = 7940;
		/// <summary>The key the bridge passes to SocketConnection in EnsureConnected.</summary>
		public const string Key = "YOUR_SERVER_KEY";

		private class StoredLap {
			public TrackAndCar TrackCar;
			public ulong SteamId;
			public string Driver;
			public uint LapTime;
			public SessionAttempt Date;
			public long Order;
			public CarSetupFile.CarSetup Setup;
			public ulong SetupId;
			public byte[] Ghost;
		}

		private class StoredResult {
			public ulong SteamId;
			public string Driver;
			public byte AiLevel;
			public byte RacePos;
			public uint TotalTime;
			public byte Damage;
			public byte Attempts;
			public SessionAttempt Date;
			public long Order;
			public CarSetupFile.CarSetup Setup;
			public ulong SetupId;
		}

		private delegate TResponse Server<TRequest, TResponse>(TRequest request, out string error);

		private readonly LapBoardSettings settings;
		private readonly MessageServer server;
		private readonly List<StoredLap> laps = new List<StoredLap>();
		private readonly Dictionary<ulong, List<StoredResult>> results = new Dictionary<ulong, List<StoredResult>>();
		private readonly Dictionary<(ulong, ulong), int> attempts = new Dictionary<(ulong, ulong), int>();
		private long order;
		private ulong lastSetupId;
		private Thread thread;
		private volatile bool running;

		public LapBoard(LapBoardSettings settings, ushort port = DefaultPort) {
			this.settings = settings;
			server = new MessageServer(true, Key, port, null, Handle);
		}

		public bool Start() {
			if (!server.StartListening()) {
				return false;
			}
			running = true;
			thread = new Thread(() => {
				while (running) {
					if (!(server.Poll() && server.ProcessClients(out _))) {
						Thread.Sleep(2);
					}
				}
			}) { IsBackground = true };
			thread.Start();
			return true;
		}

		public void Stop() {
			running = false;
			thread?.Join(2000);
			server.Stop();
		}

		/// <summary>
		/// Answers one request: its response code and object, an ErrorMessage (3) when it cannot be
		/// served, and nothing for the ghost car upload.
		/// </summary>
		public MessageServer.ContainerWithData Handle(byte id, byte[] data, out bool stopClient) {
			stopClient = false;
			switch ((Protocol.ModelCode)id) {
			case Protocol.ModelCode.Code5:
				return Answer<Protocol.RaceSummary, Protocol.ReplayDetails>(id, data, Protocol.ModelCode.Code6, Init);
			case Protocol.ModelCode.Code7:
				return Answer<Protocol.LapEntry, Protocol.LapSummary>(id, data, Protocol.ModelCode.Code8, Times);
			case Protocol.ModelCode.Code9:
				return Answer<Protocol.SessionEntry, Protocol.SetupChange>(id, data, Protocol.ModelCode.Code10, SubmitLap);
			case Protocol.ModelCode.Code11:
				return Answer<Protocol.LapSetupRecord, Protocol.OkMessage>(id, data, Protocol.ModelCode.Code2, StoreSetup);
			case Protocol.ModelCode.Code12:
				return Answer<Protocol.TrackLapInfo, Protocol.SetupSelection>(id, data, Protocol.ModelCode.Code13, SendSetup);
			case Protocol.ModelCode.Code17:
				return Answer<Protocol.GetCompStandingsMessage, Protocol.CompStandingsMessage>(id, data, Protocol.ModelCode.Code19, Standings);
			case Protocol.ModelCode.Code23:
				StoreGhost(MessageServer.Deserialize<Protocol.SetupFile>(data, out _));
				return null;
			case Protocol.ModelCode.Code25:
				return Answer<Protocol.LapHeader, Protocol.LapData>(id, data, Protocol.ModelCode.Code26, SendGhost);
			case Protocol.ModelCode.Code34:
				return Answer<Protocol.AttemptRecord, Protocol.AttemptResult>(id, data, Protocol.ModelCode.Code35, SubmitRace);
			case Protocol.ModelCode.Code36:
				return Answer<Protocol.GetRaceResultsMessage, Protocol.RaceResultsMessage>(id, data, Protocol.ModelCode.Code37, RaceResults);
			default:
				return Error(id, "UNKNOWN_REQUEST");
			}
		}

		private MessageServer.ContainerWithData Answer<TRequest, TResponse>(byte id, byte[] data, Protocol.ModelCode code, Server<TRequest, TResponse> serve) where TRequest : new() where TResponse : new() {
			TRequest request = MessageServer.Deserialize<TRequest>(data, out bool ok);
			if (!ok || request == null) {
				return Error(id, "BAD_REQUEST");
			}
			TResponse response = serve(request, out string error);
			if (response == null) {
				return Error(id, error);
			}
			Console.WriteLine($"{id} {request} -> {(byte)code}");
			return MessageServer.BuildContainerWithData((byte)code, response);
		}

		private static MessageServer.ContainerWithData Error(byte id, string error) {
			Console.WriteLine($"{id} -> error {error}");
			return MessageServer.BuildContainerWithData((byte)Protocol.ModelCode.Code3, new Protocol.ErrorMessage(error));
		}

		private Protocol.ReplayDetails Init(Protocol.RaceSummary request, out string error) {
			error = null;
			if (request.TrackAndCar6?.IsValid() != true) {
				error = "NO_TRACK_OR_CAR";
				return null;
			}
			return new Protocol.ReplayDetails {
				IsVerified = request.AppVersion2 < settings.MinAppVersion,
				Version = settings.TimesCacheSeconds,
				Revision = settings.StandingsCacheSeconds,
				Rank = settings.RaceResultsCacheSeconds,
				Category = settings.Assists,
				PrimaryItems = settings.TrackFiles,
				SecondaryItems = settings.CarFiles,
				IsLocked = settings.ContentLocked,
				IsHidden = settings.ContentHidden,
				Kind = settings.EventType,
				Serial = settings.EventId,
				RaceType2 = settings.RaceType
			};
		}

		private Protocol.LapSummary Times(Protocol.LapEntry request, out string error) {
			error = null;
			if (request.TrackAndCar7?.IsValid() != true) {
				error = "NO_TRACK_OR_CAR";
				return null;
			}
			List<StoredLap> board = Board(request.TrackAndCar7);
			return new Protocol.LapSummary {
				Phase = request.Phase,
				Sequence = request.Sequence,
				IsBegin = request.IsBegin,
				TrackAndCar2 = new TrackAndCar(request.TrackAndCar7),
				Lap = board.FindIndex(lap => lap.SteamId == request.Value),
				TimeCount = (uint)board.Count,
				Laps = board.Select(Record).ToList(),
				Grade = request.Tier,
				Reference = request.Identifier
			};
		}

		/// <summary>
		/// Keeps each driver's best lap per track, layout and car. Reason 1 means the same time was
		/// already there, 2 a faster one (as the program's own check reports them).
		/// </summary>
		private Protocol.SetupChange SubmitLap(Protocol.SessionEntry request, out string error) {
			error = null;
			if (request.TrackAndCar3?.IsValid() != true) {
				error = "NO_TRACK_OR_CAR";
				return null;
			}
			if (request.Position <= 0) {
				error = "NO_LAP_TIME";
				return null;
			}
			var time = (uint)request.Position;
			StoredLap own = FindLap(request.TrackAndCar3, request.Version);
			bool added = own == null;
			bool improved = !added && time < own.LapTime;
			var reason = Protocol.SetupChange.ChangeReason.Default;
			if (added) {
				own = new StoredLap { TrackCar = new TrackAndCar(request.TrackAndCar3), SteamId = request.Version };
				laps.Add(own);
			}
			if (added || improved) {
				own.Driver = request.Author;
				own.LapTime = time;
				own.Date = Now();
				own.Order = ++order;
				own.Setup = null;
				own.SetupId = 0;
				own.Ghost = null;
			} else {
				reason = time == own.LapTime ? Protocol.SetupChange.ChangeReason.Manual : Protocol.SetupChange.ChangeReason.Automatic;
			}
			return new Protocol.SetupChange {
				TrackAndCar4 = new TrackAndCar(own.TrackCar),
				DriverId = own.SteamId,
				Label = own.Driver,
				Count = (int)own.LapTime,
				AddedCount = (sbyte)(added ? 1 : 0),
				UpdatedCount = (sbyte)(improved ? 1 : 0),
				Reason = reason,
				Slot = added || improved ? Board(own.TrackCar).IndexOf(own) : -1,
				IsCurrent = added || improved
			};
		}

		/// <summary>
		/// A setup goes with the driver's result in the race event it names, else with the driver's
		/// lap on the track and car.
		/// </summary>
		private Protocol.OkMessage StoreSetup(Protocol.LapSetupRecord request, out string error) {
			error = null;
			if (request.Setup == null) {
				error = "NO_SETUP";
				return null;
			}
			StoredResult result = results.TryGetValue(request.Identifier, out List<StoredResult> eventResults) ? eventResults.Find(stored => stored.SteamId == request.SteamId) : null;
			if (result != null) {
				result.Setup = request.Setup;
				result.SetupId = ++lastSetupId;
				return new Protocol.OkMessage();
			}
			StoredLap lap = FindLap(request.TrackAndCar8, request.SteamId);
			if (lap == null) {
				error = "NO_LAP";
				return null;
			}
			lap.Setup = request.Setup;
			lap.SetupId = ++lastSetupId;
			return new Protocol.OkMessage();
		}

		private Protocol.SetupSelection SendSetup(Protocol.TrackLapInfo request, out string error) {
			error = null;
			if (request.CarSetupId != 0) {
				StoredResult result = results.Values.SelectMany(list => list).FirstOrDefault(stored => stored.SetupId == request.CarSetupId);
				if (result != null) {
					return new Protocol.SetupSelection { Setup = result.Setup, Label = result.Driver, Percent = result.AiLevel, Priority = result.RacePos };
				}
				StoredLap withSetup = laps.Find(stored => stored.SetupId == request.CarSetupId);
				if (withSetup == null) {
					error = "NO_SETUP";
					return null;
				}
				return new Protocol.SetupSelection { Lap = Record(withSetup), Setup = withSetup.Setup };
			}
			StoredLap lap = request.Lap == null ? null : FindLap(new TrackAndCar(request.TrackName, request.TrackConfig, request.CarName2), request.Lap.SteamId);
			if (lap == null) {
				error = "NO_LAP";
				return null;
			}
			return new Protocol.SetupSelection { Lap = Record(lap), Setup = lap.Setup };
		}

		private void StoreGhost(Protocol.SetupFile file) {
			StoredLap lap = file?.TrackAndCar5 == null ? null : FindLap(file.TrackAndCar5, file.SteamId);
			if (lap == null || file.Data == null || file.Data.Length == 0) {
				Console.WriteLine("23 -> ghost car for no stored lap dropped");
				return;
			}
			lap.Ghost = file.Data;
			Console.WriteLine($"23 {file} -> stored");
		}

		private Protocol.LapData SendGhost(Protocol.LapHeader request, out string error) {
			error = null;
			StoredLap lap = request.Lap == null ? null : FindLap(new TrackAndCar(request.TrackName, request.TrackConfig, request.CarName3), request.Lap.SteamId);
			if (lap == null) {
				error = "NO_LAP";
				return null;
			}
			return new Protocol.LapData { Lap = Record(lap), Data = lap.Ghost };
		}

		/// <summary>
		/// On each track, layout and car, a lap at position p of n laps scores n - p points.
		/// </summary>
		private Protocol.CompStandingsMessage Standings(Protocol.GetCompStandingsMessage request, out string error) {
			error = null;
			var points = new Dictionary<ulong, int>();
			var names = new Dictionary<ulong, string>();
			foreach (StoredLap lap in laps) {
				List<StoredLap> board = Board(lap.TrackCar);
				points.TryGetValue(lap.SteamId, out int sum);
				points[lap.SteamId] = sum + board.Count - board.IndexOf(lap);
				names[lap.SteamId] = lap.Driver;
			}
			List<ulong> drivers = points.Keys.OrderByDescending(driver => points[driver]).ThenBy(driver => names[driver]).ToList();
			int position = drivers.IndexOf(request.DriverSteamID);
			return new Protocol.CompStandingsMessage {
				CompType = request.CompType,
				SingleOnly = request.SingleOnly,
				CurrentOnly = request.CurrentOnly,
				LocalPlayerPos = position < 0 ? (int?)null : position,
				Entries = drivers.Take(request.MaxNumberToReturn ?? drivers.Count).Select((driver, i) => new Protocol.CompStandingsEntry {
					Pos = i, DriverName = names[driver], DriverSteamID = driver, Points = points[driver]
				}).ToArray()
			};
		}

		/// <summary>
		/// An attempt (no position) is counted; a result is kept as the driver's best in the event,
		/// ranked by race position, then AI level (higher first), then total time.
		/// </summary>
		private Protocol.AttemptResult SubmitRace(Protocol.AttemptRecord request, out string error) {
			error = null;
			if (settings.RaceType == null || request.SetupId2 != settings.EventId) {
				error = "NO_SUCH_RACE_EVENT";
				return null;
			}
			var driver = (request.SetupId2, request.Serial);
			attempts.TryGetValue(driver, out int count);
			List<StoredResult> eventResults = Results(request.SetupId2);
			StoredResult own = eventResults.Find(stored => stored.SteamId == request.Serial);
			int previous = own == null ? -1 : Ranked(request.SetupId2).IndexOf(own);
			if (request.Position == null) {
				attempts[driver] = ++count;
				return new Protocol.AttemptResult { TotalPositions = previous, Position = previous, Attempts2 = count };
			}
			var result = new StoredResult {
				SteamId = request.Serial,
				Driver = request.Note,
				AiLevel = request.Percent,
				RacePos = (byte)request.Position.Value,
				TotalTime = request.Sector1Time,
				Damage = (byte)Math.Min(request.Duration, byte.MaxValue),
				Attempts = (byte)Math.Min(count, byte.MaxValue),
				Date = Now(),
				Order = ++order
			};
			bool added = own == null;
			bool improved = !added && Compare(result, own) < 0;
			if (added || improved) {
				eventResults.Remove(own);
				eventResults.Add(result);
				own = result;
			}
			return new Protocol.AttemptResult {
				IsAutoDrive = added, IsUpgrade = improved, TotalPositions = previous, Position = Ranked(request.SetupId2).IndexOf(own), Attempts2 = count
			};
		}

		/// <summary>
		/// Position p of n results scores n - p points.
		/// </summary>
		private Protocol.RaceResultsMessage RaceResults(Protocol.GetRaceResultsMessage request, out string error) {
			error = null;
			List<StoredResult> ranked = Ranked(request.RaceEventId).Where(result => request.ForAiLevel == null || result.AiLevel == request.ForAiLevel).ToList();
			return new Protocol.RaceResultsMessage {
				NumRaceResults = (uint)ranked.Count,
				RaceResults = ranked.Select((result, i) => new Protocol.RaceResult {
					Pos = i,
					DriverSteamId = result.SteamId,
					DriverName = result.Driver,
					AddedOn = result.Date,
					AiLevel = result.AiLevel,
					Points = ranked.Count - i,
					RacePos = result.RacePos,
					Damage = result.Damage,
					Attempts = result.Attempts,
					SetupDataId = result.SetupId
				}).ToList(),
				ForAiLevel = request.ForAiLevel,
				DriverPos = ranked.FindIndex(result => result.SteamId == request.DriverSteamId),
				RaceEventId = request.RaceEventId
			};
		}

		private List<StoredLap> Board(TrackAndCar trackCar) {
			return laps.Where(lap => lap.TrackCar.Matches(trackCar)).OrderBy(lap => lap.LapTime).ThenBy(lap => lap.Order).ToList();
		}

		private StoredLap FindLap(TrackAndCar trackCar, ulong steamId) {
			return laps.Find(lap => lap.SteamId == steamId && lap.TrackCar.Matches(trackCar));
		}

		/// <summary>
		/// The bridge reads IsDisqualified as "has setup data" and IsGuest as "has ghost car data".
		/// </summary>
		private Protocol.LapRecord Record(StoredLap lap) {
			return new Protocol.LapRecord(Board(lap.TrackCar).IndexOf(lap), lap.SteamId, lap.Driver, null, lap.LapTime, lap.Date, lap.Setup != null, lap.Ghost != null);
		}

		private List<StoredResult> Results(ulong eventId) {
			if (!results.TryGetValue(eventId, out List<StoredResult> list)) {
				list = new List<StoredResult>();
				results[eventId] = list;
			}
			return list;
		}

		private List<StoredResult> Ranked(ulong eventId) {
			List<StoredResult> ranked = Results(eventId).ToList();
			ranked.Sort(Compare);
			return ranked;
		}

		private static int Compare(StoredResult a, StoredResult b) {
			int byPosition = a.RacePos.CompareTo(b.RacePos);
			if (byPosition != 0) {
				return byPosition;
			}
			int byAiLevel = b.AiLevel.CompareTo(a.AiLevel);
			if (byAiLevel != 0) {
				return byAiLevel;
			}
			int byTime = a.TotalTime.CompareTo(b.TotalTime);
			return byTime != 0 ? byTime : a.Order.CompareTo(b.Order);
		}

		private static SessionAttempt Now() {
			DateTime now = DateTime.Now;
			return new SessionAttempt(now.Year, (sbyte)now.Month, (sbyte)now.Day, (sbyte)now.Hour, (sbyte)now.Minute, (sbyte)now.Second);
		}
	}
}
