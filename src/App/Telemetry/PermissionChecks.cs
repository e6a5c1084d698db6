using System.Diagnostics;

namespace App.Telemetry
{
	/// <summary>
	/// What the program may read, and the name of the game's content folder. A desktop program
	/// may read the user's desktop, documents and downloads folders.
	/// </summary>
	public static class PermissionChecks
	{
		public static string ContentDirectory = "content";

		public static bool IsDebug() { return Debugger.IsAttached; }

		/// <summary>Reading the desktop folder.</summary>
		public static bool j() { return true; }
		/// <summary>Reading the documents folder.</summary>
		public static bool K() { return true; }
		/// <summary>Reading the downloads folder.</summary>
		public static bool L() { return true; }
	}
}
