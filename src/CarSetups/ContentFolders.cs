/*
 * Builds the tracks or cars folder path under a root directory, returning it when the directory
 * exists, or logging an error and returning null otherwise.
 */
using App.Telemetry;

namespace CarSetups {
	internal class ContentFolders {
		public static string GetTracksFolder(string rootDirectory) {
			var path = rootDirectory + "/content/tracks";
			if (!FileSystem.DirectoryExists(path, false)) {
				Log.Error("Tracks folder does not exist.");
				// Callers must check for null here.
				return null;
			}
			return path;
		}

		public static string GetCarsFolder(string rootDirectory) {
			var path = rootDirectory + "/content/cars";
			if (!FileSystem.DirectoryExists(path, false)) {
				Log.Error("Cars folder does not exist.");
				return null;
			}
			return path;
		}
	}
}
