/*
 * Verifies that the track and car files for a reported session match known content, and that the
 * program's own app files are intact. InstallContent runs InstallSide for the track and then the
 * car, stopping at the first failure. InstallSide picks a file list, filters it to the entries for
 * the reported content, and passes each entry to one of two checks. InstallFile checks the MD5 of
 * a file that must exist, and CheckFileAbsent confirms that a file is not there. InstallFile and
 * the app-file check both rely on CheckHash for the MD5 comparison, and GetAppFolder caches the
 * resolved install folder in a static field that VerifyChecksums reads.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Telemetry;
using CarSetups;
using ContentFile = CarSetups.Hashing.ContentFile;
using InfoType = App.Telemetry.LocalMessageBridge.InfoType;

#endregion

namespace AcRaceMonitor {
    internal static partial class ContentInstaller {
        /// <summary>
        /// Cached result of GetAppFolder. It stays null after a failed lookup, so each later call
        /// tries again.
        /// </summary>
        private static string appFolder;
        /// <summary>
        /// Default file lists for cars and tracks, read by InstallSide when the extended flag is
        /// false. A null array gives a null filtered list, which then goes through the same
        /// empty-list check that fails the side.
        /// </summary>
        public static ContentFile[] CarFiles;
        public static ContentFile[] TrackFiles;
        /// <summary>
        /// The files the program's own install ships in its app folder, with their sizes.
        /// </summary>
        private static readonly ChecksumEntry[] Checksums = {
            new ChecksumEntry("app/sounds/TimeNotAdded.wav", 444),
            new ChecksumEntry("app/sounds/TimeSame.wav", 444),
            new ChecksumEntry("app/sounds/TimeAdded.wav", 444),
            new ChecksumEntry("app/sounds/TimeGood.wav", 444),
            new ChecksumEntry("app/sounds/TimeGreat.wav", 444),
            new ChecksumEntry("app/sounds/TimeTop.wav", 444),
            new ChecksumEntry("app/sounds/LapInvalid.wav", 444),
            new ChecksumEntry("app/sounds/RaceNotAdded.wav", 444),
            new ChecksumEntry("app/sounds/RaceAdded.wav", 444),
            new ChecksumEntry("app/sounds/RaceGreat.wav", 444),
        };
        private static readonly ContentFile[] ExtendedCarFiles = new ContentFile[0];

        /// <summary>
        /// Checks the track side first, then the car side, and a track failure returns before the
        /// car is looked at. The out value is whatever the last InstallSide call set, so after a
        /// full success it comes from the car side: None when the car matched a list,
        /// BasicChecksFailed when the car was not recognised.
        /// </summary>
        public static bool InstallContent(string folder, TrackAndCar report, bool extendedTrack, bool extendedCar, ContentFile[] trackFiles, ContentFile[] carFiles, bool force, out InfoType info) {
            if (!InstallSide(folder, true, report, extendedTrack, trackFiles, force, out info)) {
                return false;
            }
            if (!InstallSide(folder, false, report, extendedCar, carFiles, force, out info)) {
                return false;
            }
            Log.Info("On: " + report + ".");
            return true;
        }

        /// <summary>
        /// Returns true when every matching entry passes, and also when the content is not
        /// recognised at all, so true does not always mean files were checked. info starts as
        /// BasicChecksFailed and moves to a code only once the content is recognised; a track keeps
        /// that code on success, while a car resets it to None.
        /// </summary>
        private static bool InstallSide(string folder, bool isTrack, TrackAndCar report, bool extended, ContentFile[] extendedFiles, bool force, out InfoType info) {
            var context = new InstallContext();
            context.Settings = report;
            info = InfoType.BasicChecksFailed;
            // The ?. together with != true also rejects a null report.
            if (context.Settings?.IsValid() != true) {
                Log.Unexpected(null);
                return false;
            }
            if (isTrack) {
                // Base tracks use the looser source match and DLC tracks the strict one. The
                // extended flag alone is enough to go on.
                var flag = Tracks.BaseTracks.Any(context.MatchesSource);
                var flag2 = Tracks.DlcTracks.Any(context.MatchesSourceStrict);
                var flag3 = extended;
                if (!flag && !flag2 && !flag3) {
                    Log.Info("Not a base or dlc or extended track: " + context.Settings.GetTrackDescription());
                    return true;
                }
                // Extended content is checked against the caller's list instead of TrackFiles.
                // When a track is both base and DLC, the base code wins because flag is tested
                // first.
                var array = flag3 ? extendedFiles : TrackFiles;
                if (flag) {
                    info = InfoType.Code2;
                } else if (flag2) {
                    info = InfoType.Code3;
                } else {
                    info = InfoType.Code4;
                }
                var list = array?.Where(context.MatchesEntry).ToList();
                if (CollectionUtil.IsNullOrEmpty(list)) {
                    Log.Error("No main tracks files: " + context.Settings.TrackId);
                    return false;
                }
                var tracksFolder = ContentFolders.GetTracksFolder(folder);
                foreach (var dataEntryFile in list) {
                    // For each entry, skippable ones are passed over unless force is set. An entry
                    // with a hash must exist and match it, and an entry with no hash must be
                    // absent unless it is optional, in which case nothing is checked. The whole
                    // filtered list goes along so InstallFile can gather alternative hashes from
                    // it.
                    if (!dataEntryFile.IsSkippable() || force) {
                        if (StringHelper.IsNotEmpty(dataEntryFile.Hash)) {
                            if (!InstallFile(tracksFolder, dataEntryFile, list)) {
                                return false;
                            }
                        } else if (!dataEntryFile.IsOptional()) {
                            if (!CheckFileAbsent(tracksFolder, dataEntryFile)) {
                                return false;
                            }
                        }
                    }
                }
                // Layout configuration files are checked only when a layout is named, and they
                // must then appear in the list under the strict match. With an empty layout, only
                // the main files above are checked.
                if (StringHelper.IsNotEmpty(context.Settings.TrackLayout)) {
                    var list2 = array?.Where(context.MatchesEntryStrict).ToList();
                    if (CollectionUtil.IsNullOrEmpty(list2)) {
                        Log.Error("No config files: " + context.Settings.TrackId + ", " + context.Settings.TrackLayout + ".");
                        return false;
                    }
                    foreach (var dataEntryFile2 in list2) {
                        if (!dataEntryFile2.IsSkippable() || force) {
                            if (StringHelper.IsNotEmpty(dataEntryFile2.Hash)) {
                                if (!InstallFile(tracksFolder, dataEntryFile2, list2)) {
                                    return false;
                                }
                            } else if (!dataEntryFile2.IsOptional()) {
                                if (!CheckFileAbsent(tracksFolder, dataEntryFile2)) {
                                    return false;
                                }
                            }
                        }
                    }
                }
            } else {
                // Cars follow the track pattern with key matching; extended here means the
                // caller's list replaces CarFiles.
                var flag4 = CarRegistry.BaseCars.Any(context.MatchesKey);
                var flag5 = CarRegistry.ExtendedCars.Any(context.MatchesKeyStrict);
                var flag6 = extended;
                if (!flag4 && !flag5 && !flag6) {
                    Log.Info("Not a base or dlc car: " + context.Settings.CarId);
                    return true;
                }
                var array2 = flag6 ? extendedFiles : CarFiles;
                if (flag4) {
                    info = InfoType.Code5;
                } else if (flag5) {
                    info = InfoType.Code6;
                } else {
                    info = InfoType.Code7;
                }
                var list3 = array2?.Where(context.MatchesEntryByMode).ToList();
                if (CollectionUtil.IsNullOrEmpty(list3)) {
                    Log.Error("No car files:" + context.Settings.CarId);
                    return false;
                }
                var carsFolder = ContentFolders.GetCarsFolder(folder);
                foreach (var dataEntryFile3 in list3) {
                    if (!dataEntryFile3.IsSkippable() || force) {
                        if (StringHelper.IsNotEmpty(dataEntryFile3.Hash)) {
                            // Passing isCar as true lets a data.acd entry be checked through its
                            // backup copy.
                            if (!InstallFile(carsFolder, dataEntryFile3, list3, true)) {
                                return false;
                            }
                        } else if (!dataEntryFile3.IsOptional()) {
                            if (!CheckFileAbsent(carsFolder, dataEntryFile3)) {
                                return false;
                            }
                        }
                    }
                }
                // Reached only after every car entry has passed.
                info = InfoType.None;
            }
            return true;
        }

        /// <summary>
        /// Despite the name, this only reads and checks. The file at the folder plus the entry's
        /// relative path must exist, and a missing optional entry passes. Its MD5 must then match
        /// the entry's hash or the hash of a related entry that the matcher accepts.
        /// </summary>
        private static bool InstallFile(string folder, ContentFile file, List<ContentFile> related = null, bool isCar = false) {
            var matcher = new EntryMatcher();
            matcher.Reference = file;
            if (matcher.Reference == null) {
                Log.Unexpected(null);
                return false;
            }
            var text = folder + "/" + matcher.Reference.GetRelativePath();
            if (!FileSystem.FileExists(text, false)) {
                if (matcher.Reference.IsOptional()) {
                    return true;
                }
                Log.Error("No file: (" + matcher.Reference.Category + ", " + matcher.Reference.ContentId + ", " + matcher.Reference.FileName + ").");
                return false;
            }
            string[] array = null;
            // Hashes of related entries the matcher accepts become the alternatives. With no
            // related list or no matches, array stays null and CheckHash accepts only the main
            // hash.
            var list = related?.Where(matcher.Matches).ToList();
            if (CollectionUtil.HasItems(list)) {
                array = new string[list.Count];
                for (var i = 0; i < array.Length; i++) {
                    array[i] = list[i].Hash;
                }
            }
            // When a car's data.acd has a backup sibling, as in cars/x/data.acd~cm_bak_ep next to
            // cars/x/data.acd, only the backup is hashed and its result is final. Otherwise the
            // data.acd itself is hashed below.
            if (isCar && matcher.Reference.GetRelativePath().EndsWith("/data.acd")) {
                var text2 = text.Replace("/data.acd", "/data.acd~cm_bak_ep");
                if (StringHelper.IsNotEmpty(text2) && FileSystem.FileExists(text2, false)) {
                    Log.Debug("Extended car physics found.");
                    if (!CheckHash(text2, matcher.Reference.Hash, array)) {
                        Log.Error("Problem: (" + matcher.Reference.Category + ", " + matcher.Reference.ContentId + ", " + matcher.Reference.FileName + ", EP).");
                        return false;
                    }
                    return true;
                }
            }
            if (!CheckHash(text, matcher.Reference.Hash, array)) {
                Log.Error("Problem: (" + matcher.Reference.Category + ", " + matcher.Reference.ContentId + ", " + matcher.Reference.FileName + ").");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used for entries with no hash; passes only when no file exists at that relative path.
        /// </summary>
        private static bool CheckFileAbsent(string folder, ContentFile file) {
            if (file == null) {
                Log.Unexpected(null);
                return false;
            }
            if (FileSystem.FileExists(folder + "/" + file.GetRelativePath(), false)) {
                Log.Error("File should not exist: (" + file.Category + ", " + file.ContentId + ", " + file.FileName + ").");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Derives the install root from the entry assembly's directory, which must end in
        /// SetupsAndTimes\app. Dropping the last four characters removes the \app part, so
        /// ...\SetupsAndTimes\app becomes ...\SetupsAndTimes before it is normalized. Any
        /// exception, such as a missing entry assembly, is logged and returns null.
        /// </summary>
        public static string GetAppFolder() {
            if (StringHelper.IsNotEmpty(appFolder)) {
                return appFolder;
            }
            try {
                var directoryName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (!directoryName.EndsWith("SetupsAndTimes\\app")) {
                    Log.Error("App folder not ok.");
                    return null;
                }
                appFolder = directoryName.Substring(0, directoryName.Length - 4);
                appFolder = PathUtil.Normalize(appFolder);
                return appFolder;
            } catch (Exception) {
                Log.Error("Problem getting app folder.");
                return null;
            }
        }

        /// <summary>
        /// Runs three passes, each stopping at the first failure. Every listed app file must exist
        /// with exactly its stored size, no listed script may have its compiled or source twin
        /// beside it, and each extended car entry must pass InstallFile under the app folder. Log
        /// codes carry the entry index, so FS3 means a size mismatch on the fourth entry, and
        /// sizeMismatch is set only in that case.
        /// </summary>
        public static bool VerifyChecksums(string folder, out bool sizeMismatch) {
            sizeMismatch = false;
            var appFolder = GetAppFolder();
            if (StringHelper.IsNullOrEmpty(appFolder)) {
                return false;
            }
            for (var j = 0; j < Checksums.Length; j++) {
                var entry = Checksums[j];
                var text = appFolder + "/" + entry.Label;
                if (!FileSystem.FileExists(text, false)) {
                    Log.Error("FM" + j);
                    return false;
                }
                var num = FileSystem.GetFileSize(text, true);
                var expected = entry.Count;
                if (num != expected) {
                    Log.Error("FS" + j);
                    sizeMismatch = true;
                    return false;
                }
            }
            for (var k = 0; k < Checksums.Length; k++) {
                var entry2 = Checksums[k];
                var text2 = appFolder + "/" + entry2.Label;
                // A .py entry fails if a .pyc with the same name exists, and a .pyc entry fails if
                // the matching .py exists.
                if (text2.EndsWith(".py")) {
                    text2 = text2.Replace(".py", ".pyc");
                    if (FileSystem.FileExists(text2, false)) {
                        Log.Error("FC" + k);
                        return false;
                    }
                } else if (text2.EndsWith(".pyc")) {
                    text2 = text2.Replace(".pyc", ".py");
                    if (FileSystem.FileExists(text2, false)) {
                        Log.Error("FY" + k);
                        return false;
                    }
                }
            }
            for (var i = 0; i < ExtendedCarFiles.Length; i++) {
                var file = ExtendedCarFiles[i];
                if (!InstallFile(appFolder, file, null, true)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the file's MD5 with the expected hash, ignoring case, and then with each
        /// alternative. A null or empty path or expected hash fails at once, as does a file whose
        /// MD5 cannot be read.
        /// </summary>
        private static bool CheckHash(string path, string expectedHash, string[] alternativeHashes) {
            if (StringHelper.IsNullOrEmpty(path) || StringHelper.IsNullOrEmpty(expectedHash)) {
                Log.Unexpected(null);
                return false;
            }
            var text = Hashing.GetFileMd5(path);
            if (StringHelper.IsNullOrEmpty(text)) {
                Log.Error("Could not get MD5 for file.");
                return false;
            }
            if (StringHelper.EqualsIgnoreCase(text, expectedHash)) {
                return true;
            }
            // With no alternatives, a mismatch logs a warning that carries the expected hash
            // encrypted to Base64, and then fails.
            if (ArrayHelper.IsNullOrEmpty(alternativeHashes, false)) {
                var str = SecureStorage.EncryptWithBlowfishToBase64("KEY_PLACEHOLDER", expectedHash, false);
                Log.Warning("CFI Problem: " + str);
                return false;
            }
            foreach (var alternative in alternativeHashes) {
                if (StringHelper.EqualsIgnoreCase(text, alternative)) {
                    return true;
                }
            }
            return false;
        }
    }
}
