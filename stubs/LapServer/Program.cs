// Stand-in for the remote lap-time server (lapboard.example:7940) that the program sends laps,
// setups, ghost cars and race results to: a console program running LapBoard.
// Usage: LapServer.exe <settings.json> [port]
using System;
using System.Threading;

namespace LapServer {
	public static class Program {
		public static int Main(string[] args) {
			if (args.Length < 1 || args.Length > 2) {
				Console.Error.WriteLine("Usage: LapServer.exe <settings.json> [port]");
				return 2;
			}
			var board = new LapBoard(LapBoardSettings.Load(args[0]), args.Length > 1 ? ushort.Parse(args[1]) : LapBoard.DefaultPort);
			if (!board.Start()) {
				Console.Error.WriteLine("Could not listen.");
				return 1;
			}
			Console.WriteLine($"Lap server listening on port {(args.Length > 1 ? args[1] : LapBoard.DefaultPort.ToString())} ({args[0]}).");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
