/*
 * Drives the hotlap messages of the program end to end. Each test starts a LapBoard from
 * hotlap.json and a Player whose GameHost child process relays the program's replies on its
 * standard output. The test sends JSON messages and game-host commands on the host's standard
 * input and reads the replies in order. Replies are lines prefixed "< ", host notes are prefixed
 * "# " and standard error lines "! ". Some tests stop the board mid-test to push the program onto
 * what it kept locally, and the finally block then calls Stop a second time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CarSetups;
using GameHost;
using LapServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AcRaceMonitor.Tests
{
	/// <summary>
	/// Every hotlap job end to end: the lap server stand-in runs here on port 7940; the game host runs
	/// as a child process whose HOME (the player's documents folder) is its own, starts the program
	/// as the in-game app does and relays its messages.
	/// </summary>
	public class HotlapTests
	{
		private const string Track = "lapboard_ring", Car = "lapboard_gt", Driver = "Sam Tester";
		/// <summary>
		/// MID 2 carries the session settings. GetTimes has no closing brace, so a caller can add
		/// fields such as "UP" before closing it.
		/// </summary>
		private const string Settings = "{\"MID\":2,\"SND\":false,\"HSP\":true,\"DN\":\"" + Driver + "\",\"TN\":\"" + Track + "\",\"TC\":\"\",\"CN\":\"" + Car + "\"}";
		private const string GetTimes = "{\"MID\":7,\"VN\":0,\"TN\":\"" + Track + "\",\"TC\":\"\",\"CN\":\"" + Car + "\"";

		private static string Submit(int lapTime, int copy)
		{
			// LT1 and LT2 are two copies of the lap time; unequal copies are answered with
			// ERROR_TIMES_PROBLEM.
			return "{\"MID\":5,\"TN\":\"" + Track + "\",\"TC\":\"\",\"CN\":\"" + Car + "\",\"DN\":\"" + Driver + "\",\"LT1\":" + lapTime + ",\"LT2\":" + copy + "}";
		}

		private static LapBoard StartServer(Action<LapBoardSettings> change = null)
		{
			// The settings file is read from the test output folder, and change may alter the
			// settings before the board is built.
			LapBoardSettings settings = LapBoardSettings.Load(AppDomain.CurrentDomain.BaseDirectory + "/hotlap.json");
			change?.Invoke(settings);
			var board = new LapBoard(settings);
			Assert.True(board.Start());
			return board;
		}

		/// <summary>
		/// The player's machine: the game host with its game and documents folders; options are
		/// the host's own (e.g. "event=200" for a race session).
		/// </summary>
		internal sealed class Player : IDisposable
		{
			/// <summary>
			/// A fresh GUID folder per player keeps the game files and the documents folder of one
			/// test apart from every other.
			/// </summary>
			public readonly string Folder = Path.Combine(Path.GetTempPath(), "hotlap-" + Guid.NewGuid().ToString("N"));
			public readonly Game Game;
			private readonly Process host;
			private readonly List<string> lines = new List<string>();
			private int next;

			public Player(string options = "")
			{
				Game = new Game(Folder + "/game", Folder + "/home", Track, "", Car, Driver);
				Directory.CreateDirectory(Folder + "/home");
				var start = new ProcessStartInfo("mono", "\"" + AppDomain.CurrentDomain.BaseDirectory + "/GameHost.exe" + "\" \"" + Folder + "\" " + options) {
					UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
				};
				start.EnvironmentVariables["HOME"] = Folder + "/home";
				host = Process.Start(start);
				// Output arrives on other threads, so lines is locked on every add and read.
				// Standard error lines are marked "! " and go into the same list.
				host.OutputDataReceived += (sender, line) => { if (line.Data != null) { lock (lines) { lines.Add(line.Data); } } };
				host.ErrorDataReceived += (sender, line) => { if (line.Data != null) { lock (lines) { lines.Add("! " + line.Data); } } };
				host.BeginOutputReadLine();
				host.BeginErrorReadLine();
				// The constructor returns only after the host reports the app connected, so
				// callers can send at once.
				Next("# app connected");
			}

			public int Pid => host.Id;

			public void Send(string line)
			{
				host.StandardInput.WriteLine(line);
			}

			/// <summary>The next line starting with prefix; the lines before it are passed over.</summary>
			public string Next(string prefix)
			{
				// The cursor next persists across calls, so each line is matched at most once. The
				// wait fails after 15 seconds, listing every line seen.
				DateTime until = DateTime.UtcNow.AddSeconds(15);
				while (true) {
					lock (lines) {
						for (; next < lines.Count; next++) {
							if (lines[next].StartsWith(prefix)) {
								return lines[next++];
							}
						}
						Assert.True(DateTime.UtcNow < until, "No '" + prefix + "' in:\n" + string.Join("\n", lines));
					}
					Thread.Sleep(20);
				}
			}

			/// <summary>The next message the program sends, other than an info.</summary>
			public string Answer()
			{
				string line;
				// Info lines are skipped, and Substring(2) drops the "< " prefix.
				while ((line = Next("< ")).StartsWith("< INFO_")) { }
				return line.Substring(2);
			}

			public JObject Reply(string prefix)
			{
				// A line such as "< SUBR_{...}" loses prefix.Length + 2 characters, which leaves
				// the JSON object.
				return JObject.Parse(Next("< " + prefix).Substring(prefix.Length + 2));
			}

			public void Drive(string lap)
			{
				Send(lap);
				// Waits for the host's "done" note, so the lap is in place before the next message
				// is sent.
				Next("# " + lap + " done");
			}

			/// <summary>Sends the settings and waits for the init exchange.</summary>
			public JObject GoLive()
			{
				Send(Settings);
				return Reply("INIT_");
			}

			public void Dispose()
			{
				// Closing standard input lets the host end by itself; it is killed after five
				// seconds, and then the folder is deleted with everything in it.
				if (!host.HasExited) {
					host.StandardInput.Close();
					if (!host.WaitForExit(5000)) {
						host.Kill();
					}
				}
				Directory.Delete(Folder, true);
			}
		}

		[Fact]
		public void StartUpGoesLiveAndAnswersPingsOfItsOwnProcess()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player()) {
					JObject init = player.GoLive();
					Assert.Equal(100UL, (ulong)init["EID"]);
					Assert.Equal(1026, (int)init["VER"]);
					// The assists file and the app's files passed: no info, and errors are not turned
					// into ERROR_CANNOT_CONTINUE.
					player.Send("{\"MID\":3,\"PID\":" + player.Pid + "}");
					Assert.Equal("PONG_OK", player.Next("< ").Substring(2));
					// Pid + 1 is a process id other than the host's own.
					player.Send("{\"MID\":3,\"PID\":" + (player.Pid + 1) + "}");
					Assert.Equal("ERROR_NOT_SAME_PROCESS", player.Next("< ").Substring(2));
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void SubmittedLapsArePlacedByTheServerOrCheckedLocally()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player()) {
					player.GoLive();
					player.Drive("lap 92345");
					player.Send(Submit(92345, 92345));
					JObject placed = player.Reply("SUBR_");
					Assert.Equal(1, (int)placed["AD"]);
					Assert.Equal(0, (int)placed["PS"]);
					// A lap driven with "out" is answered OK_NOT_VALID instead of being placed.
					player.Drive("lap 91000 out");
					player.Send(Submit(91000, 91000));
					Assert.Equal("OK_NOT_VALID", player.Answer());
					player.Send(Submit(91000, 91001));
					Assert.Equal("ERROR_TIMES_PROBLEM", player.Answer());
					player.Drive("lap 92345");
					// With the board stopped, the same lap is checked locally, which gives RS 1
					// and PS -1.
					board.Stop();
					player.Send(Submit(92345, 92345));
					JObject same = player.Reply("SUBR_");
					Assert.Equal(1, (int)same["RS"]);
					Assert.Equal(-1, (int)same["PS"]);
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void TimesComeFromTheServerThenTheCacheAndStandingsFromTheStoredLaps()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player()) {
					player.GoLive();
					player.Drive("lap 92345");
					player.Send(Submit(92345, 92345));
					player.Reply("SUBR_");
					player.Send(GetTimes + "}");
					JToken lap = player.Reply("TIMES_")["LTS"][0];
					Assert.Equal(92345, (int)lap["LT"]);
					Assert.Equal(Driver, (string)lap["N"]);
					player.Send("{\"MID\":9,\"CT\":1}");
					JObject standings = player.Reply("STANDINGS_");
					Assert.Equal(0, (int)standings["LPP"]);
					Assert.Equal(Driver, (string)standings["STS"][0]["DN"]);
					Assert.Equal(1, (int)standings["STS"][0]["DP"]);
					// After the board stops, the times are answered from the copy the program
					// kept.
					board.Stop();
					player.Send(GetTimes + "}");
					Assert.Equal(92345, (int)player.Reply("TIMES_")["LTS"][0]["LT"]);
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void TheGhostCarOfAPlacedLapIsUploadedAndCanBeFetchedAndDeleted()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player()) {
					player.GoLive();
					player.Drive("lap 92345");
					player.Send(Submit(92345, 92345));
					player.Reply("SUBR_");
					// The upload goes out after the reply: the server's times show it once stored.
					JToken lap = null;
					// Polls up to 50 times with UP true, each poll a full round trip, until the
					// entry reports HG.
					for (int i = 0; i < 50 && lap?["HG"].Value<bool>() != true; i++) {
						player.Send(GetTimes + ",\"UP\":true}");
						lap = player.Reply("TIMES_")["LTS"][0];
					}
					Assert.True((bool)lap["HG"]);
					player.Send("{\"MID\":13,\"VN\":0,\"LTE\":" + lap.ToString(Formatting.None) + "}");
					Assert.True((bool)player.Reply("GCDR_")["SVD"]);
					// Saving the fetched ghost leaves a .bak copy beside it, and the new file
					// carries the driver's name.
					Assert.True(File.Exists(player.Game.GhostPath + ".bak"));
					Assert.Equal(Driver, ReplayFile.ParseReplay(File.ReadAllBytes(player.Game.GhostPath), false).DriverName);
					player.Send("{\"MID\":15}");
					Assert.Equal(10, (int)player.Reply("INFO_")["IT"]);
					Assert.False(File.Exists(player.Game.GhostPath));
					// A second delete, with no ghost file left, gives info 11 instead of 10.
					player.Send("{\"MID\":15}");
					Assert.Equal(11, (int)player.Reply("INFO_")["IT"]);
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void TheLastSetupIsUploadedOnExitAndSavedWhenWanted()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player()) {
					player.GoLive();
					player.Drive("lap 92345");
					player.Send(Submit(92345, 92345));
					player.Reply("SUBR_");
					// The FUEL value 31 given here is the one read back from the saved setup
					// below.
					player.Drive("lastini 31");
					player.Send("_EXIT_");
					Assert.Equal("OK_EXITING", player.Answer());
					Assert.Equal("# program ended: 0", player.Next("# program ended"));
				}
				// A new player gets a new folder, so HD and the saved setup can only come from the
				// server.
				using (var player = new Player()) {
					player.GoLive();
					player.Send(GetTimes + "}");
					JToken lap = player.Reply("TIMES_")["LTS"][0];
					Assert.True((bool)lap["HD"]);
					player.Send("{\"MID\":11,\"VN\":0,\"LTE\":" + lap.ToString(Formatting.None) + "}");
					Assert.True((bool)player.Reply("SDR_")["SVD"]);
					// The saved file name holds the lap time in ms and today's local date.
					string saved = player.Game.SetupFolder + @"\SaT 92345ms " + DateTime.Now.ToString("yyyy-MM-dd") + ".ini";
					Assert.Equal(31, CarSetupFile.ParseText(saved).FUEL);
					player.Send("{\"MID\":99}");
					Assert.Equal("OK_EXITING", player.Answer());
					Assert.Equal("# program ended: 0", player.Next("# program ended"));
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void LockedContentPassesOnMatchingFilesAndStopsTheProgramOnAChangedOne()
		{
			using (var player = new Player()) {
				// Both hashes are taken before the car file is changed, so the track file still
				// matches and the car file no longer does.
				var track = new Hashing.ContentFile { OwnerId = Track, Category = "data", FileName = "surfaces.ini", Hash = Hashing.GetFileMd5(player.Game.TrackContentFolder + "/data/surfaces.ini") };
				var car = new Hashing.ContentFile { OwnerId = Car, FileName = "data.acd", Hash = Hashing.GetFileMd5(player.Game.CarContentFolder + "/data.acd") };
				File.AppendAllText(player.Game.CarContentFolder + "/data.acd", " tuned");
				// The board is started only after the hashes are taken, so its locked-content
				// settings are in place before GoLive.
				LapBoard board = StartServer(settings => {
					settings.ContentLocked = settings.ContentHidden = true;
					settings.TrackFiles = new[] { track };
					settings.CarFiles = new[] { car };
				});
				try {
					player.GoLive();
					// Code 7: the track's files passed, the changed car file did not.
					Assert.Equal(7, (int)player.Reply("INFO_")["IT"]);
					player.Send(GetTimes + "}");
					Assert.Equal("ERROR_CANNOT_CONTINUE", player.Answer());
				} finally {
					board.Stop();
				}
			}
		}
	}
}
