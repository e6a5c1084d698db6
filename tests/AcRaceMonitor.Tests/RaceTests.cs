/*
 * Drives the race messages end to end. A LapBoard is loaded from race.json, results are stored
 * straight into it through Handle, and a Player's host runs a race session of event 200. Race
 * requests the race data and starts the car; the tests then send host commands such as damage,
 * position, lap and flag and read the RCON_, RSTA_ and RRRS_ replies. The last test replaces the
 * board with a MessageServer on the same key and port.
 */
using System;
using System.Linq;
using System.Threading;
using App.Telemetry;
using CarSetups;
using LapServer;
using Newtonsoft.Json.Linq;
using Xunit;
using Player = AcRaceMonitor.Tests.HotlapTests.Player;

namespace AcRaceMonitor.Tests
{
	/// <summary>
	/// Every race job end to end: the lap server stand-in runs here on port 7940 with its race event
	/// (race.json, event 200); the game host runs a race session of that event with its race.ini.
	/// </summary>
	public class RaceTests
	{
		private static string WantRaceData(string secondOpponent)
		{
			// Names three car drivers, and only index 2 is varied, so a wrong name there is
			// reported as BAD_CDN_2.
			return "{\"MID\":16,\"TN\":\"lapboard_ring\",\"TC\":\"\",\"CN\":\"lapboard_gt\",\"DN\":\"Sam Tester\",\"NC\":3,\"CDNS\":[\"Sam Tester\",\"Opponent 1\",\"" + secondOpponent + "\"]}";
		}

		private static LapBoard StartServer()
		{
			var board = new LapBoard(LapBoardSettings.Load(AppDomain.CurrentDomain.BaseDirectory + "/race.json"));
			Assert.True(board.Start());
			return board;
		}

		/// <summary>A result the server already holds for the event, as another race left it.</summary>
		private static void Store(LapBoard board, ulong account, string driver, byte aiLevel, int position)
		{
			var result = new Protocol.AttemptRecord { SetupId2 = 200, Serial = account, Note = driver, Percent = aiLevel, Position = position, Sector1Time = 300000 };
			// The record is sent in as a Code34 message and must be answered with Code35.
			Assert.Equal((byte)Protocol.ModelCode.Code35, board.Handle((byte)Protocol.ModelCode.Code34, JsonStore.ProtoSerialize(result), out _).Container.MessageId);
		}

		/// <summary>The next message with prefix that matches.</summary>
		private static JObject Reply(Player player, string prefix, Func<JObject, bool> matches)
		{
			JObject reply;
			// Replies with this prefix that fail matches are read and thrown away.
			while (!matches(reply = player.Reply(prefix))) { }
			return reply;
		}

		/// <summary>Starts the race (the attempt goes out once the car is off the line).</summary>
		private static Player Race(string options)
		{
			var player = new Player("event=200 " + options);
			// Disposes the player if start-up fails, since the caller's using block is not yet in
			// force.
			try {
				player.GoLive();
				player.Send(WantRaceData("Opponent 2"));
				Assert.Equal("", (string)player.Reply("RDAT_")["ER"]);
				player.Send("start");
				Assert.Equal(1, (int)player.Reply("RCON_")["AT"]);
				return player;
			} catch {
				player.Dispose();
				throw;
			}
		}

