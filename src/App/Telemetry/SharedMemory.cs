/*
 * Keeps one static SharedMemoryReader for the game's data and returns its latest snapshot.
 * Initialize must run before ReadGameData, and Shutdown closes and clears the reader.
 * SharedMemoryNames holds the shared memory names and lengths as constants.
 */
using AcRaceMonitor;

namespace App.Telemetry {
    public static class GameDataSource {
        public static SharedMemoryReader Reader;

        public static bool Initialize() {
            Reader = new SharedMemoryReader();
            return true;
        }

        public static SharedMemoryData ReadGameData(bool log = false) {
            // A missing snapshot is logged as a warning when log is true and as an error
            // otherwise, and null is returned.
            SharedMemoryReader.ReadResult rawData = Reader.ReadSnapshot(false, log);
            if (rawData == null) {
                if (log) {
                    Log.LogWarning("No game data.");
                } else {
                    Log.LogError("No game data.");
                }
                return null;
            }

            return rawData.Data;
        }

        public static void Shutdown() {
            Reader?.Close();
            Reader = null;
        }
    }

    internal class SharedMemoryNames {
        public const string StaticMemoryName = @"Local\acpmf_static";
        public const string GraphicsMemoryName = @"Local\acpmf_graphics";
        public const string PhysicsMemoryName = @"Local\acpmf_physics";
        public const int PhysicsLength = 32;
        public const int GraphicsLength = 32;
        public const int StaticLength = 32;
    }
}
