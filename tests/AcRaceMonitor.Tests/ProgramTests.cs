/*
 * Runs the program's own assembly and its LocalMessageBridge inside the test process. The tests
 * cover start-up exit codes and console output, and the log written when no Steam user is found.
 * They also cover the "|"-terminated message exchange over a TCP pair on a free loopback port, and
 * the ghost car file format's round trip, renaming and length checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AcTools.Numerics;
using App.Telemetry;
using Microsoft.Win32;
using Xunit;

namespace AcRaceMonitor.Tests
{
	public class ProgramTests
	{
		private static int RunProgram(string[] args, out string output)
		{
			// Console output is captured and always restored in finally, and output is assigned
			// there too, so a run that throws still yields what it printed.
			TextWriter console = Console.Out;
			var captured = new StringWriter();
			Console.SetOut(captured);
			try {
				// ExecuteAssembly runs the program's entry point in this AppDomain and returns its
				// exit code.
				return AppDomain.CurrentDomain.ExecuteAssembly(typeof(LocalMessageBridge).Assembly.Location, args);
			} finally {
				Console.SetOut(console);
				output = captured.ToString();
			}
		}

		[Fact]
		public void StartUpProbePrintsTestOkAndExitsWith100()
		{
			Assert.Equal(100, RunProgram(new[] { "CM_TEST" }, out string output));
			Assert.Equal("CM> TEST OK.", output.Trim());
		}

		[Fact]
		public void WithoutASteamUserTheProgramLogsWhyAndExitsWithMinusOne()
		{
			const string keyPath = @"SOFTWARE\Valve\Steam\ActiveProcess";
			object saved;
			// The ActiveUser value is removed for the run and put back afterwards; when the key is
			// absent, nothing is removed or restored.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true)) {
				saved = key?.GetValue("ActiveUser");
				key?.DeleteValue("ActiveUser", false);
			}
			try {
				Assert.Equal(-1, RunProgram(new string[0], out string output));
				Assert.Equal("", output);
				string log = File.ReadAllText(Path.Combine(FolderPaths.GetLocalAppDataSubPath("SetupsAndTimes"), "SatExeLogs.txt"));
				Assert.Contains("SatExe Startup", log);
				Assert.Contains("No Steam id.", log);
			} finally {
				if (saved != null) {
					using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath)) { key.SetValue("ActiveUser", saved); }
				}
			}
		}

		[Fact]
		public void LocalMessagesGetTheirRepliesOverTheLocalServer()
		{
			// Binding port 0 lets the system pick a free port, which is released before the server
			// listens on it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var server = new SocketServer();
			Assert.True(server.StartListening(port));
			try {
				using (var client = new TcpClient()) {
					client.Connect(HostResolver.ResolveIPv4("localhost", out _), port);
					Assert.True(server.AcceptClient());
					var bridge = new LocalMessageBridge();
					// The bridge's local server is made only after a Steam id and a client on the
					// fixed port; the test hands it one on a free port.
					typeof(LocalMessageBridge).GetField("localServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bridge, server);
					NetworkStream stream = client.GetStream();
					// Writes the text, then pumps the bridge and drains the socket until the given
					// number of "|" terminators has come back or 5 seconds pass.
					Func<string, int, string> exchange = (text, replies) => {
						byte[] bytes = Encoding.UTF8.GetBytes(text);
						stream.Write(bytes, 0, bytes.Length);
						string received = "";
						var timer = Stopwatch.StartNew();
						while (received.Count(c => c == '|') < replies && timer.ElapsedMilliseconds < 5000) {
							Assert.True(bridge.ProcessLocalMessages());
							while (client.Available > 0) {
								var buffer = new byte[client.Available];
								received += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
							}
						}
						return received;
					};

					// Not set up yet (as before Initialize): a handler's error cannot continue.
					Assert.Equal("ERROR_BD|ERROR_MID|ERROR_MID|ERROR_CANNOT_CONTINUE|", exchange("not json|{\"A\":1}|{\"MID\":\"x\"}|{\"MID\":3,\"PID\":0}|", 4));
					// Initialize with CM_TEST returns false, and from then on messages get
					// ERROR_INITIALIZING.
					Assert.False(bridge.Initialize(new[] { "CM_TEST" }, out int? code));
					Assert.Equal("ERROR_INITIALIZING|", exchange("{\"MID\":3,\"PID\":0}|", 1));
					// ready is set only by the first live frame of the game.
					typeof(LocalMessageBridge).GetField("ready", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bridge, true);
					// A MID sent as the string "3" is still read as a ping; PID 0 is not this
					// process.
					Assert.Equal("ERROR_NOT_SAME_PROCESS|ERROR_UNKNOWN_MESSAGE|PONG_OK|", exchange("{\"MID\":3,\"PID\":0}|{\"MID\":42}|{\"MID\":\"3\",\"PID\":" + Process.GetCurrentProcess().Id + "}|", 3));
					Assert.Equal("OK_EXITING|", exchange("_EXIT_|", 1));
					// Update returns false once _EXIT_ has been answered.
					Assert.False(bridge.Update());
					// The app closes its end: the local client is closed too.
					client.Close();
					var closing = Stopwatch.StartNew();
					// Pumps until the bridge notices the closed socket, for at most 5 seconds.
					while (bridge.ProcessLocalMessages() && closing.ElapsedMilliseconds < 5000) { }
					Assert.False(bridge.IsLocalClientConnected());
				}
			} finally {
				server.Stop();
			}
		}

		[Fact]
		public void AGhostCarUploadThatIsNotSentIsNotReportedAsSent()
		{
			// A bridge that is not set up sends nothing to the lap server.
			Assert.False(new LocalMessageBridge().SubmitGhostCarData(new CarSetups.Protocol.SetupChange(), new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void GhostCarFileParsesAndTakesAnotherDriverName()
		{
			var ghost = new ReplayFile.ReplayData(true) {
				DriverName = "Driver One", TrackName = "ks_vallelunga", TrackConfig = "club_circuit", CarModel = "ks_mazda_miata",
				LapTimeMs = 83456, EntryCount = 2,
				Entries = Enumerable.Range(0, 2).Select(i => new ReplayFile.ReplayData.ReplayEntry {
					Matrices = Enumerable.Range(0, 9).Select(j => new Mat4x4 { M11 = 1, M22 = j, M41 = i * 10.5f, M44 = -2 }).ToArray()
				}).ToArray()
			};
			ghost.WriteHeader();
			byte[] bytes = ghost.ToBytes();
			ReplayFile.ReplayData parsed = ReplayFile.ParseReplay(bytes, true);
			Assert.Equal(ghost.ToString(), parsed.ToString());
			Assert.Equal(new uint[] { 4, 1 }, new[] { parsed.HeaderOne, parsed.HeaderTwo });
			// In entry 1, matrix 8, M41 is 1 × 10.5 and M22 is the matrix index 8.
			Assert.Equal(10.5f, parsed.Entries[1].Matrices[8].M41);
			Assert.Equal(8f, parsed.Entries[1].Matrices[8].M22);

			byte[] renamed = ReplayFile.SerializeWithName(bytes, "Another Driver");
			ReplayFile.ReplayData again = ReplayFile.ParseReplay(renamed, false);
			Assert.Equal("Another Driver", again.DriverName);
			Assert.Equal(new[] { "ks_vallelunga", "club_circuit", "ks_mazda_miata" }, new[] { again.TrackName, again.TrackConfig, again.CarModel });
			Assert.Equal(bytes.Skip(bytes.Length - 2 * 576), again.RawData);
			// The renamed file is 4 bytes longer, the difference between "Another Driver" (14
			// characters) and "Driver One" (10).
			Assert.Equal(bytes.Length + 4, renamed.Length);
		}

		[Fact]
		public void GhostCarFilesWithBadLengthsDoNotParse()
		{
			var ghost = new ReplayFile.ReplayData(false) { DriverName = "D", TrackName = "monza", TrackConfig = "", CarModel = "bmw_1m", RawData = new byte[576], EntryCount = 1 };
			ghost.WriteHeader();
			byte[] bytes = ghost.ToBytes();
			Assert.Equal("", ReplayFile.ParseReplay(bytes, false).TrackConfig);
			// Extra bytes beyond the EntryCount entries (16, 1 or 4 of them) make the parse return
			// null, while zero entries with no data still parse.
			Assert.Null(ReplayFile.ParseReplay(bytes.Concat(new byte[16]).ToArray(), false));
			Assert.Null(ReplayFile.ParseReplay(bytes.Concat(new byte[1]).ToArray(), false));
			ghost.EntryCount = 0;
			ghost.RawData = null;
			Assert.NotNull(ReplayFile.ParseReplay(ghost.ToBytes(), false));
			Assert.Null(ReplayFile.ParseReplay(ghost.ToBytes().Concat(new byte[4]).ToArray(), false));
		}
	}
}