		[Fact]
		public void RaceDataIsCheckedAgainstTheEventTheSessionAndRaceIni()
		{
			LapBoard board = StartServer();
			try {
				using (var player = new Player("event=200")) {
					player.GoLive();
					player.Send(WantRaceData("Opponent 2"));
					JObject data = player.Reply("RDAT_");
					Assert.Equal("", (string)data["ER"]);
					Assert.Equal(new[] { 1, 1, 3, 3, 90 }, new[] { "RT", "RN", "NC", "NL", "AIL" }.Select(key => (int)data[key]));
					player.Send(WantRaceData("Opponent 9"));
					Assert.Equal("BAD_CDN_2", (string)player.Reply("RDAT_")["ER"]);
					// Each raceini command is followed by a new request, whose ER names the check
					// it failed.
					player.Send("raceini 3 85");
					player.Send(WantRaceData("Opponent 2"));
					Assert.Equal("BAD_CAI_2", (string)player.Reply("RDAT_")["ER"]);
					player.Send("raceini 2");
					player.Send(WantRaceData("Opponent 2"));
					Assert.Equal("BAD_RI_NC", (string)player.Reply("RDAT_")["ER"]);
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void ARaceIsFollowedToItsResultAndARestartAfterTheFinishIsNotPosted()
		{
			LapBoard board = StartServer();
			Store(board, 4242002, "Ann Rival", 90, 2);
			Store(board, 4242001, "Sam Tester", 90, 3);
			try {
				using (Player player = Race("")) {
					player.Send("damage 60");
					// A damage of 60 is expected back as DM 50, and an off of 1200 only somewhere
					// within 800 to 2500.
					Assert.Equal(50, (int)player.Reply("RCON_")["DM"]);
					player.Send("off 1200");
					Assert.InRange((int)player.Reply("RCON_")["OR"], 800, 2500);
					player.Send("position 2");
					Assert.Equal(2, (int)player.Reply("RSTA_")["PS"]);
					player.Send("lap 95000");
					player.Send("lap 94000");
					Assert.Equal(1, (int)player.Reply("RSTA_")["CL"]);
					player.Send("position 1");
					player.Send("flag");
					// Status replies are skipped until one reports FN.
					Reply(player, "RSTA_", status => (bool)status["FN"]);
					player.Send("lap 93000");
					JObject result = player.Reply("RRRS_");
					Assert.Equal(new[] { false, true }, new[] { (bool)result["AD"], (bool)result["UP"] });
					Assert.Equal(new[] { 1, 0 }, new[] { (int)result["PP"], (int)result["NP"] });
					// After the finish, a restart, autopilot and a new start each give only an
					// info code.
					player.Send("restart");
					Assert.Equal(16, (int)player.Reply("INFO_")["IT"]);
					player.Send("autopilot on");
					Assert.Equal(12, (int)player.Reply("INFO_")["IT"]);
					player.Send("start");
					Assert.Equal(17, (int)player.Reply("INFO_")["IT"]);
				}
			} finally {
				board.Stop();
			}
		}

		[Fact]
		public void RaceResultsComeForTheEventForAllDriversAndForItsAiLevel()
		{
			LapBoard board = StartServer();
			// Ann Rival is stored at AI level 95, so she appears in the list for all drivers but
			// not in the one for this player's level, 90.
			Store(board, 4242002, "Ann Rival", 95, 1);
			MessageServer other = null;
			Thread serve = null;
			bool serving = true;
			try {
				// With laps=1, the first lap is the finishing one.
				using (Player player = Race("laps=1")) {
					player.Send("lap 95000");
					JObject result = player.Reply("RRRS_");
					Assert.True((bool)result["AD"]);
					Assert.Equal(1, (int)result["NP"]);
					player.Send("{\"MID\":19}");
					JObject all = player.Reply("RRS_");
					Assert.Equal(new[] { "Ann Rival", "Sam Tester" }, all["RRS"].Select(entry => (string)entry["N"]));
					Assert.Equal(1, (int)all["DP"]);
					player.Send("{\"MID\":19,\"RAI\":true}");
					JObject own = player.Reply("RRS_");
					Assert.Equal(new[] { "Sam Tester" }, own["RRS"].Select(entry => (string)entry["N"]));
					Assert.Equal(90, (int)own["RRS"][0]["AIL"]);
					// A server that answers with the results of another event.
					board.Stop();
					// The replacement server uses the board's key and default port and answers
					// every message with race results for event 201 rather than 200.
					other = new MessageServer(true, LapBoard.Key, LapBoard.DefaultPort, null, (byte id, byte[] data, out bool stop) => {
						stop = false;
						return MessageServer.BuildContainerWithData((byte)Protocol.ModelCode.Code37, new Protocol.RaceResultsMessage { RaceEventId = 201 });
					});
					Assert.True(other.StartListening());
					// Served on its own thread, which sleeps 2 ms whenever a poll finds nothing to
					// do; clearing serving in finally ends the loop.
					serve = new Thread(() => { while (serving) { if (!(other.Poll() && other.ProcessClients(out _))) { Thread.Sleep(2); } } });
					serve.Start();
					player.Send("{\"MID\":19,\"UP\":true}");
					Assert.Equal("ERROR_BAD_EV_ID", player.Answer());
				}
			} finally {
				serving = false;
				serve?.Join(2000);
				board.Stop();
				other?.Stop();
			}
		}
	}
}
