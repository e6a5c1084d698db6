// Stand-in for the host programs the companion runs with, which are not rebuilt: the racing game
// (its install and documents folders, and its three shared-memory pages), the game's in-game app
// (which starts the program and talks to it on 127.0.0.1:29800) and the player's account client
// (the logged-in account id in the registry). It runs the program's own exe in this process.
//
//   HOME=<folder>/home mono GameHost.exe <folder> [track=..] [layout=..] [car=..] [driver=..] [account=..]
//       [event=<race event id> [laps=..] [cars=..] [ai=..]]
//
// HOME is the documents folder (Mono's Personal folder), so it must lie under <folder>; the
// game folder is <folder>/game. With event= the session is a race of that event (3 laps, 3 cars,
// AI level 90 unless given), with its cfg\race.ini. Then type, one per line: a message for the
// program (JSON, or _EXIT_), "lap <ms>" to drive a lap, "lap <ms> out" to drive one that leaves
// the track, "lastini <fuel>" to rewrite the car's last setup, "quit" to stop; in a race also
// "start", "restart", "position <n>", "damage <value>", "off <ms>" (off the track at speed),
// "autopilot on|off", "flag" (the chequered flag) and "raceini <cars> [<opponents' AI level>]".
// Every message the program sends is printed as "< message"; the host's own lines start with "#".
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AcRaceMonitor;
using App.Telemetry;

namespace GameHost {
	public static class Program {
		public const int AppPort = 29800;

		public static int Main(string[] args) {
			if (args.Length < 1) {
				Console.Error.WriteLine("usage: HOME=<folder>/home GameHost.exe <folder> [track=..] [layout=..] [car=..] [driver=..] [account=..]");
				return 2;
			}
			string folder = Path.GetFullPath(args[0]);
			var options = new Dictionary<string, string> { { "track", "lapboard_ring" }, { "layout", "" }, { "car", "lapboard_gt" }, { "driver", "Sam Tester" }, { "account", "4242001" } };
			for (int i = 1; i < args.Length; i++) {
				string[] pair = args[i].Split(new[] { '=' }, 2);
				options[pair[0]] = pair.Length > 1 ? pair[1] : "";
			}
			string documents = FolderPaths.GetDocumentsPath();
			if (!documents.StartsWith(folder + "/")) {
				Console.Error.WriteLine("HOME (" + documents + ") must be a folder under " + folder + ".");
				return 2;
			}
			var game = new Game(folder + "/game", documents, options["track"], options["layout"], options["car"], options["driver"]);
			if (options.ContainsKey("event")) {
				game.Race = new Game.RaceEvent { EventId = ulong.Parse(options["event"]) };
				game.Race.Laps = options.ContainsKey("laps") ? int.Parse(options["laps"]) : game.Race.Laps;
				game.Race.Cars = options.ContainsKey("cars") ? int.Parse(options["cars"]) : game.Race.Cars;
				game.Race.AiLevel = options.ContainsKey("ai") ? int.Parse(options["ai"]) : game.Race.AiLevel;
			}
			game.LayOut(AppDomain.CurrentDomain.BaseDirectory);
			Game.LogIn(uint.Parse(options["account"]));
			game.OpenPages();
			Console.WriteLine("# game " + game.GameFolder + ", documents " + documents);
			new Thread(() => Console.WriteLine("# program ended: " + game.RunProgram())).Start();
			var app = new InGameApp(Console.Out);
			if (!app.Connect(AppPort, 20)) {
				Console.WriteLine("# app could not connect");
				Environment.Exit(1);
			}
			Console.WriteLine("# app connected");
			string line;
			while ((line = Console.ReadLine()) != null && line != "quit") {
				string[] words = line.Split(' ');
				if (line.StartsWith("{") || line.StartsWith("_")) {
					app.Send(line);
				} else if (words[0] == "lap" && words.Length >= 2) {
					game.DriveLap(int.Parse(words[1]), words.Length > 2 && words[2] == "out");
					Console.WriteLine("# " + line + " done");
				} else if (words[0] == "lastini" && words.Length == 2) {
					game.WriteLastIni(int.Parse(words[1]));
					Console.WriteLine("# " + line + " done");
				} else if (game.Race != null && RaceCommand(game, words)) {
					Console.WriteLine("# " + line + " done");
				} else if (line.Length > 0) {
					Console.WriteLine("# unknown: " + line);
				}
			}
			Environment.Exit(0);
			return 0;
		}

		/// <summary>Runs a race command; false when the words are none.</summary>
		private static bool RaceCommand(Game game, string[] words) {
			int value = words.Length > 1 && int.TryParse(words[1], out int number) ? number : -1;
			switch (words[0]) {
			case "start":
				game.Start();
				return true;
			case "restart":
				game.Restart();
				return true;
			case "position" when value > 0:
				game.Hold(() => game.Graphics.Fa = value);
				return true;
			case "damage" when value >= 0:
				game.Hold(() => game.Physics.CarDamage[4] = value);
				return true;
			case "off" when value > 0:
				game.LeaveTrack(value);
				return true;
			case "autopilot" when words.Length == 2:
				game.Hold(() => game.Physics.IsAiControlled = words[1] == "on" ? 1 : 0);
				return true;
			case "flag":
				game.Hold(() => game.Graphics.FI = WeatherKind.RainAlt);
				return true;
			case "raceini" when value > 0:
				game.WriteRaceIni(value, words.Length > 2 ? int.Parse(words[2]) : game.Race.AiLevel);
				return true;
			default:
				return false;
			}
		}
	}
}
