/*
 * Follows a running game session through periodic shared-memory snapshots and turns them into lap,
 * validity and race events sent through a LocalMessageBridge. Update drives everything: it limits
 * how often it reads, waits until the status first reads as live, loads assists from
 * cfg/assists.ini, then compares each snapshot with stored status, session, flag, lap and timer
 * fields to detect lap changes, invalid laps, autopilot use and the start or finish of a race.
 * Once EnableRace is called, UpdateRace and AddLapTime track position, off-track time, damage and
 * per-lap times, and SubmitRace reports a one-time race attempt and a final result through the
 * bridge. INI readers parse the assists and race files, and LoadRaceConfig checks an encrypted
 * parameter string in race.ini against the plain settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcRaceMonitor {
    using App.Telemetry;
    using CarSetups;

    /// <summary>
    /// All tracking state lives in mutable fields, so one instance follows one session; most
    /// getters read the latest snapshot in data, which stays null until Update has read one.
    /// </summary>
    public class RaceTracker {
        /// <summary>
        /// Minimum gap between shared-memory reads: with 0.1, Update reads at most about ten
        /// snapshots per second unless it is called with force.
        /// </summary>
        public const double RefreshIntervalSeconds = 0.1;

        private readonly LocalMessageBridge bridge;
        /// <summary>
        /// Becomes true on the first snapshot whose status is LapFlag.Yellow and is not cleared
        /// anywhere in this class; until then the session queries return their not-ready results.
        /// </summary>
        private bool haveData;
        /// <summary>
        /// Set through SetWeightsKey; BuildAssistsState returns null while it is still null.
        /// </summary>
        private SettingsChecker.SettingsKey weightsKey;
        private AssistConfig assists;
        /// <summary>
        /// Last value read from GetLapsCompleted, kept so the next tick can see that timer drop
        /// back, which on lap 0 marks the real start of the first lap.
        /// </summary>
        private int currentLapTime;
        private int currentLap;
        private bool firstLapStarted;
        /// <summary>
        /// True once the current lap's timer has been seen above zero; every lap change clears it.
        /// </summary>
        private bool lapStarted;
        /// <summary>
        /// lapValid covers the lap in progress; on an advance of exactly one lap it is copied into
        /// lastLapValid, which CheckLapTimeValid reads when a lap time is submitted.
        /// </summary>
        private bool lapValid;
        private bool lastLapValid;
        /// <summary>
        /// Latched on the first live snapshot with IsAiControlled above zero; nothing in this class
        /// clears it, so one use blocks every later lap submission.
        /// </summary>
        private bool autoPilotUsed;
        private bool lapClean;
        /// <summary>
        /// Latest snapshot; a failed read sets it back to null.
        /// </summary>
        private SharedMemoryData data;
        private bool readSharedMemory;
        /// <summary>
        /// Remembers that a read has succeeded once, so only a failure after that point is logged.
        /// </summary>
        private bool hadData;
        private DateTime nextRefresh;
        /// <summary>
        /// Last seen status, weather flag and session; Update compares each snapshot with them and
        /// logs changes.
        /// </summary>
        private LapFlag status;
        private WeatherKind flag;
        private GearState session;
        private float penaltyTime;
        /// <summary>
        /// Passed by ref, together with an interval, to several Log calls, so all of them share
        /// this one field.
        /// </summary>
        private Nullable<DateTime> nextLogTime;
        private bool raceEnabled;
        private bool raceStarted;
        private bool raceFinished;
        /// <summary>
        /// The value of Graphics.Fg sampled before the start, or 0 when it was 0.4 or more; the
        /// race attempt window is measured from it.
        /// </summary>
        private float startPosition;
        private int position;
        /// <summary>
        /// Summed race time in the same units as the lap times; after each add it must equal
        /// lapTimes.Sum(), and RestartRace zeroes it.
        /// </summary>
        private uint totalRaceTime;
        /// <summary>
        /// Race lap times in lap order, so index n holds lap n; null until lap 0 is banked in a
        /// started race.
        /// </summary>
        private List<int> lapTimes;
        /// <summary>
        /// Time when an off-track spell at 30 km/h or more began; null while no spell is open.
        /// </summary>
        private Nullable<DateTime> slowSince;
        private float damage;
        /// <summary>
        /// Total seconds of closed off-track spells; slowTimeChanged and nextSlowTimeSend limit how
        /// often this is reported.
        /// </summary>
        private double slowSeconds;
        private bool slowTimeChanged;
        private DateTime nextSlowTimeSend;
        /// <summary>
        /// These two flags make the attempt and the result submission happen at most once per
        /// detected start.
        /// </summary>
        private bool raceAttemptSent;
        private bool raceResultSent;
        /// <summary>
        /// Code of the most recent race problem; only RestartRace clears it.
        /// </summary>
        private string raceProblem;
        private bool resultAdded;
        /// <summary>
        /// Set when a finished race is restarted; SubmitRace then refuses every later submission,
        /// and nothing in this class clears it.
        /// </summary>
        private bool raceRestarted;
        /// <summary>
        /// Result of the last successful LoadRaceConfig, or null after any failed load.
        /// </summary>
        private RaceConfig raceConfig;

        public RaceTracker(
        LocalMessageBridge messageBridge,
        bool option,
        byte mode) {
            bridge = messageBridge;
            // readSharedMemory is set here and nowhere else in this class, so Update and
            // CheckAcConnected always take the shared-memory path.
            readSharedMemory = true;
            // Starting at -1 makes the first live lap 0 look like an advance of one lap; Update
            // then passes lap -1 to AddLapTime, which ignores it.
            currentLap = -1;
            currentLapTime = 0;
            lapValid = true;
            lapClean = true;
            lastLapValid = false;
            autoPilotUsed = false;
            firstLapStarted = false;
            lapStarted = false;
        }

        /// <summary>
        /// Returns whether GameDataSource.Initialize succeeds; the early true path is only for a
        /// tracker that does not read shared memory.
        /// </summary>
        public bool CheckAcConnected() {
            if (!readSharedMemory) {
                return true;
            }
            if (!GameDataSource.Initialize()) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when a due read yields no snapshot, and true otherwise, even while
        /// waiting. force skips the 0.1-second limit; CheckLapTimeValid uses it to judge the newest
        /// lap.
        /// </summary>
        public bool Update(bool force = false) {
            if (DateTime.UtcNow >= nextRefresh || force) {
                if (readSharedMemory) {
                    data = GameDataSource.ReadGameData(false);
                    // On a null read nextRefresh is not advanced, so the next call reads again at
                    // once; between such reads, calls reach the data == null check below and
                    // return true.
                    if (data != null) {
                        hadData = true;
                    } else if (hadData) {
                        Log.h("Could not get data from AC.");
                        return false;
                    } else {
                        return false;
                    }
                }
                nextRefresh = DateTime.UtcNow.AddSeconds(RaceTracker.RefreshIntervalSeconds);
                // Until the status first reads LapFlag.Yellow, each refreshed call stops here; on
                // that first live snapshot the assists are loaded and the bridge is told whether
                // that worked.
                if (!haveData) {
                    if (data != null && data.Graphics.eX == LapFlag.Yellow) {
                        Log.f("Have data.");
                        haveData = true;
                        bool assistsLoaded = LoadAssists();
                        bridge.CheckBasicData(assistsLoaded);
                    } else {
                        Log.b(ref nextLogTime, 2.0, "Waiting to go live...");
                    }
                    return true;
                }
            }
            // Calls between refreshes skip the read and rerun the checks below on the previous
            // snapshot; the stored fields already match it, so the change logs do not repeat.
            if (data == null) {
                Log.B(ref nextLogTime, 1.0, "No data yet.");
                return true;
            }
            // Collects reasons to push a race status; UpdateRace adds its own reasons before
            // deciding.
            bool changed = false;
            if (data.Graphics.eX != status) {
                Log.B("Status: " + data.Graphics.eX.ToString());
                status = data.Graphics.eX;
            }
            if (data.Graphics.ex != session) {
                Log.B("Session: " + data.Graphics.ex.ToString());
                session = data.Graphics.ex;
            }
            if (data.Graphics.FI != flag) {
                Log.B("Flag: " + data.Graphics.FI.ToString());
                flag = data.Graphics.FI;
                // While racing is enabled, flag WeatherKind.RainAlt ends the race through
                // FinishRace; seeing that flag again after the finish only logs.
                if (raceEnabled && flag == WeatherKind.RainAlt) {
                    if (!raceFinished) {
                        FinishRace();
                        changed = true;
                    } else {
                        Log.D("Race had already finished.");
                    }
                }
            }
            // Autopilot is checked only on live snapshots: the first sighting latches
            // autoPilotUsed and sends InfoType.Code12, and switching it off later only logs.
            if (data.Graphics.eX == LapFlag.Yellow) {
                if (!autoPilotUsed) {
                    if (data.Physics.IsAiControlled > 0) {
                        Log.B("Auto Pilot: " + data.Physics.IsAiControlled.ToString());
                        autoPilotUsed = true;
                        bridge.SendInfo(LocalMessageBridge.InfoType.Code12, null);
                    }
                } else if (data.Physics.IsAiControlled == 0) {
                    Log.D("Auto Pilot is not on anymore.");
                }
            }
            if (data.Graphics.Fh != penaltyTime) {
                Log.B("Penalty time: " + data.Graphics.Fh.ToString());
                penaltyTime = data.Graphics.Fh;
            }
            // Status, session, flag and penalty are recorded above for every snapshot, but lap and
            // race tracking below runs only on live ones.
            if (status != LapFlag.Yellow) {
                Log.a(ref nextLogTime, 2.0, "Not live.");
                return true;
            }
            // Any change of lap number resets the per-lap state at the end of this block. Example:
            // going from lap 2 back to lap 0 during a race calls RestartRace, which clears
            // raceStarted, so the branch for a non-single step marks lastLapValid false without
            // setting a problem.
            if (GetCurrentLap() != currentLap) {
                if (GetCurrentLap() < currentLap) {
                    Log.h("Gone back to lap: " + GetCurrentLap().ToString());
                    if (raceEnabled) {
                        if (GetCurrentLap() == 0) {
                            Log.B("Restarting race as gone back to lap 0.");
                            RestartRace(false);
                        } else if (raceStarted) {
                            Log.h("Cancelling race.");
                            SetRaceProblem("NCL_LT_CLN");
                        }
                    }
                }
                // Only an advance of exactly one lap banks the lap just left: its validity moves
                // to lastLapValid and GetLastLapTime is recorded under the old lap number. Skips
                // and reversals void lastLapValid and cancel a race that has started.
                if (GetCurrentLap() == currentLap + 1) {
                    Log.B(string.Format("Now on Lap {0} (prev: {1}).", GetCurrentLap(),
                                       currentLap));
                    lastLapValid = lapValid;
                    AddLapTime(currentLap, GetLastLapTime());
                } else {
                    Log.h(
                        string
                            .Format("On other lap {0} (prev: {1}).", GetCurrentLap(), currentLap));
                    lastLapValid = false;
                    if (raceStarted) {
                        Log.h("Cancelling race.");
                        SetRaceProblem("NCL_NE_CLP1");
                    }
                }
                // Reaching lap 1 or later without having seen lap 0's timer reset still marks the
                // first lap as started, so lap-invalid notices are no longer held back.
                if (!firstLapStarted && GetCurrentLap() >= 1) {
                    Log.h("First lap had not started.");
                    firstLapStarted = true;
                }
                currentLap = GetCurrentLap();
                currentLapTime = 0;
                lapStarted = false;
                lapValid = true;
                lapClean = true;
            }
            // The value from GetLapsCompleted is handled here as the running timer of the current
            // lap and compared with the previous tick's value.
            int lapTime = GetLapsCompleted();
            if (lapStarted) {
                // A drop in the timer is acted on only on lap 0, where it marks the first real lap
                // beginning: validity is reset and a race already in progress restarts. On later
                // laps a drop only logs.
                if (lapTime < currentLapTime) {
                    if (currentLap == 0) {
                        Log.B("First lap has started.");
                        firstLapStarted = true;
                        lapValid = true;
                        lapClean = true;
                        lastLapValid = false;
                        if (raceEnabled) {
                            changed = true;
                            if (raceStarted && !raceFinished) {
                                RestartRace(false);
                            }
                        }
                    } else {
                        Log.h(
                            string
                                .Format(
                                    "Lap time is earlier ({0} < {1}) for lap {2}.",
                                    lapTime, currentLapTime, currentLap));
                    }
                }
            } else if (currentLap >= 0 && lapTime > 0) {
                // A lap counts as started once its timer is above zero; while racing, that start
                // is also a reason to push a status.
                Log.B(string.Format("Lap {0} has started.", GetCurrentLap()));
                lapStarted = true;
                if (raceEnabled) {
                    changed = true;
                }
            }
            // Stored after the comparisons so that the next tick compares against this tick's
            // value.
            currentLapTime = lapTime;
            // Three or more tyres out voids the lap, once per lap; the info message and sound are
            // held back only in a GearState.Second session before the first lap has started.
            if (lapValid && data.Physics.NumberOfTyresOut >= 3) {
                Log.B("Lap is invalid.");
                lapValid = false;
                if (firstLapStarted || session != GearState.Second) {
                    bridge.SendInfo(LocalMessageBridge.InfoType.Code9, null);
                    bridge.PlaySound(LocalMessageBridge.SoundType.LapInvalid);
                } else {
                    Log.B("First lap has not started yet.");
                }
            }
            // Race bookkeeping runs only after EnableRace.
            if (raceEnabled) {
                UpdateRace(changed);
            }
            return true;
        }

        /// <summary>
        /// Reads &lt;game folder&gt;/cfg/assists.ini. Failures before parsing return false and
        /// leave any earlier assists untouched; after parsing, a missing or unparsable IdealLine,
        /// StabilityControl, TractionControl, Abs or Damage resets assists to null, while the other
        /// keys may stay null.
        /// </summary>
        private bool LoadAssists() {
            string gameFolder = bridge.GetAssettoCorsaFolder();
            if (gameFolder == null) {
                return false;
            }
            string cfgFolder = gameFolder + "/cfg";
            if (!FileSystem.DirectoryExists(cfgFolder, true)) {
                return false;
            }
            string path = cfgFolder + "/assists.ini";
            if (!FileSystem.FileExists(path, true)) {
                return false;
            }
            string[] lines = FileSystem.ReadAllLines(path);
            if (ArrayHelper.A(lines, false)) {
                return false;
            }
            assists = new AssistConfig();
            assists.IdealLine =
                ReadIniInt(lines, "IDEAL_LINE");
            assists.AutoBlip =
                ReadIniInt(lines, "AUTO_BLIP");
            assists.StabilityControl =
                ReadIniInt(lines, "STABILITY_CONTROL");
            assists.AutoBrake =
                ReadIniInt(lines, "AUTO_BRAKE");
            assists.AutoShifter =
                ReadIniInt(lines, "AUTO_SHIFTER");
            assists.Abs =
                ReadIniInt(lines, "ABS");
            assists.TractionControl =
                ReadIniInt(lines, "TRACTION_CONTROL");
            assists.AutoClutch =
                ReadIniInt(lines, "AUTO_CLUTCH");
            assists.VisualDamage =
                ReadIniInt(lines, "VISUALDAMAGE");
            assists.Damage =
                ReadIniInt(lines, "DAMAGE");
            assists.FuelRate =
                ReadIniFloat(lines, "FUEL_RATE");
            assists.TyreWear =
                ReadIniFloat(lines, "TYRE_WEAR");
            assists.TyreBlankets =
                ReadIniInt(lines, "TYRE_BLANKETS");
            assists.Slipstream =
                ReadIniFloat(lines, "SLIPSTREAM");
            if ((!assists.StabilityControl.HasValue || !assists.TractionControl.HasValue || !assists.Abs.HasValue) ||
                (!assists.IdealLine.HasValue || !assists.Damage.HasValue)) {
                Log.h("Did not get needed assists data.");
                assists = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forces an Update first so that a lap change in the newest snapshot is reflected in
        /// lastLapValid before it is judged; the message is only checked for null.
        /// </summary>
        internal bool CheckLapTimeValid(LocalMessageBridge.SubmitLapTimeLocalMessage message) {
            if (message == null) {
                Log.K(null);
                return false;
            }
            Update(true);
            if (!lastLapValid) {
                Log.B("Last lap was not valid.");
                return false;
            }
            // Any autopilot use since this tracker was created rejects the lap, even if autopilot
            // was off for this lap.
            if (autoPilotUsed) {
                Log.B("Autopilot was on.");
                return false;
            }
            Log.B("Last lap was valid.");
            return true;
        }

        internal bool IsAutoPilotUsed() {
            return autoPilotUsed;
        }

        /// <summary>
        /// Reads the status stored by the last Update, not a new snapshot; LapFlag.NoFlagAlt is the
        /// value each replay check in this class uses.
        /// </summary>
        internal bool IsReplayMode() {
            if (!haveData) {
                Log.h("Don't have data yet.");
                return false;
            }
            if (status == LapFlag.NoFlagAlt) {
                Log.D("Replay is on.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when data is ready, the session is known, and the stored session and status
        /// still equal those in the current snapshot.
        /// </summary>
        internal bool IsSessionStable() {
            if (!haveData) {
                return false;
            }
            if (session == GearState.Reverse) {
                return false;
            }
            if (session != data.Graphics.ex || status != data.Graphics.eX) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A session whose value, cast to int, is 4 or more is refused unless anySession is set;
        /// replay also refuses unless anySession or ignoreReplay is set.
        /// </summary>
        internal bool CanRunRace(
        bool anySession = false,
        bool allowReplay = false,
        bool ignoreReplay = false) {
            if (!haveData) {
                Log.h("Don't have data yet.");
                return false;
            }
            if (session == GearState.Reverse) {
                Log.D("Unknown session.");
                return false;
            }
            if (!anySession && (int)session >= 4) {
                Log.D("Session not supported: " + session.ToString());
                return false;
            }
            if (!anySession && !ignoreReplay && status == LapFlag.NoFlagAlt) {
                Log.D("Replay is on.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// defaultResult is returned only while data is not ready or the session is unknown; replay
        /// gives false unless allowReplay is set, and otherwise only GearState.Second counts as a
        /// race.
        /// </summary>
        internal bool IsRaceSession(
        bool unused = false,
        bool allowReplay = false,
        bool defaultResult = false) {
            if (!haveData) {
                Log.h("Don't have data yet.");
                return defaultResult;
            }
            if (session == GearState.Reverse) {
                Log.D("Unknown session.");
                return defaultResult;
            }
            if (!allowReplay && status == LapFlag.NoFlagAlt) {
                Log.D("Replay is on.");
                return false;
            }
            return session == GearState.Second;
        }

        /// <summary>
        /// Same checks as IsRaceSession, with GearState.FirstAlt as the session that counts.
        /// </summary>
        internal bool IsHotlapSession(
        bool unused = false,
        bool allowReplay = false,
        bool defaultResult = false) {
            if (!haveData) {
                Log.h("Don't have data yet.");
                return defaultResult;
            }
            if (session == GearState.Reverse) {
                Log.D("Unknown session.");
                return defaultResult;
            }
            if (!allowReplay && status == LapFlag.NoFlagAlt) {
                Log.D("Replay is on.");
                return false;
            }
            return session == GearState.FirstAlt;
        }

        /// <summary>
        /// Stores a new SettingsKey built from the argument rather than the caller's own instance.
        /// </summary>
        public void SetWeightsKey(SettingsChecker.SettingsKey key) {
            weightsKey = new SettingsChecker.SettingsKey(key);
        }

        /// <summary>
        /// Builds the raw channel state, lets SettingsChecker.Balance weight it with weightsKey,
        /// and copies channels 1 to 7, 9 and 10 into the message; channel 8 is not carried over.
        /// Any null along the way returns null.
        /// </summary>
        public LocalMessageBridge.AssistsWeightsLocalMessage BuildAssistsWeights() {
            Protocol.ChannelSettings state = BuildAssistsState();
            if (state == null) {
                return null;
            }
            Protocol.ChannelSettings checkedState = SettingsChecker.Balance(weightsKey, state);
            if (checkedState == null) {
                return null;
            }
            // A nonzero channel 7 only logs here; it is still copied to TrackTemp below.
            if (checkedState.Channel7 != 0) {
                Log.h("Track temperature is not implemented.");
            }
            LocalMessageBridge.AssistsWeightsLocalMessage weights =
            new LocalMessageBridge.AssistsWeightsLocalMessage();
            weights.IdealLine =
                checkedState.Channel1;
            weights.StabilityControl =
                checkedState.Channel2;
            weights.TractionControl =
                checkedState.Channel3;
            weights.Abs =
                checkedState.Channel4;
            weights.Damage =
                checkedState.Channel5;
            weights.AirTemp =
                checkedState.Channel6;
            weights.TrackTemp =
                checkedState.Channel7;
            weights.TyreWear =
                checkedState.Channel9;
            weights.SlipStream =
                checkedState.Channel10;
            // The Cur fields report the settings in use. BuildAssistsState has already required
            // assists, data and the five main assist values, so only TyreWear and Slipstream can
            // fall back to -1 here.
            weights.CurIdealLine =
            (sbyte)
                (assists.IdealLine ?? (-1));
            weights.CurStabilityControl =
            (sbyte)
                (assists.StabilityControl ?? (-1));
            weights.CurAbs =
            (sbyte)
                (assists.Abs ?? (-1));
            weights.CurTractionControl =
            (sbyte)
                (assists.TractionControl ?? (-1));
            weights.CurDamage =
            (sbyte)
                (assists.Damage ?? (-1));
            weights.CurAirTemp =
            (sbyte)data.Physics.
            AirTemp;
            weights.CurTrackTemp =
                (sbyte)data
                    .Physics.RoadTemp;
            weights.CurTyreWear =
                assists.TyreWear ?? (-1f);
            weights.CurSlipStream =
                assists.Slipstream ?? (-1f);
            weights.CurPenalties =
            (sbyte)data.Static.Slots;
            return weights;
        }

        /// <summary>
        /// Returns null unless assists, weightsKey, the five required assist values and a snapshot
        /// are all present; assist values and temperatures are then cast to byte with no range
        /// check.
        /// </summary>
        public Protocol.ChannelSettings BuildAssistsState() {
            if (assists == null || weightsKey == null) {
                Log.R(null);
                return null;
            }
            if (!assists.IdealLine.HasValue || !assists.StabilityControl.HasValue || !assists.TractionControl.HasValue ||
                !assists.Abs.HasValue || !assists.Damage.HasValue) {
                Log.h("Assists are not setup.");
                return null;
            }
            if (data == null) {
                Log.h("No ac data.");
                return null;
            }
            Protocol.ChannelSettings state = new Protocol.ChannelSettings();
            state.Channel1 =
            (byte)assists.IdealLine.Value;
            state.Channel2 =
            (byte)assists.StabilityControl.Value;
            state.Channel3 =
            (byte)assists.TractionControl.Value;
            state.Channel4 =
            (byte)assists.Abs.Value;
            state.Channel5 =
            (byte)assists.Damage.Value;
            state.Channel6 =
            (byte)data.Physics.AirTemp;
            state.Channel7 =
            (byte)data.Physics.RoadTemp;
            // LoadAssists does not require TyreWear and Slipstream; a missing one counts as 0.
            state.Channel9 =
            (byte)(assists.TyreWear ?? 0f);
            state.Channel10 =
            (byte)(assists.Slipstream ?? 0f);
            return state;
        }

        /// <summary>
        /// Uses the game's static name unless StringHelper.A(name, "0") holds; then
        /// LocalSettings.TrackName is used when the settings exist and it passes StringHelper.a,
        /// and otherwise the game value is returned anyway.
        /// </summary>
        public string GetTrackName() {
            string name = StringHelper.b(data.Static.Subtitle);
            if (StringHelper.A(name, "0")) {
                Log.H("Using alt. track name.");
                LocalMessageBridge.SettingsLocalMessage settings = bridge.LocalSettings;
                if (!(settings == null ? false : StringHelper.a(settings.TrackName))) {
                    Log.I("No LTN.");
                } else {
                    return bridge.LocalSettings.TrackName;
                }
            }
            return name;
        }

        /// <summary>
        /// Same fallback as GetTrackName, using LocalSettings.TrackConfiguration.
        /// </summary>
        public string GetTrackConfig() {
            string config = StringHelper.b(data.Static.Summary);
            if (StringHelper.A(config, "0")) {
                Log.H("Using alt. track config.");
                LocalMessageBridge.SettingsLocalMessage settings = bridge.LocalSettings;
                if (!(settings == null ? false : StringHelper.a(settings.TrackConfiguration))) {
                    Log.I("No LTC.");
                } else {
                    return bridge.LocalSettings.TrackConfiguration;
                }
            }
            return config;
        }

        /// <summary>
        /// Same fallback as GetTrackName, using LocalSettings.CarName.
        /// </summary>
        public string GetCarModel() {
            string model = StringHelper.b(data.Static.Title);
            if (StringHelper.A(model, "0")) {
                Log.H("Using alt. car model.");
                LocalMessageBridge.SettingsLocalMessage settings = bridge.LocalSettings;
                if (!(settings == null ? false : StringHelper.a(settings.CarName))) {
                    Log.I("No LCN.");
                } else {
                    return bridge.LocalSettings.CarName;
                }
            }
            return model;
        }

        public string GetSessionName() {
            return StringHelper.b(data.Static.Description);
        }

        public string GetDriverName() {
            return data.Static.Label;
        }

        public string GetSessionGuid() {
            return data.Static.Note;
        }

        /// <summary>
        /// These getters need a snapshot: they dereference data without a check, so Update must
        /// have read one first.
        /// </summary>
        public int GetCurrentLap() {
            return data.Graphics.FA;
        }

        public int GetLastLapTime() {
            return data.Graphics.Fb;
        }

        public int GetLapsCompleted() {
            return data.Graphics.FB;
        }

        public int GetSessionTimeLeft() {
            return data.Graphics.FC;
        }

        public float GetSpeedKmh() {
            return data.Physics.SpeedKmh;
        }

        public TrackAndCar GetTrackInfo() {
            return new TrackAndCar(GetTrackName(), GetTrackConfig(), GetCarModel());
        }

        /// <summary>
        /// Truncates toward zero: 1.2345 s gives 1234.5, which becomes 1234.
        /// </summary>
        public int ToMilliseconds(TimeSpan time) {
            return (int)(time.TotalSeconds * 1000.0);
        }

        /// <summary>
        /// Only shuts the data source down; the tracker's fields and last snapshot are kept.
        /// </summary>
        public void ResetAcData() {
            GameDataSource.Shutdown();
        }

        /// <summary>
        /// Returns the value from the first line whose key matches, or null when the key is absent,
        /// the section ends first, or the matching line is malformed.
        /// </summary>
        private static string ReadIniValue(string[] lines, string key, string section,
                                bool compact, bool logMissing) {
            if (ArrayHelper.A(lines, false) || StringHelper.A(key)) {
                Log.K(null);
                return null;
            }
            // With no section the whole file is searched; otherwise lines are skipped until a
            // trimmed line satisfies StringHelper.A against "[section]".
            bool inSection = section == null;
            string[] allLines = lines;
            foreach (string line in allLines) {
                if (line == null) {
                    continue;
                }
                if (!inSection) {
                    if (StringHelper.A(line.Trim(), "[" + section + "]")) {
                        inSection = true;
                    }
                    continue;
                }
                // Any later line of two or more characters starting with '[' ends the section, so
                // a key missing there returns null instead of matching a key with the same name
                // further down.
                if (inSection && section != null && line.Length > 1 && line[0] == '[') {
                    if (logMissing) {
                        Log.h(
                            "Key " + key + " not found in section '" + section + "'.");
                    }
                    return null;
                }
                string text;
                // Compact mode removes every space before matching, so "ABS = 1" matches key ABS
                // as "ABS=1"; string mode keeps spaces, so there "ABS = 1" does not match.
                if (compact) {
                    text = line.Replace(" ", "");
                } else {
                    text = line;
                }
                // The key match ignores case by lowering both sides.
                if (text.ToLower().StartsWith(key.ToLower() + "=")) {
                    // Only the text between the first and second '=' is kept, so "KEY=a=b" yields
                    // "a".
                    string[] parts =
                        text.Split('=');
                    if (ArrayHelper.B(parts, false) < 2) {
                        Log.h(
                            "Bad line for key: " + key);
                        return null;
                    }
                    if (!StringHelper.B(parts[0], key)) {
                        Log.h("Bad key for key: " +
                                           key);
                        return null;
                    }
                    string value =
                        parts[1].Trim();
                    // In compact mode the value is also cut at the first tab or ';' after its
                    // first character: "ABS = 1\t; note" becomes "ABS=1\t;note", which gives "1".
                    // A separator at position 0 stays in place.
                    if (compact) {
                        if (value.IndexOf(' ') > 0) {
                            value =
                                value.Substring(0,
                                             value.IndexOf(
                                             ' '));
                        }
                        if (value.IndexOf('\t') > 0) {
                            value =
                                value.Substring(0,
                                             value.IndexOf(
                                             '\t'));
                        }
                        if (value.IndexOf(';') > 0) {
                            value =
                                value.Substring(0,
                                             value.IndexOf(
                                             ';'));
                        }
                    }
                    return value;
                }
            }
            if (logMissing) {
                Log.h(
                    "Key '" + key + "' not found" +
                    (StringHelper.a(section) ? " (" + section + ")" : "") + ".");
            }
            return null;
        }

        /// <summary>
        /// A value that StringHelper.A flags gives null. A value that fails int parsing but parses
        /// as a float, such as "1.0", is logged and passed through MathHelper.a; anything else
        /// gives null. Both parses use the current culture.
        /// </summary>
        private static int? ReadIniInt(string[] lines, string key,
                                          string section = null, bool logMissing = true) {
            string text = ReadIniValue(lines, key, section, true, logMissing);
            if (StringHelper.A(text)) {
                return null;
            }
            int value;
            if (!int.TryParse(text, out value)) {
                float floatValue;
                if (float.TryParse(text, out floatValue)) {
                    Log.h(
                        string
                            .Format(
                                "Value is a float, not an int: {0} ('{1}').", floatValue,
                                key));
                    return MathHelper.a(floatValue);
                } else {
                    Log.h("Bad value for key: " + key);
                    return null;
                }
            }
            return value;
        }

        /// <summary>
        /// Missing or unparsable values give null; parsing uses the current culture.
        /// </summary>
        private static float? ReadIniFloat(string[] lines, string key,
                                           string section = null, bool logMissing = true) {
            string text = ReadIniValue(lines, key, section, true, logMissing);
            if (StringHelper.A(text)) {
                return null;
            }
            float value;
            if (!float.TryParse(text, out value)) {
                Log.h(
                    "Bad value for key: " + key);
                return null;
            }
            return value;
        }

        /// <summary>
        /// String mode keeps inner spaces and inline comments: "TRACK=abc ; c" returns "abc ; c",
        /// and a spaced key such as "TRACK = abc" does not match at all.
        /// </summary>
        private static string ReadIniString(string[] lines, string key,
                                                 string section = null,
                                                 bool logMissing = true) {
            return ReadIniValue(lines, key, section, false, logMissing);
        }

        /// <summary>
        /// Nothing in this class turns racing off again.
        /// </summary>
        public void EnableRace() {
            raceEnabled = true;
        }

        public int GetRaceLapCount() {
            return data.Static.Flags;
        }

        public bool IsRaceInProgress() {
            return raceStarted;
        }

        public bool IsRaceFinished() {
            return raceFinished;
        }

        /// <summary>
        /// Returns the lap number Update last stored, not a fresh read from the snapshot.
        /// </summary>
        public int GetPreviousLap() {
            return currentLap;
        }

        public int GetRaceEntrants() {
            return data.Graphics.FF;
        }

        public int GetPosition() {
            return data.Graphics.Fa;
        }

        public bool IsResultNotPosted() {
            return resultAdded;
        }

        public string GetRaceProblem() {
            return raceProblem;
        }

        /// <summary>
        /// Runs on each live tick once racing is enabled: it tracks position, off-track time and
        /// start detection, then sends either a status or the one-time race attempt, followed by
        /// damage and off-track-time reports.
        /// </summary>
        private void UpdateRace(bool changed) {
            int newPosition = GetPosition();
            if (position != newPosition) {
                position = newPosition;
                Log.B(string.Format("Now in P{0}.", position));
                changed = true;
            }
            // Three or more tyres out counts as off track, the same limit Update uses to void a
            // lap.
            UpdateSlowTime(data.Physics.NumberOfTyresOut <= 2);
            // Start detection runs only before the race starts and while Fc is not NaN: Fc below
            // zero starts the race, and Fc above zero samples startPosition.
            if (!raceStarted && !float.IsNaN(data.Graphics.Fc)) {
                if (data.Graphics.Fc < 0f) {
                    Log.B("Starting race now.");
                    raceStarted = true;
                    raceAttemptSent = false;
                    raceResultSent = false;
                    changed = true;
                } else if (data.Graphics.Fc > 0f) {
                    startPosition = data.Graphics.Fg < 0.4f ? data.Graphics.Fg : 0f;
                }
            }
            Log.a(ref nextLogTime, 5.0,
                                 string.Format(
                                     "SRATM:{0}  RS:{1}  CL:{2}  STL:{3:N1}  NCP:{4:N3}.",
                                     BoolText.b(raceAttemptSent),
                                     BoolText.b(raceStarted), currentLap,
                                     data.Graphics.Fc,
                                     data.Graphics.Fg));
            // A status push takes priority; the attempt can go out only on a tick with no changes,
            // once per start, on lap 0 after the start, while Fg lies between startPosition + 0.05
            // and + 0.5. Example: with startPosition 0.1 it is sent when Fg first falls in [0.15,
            // 0.6).
            if (changed) {
                bridge.SendRaceStatus(null);
            } else if (!raceAttemptSent && raceStarted && currentLap == 0 && data.Graphics.Fc < 0f &&
                       data.Graphics.Fg >= startPosition + 0.05 &&
                       data.Graphics.Fg < startPosition + 0.5) {
                raceAttemptSent = true;
                SubmitRace(true);
            }
            // Damage is reported when slot 4 differs from the stored value and ArrayHelper.a gives
            // a positive value for slot 4; storing the new value first means each value is sent
            // once.
            if (ArrayHelper.a(data.Physics.CarDamage, 4, true, true) > 0f &&
                data.Physics.CarDamage[4] != damage) {
                damage = data.Physics.CarDamage[4];
                bridge.SendRaceCondition(null, GetDamageScore(), null);
            }
            // Off-track time is reported after a spell closes, and at most once per second of the
            // bridge clock.
            if (slowTimeChanged && bridge.CurrentTime >= nextSlowTimeSend) {
                bridge.SendRaceCondition(null, null, GetSlowTimeMs());
                nextSlowTimeSend = bridge.CurrentTime.AddSeconds(1.0);
                slowTimeChanged = false;
            }
        }

        /// <summary>
        /// Restarting after a finish sends InfoType.Code16 and latches raceRestarted, which blocks
        /// all later submissions; the rest of the race state is reset every time.
        /// </summary>
        internal void RestartRace(bool force = false) {
            if (raceFinished) {
                bridge.SendInfo(LocalMessageBridge.InfoType.Code16, null);
                raceRestarted = true;
            }
            Log.B("Race has restarted.");
            raceStarted = false;
            raceFinished = false;
            raceProblem = null;
            startPosition = 0f;
            // -1 lets the next UpdateRace see a position change and push a status.
            position = -1;
            totalRaceTime = 0U;
            lapTimes = null;
            slowSince = null;
            damage = 0f;
            slowTimeChanged = false;
            slowSeconds = 0.0;
            // raceResultSent is left as it is; UpdateRace resets it when the next start is
            // detected.
            raceAttemptSent = false;
        }

        /// <summary>
        /// Banks one race lap. Negative laps or times, and any lap before the race has started, are
        /// skipped without a problem; order and sum mismatches set a problem code and stop.
        /// </summary>
        private void AddLapTime(int lap, int lapTime) {
            if (lap < 0) {
                return;
            }
            if (lapTime < 0) {
                Log.h(
                    "Bad last lap time: " + lapTime.ToString());
                return;
            }
            if (!raceStarted) {
                Log.h(
                    "Race has not started yet.");
                return;
            }
            // lapTimes is created only on lap 0, so a race whose first banked lap is later, or a
            // second lap 0, records a problem instead.
            if (lapTimes == null) {
                if (lap == 0) {
                    lapTimes = new List<int>();
                } else {
                    Log.h(
                        string
                            .Format(
                                "Cancelling race as lap times not setup (LN: {0}).",
                                lap));
                    SetRaceProblem("RLWC_LN");
                    return;
                }
            } else if (lap == 0) {
                Log.h(
                    string
                        .Format(
                            "Cancelling race as lap times were setup (LTC: {0}).",
                            lapTimes.Count));
                SetRaceProblem("RLWC_LTC");
                return;
            }
            // Laps must arrive in order without gaps: lap n is accepted only when n times are
            // already stored. Example: with laps 0 and 1 stored, banking lap 3 sets RLWC_LN_LTC.
            if (lap != lapTimes.Count) {
                Log.h(
                    string
                        .Format(
                            "Cancelling race as have lap times problem (LN {0} != LTC {1}).",
                            lap, lapTimes.Count));
                SetRaceProblem("RLWC_LN_LTC");
                return;
            }
            lapTimes.Add(lapTime);
            Log.B(string.Format("Race total time now {0} ({1} + {2}).",
                               totalRaceTime + lapTime, totalRaceTime, lapTime));
            // After each add, the running total is checked against the sum of the list.
            totalRaceTime += (uint)lapTime;
            if ((long)totalRaceTime != lapTimes.Sum()) {
                Log.h(
                    string
                        .Format(
                            "Cancelling race as race time problem (TT {0} != LTS {1}).",
                            totalRaceTime, lapTimes.Sum()));
                SetRaceProblem("RLWC_TT_LTS");
                return;
            }
            if (!raceFinished) {
                // Finish is judged against GetRaceEntrants (Graphics.FF), the session's lap count.
                // Example: with FF = 3, banking lap 2 finishes the race and sends the result.
                if (lap >= GetRaceEntrants() - 1) {
                    Log.D(
                        string
                            .Format(
                                "Lap {0} completed so race has now finished.",
                                lap));
                    FinishRace();
                    SendRaceResult();
                    bridge.SendRaceStatus(null);
                    return;
                }
                return;
            }
            // After an earlier finish, for example by the RainAlt flag during the last lap, the
            // result goes out when that last lap (index lap count - 1) is banked; other laps only
            // log.
            if (!raceResultSent) {
                if (lap == GetRaceEntrants() - 1) {
                    SendRaceResult();
                    return;
                }
                Log.h(
                    string
                        .Format(
                            "Not sending race result as LN {0} != NLR {1} - 1.",
                            lap, GetRaceEntrants()));
                return;
            } else {
                Log.h(
                    "Had already sent race result message.");
            }
        }

        /// <summary>
        /// Stores the final position and clears the bridge's saved results; it sends nothing, so
        /// callers push the result or a status themselves.
        /// </summary>
        private void FinishRace() {
            position = GetPosition();
            raceFinished = true;
            Log.B("Race has finished: P " + position.ToString());
            bridge.ClearSavedRaceResults();
        }

        /// <summary>
        /// raceResultSent is set whatever SubmitRace returns, so a failed result submission is not
        /// sent again from here.
        /// </summary>
        private void SendRaceResult() {
            if (raceResultSent) {
                return;
            }
            Log.B(
                "Sending race result message.");
            SubmitRace(false);
            raceResultSent = true;
        }

        /// <summary>
        /// Off-track spells are timed only at 30 km/h or more: a spell opens when the car is off
        /// track at that speed, and closes when it is back on track or drops below 30 km/h.
        /// Example: off at 80 km/h from 10.0 s until rejoining at 12.5 s adds 2.5 s.
        /// </summary>
        private void UpdateSlowTime(bool onTrack) {
            if (onTrack) {
                if (!slowSince.HasValue) {
                    return;
                }
                slowSeconds += (bridge.CurrentTime - slowSince.Value).TotalSeconds;
                slowSince = null;
                slowTimeChanged = true;
                return;
            }
            if (GetSpeedKmh() < 30f) {
                if (slowSince.HasValue) {
                    slowSeconds += (bridge.CurrentTime - slowSince.Value).TotalSeconds;
                    slowSince = null;
                    slowTimeChanged = true;
                    return;
                }
            } else if (!slowSince.HasValue) {
                slowSince = bridge.CurrentTime;
            }
        }

        /// <summary>
        /// Returns false without contacting the bridge's submit call after a restart of a finished
        /// race or when the assists settings check reports an error; otherwise the bridge's reply
        /// decides the messages and sounds.
        /// </summary>
        private bool SubmitRace(bool attempt) {
            if (raceRestarted) {
                if (attempt) {
                    bridge.SendInfo(LocalMessageBridge.InfoType.Code17,
                                         "Race is not being registered.");
                } else {
                    bridge.SendInfo(LocalMessageBridge.InfoType.Code17,
                                         "Race result will not be posted.");
                }
                return false;
            } else {
                string settingsError = bridge.CheckAssistsSettings();
                // A message from CheckAssistsSettings that passes StringHelper.a is shown as an
                // error and stops the submission.
                if (StringHelper.a(settingsError)) {
                    bridge.SendErrorMessage(settingsError);
                    return false;
                }
                Log.B("Sending race " +
                                    (attempt ? "attempt" : "result") + " message.");
                int raceCount;
                bool added;
                bool improved;
                int previousRank;
                int newRank;
                bool autoPilotFlagged;
                string error;
                if (!bridge.SubmitRaceResult(attempt, out raceCount, out added, out improved, out previousRank, out newRank, out autoPilotFlagged,
                                     out error)) {
                    // When the bridge flags autopilot, the failure is shown as InfoType.Code12,
                    // the same notice Update sends; other failures pass the error text as Code13
                    // for an attempt or Code14 for a result.
                    if (autoPilotFlagged) {
                        bridge.SendInfo(LocalMessageBridge.InfoType.Code12, null);
                    } else {
                        Log.h(
                            "Could not send race result: " + error);
                        bridge.SendInfo(
                            attempt
                                ? LocalMessageBridge.InfoType.Code13
                                : LocalMessageBridge.InfoType.Code14,
                            error);
                    }
                    return false;
                }
                if (!attempt) {
                    bridge.SendRaceResultResponse(added, improved, previousRank, newRank);
                    // A result that was added or improved plays RaceGreat when the rank number
                    // fell, for example from 5 to 3, and RaceAdded otherwise; resultAdded records
                    // that it counted.
                    if (added || improved) {
                        if (newRank < previousRank) {
                            bridge.PlaySound(LocalMessageBridge.SoundType.RaceGreat);
                        } else {
                            bridge.PlaySound(LocalMessageBridge.SoundType.RaceAdded);
                        }
                        resultAdded = true;
                    } else {
                        bridge.PlaySound(LocalMessageBridge.SoundType.RaceNotAdded);
                    }
                } else if (raceCount > 0) {
                    // A successful attempt passes the bridge's race count on as a race condition
                    // when it is positive.
                    bridge.SendRaceCondition(raceCount, null, null);
                }
                return true;
            }
        }

        /// <summary>
        /// Maps slot 4 of CarDamage onto 0 to 100: negative values give 0, values above 120 give
        /// 100, and otherwise value * 100 / 120 goes through MathHelper.a, so 60 gives 50 before
        /// that call. Any exception while reading, such as a shorter array, returns 0.
        /// </summary>
        public byte GetDamageScore() {
            if (data == null) {
                Log.h(
                    "No data yet.");
                return 0;
            }
            try {
                float value = data.Physics.CarDamage[4];
                if (value < 0f) {
                    Log.h(
                        "Bad damage value:" +
                        value.ToString());
                    return 0;
                }
                if (value > 120f) {
                    Log.D(
                        "Large damage value:" +
                        value.ToString());
                    return 100;
                }
                return
                (byte)MathHelper.a(value * 100f / 120f);
            }
            catch (Exception e) {
                Log.A(e, null);
                return 0;
            }
        }

        /// <summary>
        /// Truncates: 2.4567 s gives 2456 ms.
        /// </summary>
        public uint GetSlowTimeMs() {
            return (uint)(slowSeconds * 1000.0);
        }

        internal uint GetTotalRaceTime() {
            return totalRaceTime;
        }

        /// <summary>
        /// 0 stands for no usable best lap: no times, a zero minimum or a negative minimum.
        /// </summary>
        internal uint GetBestLapTime() {
            if (CollectionUtil.A(lapTimes)) {
                Log.n(null);
                return 0U;
            }
            int best = lapTimes.Min();
            if (best == 0) {
                Log.h(
                    "Have a zero lap time.");
                return 0U;
            }
            if (best < 0) {
                Log.h(
                    "Have a bad lap time.");
                return 0U;
            }
            return (uint)best;
        }

        /// <summary>
        /// Ignored once the race has finished; otherwise it replaces any earlier problem and pushes
        /// a status.
        /// </summary>
        private void SetRaceProblem(string problem) {
            if (raceFinished) {
                Log.h(
                    "Ignoring race problem as race has finished: " + problem);
                return;
            }
            Log.h("Race problem: " + problem);
            raceProblem = problem;
            bridge.SendRaceStatus(null);
        }

        /// <summary>
        /// Reads &lt;game folder&gt;/cfg/race.ini into a RaceConfig, then accepts it only if the
        /// decrypted SAT_RACE_DATA parameters parse, pass range checks and agree with the plain INI
        /// values. logMissing controls logging for only some of the keys.
        /// </summary>
        internal RaceConfig LoadRaceConfig(bool logMissing = true) {
            // Cleared first so that any failed load leaves no stale config for GetAiLevel.
            raceConfig = null;
            string gameFolder = bridge.GetAssettoCorsaFolder();
            if (gameFolder == null) {
                return null;
            }
            string cfgFolder = gameFolder + "/cfg";
            if (!FileSystem.DirectoryExists(cfgFolder, true)) {
                return null;
            }
            string path = cfgFolder + "/race.ini";
            if (!FileSystem.FileExists(path, true)) {
                return null;
            }
            string[] lines = FileSystem.ReadAllLines(path);
            if (ArrayHelper.A(lines, false)) {
                return null;
            }
            RaceConfig config = new RaceConfig();
            config.TrackName = ReadIniString(lines,
                                 "TRACK", "RACE");
            config.TrackConfig =
                ReadIniString(lines, "CONFIG_TRACK", "RACE");
            config.CarName =
                ReadIniString(lines, "MODEL", "RACE");
            config.CarCount =
                ReadIniInt(lines, "CARS", "RACE", logMissing);
            config.AiLevel =
                ReadIniFloat(lines, "AI_LEVEL", "RACE", logMissing);
            config.Penalties =
                ReadIniInt(lines, "PENALTIES", "RACE", logMissing);
            config.RaceLaps =
                ReadIniInt(lines, "RACE_LAPS", "RACE", logMissing);
            config.AmbientTemp =
                ReadIniFloat(lines, "AMBIENT", "TEMPERATURE");
            config.RoadTemp =
                ReadIniFloat(lines, "ROAD", "TEMPERATURE");
            config.SessionStart =
                ReadIniInt(lines, "SESSION_START", "DYNAMIC_TRACK");
            config.Randomness =
                ReadIniInt(lines, "RANDOMNESS", "DYNAMIC_TRACK");
            config.LapGain =
                ReadIniInt(lines, "LAP_GAIN", "DYNAMIC_TRACK");
            config.SessionTransfer =
                ReadIniInt(lines, "SESSION_TRANSFER", "DYNAMIC_TRACK");
            config.SessionName =
                ReadIniString(lines, "NAME", "SESSION_0");
            config.SessionType =
                ReadIniInt(lines, "TYPE", "SESSION_0", logMissing);
            config.SessionLaps =
                ReadIniInt(lines, "LAPS", "SESSION_0", logMissing);
            config.StartingPosition =
            ReadIniInt(lines, "STARTING_POSITION", "SESSION_0", logMissing);
            // The car array size comes from CARS, or 0 when it is missing, and sections CAR_0,
            // CAR_1 and so on are read in order.
            config.Cars = new CarConfig[config.CarCount.GetValueOrDefault()];
            for (int index = 0; index < config.Cars.Length; index++) {
                string section = string.Format("CAR_{0}", index);
                config.Cars[index] = new CarConfig();
                config.Cars[index]
                    .Model = ReadIniString(lines, "MODEL", section);
                config.Cars[index]
                    .Skin =
                    ReadIniString(lines, "SKIN", section, false);
                config.Cars[index]
                    .DriverName =
                    ReadIniString(lines, "DRIVER_NAME", section);
                // A missing AI level or aggression is logged for every car except CAR_0.
                config.Cars[index]
                    .AiLevel =
                    ReadIniFloat(lines, "AI_LEVEL", section, index != 0);
                config.Cars[index]
                    .AiAggression =
                    ReadIniFloat(lines, "AI_AGGRESSION", section, index != 0);
                config.Cars[index]
                    .Restrictor =
                    ReadIniInt(lines, "RESTRICTOR", section,
                                        false);
                config.Cars[index]
                    .Ballast =
                    ReadIniInt(lines, "BALLAST", section, false);
            }
            // The encrypted SAT_RACE_DATA value of SESSION_0 must decrypt to exactly 14
            // underscore-separated fields.
            string raceData = ReadIniString(lines, "SAT_RACE_DATA", "SESSION_0", logMissing);
            if (StringHelper.A(raceData)) {
                if (logMissing) {
                    Log.I(
                        "Problem reading sat race data.");
                }
                return null;
            }
            string decrypted = CipherHelper.DecryptToUtf8Text("<RACE_DATA_KEY>", raceData, false);
            if (StringHelper.A(decrypted)) {
                Log.I(
                    "Problem reading race parameters.");
                return null;
            }
            string[] parts = decrypted.Split('_');
            if (ArrayHelper.B(parts, false) != 14) {
                Log.h(
                    "Dec1 parts: " + ArrayHelper.B(parts, false).ToString());
                return null;
            }
            config.Parameters = new RaceParameters();
            int eventType = 0;
            ulong eventId = 0;
            int raceType = 0;
            // Field order: event type, event id, race type, race number, car count, lap count, AI
            // level, AI aggression, ambient and road temperature, then grip start, randomness, lap
            // gain and transfer; the && chain stops at the first field that fails to parse.
            bool partsOk = int.TryParse(
                     parts[0],
                     out eventType) && ulong.TryParse(parts[1],
                     out eventId
                     ) && int.TryParse(parts[2],
                               out raceType) && int.TryParse(parts[3],
                               out config.Parameters.
                               RaceNumber) && int.TryParse(
                     parts[4],
                     out config.Parameters.CarCount) && int.TryParse(parts[5],
                     out config.Parameters.
                     LapCount) && int.TryParse(parts[6], out config.Parameters.AiLevel) &&
                 int.TryParse(parts[7],
                              out config.Parameters.AiAggression) && int.TryParse(parts[8],
                              out config.Parameters.
                              AmbientTemp) && int.TryParse(parts[9], out config.Parameters.RoadTemp) &&
                 int.TryParse(parts[10],
                              out config.Parameters.GripStart) && int.TryParse(parts[11],
                              out config.Parameters.
                              GripRandomness) && int.TryParse(parts[12], out config.Parameters.GripLapGain) &&
                 int.TryParse(parts[13], out config.Parameters.GripTransfer);
            if (!partsOk) {
                Log.I(
                    "Race parms are not ok.");
                return null;
            }
            // Only event type 1, a nonzero event id and race types 1 to 3 pass.
            if (eventType <= 0 || eventType != 1) {
                Log.I(
                    "Bad parms event type.");
                return null;
            }
            if (eventId == 0uL) {
                Log.I(
                    "Bad parms event id.");
                return null;
            }
            if (raceType <= 0 || raceType > 3) {
                Log.I(
                    "Bad parms race type.");
                return null;
            }
            config.Parameters.EventType = (ChannelState)eventType;
            config.Parameters.EventId = eventId;
            config.Parameters.RaceType = (EncodingMode)raceType;
            // Each decrypted temperature and grip value must equal its plain INI value; comparing
            // an int with a nullable means a missing INI value never matches, and an INI
            // temperature such as 26.5 cannot match any integer.
            if (config.Parameters.AmbientTemp != config.AmbientTemp) {
                Log.I(
                    "Temp problem (AMT).");
                return null;
            }
            if (config.Parameters.RoadTemp != config.RoadTemp) {
                Log.I(
                    "Temp problem (RDT).");
                return null;
            }
            if (config.Parameters.GripStart != config.SessionStart) {
                Log.I(
                    "Grip problem (GAS).");
                return null;
            }
            if (config.Parameters.GripRandomness != config.Randomness) {
                Log.I(
                    "Grip problem (GRN).");
                return null;
            }
            if (config.Parameters.GripLapGain != config.LapGain) {
                Log.I(
                    "Grip problem (GLG).");
                return null;
            }
            if (config.Parameters.GripTransfer != config.SessionTransfer) {
                Log.I(
                    "Grip problem (GTR).");
                return null;
            }
            // RaceConfig.IsValid then checks names, car entries and car counts.
            if (!config.IsValid()) {
                Log.I(
                    "Problem reading race data.");
                return null;
            }
            raceConfig = config;
            return raceConfig;
        }

        /// <summary>
        /// Accepts only 70 to 110 inclusive from the last loaded parameters, narrower than the 0 to
        /// 110 that RaceParameters.IsValid allows.
        /// </summary>
        internal int? GetAiLevel(bool logMissing = true) {
            if (raceConfig == null || raceConfig.Parameters == null) {
                if (logMissing) {
                    Log.R(null);
                }
                return null;
            }
            int level = raceConfig.Parameters.AiLevel;
            if (level < 70 || level > 110) {
                Log.h("Bad ai level: " + level.ToString());
                return null;
            }
            return level;
        }

        /// <summary>
        /// Nullable fields keep a key missing from assists.ini apart from a zero value.
        /// </summary>
        public class AssistConfig {
            public int? IdealLine;
            public int? AutoBlip;
            public int? StabilityControl;
            public int? AutoBrake;
            public int? AutoShifter;
            public int? Abs;
            public int? TractionControl;
            public int? AutoClutch;
            public int? VisualDamage;
            public int? Damage;
            public float? FuelRate;
            public float? TyreWear;
            public int? TyreBlankets;
            public float? Slipstream;

            /// <summary>
            /// Logs only the assists that have values.
            /// </summary>
            public void LogAssists() {
                Log.b("Assists: ");
                if (IdealLine.HasValue) {
                    Log.b(string
                                        .Format(
                                            "   IdealLine: {0}",
                                            IdealLine));
                }
                if (AutoBlip.HasValue) {
                    Log.b(string.Format("   AutoBlip: {0}", AutoBlip));
                }
                if (StabilityControl.HasValue) {
                    Log.b(
                        string
                            .Format("   StabilityControl: {0}", StabilityControl));
                }
                if (AutoBrake.HasValue) {
                    Log.b(string.Format("   AutoBrake: {0}", AutoBrake));
                }
                if (AutoShifter.HasValue) {
                    Log.b(string.Format("   AutoShifter: {0}", AutoShifter));
                }
                if (Abs.HasValue) {
                    Log.b(string.Format("   Abs: {0}", Abs));
                }
                if (TractionControl.HasValue) {
                    Log.b(
                        string.Format(
                            "   TractionControl: {0}", TractionControl));
                }
                if (AutoClutch.HasValue) {
                    Log.b(string.Format("   AutoClutch: {0}", AutoClutch));
                }
                if (VisualDamage.HasValue) {
                    Log.b(
                        string.Format(
                            "   VisualDamage: {0}", VisualDamage));
                }
                if (Damage.HasValue) {
                    Log.b(string.Format("   Damage: {0}", Damage));
                }
                if (FuelRate.HasValue) {
                    Log.b(string.Format("   FuelRate: {0}", FuelRate));
                }
                if (TyreWear.HasValue) {
                    Log.b(string.Format("   TyreWear: {0}", TyreWear));
                }
                if (TyreBlankets.HasValue) {
                    Log.b(
                        string.Format(
                            "   TyreBlankets: {0}", TyreBlankets));
                }
                if (Slipstream.HasValue) {
                    Log.b(
                        string.Format(
                            "   Slipstream: {0}", Slipstream));
                }
            }
        }

        /// <summary>
        /// Fields mirror race.ini keys; Parameters holds the decrypted values the plain ones were
        /// checked against.
        /// </summary>
        public class RaceConfig {
            public string TrackName;
            public string TrackConfig;
            public string CarName;
            public int? CarCount;
            public float? AiLevel;
            public int? Penalties;
            public int? RaceLaps;
            public float? AmbientTemp;
            public float? RoadTemp;
            public int? SessionStart;
            public int? Randomness;
            public int? LapGain;
            public int? SessionTransfer;
            public string SessionName;
            public int? SessionType;
            public int? SessionLaps;
            public int? StartingPosition;
            public CarConfig[] Cars;
            public RaceParameters Parameters;

            /// <summary>
            /// Requires a track and car name, a car count of at least 1, valid car entries, and the
            /// same car count in CARS, in the entry array and in the decrypted parameters.
            /// </summary>
            public bool IsValid() {
                if (StringHelper.A(TrackName)) {
                    Log.I(
                        "  No TN.");
                    return false;
                }
                if (StringHelper.A(CarName)) {
                    Log.I(
                        "  No CN.");
                    return false;
                }
                if (!CarCount.HasValue || CarCount.GetValueOrDefault() < 1) {
                    Log.I(
                        "  Bad NC.");
                    return false;
                }
                // Each car entry must be non-null with a driver name, checked when
                // ArrayHelper.a(Cars, false) holds.
                if (ArrayHelper.a(Cars, false)) {
                    CarConfig[] cars = Cars;
                    foreach (CarConfig car in cars) {
                        if (car == null || !car.IsValid()) {
                            return false;
                        }
                    }
                }
                if (CarCount.GetValueOrDefault() != ArrayHelper.B(Cars, false)) {
                    Log.I(
                        string.Format(
                            "  NC: {0} != {1}.", CarCount, ArrayHelper.B(Cars, false)));
                    return false;
                }
                if (Parameters == null) {
                    Log.I(
                        "  C: No RP.");
                    return false;
                }
                if (!Parameters.IsValid()) {
                    return false;
                }
                if (CarCount.GetValueOrDefault() != Parameters.CarCount) {
                    Log.I(
                        "  Bad RP_NC");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Only DriverName is required; the other fields may be null.
        /// </summary>
        public class CarConfig {
            public string Model;
            public string Skin;
            public string DriverName;
            public float? AiLevel;
            public float? AiAggression;
            public int? Restrictor;
            public int? Ballast;

            public bool IsValid() {
                if (StringHelper.A(DriverName)) {
                    Log.I(
                        "  C: No DN.");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Filled from the decrypted field list in LoadRaceConfig.
        /// </summary>
        public class RaceParameters {
            public ChannelState EventType;
            public ulong EventId;
            public EncodingMode RaceType;
            public int RaceNumber;
            public int CarCount;
            public int LapCount;
            public int AiLevel;
            public int AiAggression;
            public int AmbientTemp;
            public int RoadTemp;
            public int GripStart;
            public int GripRandomness;
            public int GripLapGain;
            public int GripTransfer;

            /// <summary>
            /// Inclusive ranges: car count 1 to 50, lap count at least 1, AI level 0 to 110,
            /// aggression 0 to 100, temperatures -100 to 100, and each grip value 0 to 1000; event
            /// type, event id and race type must be positive and race number not negative.
            /// </summary>
            public bool IsValid() {
                if (EventType <= 0) {
                    Log.I(
                        "RP: Bad ET");
                    return false;
                }
                if (EventId == 0uL) {
                    Log.I(
                        "RP: Bad EID");
                    return false;
                }
                if (RaceType <= 0) {
                    Log.I(
                        "RP: Bad RT");
                    return false;
                }
                if (RaceNumber < 0) {
                    Log.I(
                        "RP: Bad RN");
                    return false;
                }
                if (CarCount < 1 || CarCount > 50) {
                    Log.I(
                        "RP: Bad NC");
                    return false;
                }
                if (LapCount < 1) {
                    Log.I(
                        "RP: Bad NL");
                    return false;
                }
                if (AiLevel < 0 || AiLevel > 110) {
                    Log.I(
                        "RP: Bad AIL");
                    return false;
                }
                if (AiAggression < 0 || AiAggression > 100) {
                    Log.I(
                        "RP: Bad AIG");
                    return false;
                }
                if (AmbientTemp < -100 || AmbientTemp > 100) {
                    Log.I(
                        "RP: Bad ATM");
                    return false;
                }
                if (RoadTemp < -100 || RoadTemp > 100) {
                    Log.I(
                        "RP: Bad RTM");
                    return false;
                }
                if (GripStart < 0 || GripStart > 1000) {
                    Log.I(
                        "RP: Bad GRS");
                    return false;
                }
                if (GripRandomness < 0 || GripRandomness > 1000) {
                    Log.I(
                        "RP: Bad GRR");
                    return false;
                }
                if (GripLapGain < 0 || GripLapGain > 1000) {
                    Log.I(
                        "RP: Bad GRL");
                    return false;
                }
                // The last range check is written as the success test, so a transfer value outside
                // 0 to 1000 falls through to the failure log.
                if (GripTransfer >= 0 && GripTransfer <= 1000) {
                    return true;
                }
                Log.I(
                    "RP: Bad GRT");
                return false;
            }
        }
    }
}
