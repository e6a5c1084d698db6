/*
 * Connects a local client on a socket with a remote lap-time server. It reads '|'-terminated JSON
 * messages from the client, dispatches each one by its MID byte, sends matching requests to the
 * server and writes prefixed replies such as TIMES_, SUBR_, RDAT_ or INFO_ back to the client.
 * Initialize opens the local listener, waits for the client and creates the RaceTracker. Repeated
 * Update calls then drive message reading, the one-time init handshake, pending ghost car uploads
 * and the delayed exit. Values from the accepted init reply (event id, tier, race mode, assist
 * rules, cache lifetimes) live in fields that later requests and checks read. Times, standings and
 * race results are cached for a limited time, and setups and ghost car files are read from and
 * written to the simulator's folders under Documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using CarSetups;
using AcRaceMonitor;
using Protocol = CarSetups.Protocol;
using Hashing = CarSetups.Hashing;
using SettingsChecker = CarSetups.SettingsChecker;

namespace App.Telemetry {
	/// <summary>
	/// All state is kept in instance fields. Update and ProcessLocalMessages use localServer and
	/// raceTracker without null checks, so they rely on Initialize having returned true. Once
	/// Update returns false, Shutdown releases the tracker and the local server.
	/// </summary>
	public class LocalMessageBridge {
		[DllImport("User32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
		public static extern int MessageBox(IntPtr hWnd, string text, string caption, int type);

		/// <summary>
		/// Ghost car uploads are retried for at most this many seconds after the submit reply that
		/// asked for them; see TrySendGhostCar.
		/// </summary>
		private const double GhostSendTimeoutSeconds = 10;
		/// <summary>
		/// Earliest UTC time for the next ghost upload attempt. It is pushed 0.2 s ahead after each
		/// retryable failure.
		/// </summary>
		private DateTime nextGhostSendAttempt;
		/// <summary>
		/// MID written into RaceResultsLocalMessage; it has the same number as
		/// LocalMessageType.RaceResultsReplyMessage.
		/// </summary>
		private const int RaceResultsMessageId = 20;
		/// <summary>
		/// Time between an exit request and Update returning false. SendLastSetup keeps polling for
		/// a fresh setup file until this deadline.
		/// </summary>
		private const double ExitDelaySeconds = 3;
		/// <summary>
		/// Lifetime used for cached times when the init reply gives no positive value. The two
		/// constants below play the same role for standings and race results.
		/// </summary>
		private const double DefaultTimesCacheSeconds = 60;
		private const double DefaultStandingsCacheSeconds = 60;
		private const double DefaultRaceResultsCacheSeconds = 60;
		/// <summary>
		/// Size of the single read buffer. One Receive call takes at most this many bytes, and the
		/// read must end on the '|' divider or ProcessLocalMessages fails.
		/// </summary>
		private const int ReceiveBufferSize = 1024;

		/// <summary>
		/// Codes sent to the local client inside INFO_ messages as the IT byte. CheckBasicData
		/// sends two of them itself, OnDeleteGhostCar uses the ghost car pair, and
		/// ContentInstaller.InstallContent can report any value through CheckData.
		/// </summary>
		public enum InfoType : byte {
			None = 0,
			AssistsDataMissing = 1,
			Code2 = 2,
			Code3 = 3,
			Code4 = 4,
			Code5 = 5,
			Code6 = 6,
			Code7 = 7,
			BasicChecksFailed = 8,
			Code9 = 9,
			GhostCarDeleted = 10,
			GhostCarNotDeleted = 11,
			Code12 = 12,
			Code13 = 13,
			Code14 = 14,
			Code15 = 15,
			Code16 = 16,
			Code17 = 17
		}

		/// <summary>
		/// Payload of the INIT_ reply built in ProcessInitMessage after the server accepts the init
		/// request. The short JSON keys are the wire names, and the assist limits and allowed flags
		/// are copied from the init reply's Category.
		/// </summary>
		public class InitLocalMessage {
			[JsonProperty("MID")]
			public byte MID;
			[JsonProperty("VER")]
			public int AppVersion;
			[JsonProperty("BET")]
			public bool BetaVersion;
			[JsonProperty("NOT")]
			public string Notice;
			[JsonProperty("DCA")]
			public string DailyCompsArray;
			[JsonProperty("WCA")]
			public string WeeklyCompsArray;
			[JsonProperty("MCA")]
			public string MonthlyCompsArray;
			[JsonProperty("AIDL")]
			public int IdealLineRed;
			[JsonProperty("ASTC")]
			public int StabilityControlRed;
			[JsonProperty("ATR1")]
			public int TractionFactoryRed;
			[JsonProperty("ATR2")]
			public int TractionFullRed;
			[JsonProperty("AAB1")]
			public int AbsFactoryRed;
			[JsonProperty("AAB2")]
			public int AbsFullRed;
			[JsonProperty("ADMG")]
			public int DamageRed;
			[JsonProperty("AATM")]
			public int AirTempRed;
			[JsonProperty("ASCM")]
			public int StabilityControlMax;
			[JsonProperty("ADML")]
			public int DamageLow;
			[JsonProperty("ADMH")]
			public int DamageHigh;
			[JsonProperty("AATL")]
			public int AirTempLow;
			[JsonProperty("AATH")]
			public int AirTempHigh;
			[JsonProperty("AATR")]
			public int AirTempRange;
			[JsonProperty("ATTL")]
			public int TrackTempLow;
			[JsonProperty("ATTH")]
			public int TrackTempHigh;
			[JsonProperty("ATTR")]
			public int TrackTempRange;
			[JsonProperty("ASSM")]
			public int SlipStreamMaxValue;
			[JsonProperty("ATWM")]
			public int TyreWearMinValue;
			[JsonProperty("AILA")]
			public bool IdealLineAllowed;
			[JsonProperty("ASCA")]
			public bool StabilityControlAllowed;
			[JsonProperty("AT1A")]
			public bool TractionControlFactoryAllowed;
			[JsonProperty("AT2A")]
			public bool TractionControlFullAllowed;
			[JsonProperty("AA1A")]
			public bool AbsFactoryAllowed;
			[JsonProperty("AA2A")]
			public bool AbsFullAllowed;
			[JsonProperty("ADMA")]
			public bool DamageAllowed;
			[JsonProperty("AATA")]
			public bool AirTempAllowed;
			[JsonProperty("ATTA")]
			public bool TrackTempAllowed;
			[JsonProperty("ATWA")]
			public bool TyreWearAllowed;
			[JsonProperty("ASSA")]
			public bool SlipStreamAllowed;
			[JsonProperty("ANPA")]
			public bool NoPenaltiesAllowed;
			[JsonProperty("ET")]
			public int EventType;
			[JsonProperty("EID")]
			public ulong EventId;
			[JsonProperty("RT")]
			public int RaceType;
			[JsonProperty("ETFN")]
			public string TrackFullNameForEvent;
			[JsonProperty("ECFN")]
			public string CarFullNameForEvent;
		}

		/// <summary>
		/// Settings pushed by the local client as MID 2. Until they arrive, ProcessUpdate does not
		/// start the init handshake, and the times, standings and race results handlers return an
		/// empty reply.
		/// </summary>
		public class SettingsLocalMessage {
			[JsonProperty("MID")]
			public byte MID;
			[JsonProperty("SND")]
			public bool SoundsOn;
			[JsonProperty("SOI")]
			public bool SoundsOnlyIfImproved;
			[JsonProperty("SOH")]
			public bool SoundsOnlyForHotlaps;
			[JsonProperty("SIL")]
			public bool PlayInvalidLapSound;
			[JsonProperty("RSBS")]
			public bool RaceSubmitSoundsOn;
			[JsonProperty("RLTS")]
			public bool RaceLapTimesSoundsOn;
			[JsonProperty("HSP")]
			public bool HaveSetupsPermission;
			[JsonProperty("DN")]
			public string DriverName;
			[JsonProperty("TN")]
			public string TrackName;
			[JsonProperty("TC")]
			public string TrackConfiguration;
			[JsonProperty("CN")]
			public string CarName;

			public SettingsLocalMessage() {
			}

			/// <summary>
			/// Copy constructor used by OnSettings so the bridge keeps its own instance. A null
			/// source is logged and leaves every field at its default.
			/// </summary>
			public SettingsLocalMessage(SettingsLocalMessage msg) {
				if (msg == null) {
					Log.K();
					return;
				}
				JsonStore.CopyFieldsAndProperties(this, msg);
			}

			public override string ToString() {
				return "[ Sounds: " + BoolText.B(SoundsOn) + ", Setups: " + BoolText.B(HaveSetupsPermission) + " ]";
			}
		}

		/// <summary>
		/// Last settings received from the local client, or null before the first SettingsMessage.
		/// PlaySound and SendLastSetup read the sound switches and the setups permission from it.
		/// </summary>
		internal SettingsLocalMessage LocalSettings;

		public enum TestMessageType : byte {
			Type0 = 0,
			Type1 = 1,
			Type2 = 2,
			Type3 = 3,
			Type4 = 4,
			Type5 = 5
		}

		/// <summary>
		/// Keep-alive from the local client. PID must equal this process's id, or OnPing answers
		/// ERROR_NOT_SAME_PROCESS.
		/// </summary>
		public class PingLocalMessage {
			public byte MID;
			public uint PID;

			public override string ToString() {
				return string.Format("[ {0} ]", PID);
			}
		}

		/// <summary>
		/// Lap submission in wire field names. LT1 is the lap time and must equal LT2 and the
		/// tracker's last lap time. VN, SVN and BNE are forwarded to the server as view phase,
		/// sequence and flag.
		/// </summary>
		public class SubmitLapTimeLocalMessage {
			public byte MID;
			public string TN;
			public string TC;
			public string CN;
			public string DN;
			public int LT1;
			public int LT2;
			public int VN;
			public int SVN;
			public bool BNE;
			public int RT;

			/// <summary>
			/// Returns false after logging when the StringHelper.A check flags the track, car or
			/// driver name. The track configuration is not checked.
			/// </summary>
			public bool IsValid() {
				if (StringHelper.A(TN)) {
					Log.h("No track name.");
					return false;
				}
				if (StringHelper.A(CN)) {
					Log.h("No car name.");
					return false;
				}
				if (StringHelper.A(DN)) {
					Log.h("No driver name.");
					return false;
				}
				return true;
			}

			public override string ToString() {
				return "[ " + TN + " (" + TC + "), " + CN + ", " + DN + " ]";
			}
		}

		/// <summary>
		/// Reply to a lap submission, sent with the SUBR_ prefix. OnSubmitLapTime also builds it
		/// locally with Reason 1 or 2 and Position -1 when the same or a faster time was already
		/// accepted today.
		/// </summary>
		public class SubmitResponseLocalMessage {
			[JsonProperty("MID")]
			public byte MID;
			[JsonProperty("AD")]
			public sbyte Added;
			[JsonProperty("UP")]
			public sbyte Updated;
			[JsonProperty("RS")]
			public byte Reason;
			[JsonProperty("PS")]
			public int Position;

			public override string ToString() {
				return string.Format("[ Added: {0}, Updated: {1}, Reason: {2}, Pos: {3} ]", Added, Updated, Reason, Position);
			}
		}

		/// <summary>
		/// Sound cues. Each value is an index into soundFiles, so the order of the enum and the
		/// array must stay in step.
		/// </summary>
		public enum SoundType {
			None = 0,
			TimeNotAdded = 1,
			TimeSame = 2,
			TimeAdded = 3,
			TimeGood = 4,
			TimeGreat = 5,
			TimeTop = 6,
			LapInvalid = 7,
			RaceNotAdded = 8,
			RaceAdded = 9,
			RaceGreat = 10
		}

		/// <summary>
		/// Request for a lap time list (MID 7). HandleLocalMessage also deserializes race result
		/// requests (MID 19) into this type, and for those only ForceUpdate and RaceAiLevelOnly are
		/// read.
		/// </summary>
		public class GetTimesLocalMessage {
			[JsonProperty("MID")]
			public byte Id;
			[JsonProperty("VN")]
			public int ViewNum;
			[JsonProperty("SVN")]
			public int SubViewNum;
			[JsonProperty("BNE")]
			public bool BaseNotExt;
			[JsonProperty("TN")]
			public string TrackName;
			[JsonProperty("TC")]
			public string TrackConfig;
			[JsonProperty("CN")]
			public string CarName;
			/// <summary>
			/// When true, OnGetTimes, OnGetStandings and OnGetRaceResults skip their caches and
			/// always ask the server.
			/// </summary>
			[JsonProperty("UP")]
			public bool ForceUpdate;
			[JsonProperty("WCN")]
			public bool WantCompNum;
			[JsonProperty("RAI")]
			public bool RaceAiLevelOnly;

			public GetTimesLocalMessage() {
			}

			public GetTimesLocalMessage(GetTimesLocalMessage msg) {
				if (msg == null) {
					Log.K();
					return;
				}
				JsonStore.CopyFieldsAndProperties(this, msg);
			}

			/// <summary>
			/// Returns false after logging when the StringHelper.A check flags the track or car
			/// name.
			/// </summary>
			public bool IsValid() {
				if (StringHelper.A(TrackName)) {
					Log.h("No track name.");
					return false;
				}
				if (StringHelper.A(CarName)) {
					Log.h("No car name.");
					return false;
				}
				return true;
			}

			public override string ToString() {
				return string.Format("[ {0} ({1}) - {2} - V{3}:{4}:", TrackName, TrackConfig, CarName, ViewNum, SubViewNum) + (BaseNotExt ? "B" : "E") + " ]";
			}
		}

		/// <summary>
		/// TIMES_ payload built by ProcessGetTimesResponse from the server's LapSummary. Display
		/// names are looked up in local content, and GhostCarExists is set when a matching ghost
		/// file is on disk.
		/// </summary>
		public class TimesLocalMessage {
			[JsonProperty("MID")]
			public byte Id;
			[JsonProperty("VN")]
			public int ViewNum;
			[JsonProperty("SVN")]
			public int SubViewNum;
			[JsonProperty("BNE")]
			public bool BaseNotExt;
			[JsonProperty("TN")]
			public string TrackName;
			[JsonProperty("TC")]
			public string TrackConfig;
			[JsonProperty("CN")]
			public string CarName;
			[JsonProperty("TFN")]
			public string TrackFullName;
			[JsonProperty("CFN")]
			public string CarFullName;
			[JsonProperty("DP")]
			public int DriverPos;
			/// <summary>
			/// Filled from RaceTracker.BuildAssistsWeights at the time the reply is built, not from
			/// the server summary.
			/// </summary>
			[JsonProperty("ASW")]
			public AssistsWeightsLocalMessage AssistsWeights;
			[JsonProperty("LTS")]
			public List<TimeEntry> LapTimes;
			[JsonProperty("GCE")]
			public bool GhostCarExists;
			[JsonProperty("ICT")]
			public int InCompType;
			[JsonProperty("ICN")]
			public int InCompNum;
			[JsonProperty("ICB")]
			public bool InCompIsBase;
			[JsonProperty("ET")]
			public int EventType;
			[JsonProperty("EID")]
			public ulong EventId;

			public bool IsValid() {
				if (StringHelper.A(TrackName)) {
					Log.h("No track name.");
					return false;
				}
				if (StringHelper.A(CarName)) {
					Log.h("No car name.");
					return false;
				}
				return true;
			}

			public override string ToString() {
				return string.Format("[ {0} ({1}) - {2}: {3} Time(s) (DP: {4}) ]", TrackName, TrackConfig, CarName, LapTimes == null ? (int?)null : CollectionUtil.B(LapTimes), DriverPos);
			}
		}

		/// <summary>
		/// Assist weights and current assist values for the live session, produced by
		/// RaceTracker.BuildAssistsWeights. CheckAssistsSettings compares the Cur fields with the
		/// rules from the init reply.
		/// </summary>
		public class AssistsWeightsLocalMessage {
			[JsonProperty("IDL")]
			public float IdealLine;
			[JsonProperty("STC")]
			public float StabilityControl;
			[JsonProperty("ABS")]
			public float Abs;
			[JsonProperty("TRC")]
			public float TractionControl;
			[JsonProperty("DMG")]
			public float Damage;
			[JsonProperty("ATM")]
			public float AirTemp;
			[JsonProperty("TTM")]
			public float TrackTemp;
			[JsonProperty("TWR")]
			public float TyreWear;
			[JsonProperty("SST")]
			public float SlipStream;
			[JsonProperty("CIL")]
			public sbyte CurIdealLine;
			[JsonProperty("CSC")]
			public sbyte CurStabilityControl;
			[JsonProperty("CAB")]
			public sbyte CurAbs;
			[JsonProperty("CTC")]
			public sbyte CurTractionControl;
			[JsonProperty("CDM")]
			public sbyte CurDamage;
			[JsonProperty("CAT")]
			public sbyte CurAirTemp;
			[JsonProperty("CTT")]
			public sbyte CurTrackTemp;
			[JsonProperty("CTW")]
			public float CurTyreWear;
			[JsonProperty("CSS")]
			public float CurSlipStream;
			[JsonProperty("CPN")]
			public sbyte CurPenalties;

			/// <summary>
			/// Lists only weights above zero, two decimals each, then trims the trailing separator.
			/// Example: IdealLine 0.5 and Abs 0.25 with the rest zero give "IL: 0.50, AB: 0.25".
			/// All zero gives an empty string.
			/// </summary>
			public override string ToString() {
				StringBuilder sb = new StringBuilder();
				if (IdealLine > 0) {
					sb.Append(string.Format("IL: {0:N2}, ", IdealLine));
				}
				if (StabilityControl > 0) {
					sb.Append(string.Format("SC: {0:N2}, ", StabilityControl));
				}
				if (Abs > 0) {
					sb.Append(string.Format("AB: {0:N2}, ", Abs));
				}
				if (TractionControl > 0) {
					sb.Append(string.Format("TC: {0:N2}, ", TractionControl));
				}
				if (Damage > 0) {
					sb.Append(string.Format("DM: {0:N2}, ", Damage));
				}
				if (AirTemp > 0) {
					sb.Append(string.Format("AT: {0:N2}, ", AirTemp));
				}
				if (TrackTemp > 0) {
					sb.Append(string.Format("TT: {0:N2}, ", TrackTemp));
				}
				if (TyreWear > 0) {
					sb.Append(string.Format("TW: {0:N2}, ", TyreWear));
				}
				if (SlipStream > 0) {
					sb.Append(string.Format("SS: {0:N2}, ", SlipStream));
				}
				return sb.ToString()?.TrimEnd(',', ' ');
			}
		}

		/// <summary>
		/// One lap time row as exchanged with the local client. RequestSetupData and
		/// RequestGhostCarData turn a row sent back by the client into a Protocol.LapRecord again.
		/// </summary>
		public class TimeEntry {
			[JsonProperty("P")]
			public int Pos;
			[JsonProperty("SID")]
			public ulong SteamId;
			[JsonProperty("N")]
			public string Name;
			[JsonProperty("CC")]
			public string CountryCode;
			[JsonProperty("LT")]
			public uint LapTime;
			[JsonProperty("DN")]
			public ulong DateNumber;
			[JsonProperty("HD")]
			public bool HasSetupData;
			[JsonProperty("HG")]
			public bool HasGhostCarData;

			public TimeEntry() {
			}

			/// <summary>
			/// Maps a server lap record. DateNumber is taken through Session.c(), and HasSetupData
			/// and HasGhostCarData are taken from the record's IsDisqualified and IsGuest flags. A
			/// null record is logged and leaves the defaults.
			/// </summary>
			public TimeEntry(Protocol.LapRecord tl) {
				if (tl == null) {
					Log.K();
					return;
				}
				Pos = tl.Index;
				SteamId = tl.SteamId;
				Name = tl.Driver;
				CountryCode = tl.CountryCode2;
				LapTime = tl.LapTime;
				DateNumber = tl.Session.c();
				HasSetupData = tl.IsDisqualified;
				HasGhostCarData = tl.IsGuest;
			}
		}

		/// <summary>
		/// Standings request (MID 9). IsValid accepts CompType 0 to 3. A MaxNumberToReturn of zero
		/// or less is sent to the server as no limit.
		/// </summary>
		public class GetStandingsLocalMessage {
			[JsonProperty("MID")]
			public byte Id;
			[JsonProperty("CT")]
			public int CompType;
			[JsonProperty("SO")]
			public bool SingleOnly;
			[JsonProperty("CO")]
			public bool CurrentOnly;
			[JsonProperty("MN")]
			public int MaxNumberToReturn;
			[JsonProperty("UP")]
			public bool ForceUpdate;

			public GetStandingsLocalMessage() {
			}

			public GetStandingsLocalMessage(GetStandingsLocalMessage msg) {
				if (msg == null) {
					Log.K();
					return;
				}
				JsonStore.CopyFieldsAndProperties(this, msg);
			}

			/// <summary>
			/// Rejects comp types outside 0 to 3. Example: 4 is logged as a bad comp type and
			/// returns false.
			/// </summary>
			public bool IsValid() {
				if (CompType < 0 || CompType > 3) {
					Log.h("Bad comp type: " + CompType);
					return false;
				}
				return true;
			}

			public override string ToString() {
				return string.Format("[ CT: {0} (SO: {1}, CO: {2}) ]", CompType, BoolText.b(SingleOnly), BoolText.b(CurrentOnly));
			}
		}

		/// <summary>
		/// STANDINGS_ payload built by ProcessStandingsResponse. LocalPlayerPos is -1 when the
		/// server gave no position.
		/// </summary>
		public class StandingsLocalMessage {
			[JsonProperty("MID")]
			public byte Id;
			[JsonProperty("CT")]
			public int CompType;
			[JsonProperty("SO")]
			public bool SingleOnly;
			[JsonProperty("CO")]
			public bool CurrentOnly;
			[JsonProperty("LPP")]
			public int LocalPlayerPos;
			[JsonProperty("STS")]
			public List<StandingsLocalEntry> Standings;

			public bool IsValid() {
				if (CompType < 0 || CompType > 3) {
					Log.h("Bad comp type: " + CompType);
					return false;
				}
				return true;
			}

			public override string ToString() {
				return string.Format("[ CT: {0} (SO: {1}, CO: {2}): {3} Standings(s) ]", CompType, BoolText.b(SingleOnly), BoolText.b(CurrentOnly), Standings == null ? (int?)null : CollectionUtil.B(Standings));
			}
		}

		public class StandingsLocalEntry {
			[JsonProperty("P")]
			public int Pos;
			[JsonProperty("DN")]
			public string DriverName;
			[JsonProperty("DCC")]
			public string DriverCountryCode;
			[JsonProperty("DP")]
			public int Points;

			public StandingsLocalEntry() {
			}

			/// <summary>
			/// A position missing in the server entry becomes -1.
			/// </summary>
			public StandingsLocalEntry(Protocol.CompStandingsEntry cse) {
				if (cse == null) {
					Log.K();
					return;
				}
				Pos = cse.Pos ?? -1;
				DriverName = cse.DriverName;
				DriverCountryCode = cse.DriverCountryCode;
				Points = cse.Points;
			}
		}

		/// <summary>
		/// Values carried in the MID field. HandleLocalMessage handles only the request types. The
		/// others appear as MID in replies sent back or are reserved. Exit also arrives as the
		/// "_EXIT_" text prefix rather than as JSON.
		/// </summary>
		public enum LocalMessageType : byte {
			None = 0,
			Reserved1 = 1,
			SettingsMessage = 2,
			PingMessage = 3,
			Reserved4 = 4,
			SubmitLapTimeMessage = 5,
			Reserved6 = 6,
			GetTimesMessage = 7,
			TimesMessage = 8,
			GetStandingsMessage = 9,
			StandingsMessage = 10,
			WantSetupDataMessage = 11,
			SetupDataResponseMessage = 12,
			WantGhostCarDataMessage = 13,
			GhostCarDataResponseMessage = 14,
			DeleteGhostCarMessage = 15,
			WantRaceDataMessage = 16,
			RaceDataMessage = 17,
			RaceStatusMessage = 18,
			GetRaceResultsMessage = 19,
			RaceResultsReplyMessage = 20,
			RaceResultResponseMessage = 21,
			RaceConditionMessage = 22,
			Reserved90 = 90,
			Reserved91 = 91,
			Reserved98 = 98,
			ExitMessage = 99,
		}

		/// <summary>
		/// Setup request. Either a lap row or a non-zero CarSetupId must be present, otherwise
		/// RequestSetupData answers ERROR_SWSD_BP.
		/// </summary>
		public class WantSetupDataLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("VN")]
			public int ViewNum;
			[JsonProperty("LTE")]
			public TimeEntry LapTimeEntry;
			[JsonProperty("SD")]
			public ulong CarSetupId;

			/// <summary>
			/// Shows the setup id when no lap row is present, otherwise the row.
			/// </summary>
			public override string ToString() {
				if (LapTimeEntry == null) {
					return string.Format("[ CS: {0} ]", CarSetupId);
				}
				return string.Format("[ {0} ]", LapTimeEntry);
			}
		}

		/// <summary>
		/// SDR_ payload. For race setups LapTimeEntry carries Pos -1, and the AI level, driver name
		/// and race position describe the setup instead.
		/// </summary>
		public class SetupDataResponseLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("LTE")]
			public TimeEntry LapTimeEntry;
			[JsonProperty("SVD")]
			public bool SavedOk;
			[JsonProperty("RDN")]
			public string RaceDriverName;
			[JsonProperty("RAI")]
			public byte RaceAiLevel;
			[JsonProperty("RP")]
			public byte RacePos;

			public override string ToString() {
				if (LapTimeEntry == null) {
					return string.Format("[ '{0}', {1}%, P{2} ] - Saved: {3}", RaceDriverName, RaceAiLevel, RacePos, BoolText.B(SavedOk));
				}
				return string.Format("[ {0} ] - Saved: {1}", LapTimeEntry, BoolText.B(SavedOk));
			}
		}

		/// <summary>
		/// Ghost car request. RequestGhostCarData needs LapTimeEntry and answers ERROR_SWGCD_BP
		/// without it.
		/// </summary>
		public class WantGhostCarDataLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("VN")]
			public int ViewNum;
			[JsonProperty("LTE")]
			public TimeEntry LapTimeEntry;

			public override string ToString() {
				return string.Format("[ {0} ]", LapTimeEntry);
			}
		}

		public class GhostCarDataResponseLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("LTE")]
			public TimeEntry LapTimeEntry;
			[JsonProperty("SVD")]
			public bool SavedOk;

			public override string ToString() {
				return string.Format("[ {0} ] - Saved: {1}", LapTimeEntry, BoolText.B(SavedOk));
			}
		}

		public class DeleteGhostCarLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
		}

		/// <summary>
		/// Race data request checked by OnWantRaceData. CarDriverNames must have at least NumCars
		/// entries, indexed by car, with index 0 not compared.
		/// </summary>
		public class WantRaceDataLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("TN")]
			public string TrackName;
			[JsonProperty("TC")]
			public string TrackConfig;
			[JsonProperty("CN")]
			public string CarName;
			[JsonProperty("DN")]
			public string DriverName;
			[JsonProperty("NC")]
			public int NumCars;
			[JsonProperty("CDNS")]
			public string[] CarDriverNames;
		}

		/// <summary>
		/// RDAT_ payload from OnWantRaceData. Error holds a failed race check code or stays empty.
		/// The counts and levels come from the loaded race config, or 0 when there is none.
		/// </summary>
		public class RaceDataLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("AW")]
			public AssistsWeightsLocalMessage AssistsWeights;
			[JsonProperty("RT")]
			public byte RaceType;
			[JsonProperty("RN")]
			public byte RaceNum;
			[JsonProperty("NC")]
			public byte NumCars;
			[JsonProperty("NL")]
			public byte NumLaps;
			[JsonProperty("AIL")]
			public byte AiLevel;
			[JsonProperty("ER")]
			public string Error;
		}

		/// <summary>
		/// RSTA_ payload sent by SendRaceStatus. The lap and position counters are narrowed to
		/// sbyte when it is built.
		/// </summary>
		public class RaceStatusLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("TX")]
			public string StatusText;
			[JsonProperty("CL")]
			public sbyte CurLap;
			[JsonProperty("NL")]
			public sbyte NumLaps;
			[JsonProperty("ST")]
			public bool Started;
			[JsonProperty("FN")]
			public bool Finished;
			[JsonProperty("PS")]
			public sbyte RacePos;
			[JsonProperty("ER")]
			public string Error;
		}

		/// <summary>
		/// RCON_ payload sent by SendRaceCondition. -1 marks a value the caller did not supply.
		/// </summary>
		public class RaceConditionLocalMessage {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("AT")]
			public int NumAttempts;
			[JsonProperty("DM")]
			public int Damage;
			[JsonProperty("OR")]
			public int OffRoad;
		}

		/// <summary>
		/// RRS_ payload built by ProcessRaceResultsResponse. DriverPos is the local driver's place
		/// as reported by the server.
		/// </summary>
		public class RaceResultsLocalMessage {
			[JsonProperty("MID")]
			public byte Id;
			[JsonProperty("DP")]
			public int DriverPos;
			[JsonProperty("RRS")]
			public List<RaceResultEntry> Results;

			public override string ToString() {
				return string.Format("[ {0} Race Results(s) (DP: {1}) ]", Results == null ? (int?)null : CollectionUtil.B(Results), DriverPos);
			}
		}

		public class RaceResultEntry {
			[JsonProperty("P")]
			public int Pos;
			[JsonProperty("SID")]
			public ulong SteamId;
			[JsonProperty("N")]
			public string Name;
			[JsonProperty("CC")]
			public string CountryCode;
			[JsonProperty("DN")]
			public ulong DateNumber;
			[JsonProperty("AIL")]
			public int AiLevel;
			[JsonProperty("SD")]
			public ulong SetupDataId;
			[JsonProperty("PTS")]
			public int Points;
			[JsonProperty("RP")]
			public int RacePos;
			[JsonProperty("DM")]
			public int Damage;
			[JsonProperty("ATT")]
			public int Attempts;

			public RaceResultEntry() {
			}

			/// <summary>
			/// Copies a server race result field by field. AddedOn goes through c() into
			/// DateNumber. A null result is logged and leaves the defaults.
			/// </summary>
			public RaceResultEntry(Protocol.RaceResult rr) {
				if (rr == null) {
					Log.K();
					return;
				}
				Pos = rr.Pos;
				SteamId = rr.DriverSteamId;
				Name = rr.DriverName;
				CountryCode = rr.CountryCode;
				DateNumber = rr.AddedOn.c();
				AiLevel = rr.AiLevel;
				SetupDataId = rr.SetupDataId;
				Points = rr.Points;
				RacePos = rr.RacePos;
				Damage = rr.Damage;
				Attempts = rr.Attempts;
			}
		}

		/// <summary>
		/// RRRS_ payload sent by SendRaceResultResponse: whether the result was added or updated,
		/// and the position before and after.
		/// </summary>
		public class RaceResultResponse {
			[JsonProperty("MID")]
			public byte MessageID;
			[JsonProperty("AD")]
			public bool Added;
			[JsonProperty("UP")]
			public bool Updated;
			[JsonProperty("PP")]
			public int PrevPos;
			[JsonProperty("NP")]
			public int NewPos;
		}

		/// <summary>
		/// INFO_ payload. IT holds the InfoType byte and TX the optional text, passed through
		/// StringHelper.b by BuildInfoMessage.
		/// </summary>
		public class InfoLocalMessage {
			public byte IT;
			public string TX;

			public InfoType Item() {
				return (InfoType)IT;
			}

			public override string ToString() {
				return string.Format("[ {0} {1} ]", Item(), TX);
			}
		}

		public class TestLocalMessage {
			public byte IT;
			public string TN;
			public string TC;
			public string CN;
			public string DN;
			public int VN;
			public int SVN;
			public bool BNE;

			public TestMessageType Item() {
				return (TestMessageType)IT;
			}

			public TestLocalMessage() {
			}

			public TestLocalMessage(TestLocalMessage msg) {
				if (msg == null) {
					Log.K();
					return;
				}
				JsonStore.CopyFieldsAndProperties(this, msg);
			}

			public override string ToString() {
				return string.Format("[ {0} ]", Item());
			}
		}

		public class TestDataLocalMessage {
			public string TX;

			public override string ToString() {
				return "[ " + TX + " ]";
			}
		}

		/// <summary>
		/// Handler for one decoded message. The returned string is the reply to send, and an empty
		/// or null reply means ProcessLocalMessages sends nothing further.
		/// </summary>
		public delegate string LocalMessageHandler(LocalMessageType messageType, dynamic obj);

		/// <summary>
		/// Remembers the best lap time the server accepted for one track and car on the current
		/// calendar day. OnSubmitLapTime uses it to answer the same or a slower time locally
		/// instead of resubmitting.
		/// </summary>
		private class BestLapTracker {
			public BestLapTracker(TrackAndCar trackCar, int lapTime) {
				TrackCar = new TrackAndCar(trackCar);
				LapTime = lapTime;
				Day = CalendarDate.Now();
			}

			public TrackAndCar TrackCar;
			public int LapTime;
			public CalendarDate Day;

			/// <summary>
			/// Stores a faster time and restamps the day, so the tracker counts as today's best
			/// again.
			/// </summary>
			public void Update(int lapTime) {
				LapTime = lapTime;
				Day = CalendarDate.Now();
			}
		}

		private byte[] receiveBuffer = new byte[ReceiveBufferSize];
		/// <summary>
		/// Version number sent in every server request and in the INIT_ reply.
		/// </summary>
		public const int AppVersion3 = 1026;
		/// <summary>
		/// Time stamp for the current Update pass. GetTimeFromNow, HasReached and IsIntervalDue all
		/// measure from it, so their answers agree within one pass.
		/// </summary>
		public DateTime CurrentTime;
		/// <summary>
		/// Set once an init reply is accepted. Until then ProcessUpdate only runs the handshake and
		/// does not drive the tracker's main update.
		/// </summary>
		private bool initReceived;
		/// <summary>
		/// Earliest time for the next init request, pushed 1 to 5 seconds ahead after a failed
		/// attempt.
		/// </summary>
		private DateTime nextInitAttempt;
		/// <summary>
		/// Count of failed init attempts. The second failure sets mustExit.
		/// </summary>
		private int initAttempts;
		private bool contentLocked;
		private bool contentHidden;
		/// <summary>
		/// channelState, raceMode and eventId come from the accepted init reply, and every later
		/// server request carries them. A null raceMode selects the lap time paths, and a value
		/// selects the race paths.
		/// </summary>
		private ChannelState channelState;
		private EncodingMode? raceMode;
		private ulong eventId;
		/// <summary>
		/// File lists from the init reply, handed to ContentInstaller.InstallContent by CheckData.
		/// </summary>
		private Hashing.ContentFile[] primaryFiles;
		private Hashing.ContentFile[] secondaryFiles;
		private SocketServer localServer;
		private RaceTracker raceTracker;
		private ulong steamId;
		/// <summary>
		/// allOk turns false for good when assist data, the basic checks or the content checks
		/// fail. ready turns true once CheckBasicData has run. SendRequest refuses every code
		/// except the init request until both hold.
		/// </summary>
		private bool allOk;
		private bool ready;
		/// <summary>
		/// Set when the client link is lost, init fails twice or the tracker asks to stop. Update
		/// returns false from then on.
		/// </summary>
		private bool mustExit;
		/// <summary>
		/// Throttle state for the waiting log lines in ProcessUpdate.
		/// </summary>
		private DateTime? waitLogTime;
		/// <summary>
		/// Indexed by SoundType value. Slot 0 is null and belongs to SoundType.None.
		/// </summary>
		private readonly string[] soundFiles = { null, "TimeNotAdded.wav", "TimeSame.wav", "TimeAdded.wav", "TimeGood.wav", "TimeGreat.wav", "TimeTop.wav", "LapInvalid.wav", "RaceNotAdded.wav", "RaceAdded.wav", "RaceGreat.wav" };
		/// <summary>
		/// Verbosity threshold: 1 logs requests and replies, 2 adds connection steps, and 3 adds
		/// pings.
		/// </summary>
		internal sbyte DebugLevel;
		private string appFolder;
		private string contentFolder;
		private const double PingTimeoutSeconds = 20;
		private SocketConnection webClient;
		/// <summary>
		/// Assist rules from the accepted init reply, read by CheckAssistsSettings. It is null
		/// before init, and then every submit fails the assists check.
		/// </summary>
		private SettingsChecker.SettingsKey assistsSettings;
		/// <summary>
		/// When the next ping is due. OnPing moves it 20 seconds ahead.
		/// </summary>
		private DateTime? pingDueAt;
		/// <summary>
		/// Deadline set after asking the client for a ping with PONG_NEED. Passing it without a
		/// ping ends processing.
		/// </summary>
		private DateTime? pingRequestedUntil;
		/// <summary>
		/// Set by OnExit. Once set, Update uploads the last setup and stops.
		/// </summary>
		private DateTime? exitAt;
		/// <summary>
		/// Server reply for the best position reached in this run. SendLastSetup takes its track
		/// and car in lap mode.
		/// </summary>
		private Protocol.SetupChange bestSubmitResponse;
		/// <summary>
		/// ghostSubmitResponse and ghostSubmittedAt hold the reply and time of the latest submit
		/// the server flagged IsCurrent. A non-null ghostSubmittedAt means a ghost upload is
		/// pending.
		/// </summary>
		private Protocol.SetupChange ghostSubmitResponse;
		private DateTime? ghostSubmittedAt;
		/// <summary>
		/// Best server position for a lap in this run. SendLastSetup needs it in lap mode and sends
		/// it with the setup.
		/// </summary>
		private int? bestPosition;
		private BestLapTracker bestLapTracker;
		/// <summary>
		/// Cached times replies, each with its receive time. OnGetTimes purges old ones, and
		/// ProcessLapSubmitResponse drops those for a track and car that just changed.
		/// </summary>
		private List<SessionHolder> savedTimes;
		private double? timesCacheSeconds;
		/// <summary>
		/// Two cached race result sets, one for AI-level requests and one for all levels, chosen by
		/// the reply's ForAiLevel.
		/// </summary>
		private RaceResultsHolder savedRaceResults;
		private RaceResultsHolder savedAiRaceResults;
		private double? raceResultsCacheSeconds;
		/// <summary>
		/// Cached standings replies. Any accepted lap submit clears the whole list, because
		/// positions may have moved.
		/// </summary>
		private List<StandingsHolder> savedStandings;
		private double? standingsCacheSeconds;
		/// <summary>
		/// Driver name from the last race data request, sent as the note of a race result.
		/// </summary>
		private string raceDriverName;

		/// <summary>
		/// Runs on each Update while an upload is pending. Success or a non-retryable failure
		/// clears the pending mark. A retryable failure waits 0.2 s, and the effort stops once 10 s
		/// have passed since the submit. Example: the submit was at 0 s and the ghost file is still
		/// missing, so attempts repeat about every 0.2 s until 10 s, then the upload is given up.
		/// </summary>
		private void TrySendGhostCar() {
			if (ghostSubmittedAt == null) {
				return;
			}
			if (DateTime.UtcNow < nextGhostSendAttempt) {
				return;
			}
			if (SendLastGhostCar(out bool retry, out bool notInHotlap, false)) {
				Log.B("Sent ghost car data.");
				ghostSubmittedAt = null;
			} else {
				// Leaving hotlap mode is an expected non-retryable case and is not logged as a
				// failure.
				if (!retry) {
					if (!notInHotlap) {
						Log.h("Could not send the ghost car.");
					}
					ghostSubmittedAt = null;
				} else {
					nextGhostSendAttempt = DateTime.UtcNow.AddSeconds(0.2);
					double timeout = GhostSendTimeoutSeconds;
					if (DateTime.UtcNow >= ghostSubmittedAt.Value.AddSeconds(timeout)) {
						Log.B("Giving up trying to send the ghost car.");
						ghostSubmittedAt = null;
					}
				}
			}
		}

		/// <summary>
		/// Looks for the ghost file the simulator wrote for the pending submit and uploads it.
		/// retry tells the caller whether waiting may help. It is true while the track folder or
		/// the file is missing or the file's time does not match the submit, and false for every
		/// other outcome, including a finished upload.
		/// </summary>
		private bool SendLastGhostCar(out bool retry, out bool notInHotlap, bool reserved = false) {
			notInHotlap = false;
			if (localServer == null) {
				Log.R();
				retry = false;
				return false;
			}
			if (!allOk || !ready) {
				Log.k();
				retry = false;
				return false;
			}
			// Reads the shared fields once into locals, so the checks and the upload use the same
			// reply and time.
			var response = ghostSubmitResponse;
			var submittedAt = ghostSubmittedAt;
			if (response == null || submittedAt == null || response.TrackAndCar4?.IsValid() != true) {
				Log.M();
				retry = false;
				return false;
			}
			// Uploads only while RaceTracker.IsRaceSession(true, true, true) accepts the session.
			// Otherwise notInHotlap lets the caller skip the failure log.
			if (raceTracker?.IsRaceSession(true, true, true) != true) {
				Log.f("Not in hotlap mode.");
				notInHotlap = true;
				retry = false;
				return false;
			}
			string ghostPath = GetGhostCarPath(response.TrackAndCar4, response.Label);
			if (StringHelper.A(ghostPath)) {
				retry = false;
				return false;
			}
			// A missing base GhostCar folder is final. A missing track folder or file may still
			// appear once the simulator writes it, so both ask for a retry.
			if (!FileSystem.FileExists(ghostPath)) {
				if (!FileSystem.DirectoryExists(GetGhostCarFolder())) {
					Log.h("No AC ghost carfolder");
					retry = false;
					return false;
				}
				if (!FileSystem.DirectoryExists(GetGhostCarTrackFolder(response.TrackAndCar4.TrackId))) {
					Log.D("No ghost car track folder [" + response.TrackAndCar4.TrackId + "].");
					retry = true;
					return false;
				}
				Log.D($"No file [{response.TrackAndCar4}].");
				retry = true;
				return false;
			}
			Log.B($"Found ghost file for {response.TrackAndCar4}.");
			DateTime? modified = FileSystem.GetLastWriteTimeUtc(ghostPath);
			if (modified == null) {
				Log.h("No file mod time.");
				retry = false;
				return false;
			}
			// Links the file to the submitted lap by time. When MathHelper.A of the gap between
			// the submit time and the file's write time exceeds 45 seconds, the file is taken to
			// be some other ghost and the attempt is retried.
			TimeSpan difference = submittedAt.Value - modified.Value;
			Log.B("Time compared to last submitted time: " + ao.A(difference) + ".");
			if (MathHelper.A((float)difference.TotalSeconds) > 45) {
				Log.B("Ghost car was NOT created around the same time as the last submitted lap.");
				retry = true;
				return false;
			}
			Log.B("Ghost car was created around the same time as the last submitted lap.");
			// From here on retry stays false. A matching file was found, so an empty read or a
			// failed upload is final.
			retry = false;
			byte[] data = FileSystem.ReadAllBytes(ghostPath);
			if (ArrayHelper.A(data)) {
				return false;
			}
			if (!SubmitGhostCarData(response, data)) {
				return false;
			}
			Log.B("Sent ghost car data.");
			return true;
		}

		/// <summary>
		/// Writes downloaded ghost data to the path used for the current session name, track and
		/// car. An existing file is first moved to a .bak copy, replacing any older backup. When
		/// ReplayFile.SerializeWithName returns data that carries the session name, that data is
		/// written; otherwise the raw bytes are written.
		/// </summary>
		private bool SaveGhostCar(Protocol.LapData lapData, byte[] data) {
			if (lapData == null) {
				Log.K();
				return false;
			}
			if (ArrayHelper.A(data)) {
				Log.n();
				return false;
			}
			if (raceTracker == null) {
				Log.R();
				return false;
			}
			// The path uses the live session name and tracker track info, not anything inside
			// lapData, which is only null-checked.
			string ghostPath = GetGhostCarPath(raceTracker.GetTrackInfo(), raceTracker.GetSessionName());
			if (ghostPath == null) {
				return false;
			}
			if (FileSystem.FileExists(ghostPath)) {
				string backupPath = ghostPath + ".bak";
				FileSystem.DeleteFileIfExists(backupPath);
				FileSystem.MoveFile(ghostPath, backupPath);
			}
			byte[] namedData = ReplayFile.SerializeWithName(data, raceTracker.GetSessionName());
			if (namedData != null) {
				if (!FileSystem.WriteAllBytes(ghostPath, namedData)) {
					return false;
				}
			} else {
				if (!FileSystem.WriteAllBytes(ghostPath, data)) {
					return false;
				}
			}
			Log.B("Wrote to: " + ghostPath);
			return true;
		}

		/// <summary>
		/// Removes the ghost file for the current session name, track and car. With moveAway the
		/// file is renamed to .startup, replacing any older one; otherwise it is deleted. Either
		/// way success is confirmed by checking that the original path is gone. A missing file
		/// returns false.
		/// </summary>
		private bool RemoveGhostCar(bool moveAway) {
			if (raceTracker == null) {
				Log.R();
				return false;
			}
			string ghostPath = GetGhostCarPath(raceTracker.GetTrackInfo(), raceTracker.GetSessionName());
			if (ghostPath == null) {
				return false;
			}
			if (!FileSystem.FileExists(ghostPath)) {
				Log.B("No ghost car found.");
				return false;
			}
			if (moveAway) {
				string startupPath = ghostPath + ".startup";
				FileSystem.DeleteFileIfExists(startupPath);
				FileSystem.MoveFile(ghostPath, startupPath);
				if (FileSystem.FileExists(ghostPath)) {
					Log.h("Could not move the ghost car.");
					return false;
				}
				Log.B("Moved ghost car ok.");
			} else {
				if (!FileSystem.DeleteFile(ghostPath)) {
					return false;
				}
				if (FileSystem.FileExists(ghostPath)) {
					Log.h("Ghost car file still exists.");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Builds
		/// ...\GhostCar\&lt;track&gt;\GHOST_CAR_&lt;driver&gt;_&lt;car&gt;[_&lt;layout&gt;].ghost.
		/// Example: track "monza", car "car_a", layout "short" and driver "Driver" give
		/// ...\GhostCar\monza\GHOST_CAR_Driver_car_a_short.ghost. The layout part is added only
		/// when StringHelper.a accepts it, and an invalid track and car give null.
		/// </summary>
		internal string GetGhostCarPath(TrackAndCar trackCar, string driverName) {
			if (trackCar?.IsValid() != true) {
				Log.K();
				return null;
			}
			string trackFolder = GetGhostCarTrackFolder(trackCar.TrackId);
			if (trackFolder == null) {
				return null;
			}
			string path = trackFolder + @"\GHOST_CAR_";
			path += driverName + "_" + trackCar.CarId;
			if (StringHelper.a(trackCar.TrackLayout)) {
				path += "_" + trackCar.TrackLayout;
			}
			path += ".ghost";
			return path;
		}

		private string GetGhostCarTrackFolder(string trackName) {
			return GetGhostCarFolder() + @"\" + trackName;
		}

		/// <summary>
		/// Ghost files live in a GhostCar folder inside the simulator's Documents folder. The
		/// result is null when that folder is not found.
		/// </summary>
		private string GetGhostCarFolder() {
			string acFolder = GetAssettoCorsaFolder();
			if (acFolder == null) {
				return null;
			}
			return acFolder + @"\GhostCar";
		}

		/// <summary>
		/// Called from Update once an exit is pending. It needs the setups permission and either a
		/// submitted lap (lap mode) or the tracker's IsResultNotPosted check (race mode) to pick
		/// the track and car. It then polls every 200 ms until exitAt for the car's
		/// generic\last.ini to have been written within the last 5 seconds, and uploads the parsed
		/// setup. This blocks Update for up to the 3-second exit delay.
		/// </summary>
		private bool SendLastSetup() {
			if (localServer == null) {
				Log.R();
				return false;
			}
			if (!allOk || !ready) {
				Log.k();
				return false;
			}
			if (LocalSettings == null || !LocalSettings.HaveSetupsPermission) {
				Log.f("No setups permission.");
				return false;
			}
			TrackAndCar trackCar = null;
			// In lap mode the track and car come from the best-position submit reply, and in race
			// mode from the live tracker.
			if (raceMode == null) {
				if (bestPosition == null) {
					Log.B("Not submitted.");
					return false;
				}
				trackCar = bestSubmitResponse?.TrackAndCar4;
			} else {
				if (raceTracker?.IsResultNotPosted() != true) {
					Log.B("Results not submitted.");
					return false;
				}
				trackCar = raceTracker.GetTrackInfo();
			}
			if (trackCar?.IsValid() != true) {
				Log.M();
				return false;
			}
			string carName = trackCar.CarId;
			string acFolder = GetAssettoCorsaFolder();
			if (acFolder == null) {
				return false;
			}
			string setupsFolder = acFolder + @"\setups";
			string carFolder = setupsFolder + @"\" + carName;
			string genericFolder = carFolder + @"\generic";
			string lastSetupPath = genericFolder + @"\last.ini";
			// Works out which folder level is missing for the log line. Any missing level ends the
			// upload.
			if (!FileSystem.FileExists(lastSetupPath)) {
				if (!FileSystem.DirectoryExists(setupsFolder)) {
					Log.h("No AC setups folder");
				} else if (!FileSystem.DirectoryExists(carFolder)) {
					Log.h("No car folder [" + carName + "].");
				} else if (!FileSystem.DirectoryExists(genericFolder)) {
					Log.h("No car generic folder [" + carName + "].");
				} else {
					Log.h("No file [" + carName + "].");
				}
				return false;
			}
			Log.B("Found setup file for car " + carName + ".");
			bool modifiedRecently = false;
			// exitAt is always set here, because Update calls this only after OnExit. Example: a
			// file written 2 s ago breaks out on the first pass, while an 8-s-old file keeps the
			// loop polling until the deadline and then the upload is given up.
			while (DateTime.UtcNow < exitAt.Value) {
				DateTime? modified = FileSystem.GetLastWriteTimeUtc(lastSetupPath);
				if (modified == null) {
					Log.h("No file mod time.");
					return false;
				}
				TimeSpan age = DateTime.UtcNow - modified.Value;
				Log.B("Modified: " + ao.A(age) + " ago.");
				if (age.TotalSeconds < 5) {
					Log.B("Setup file has just been modified.");
					modifiedRecently = true;
					break;
				}
				Thread.Sleep(200);
			}
			if (!modifiedRecently) {
				Log.B("Setup file was not modified.");
				return false;
			}
			// The setup is parsed only after the write-time check, so a stale last.ini is never
			// sent.
			CarSetupFile.CarSetup setup = CarSetupFile.ParseText(lastSetupPath);
			if (setup == null) {
				Log.h("No car setup found.");
				return false;
			}
			if (!SubmitSetupData(trackCar, bestPosition, setup)) {
				Log.h("Could not send car setup data.");
				return false;
			}
			Log.B("Sent setup data OK.");
			return true;
		}

		/// <summary>
		/// Saves a downloaded setup into the car's folder for the current track. A lap setup is
		/// named "SaT &lt;lap ms&gt;ms &lt;yyyy&gt;-&lt;MM&gt;-&lt;dd&gt;.ini" from the lap time
		/// and session date. A race setup is named "SaT Race AI &lt;percent&gt;
		/// P&lt;priority&gt;.ini". Any existing file with that name is deleted first, so the new
		/// one replaces it.
		/// </summary>
		private bool SaveSetup(Protocol.SetupSelection selection) {
			if (selection?.Lap == null && selection.Percent == 0) {
				Log.K();
				return false;
			}
			if (selection.Setup == null) {
				Log.n();
				return false;
			}
			if (raceTracker == null) {
				Log.R();
				return false;
			}
			string trackName = raceTracker.GetTrackName();
			string carName = raceTracker.GetCarModel();
			if (StringHelper.A(trackName) || StringHelper.A(carName)) {
				Log.h("No track or car name");
				return false;
			}
			string setupFolder = GetSetupFolder(carName, trackName);
			if (StringHelper.A(setupFolder)) {
				return false;
			}
			string path = setupFolder + @"\";
			if (selection.Lap != null) {
				Protocol.LapRecord lap = selection.Lap;
				path += string.Format("SaT {0}ms {1}-{2:D2}-{3:D2}", lap.LapTime, lap.Session.Date.Year, lap.Session.Date.Month, lap.Session.Date.Day);
				path += ".ini";
			} else {
				path += string.Format("SaT Race AI {0} P{1}", selection.Percent, selection.Priority);
				path += ".ini";
			}
			FileSystem.DeleteFileIfExists(path);
			if (!CarSetupFile.SaveFile(carName, path, selection.Setup)) {
				return false;
			}
			Log.B("Wrote to: " + path);
			return true;
		}

		/// <summary>
		/// Returns ...\setups\&lt;car&gt;\&lt;track&gt; only when that folder already exists. No
		/// folder is created here, and the log names the first missing level.
		/// </summary>
		private string GetSetupFolder(string carName, string trackName) {
			string acFolder = GetAssettoCorsaFolder();
			if (acFolder == null) {
				return null;
			}
			string setupsFolder = acFolder + @"\setups";
			string carFolder = setupsFolder + @"\" + carName;
			string trackFolder = carFolder + @"\" + trackName;
			if (!FileSystem.DirectoryExists(trackFolder)) {
				if (!FileSystem.DirectoryExists(setupsFolder)) {
					Log.h("No AC setups folder");
				} else if (!FileSystem.DirectoryExists(carFolder)) {
					Log.h("No car folder [" + carName + "].");
				} else {
					Log.h("No setup folder[" + carName + ", " + trackName + "].");
				}
				return null;
			}
			return trackFolder;
		}

		/// <summary>
		/// Sends the result for the current race event. It needs race mode and an AI level. If the
		/// tracker reports autopilot use, it returns false with autoPilotUsed set and no error
		/// text. Failures are reported in this order: server error, no connection, no reply, then a
		/// note in the reply. The out values are only filled from a reply without a note.
		/// </summary>
		public bool SubmitRaceResult(bool abandoned, out int attempts, out bool autoDrive, out bool upgraded, out int totalPositions, out int position, out bool autoPilotUsed, out string error) {
			attempts = -1;
			autoDrive = false;
			upgraded = false;
			totalPositions = -1;
			position = -1;
			autoPilotUsed = false;
			if (raceMode == null) {
				Log.Q();
				error = "Not valid";
				return false;
			}
			int? aiLevel = raceTracker.GetAiLevel(true);
			if (aiLevel == null) {
				error = "Bad AIL";
				return false;
			}
			if (raceTracker.IsAutoPilotUsed()) {
				error = null;
				autoPilotUsed = true;
				return false;
			}
			// Field mapping: Index carries the app version, Tier and SetupId2 the event tier and
			// id, Type the race mode, Note the race driver name, Serial the user id and Percent
			// the AI level.
			var record = new Protocol.AttemptRecord {
				Index = AppVersion3, Tier = channelState, SetupId2 = eventId, Type = raceMode.Value, TrackAndCar9 = raceTracker.GetTrackInfo(), Note = raceDriverName, Serial = GetSteamId(), Percent = (byte)aiLevel.Value
			};
			// An abandoned race is sent with no position, zero damage, slow time, total time and
			// best lap, and without the assists check.
			if (!abandoned) {
				record.Position = raceTracker.GetPosition();
			} else {
				record.Position = null;
			}
			// Duration carries the damage score, Sector3Time the slow time, Sector1Time the total
			// race time and Sector2Time the best lap.
			record.Duration = abandoned ? 0 : raceTracker.GetDamageScore();
			record.Sector3Time = abandoned ? 0 : raceTracker.GetSlowTimeMs();
			record.Sector1Time = abandoned ? 0 : raceTracker.GetTotalRaceTime();
			record.Sector2Time = abandoned ? 0 : raceTracker.GetBestLapTime();
			if (!abandoned) {
				record.Flags = raceTracker?.BuildAssistsState();
				if (record.Flags == null) {
					Log.h("No assists.");
					error = "No Assists";
					return false;
				}
			}
			if (DebugLevel >= 1) {
				Log.B("Sending race result: " + record);
			}
			var result = SendRequest<Protocol.AttemptRecord, Protocol.AttemptResult>(Protocol.ModelCode.Code34, record, Protocol.ModelCode.Code35, out error, out bool noConnection, false);
			if (StringHelper.a(error)) {
				Log.h("Error from server: " + error);
				return false;
			}
			if (noConnection) {
				Log.h("No connection.");
				error = "No connection";
				return false;
			}
			if (result == null) {
				Log.h("No response.");
				error = "No response";
				return false;
			}
			if (DebugLevel >= 1) {
				Log.B("Got race result response: " + result);
			}
			if (StringHelper.a(result.Note)) {
				Log.h($"Failed to add race result: {result.Note}.");
				error = result.Note;
				return false;
			}
			attempts = result.Attempts2;
			autoDrive = result.IsAutoDrive;
			upgraded = result.IsUpgrade;
			totalPositions = result.TotalPositions;
			position = result.Position;
			return true;
		}

		/// <summary>
		/// True only after an accepted init has set a race mode.
		/// </summary>
		public bool IsRaceActive() {
			if (raceMode == null) {
				Log.Q();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Handles one read from the local client per call. It returns false, which makes
		/// ProcessUpdate set mustExit, on a lost client, a ping timeout, a read error or a read
		/// that does not end in '|'. A read may hold several '|'-separated messages. Each non-empty
		/// one is dispatched, and any non-empty reply is sent back at once.
		/// </summary>
		public bool ProcessLocalMessages() {
			if (!localServer.IsConnected()) {
				Log.h("Client is not connected.");
				return false;
			}
			// Ping watchdog. The first call arms a 20 s deadline. Once it passes, the client is
			// asked once with PONG_NEED and given 4 more seconds, and OnPing clears both. Example:
			// with the last ping at 0 s, PONG_NEED goes out just after 20 s and failure comes at
			// about 24 s if no ping arrives.
			if (pingDueAt == null) {
				pingDueAt = DateTime.UtcNow.AddSeconds(PingTimeoutSeconds);
			} else if (DateTime.UtcNow > pingDueAt) {
				if (pingRequestedUntil == null) {
					Log.h("Asking for a ping.");
					pingRequestedUntil = DateTime.UtcNow.AddSeconds(4);
					localServer.SendText("PONG_NEED", true);
					return true;
				}
				if (DateTime.UtcNow > pingRequestedUntil) {
					Log.h("No pings received for a while.");
					return false;
				}
			}
			int received = localServer.Receive(receiveBuffer, ReceiveBufferSize);
			if (received < 0) {
				Log.h("Problem getting data from local server.");
				return false;
			}
			// Zero bytes means nothing arrived in this pass and is not an error.
			if (received == 0) {
				return true;
			}
			// The final byte must be the divider, and it is dropped before decoding. Example: a
			// read of "A|B|" decodes to "A|B" and yields the parts A and B.
			if (received < 2 || receiveBuffer[received - 1] != '|') {
				Log.h("No end divider.");
				return false;
			}
			string text = JsonStore.Utf8BytesToStringRange(receiveBuffer, 0, received - 1, false);
			if (StringHelper.A(text)) {
				return false;
			}
			string[] parts;
			if (text.Contains("|")) {
				parts = text.Split('|');
			} else {
				parts = new[] { text };
			}
			foreach (string part in parts) {
				// Parts that are empty or start with a NUL character are skipped.
				if (part.Length > 0 && part[0] != '\0') {
					string response = LocalMessagesProcessIncomingData(part, HandleLocalMessage);
					if (!StringHelper.A(response)) {
						// PONG_OK replies stay out of the log even at debug level 1.
						if (DebugLevel >= 1 && !response.Contains("PONG_OK")) {
							Log.B("Returning: " + response);
						}
						localServer.SendText(response, true);
					}
				} else {
					Log.g("Empty text.");
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the id read during Initialize. 0 means none was found.
		/// </summary>
		internal ulong GetSteamId() {
			if (steamId != 0) {
				return steamId;
			}
			Log.h("No steam id.");
			return 0;
		}

		/// <summary>
		/// Reads the active user value that the Steam client keeps under the current user's
		/// registry hive. Only a DWORD value, boxed as int, is accepted. Every failure, including
		/// an exception, returns 0, which Initialize treats as fatal.
		/// </summary>
		private ulong ReadSteamId() {
			const string keyPath = @"SOFTWARE\Valve\Steam\ActiveProcess";
			const string valueName = "ActiveUser";

			try {
				using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
				if (key == null) {
					Log.h("Key not found.");
					return 0;
				}
				object value = key.GetValue(valueName);
				if (value == null) {
					Log.h("Value not found.");
					return 0;
				}
				if (value.GetType() != typeof(int)) {
					Log.h("Type is: " + value.GetType());
					return 0;
				}
				return (ulong)(int)value;
			} catch (Exception ex) {
				Log.A(ex);
				return 0;
			}
		}

		/// <summary>
		/// Runs the base track and car lists against the content folder. Names that pass the folder
		/// check are logged only when verbose is true.
		/// </summary>
		private void LogBaseContent(bool verbose = false) {
			LogBaseTracks(verbose);
			LogBaseCars(verbose);
		}

		private void LogBaseTracks(bool verbose = false) {
			Tracks.TrackEntry[] tracks = Tracks.BaseTracks;
			if (verbose) {
				Log.b($"{ArrayHelper.B(tracks)} base tracks.");
			}
			foreach (Tracks.TrackEntry track in tracks) {
				if (Tracks.A(track, GetContentFolder())) {
					if (verbose) {
						Log.b("   " + aH.A(track.gS, 28, true, true));
					}
				}
			}
		}

		private void LogBaseCars(bool verbose = false) {
			CarRegistry.Car[] cars = CarRegistry.BaseCars;
			if (verbose) {
				Log.b($"{ArrayHelper.B(cars)} base cars.");
			}
			foreach (CarRegistry.Car car in cars) {
				if (CarRegistry.ValidateCarFolder(car, GetContentFolder())) {
					if (verbose) {
						Log.b("   " + aH.A(car.DisplayName, 28, true, true));
					}
				}
			}
		}

		internal bool IsLocalClientConnected() {
			return localServer?.IsConnected() == true;
		}

		/// <summary>
		/// Sends one request to the remote server and reads its reply. Every code except Code5, the
		/// init request, needs allOk, ready and a tracker that allows the code in the current mode.
		/// noConnection is true only when connecting fails. A reply id of 3 is parsed as a server
		/// ErrorMessage, whose text goes to error. With a null responseCode no reply is parsed, and
		/// a new empty TResponse signals success. When disconnect is true, the link is closed on
		/// every path after a successful connect.
		/// </summary>
		public TResponse SendRequest<TRequest, TResponse>(Protocol.ModelCode code, TRequest request, Protocol.ModelCode? responseCode, out string error, bool disconnect, out bool noConnection, bool noWait = false) where TRequest : class, new() where TResponse : class, new() {
			error = null;
			if (code != Protocol.ModelCode.Code5) {
				if (!allOk) {
					Log.h("All is not ok.");
					noConnection = false;
					return null;
				}
				if (!ready) {
					Log.D("Not ready yet.");
					noConnection = false;
					return null;
				}
				// AllowedInRace(code) lists the lap submit, setup and ghost car codes that must be
				// refused while racing.
				if (raceTracker?.CanRunRace(AllowedInRace(code), false, true) != true) {
					Log.D("Mode is not supported.");
					noConnection = false;
					return null;
				}
			}

			if (!EnsureConnected()) {
				noConnection = true;
				return null;
			}
			noConnection = false;
			if (request == null) {
				Log.K();
				if (disconnect) {
					DisconnectClient();
				}
				return null;
			}
			MessageServer.ServerMessage reply = webClient.SendContainerObject((byte)code, request, true, false, noWait, responseCode != null);
			if (reply == null) {
				Log.h("No result from message " + code + ".");
				if (disconnect) {
					DisconnectClient();
				}
				return null;
			}
			if (responseCode == null) {
				if (disconnect) {
					DisconnectClient();
				}
				return new TResponse();
			}
			// A reply with an unexpected id is a failure unless it is the error message id 3,
			// whose text is returned through error.
			if (reply.MessageId2 != (byte)responseCode.Value) {
				if (reply.MessageId2 == 3) {
					Protocol.ErrorMessage errorMessage = SocketConnection.ParseResult<Protocol.ErrorMessage>(reply);
					if (errorMessage == null) {
						Log.h($"Bad error message back from message {code}.");
						if (disconnect) {
							DisconnectClient();
						}
						return null;
					}
					error = errorMessage.Message;
					if (disconnect) {
						DisconnectClient();
					}
					return null;
				}
				Log.h($"Got message {reply.MessageId2} not {responseCode} ({(byte)responseCode.Value}) back from message {code}.");
				if (disconnect) {
					DisconnectClient();
				}
				return null;
			}
			TResponse response = SocketConnection.ParseResult<TResponse>(reply);
			if (response == null) {
				Log.h($"Bad result back from message {code}.");
				if (disconnect) {
					DisconnectClient();
				}
				return null;
			}
			if (disconnect) {
				DisconnectClient();
			}
			return response;
		}

		/// <summary>
		/// Overload that always disconnects after the exchange, which the request methods in this
		/// class use except RequestInit.
		/// </summary>
		public TResponse SendRequest<TRequest, TResponse>(Protocol.ModelCode code, TRequest request, Protocol.ModelCode? responseCode, out string error, out bool noConnection, bool noWait = false) where TRequest : class, new() where TResponse : class, new() {
			return SendRequest<TRequest, TResponse>(code, request, responseCode, out error, true, out noConnection, noWait);
		}

		/// <summary>
		/// Reuses a live connection. Otherwise it creates the client object on first use and
		/// connects it. A failed connect drops the client object, so the next call starts fresh.
		/// </summary>
		private bool EnsureConnected() {
			if (webClient != null) {
				if (webClient.IsConnected()) {
					return true;
				}
				Log.f("Need to connect again.");
			} else {
				string host = "lapboard.example";
				webClient = new SocketConnection(true, host, 7940, "YOUR_SERVER_KEY", true, PingTimeoutSeconds);
			}
			if (DebugLevel >= 2) {
				Log.B("Connecting client...");
			}
			if (!webClient.Connect(out string error, false, DebugLevel >= 2)) {
				Log.h("Connect error: " + error);
				webClient = null;
				return false;
			}
			if (DebugLevel >= 2) {
				Log.B("Client connected ok.");
			}
			return true;
		}

		/// <summary>
		/// Closes and forgets the server connection. It does nothing when no connection exists.
		/// </summary>
		private void DisconnectClient() {
			if (webClient == null) {
				return;
			}
			if (DebugLevel >= 2) {
				Log.B("Disconnecting client...");
			}
			webClient.Disconnect();
			webClient = null;
			if (DebugLevel >= 1) {
				Log.B("Disconnected client OK.");
			}
		}

		/// <summary>
		/// Server codes refused during a race: codes 9 to 13 and 23 to 26, which cover the lap
		/// submit, setup and ghost car traffic in this class. Every other code, including race
		/// results, is allowed.
		/// </summary>
		private static bool AllowedInRace(Protocol.ModelCode code) {
			switch (code) {
			case Protocol.ModelCode.Code10:
				return false;
			case Protocol.ModelCode.Code9:
				return false;
			case Protocol.ModelCode.Code11:
				return false;
			case Protocol.ModelCode.Code12:
				return false;
			case Protocol.ModelCode.Code13:
				return false;
			case Protocol.ModelCode.Code23:
				return false;
			case Protocol.ModelCode.Code24:
				return false;
			case Protocol.ModelCode.Code25:
				return false;
			case Protocol.ModelCode.Code26:
				return false;
			default:
				return true;
			}
		}

		/// <summary>
		/// Builds the init request from the app version, user id, track and car, with
		/// RaceTracker.IsHotlapSession in IsRace. It is sent as Code5, which SendRequest lets
		/// through before ready, and it is disconnected afterwards.
		/// </summary>
		public Protocol.ReplayDetails RequestInit(out string error, out bool noConnection) {
			var summary = new Protocol.RaceSummary {
				AppVersion2 = AppVersion3, SteamId = GetSteamId(), TrackAndCar6 = raceTracker.GetTrackInfo(), IsRace = raceTracker.IsHotlapSession(false, false, false)
			};
			if (DebugLevel >= 1) {
				Log.B($"Sending: {summary}.");
			}
			return SendRequest<Protocol.RaceSummary, Protocol.ReplayDetails>(Protocol.ModelCode.Code5, summary, Protocol.ModelCode.Code6, out error, true, out noConnection, false);
		}

		/// <summary>
		/// Turns a local times request into a server LapEntry, sends it and turns the reply into a
		/// TIMES_ message. Failures come back as ERROR_ strings: the server's error text first,
		/// then no connection, then no reply.
		/// </summary>
		public string RequestTimes(GetTimesLocalMessage request) {
			if (request == null) {
				Log.K();
				return "ERROR_IE_GT_BP";
			}
			var lapEntry = new Protocol.LapEntry {
				Index = AppVersion3, Phase = (Protocol.LapPhase)(byte)request.ViewNum, Sequence = request.SubViewNum, IsBegin = request.BaseNotExt, TrackAndCar7 = new TrackAndCar(request.TrackName, request.TrackConfig, request.CarName), Value = GetSteamId(), IsActive = request.WantCompNum, Tier = channelState, Identifier = eventId
			};
			if (DebugLevel >= 1) {
				Log.B($"Sending: {lapEntry}.");
			}
			Protocol.LapSummary summary = SendRequest<Protocol.LapEntry, Protocol.LapSummary>(Protocol.ModelCode.Code7, lapEntry, Protocol.ModelCode.Code8, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_WTGT_NO_CONNECTION";
			}
			if (summary == null) {
				return "ERROR_WTGT_SEND_FAILED";
			}
			return ProcessGetTimesResponse(summary);
		}

		/// <summary>
		/// Same flow as RequestTimes for standings. The comp type is passed through byte into
		/// PacketFormat, and the reply becomes a STANDINGS_ message.
		/// </summary>
		public string RequestStandings(GetStandingsLocalMessage request) {
			if (request == null) {
				Log.K();
				return "ERROR_IE_GS_BP";
			}
			var message = new Protocol.GetCompStandingsMessage {
				AppVersion = AppVersion3,
				CompType = (PacketFormat)(byte)request.CompType,
				SingleOnly = request.SingleOnly,
				CurrentOnly = request.CurrentOnly,
				DriverSteamID = GetSteamId(),
				MaxNumberToReturn = request.MaxNumberToReturn <= 0 ? null : (int?)request.MaxNumberToReturn
			};
			if (DebugLevel >= 1) {
				Log.B($"Sending: {message}.");
			}
			Protocol.CompStandingsMessage standings = SendRequest<Protocol.GetCompStandingsMessage, Protocol.CompStandingsMessage>(Protocol.ModelCode.Code17, message, Protocol.ModelCode.Code19, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_WTGS_NO_CONNECTION";
			}
			if (standings == null) {
				return "ERROR_WTGS_SEND_FAILED";
			}
			return ProcessStandingsResponse(standings);
		}

		/// <summary>
		/// Sends a checked lap to the server with display names from local content, the event
		/// context and the current assists state. A missing assists state returns ERROR_NO_ASSISTS
		/// without contacting the server. The lap time LT1 travels in the Position field.
		/// </summary>
		public string SubmitLapTime(SubmitLapTimeLocalMessage request, string trackFullName, string carFullName) {
			if (request == null) {
				Log.K();
				return "ERROR_WTST_BP";
			}
			var entry = new Protocol.SessionEntry {
				Revision = AppVersion3,
				TrackAndCar3 = new TrackAndCar(request.TN, request.TC, request.CN),
				Author = request.DN,
				Version = GetSteamId(),
				Position = request.LT1,
				Title = trackFullName,
				Description = carFullName,
				Phase = (Protocol.LapPhase)(byte)request.VN,
				Count = request.SVN,
				IsEnabled = request.BNE,
				Level = channelState,
				Number = eventId
			};
			entry.Flags = raceTracker?.BuildAssistsState();
			if (entry.Flags == null) {
				return "ERROR_NO_ASSISTS";
			}
			if (DebugLevel >= 1) {
				Log.B("Sending: " + entry);
			}
			Protocol.SetupChange response = SendRequest<Protocol.SessionEntry, Protocol.SetupChange>(Protocol.ModelCode.Code9, entry, Protocol.ModelCode.Code10, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_WTST_NO_CONNECTION";
			}
			if (response == null) {
				return "ERROR_WTST_SEND_FAILED";
			}
			return ProcessLapSubmitResponse(response);
		}

		/// <summary>
		/// Uploads a parsed setup with the track and car, best position, event context and AI
		/// level. A server error is only logged, and success depends on getting an OK reply.
		/// </summary>
		public bool SubmitSetupData(TrackAndCar trackCar, int? position, CarSetupFile.CarSetup setup) {
			if (trackCar == null || setup == null) {
				Log.K();
				return false;
			}
			var record = new Protocol.LapSetupRecord(trackCar, GetSteamId(), position, setup, channelState, eventId, raceTracker.GetAiLevel(false));
			if (DebugLevel >= 1) {
				Log.B($"Sending setup data: {record}.");
			}
			Protocol.OkMessage ok = SendRequest<Protocol.LapSetupRecord, Protocol.OkMessage>(Protocol.ModelCode.Code11, record, Protocol.ModelCode.Code2, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				Log.I($"WTSSDS: {error}");
			}
			if (ok == null) {
				return false;
			}
			Log.B("WT5");
			return true;
		}

		/// <summary>
		/// Uploads ghost data with no response code and noWait set, so no reply is parsed. A server
		/// error text or a null result returns false.
		/// </summary>
		public bool SubmitGhostCarData(Protocol.SetupChange response, byte[] data) {
			if (response == null || ArrayHelper.A(data)) {
				Log.K();
				return false;
			}
			var file = new Protocol.SetupFile(response, data);
			if (DebugLevel >= 1) {
				Log.B($"Sending ghost car data: {file}.");
			}
			Protocol.OkMessage ok = SendRequest<Protocol.SetupFile, Protocol.OkMessage>(Protocol.ModelCode.Code23, file, null, out string error, out bool noConnection, true);
			if (StringHelper.a(error)) {
				Log.I($"WTSGCDS: {error}");
				return false;
			}
			if (ok == null) {
				return false;
			}
			if (DebugLevel >= 1) {
				Log.B("Finished sending ghost car.");
			}
			return true;
		}

		/// <summary>
		/// Asks the server for a setup for the live track and car, either for a lap row or for a
		/// setup id, and saves any returned setup through ProcessSetupDataResponse.
		/// </summary>
		public string RequestSetupData(WantSetupDataLocalMessage request) {
			if (request == null || request.LapTimeEntry == null && request.CarSetupId == 0) {
				Log.K();
				return "ERROR_SWSD_BP";
			}
			var info = new Protocol.TrackLapInfo {
				TrackName = raceTracker.GetTrackName(), TrackConfig = raceTracker.GetTrackConfig(), CarName2 = raceTracker.GetCarModel(), Phase = (Protocol.LapPhase)(byte)request.ViewNum, Id2 = GetSteamId(), CarSetupId = request.CarSetupId
			};
			if (request.LapTimeEntry != null) {
				// The lap row is rebuilt as a LapRecord, its date number passed through
				// SessionAttempt.A and both trailing flags false.
				info.Lap = new Protocol.LapRecord(request.LapTimeEntry.Pos, request.LapTimeEntry.SteamId, request.LapTimeEntry.Name, request.LapTimeEntry.CountryCode, request.LapTimeEntry.LapTime, SessionAttempt.A(request.LapTimeEntry.DateNumber), false, false);
			}
			if (DebugLevel >= 1) {
				Log.B("Sending: " + info);
			}
			Protocol.SetupSelection selection = SendRequest<Protocol.TrackLapInfo, Protocol.SetupSelection>(Protocol.ModelCode.Code12, info, Protocol.ModelCode.Code13, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_SWSD_NO_CONNECTION";
			}
			if (selection == null) {
				return "ERROR_SWSD_SEND_FAILED";
			}
			return ProcessSetupDataResponse(selection);
		}

		/// <summary>
		/// Asks the server for a lap's ghost data for the live track and car.
		/// ProcessGhostCarDataResponse saves it and builds the GCDR_ reply.
		/// </summary>
		public string RequestGhostCarData(WantGhostCarDataLocalMessage request) {
			if (request?.LapTimeEntry == null) {
				Log.K();
				return "ERROR_SWGCD_BP";
			}
			var header = new Protocol.LapHeader {
				TrackName = raceTracker.GetTrackName(), TrackConfig = raceTracker.GetTrackConfig(), CarName3 = raceTracker.GetCarModel(), Phase = (Protocol.LapPhase)(byte)request.ViewNum, Id3 = GetSteamId(), Lap = new Protocol.LapRecord(request.LapTimeEntry.Pos, request.LapTimeEntry.SteamId, request.LapTimeEntry.Name, request.LapTimeEntry.CountryCode, request.LapTimeEntry.LapTime, SessionAttempt.A(request.LapTimeEntry.DateNumber), false, false)
			};
			if (DebugLevel >= 1) {
				Log.B("Sending: " + header);
			}
			Protocol.LapData lapData = SendRequest<Protocol.LapHeader, Protocol.LapData>(Protocol.ModelCode.Code25, header, Protocol.ModelCode.Code26, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_SWGCD_NO_CONNECTION";
			}
			if (lapData == null) {
				return "ERROR_SWGCD_SEND_FAILED";
			}
			return ProcessGhostCarDataResponse(lapData);
		}

		/// <summary>
		/// Asks for the current event's race results. ForAiLevel is set only for AI-level requests,
		/// and ProcessRaceResultsResponse picks the cache slot by that field.
		/// </summary>
		public string RequestRaceResults(GetTimesLocalMessage request) {
			if (request == null) {
				Log.K();
				return "ERROR_IE_GRR_BP";
			}
			var message = new Protocol.GetRaceResultsMessage {
				AppVersion = AppVersion3,
				DriverSteamId = GetSteamId(),
				RaceEventId = eventId,
				ForAiLevel = request.RaceAiLevelOnly ? raceTracker.GetAiLevel(true) : null
			};
			if (DebugLevel >= 1) {
				Log.B($"Sending: {message}.");
			}
			Protocol.RaceResultsMessage results = SendRequest<Protocol.GetRaceResultsMessage, Protocol.RaceResultsMessage>(Protocol.ModelCode.Code36, message, Protocol.ModelCode.Code37, out string error, out bool noConnection);
			if (StringHelper.a(error)) {
				return "ERROR_" + error;
			}
			if (noConnection) {
				return "ERROR_WTGRR_NO_CONNECTION";
			}
			if (results == null) {
				return "ERROR_WTGRR_SEND_FAILED";
			}
			return ProcessRaceResultsResponse(results);
		}

		/// <summary>
		/// Drops both cached race result sets, so the next request goes to the server.
		/// </summary>
		internal void ClearSavedRaceResults() {
			if (DebugLevel >= 1) {
				Log.B("Removing saved race results.");
			}
			savedRaceResults = null;
			savedAiRaceResults = null;
		}

		/// <summary>
		/// Filters a cue by mode and settings, then plays it. In lap mode the user's switches
		/// apply. In race mode lap invalid, not added and same-time cues are never played, and the
		/// two race switches can mute lap time or race submit cues. Returns true when a cue is
		/// muted, so false means only that playback failed.
		/// </summary>
		public bool PlaySound(SoundType sound) {
			if (raceMode == null) {
				// With null settings every check here fails, because each compares with == true or
				// == false, so everything plays.
				if (LocalSettings?.SoundsOn == false) {
					return true;
				}
				if (LocalSettings?.PlayInvalidLapSound == false && sound == SoundType.LapInvalid) {
					return true;
				}
				if (LocalSettings?.SoundsOnlyIfImproved == true) {
					if (sound == SoundType.TimeNotAdded || sound == SoundType.TimeSame) {
						return true;
					}
				}
				if (LocalSettings?.SoundsOnlyForHotlaps == true) {
					if (raceTracker?.IsRaceSession(false, false, false) != true) {
						return true;
					}
				}
			} else {
				if (sound == SoundType.LapInvalid || sound == SoundType.TimeNotAdded || sound == SoundType.TimeSame) {
					return true;
				}
				if (LocalSettings?.RaceLapTimesSoundsOn == false) {
					if (sound == SoundType.TimeAdded || sound == SoundType.TimeGood || sound == SoundType.TimeGreat || sound == SoundType.TimeTop) {
						return true;
					}
				}
				if (LocalSettings?.RaceSubmitSoundsOn == false) {
					if (sound == SoundType.RaceNotAdded || sound == SoundType.RaceAdded || sound == SoundType.RaceGreat) {
						return true;
					}
				}
			}
			// The SoundType value indexes the array directly. Example: TimeTop (6) plays
			// TimeTop.wav.
			return PlaySoundFile(soundFiles[(int)sound]);
		}

		private bool PlaySoundFile(string fileName) {
			try {
				SoundPlayer player = new SoundPlayer(GetAppFolder() + "/sounds/" + fileName);
				player.Play();
				return true;
			} catch (FileNotFoundException) {
				Log.h("Sound file not found.");
				return false;
			} catch (Exception ex) {
				Log.A(ex);
				return false;
			}
		}

		/// <summary>
		/// Finds the simulator root by looking for content/cars in the working directory and up to
		/// four parents, then caches and returns the relative prefix. Example: started two levels
		/// below the root, it returns "../..". No match returns null and caches nothing, so the
		/// search repeats on the next call.
		/// </summary>
		internal string GetContentFolder() {
			if (contentFolder != null) {
				return contentFolder;
			}
			string currentDirectory = Directory.GetCurrentDirectory();
			if (FileSystem.DirectoryExists("content/cars")) {
				contentFolder = ".";
			} else if (FileSystem.DirectoryExists("../content/cars")) {
				contentFolder = "..";
			} else if (FileSystem.DirectoryExists("../../content/cars")) {
				contentFolder = "../..";
			} else if (FileSystem.DirectoryExists("../../../content/cars")) {
				contentFolder = "../../..";
			} else if (FileSystem.DirectoryExists("../../../../content/cars")) {
				contentFolder = "../../../..";
			} else {
				Log.h("Unexpected cwd (GF): " + currentDirectory);
				return null;
			}
			return contentFolder;
		}

		/// <summary>
		/// Startup, in order: log setup, the CM_TEST probe, the user id, the local listener and
		/// client, then the tracker. Any failure returns false with exitCode left null, except the
		/// probe, which sets 100.
		/// </summary>
		public bool Initialize(string[] args, out int? exitCode) {
			exitCode = null;
			FileSystem.AllowRelativePaths = true;
			allOk = true;
			ready = false;
			CurrentTime = DateTime.UtcNow;
			string logFolder = FolderPaths.GetLocalAppDataSubPath("SetupsAndTimes");
			if (!FileSystem.DirectoryExists(logFolder)) {
				FileSystem.CreateDirectory(logFolder);
			}
			Log.A(logFolder, "SatExeLogs.txt", true, false, null, true);
			Log.G("SatExe Startup");
			// A first argument matching CM_TEST, as StringHelper.A decides, prints a marker and
			// returns exit code 100 before anything else is set up.
			if (ArrayHelper.B(args) >= 1 && StringHelper.A(args[0], "CM_TEST")) {
				Console.WriteLine("CM> TEST OK.");
				exitCode = 100;
				return false;
			}
			// A missing user id ends startup.
			if (steamId == 0) {
				steamId = ReadSteamId();
				if (steamId == 0) {
					Log.h("No Steam id.");
					return false;
				}
			}
			LogBaseContent(false);
			// Startup fails unless the listener starts and AcceptClient reports a client.
			localServer = new SocketServer(false, false);
			if (!localServer.StartListening(29800, 10)) {
				Log.h("Could not create local server. Exiting.");
				return false;
			}
			if (!localServer.AcceptClient()) {
				Log.h("Local client did not connect. Exiting.");
				return false;
			}
			// The tracker is created only after the client link exists. Startup fails if
			// CheckAcConnected does not succeed.
			raceTracker = new RaceTracker(this, false, 0);
			if (!raceTracker.CheckAcConnected()) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false once mustExit is set or an exit is pending. In the exit case it first runs
		/// SendLastSetup. Pending ghost uploads are tried before that, so a ghost upload can still
		/// happen on the exit pass.
		/// </summary>
		public bool Update() {
			CurrentTime = DateTime.UtcNow;
			if (mustExit) {
				return false;
			}
			TrySendGhostCar();
			if (exitAt != null) {
				SendLastSetup();
				return false;
			}
			ProcessUpdate();
			return true;
		}

		/// <summary>
		/// Called with whether assist data is available. Missing assists or failed checksum
		/// verification sends an INFO_ code and clears allOk. ready is set either way, so the init
		/// handshake still runs, but SendRequest refuses every other code while allOk is false.
		/// </summary>
		internal void CheckBasicData(bool haveAssists) {
			if (!haveAssists) {
				Log.h("No assists data.");
				SendInfo(InfoType.AssistsDataMissing);
				allOk = false;
			}
			if (allOk) {
				if (!ContentInstaller.VerifyChecksums(GetContentFolder(), out bool _)) {
					Log.h("Basic checks failed.");
					SendInfo(InfoType.BasicChecksFailed);
					allOk = false;
				}
			}
			ready = true;
		}

		/// <summary>
		/// Runs once init is accepted. It uses the lock and hide flags and the file lists from the
		/// reply, and reports a failure's InfoType to the client before clearing allOk. It is
		/// skipped when allOk is already false.
		/// </summary>
		private void CheckData() {
			if (allOk && !ContentInstaller.InstallContent(GetContentFolder(), raceTracker.GetTrackInfo(), contentLocked, contentHidden, primaryFiles, secondaryFiles, raceMode != null, out InfoType failure)) {
				Log.h($"Data checks failed ({failure}).");
				SendInfo(failure);
				allOk = false;
			}
		}

		/// <summary>
		/// Reads local messages first, so pings and settings are handled even before init. A failed
		/// read sets mustExit but the rest of this pass still runs.
		/// </summary>
		private void ProcessUpdate() {
			if (!ProcessLocalMessages()) {
				Log.h("Local server is not connected to client anymore.");
				mustExit = true;
			}
			// Before init the tracker is updated and its result ignored. The bridge waits for
			// settings and readiness, then asks the server once the retry time is reached and
			// RaceTracker.IsSessionStable holds.
			if (!initReceived) {
				raceTracker?.Update(false);
				if (LocalSettings == null) {
					Log.b(ref waitLogTime, 1, "Waiting for local settings...");
					return;
				}
				if (!ready) {
					Log.b(ref waitLogTime, 1, "Waiting to be ready...");
					return;
				}
				if (CurrentTime >= nextInitAttempt && raceTracker.IsSessionStable()) {
					Protocol.ReplayDetails init = RequestInit(out string error, out bool noConnection);
					bool initOk = false;
					bool accepted = false;
					if (StringHelper.a(error)) {
						SendResponse("ERROR_" + error);
					} else if (init != null) {
						// File lists from the reply replace the stored ones only when
						// ArrayHelper.a accepts them.
						if (ArrayHelper.a(init.PrimaryItems)) {
							primaryFiles = init.PrimaryItems;
						}
						if (ArrayHelper.a(init.SecondaryItems)) {
							secondaryFiles = init.SecondaryItems;
						}
						string response = ProcessInitMessage(init, noConnection, out accepted);
						if (StringHelper.a(response)) {
							SendResponse(response);
						}
						// An accepted init fixes the event context for the rest of the run:
						// weights key, content flags, tier, event id and race mode. A race mode
						// also enables race tracking.
						if (accepted) {
							raceTracker?.SetWeightsKey(init.Category);
							contentLocked = init.IsLocked;
							contentHidden = init.IsHidden;
							channelState = init.Kind;
							eventId = init.Serial;
							raceMode = init.RaceType2;
							initOk = true;
							CheckData();
							if (raceMode != null) {
								raceTracker.EnableRace();
							}
						}
					}
					if (initOk) {
						initReceived = true;
						return;
					}
					// Retry delay is 1 s, plus 2 s when the server could not be reached and
					// another 2 s when no reply was accepted. Example: no connection gives 5 s,
					// and a rejected reply gives 3 s. The second failed attempt ends the run.
					nextInitAttempt = CurrentTime.AddSeconds(1);
					if (noConnection) {
						SendResponse("ERROR_NO_CONNECTION_TO_WEB_SERVER");
						nextInitAttempt = nextInitAttempt.AddSeconds(2);
					}
					if (!accepted) {
						nextInitAttempt = nextInitAttempt.AddSeconds(2);
					}
					initAttempts++;
					if (initAttempts < 2) {
						return;
					}
					Log.h("Did not get ok init message.");
					mustExit = true;
				} else {
					Log.b(ref waitLogTime, 2, "Waiting for Init message...");
				}
				return;
			}
			// After init the tracker is updated only while allOk holds, and a false result from it
			// ends the run.
			if (!allOk) {
				return;
			}
			if (!raceTracker.Update(false)) {
				Log.h("Have to exit.");
				mustExit = true;
			}
		}

		/// <summary>
		/// Returns the simulator's folder under the user's Documents folder, or null when Documents
		/// or that folder is missing.
		/// </summary>
		internal string GetAssettoCorsaFolder() {
			string documentsFolder = FolderPaths.GetDocumentsPath(true);
			if (StringHelper.A(documentsFolder)) {
				return null;
			}
			string acFolder = documentsFolder + @"\Assetto Corsa";
			if (!FileSystem.DirectoryExists(acFolder, true)) {
				return null;
			}
			return acFolder;
		}

		/// <summary>
		/// GetTimeFromNow and HasReached measure against CurrentTime of this pass, not the wall
		/// clock.
		/// </summary>
		internal DateTime GetTimeFromNow(double seconds) {
			return CurrentTime.AddSeconds(seconds);
		}

		internal bool HasReached(DateTime time) {
			return CurrentTime >= time;
		}

		/// <summary>
		/// The first call only arms the timer and returns false. Example: interval 5 s, first call
		/// at t=0 stores t=5. Calls before 5 return false, and the call at 5 returns true and
		/// stores t=10.
		/// </summary>
		internal bool IsIntervalDue(ref DateTime? nextTime, double intervalSeconds) {
			if (nextTime == null) {
				nextTime = CurrentTime.AddSeconds(intervalSeconds);
				return false;
			}
			if (CurrentTime < nextTime.Value) {
				return false;
			}
			nextTime = CurrentTime.AddSeconds(intervalSeconds);
			return true;
		}

		/// <summary>
		/// Clears tracker data and stops the local server. Each step is skipped when its object is
		/// already null.
		/// </summary>
		public void Shutdown() {
			raceTracker?.ResetAcData();
			raceTracker = null;
			localServer?.Stop();
			Log.f("Finished.");
		}

		/// <summary>
		/// Maps each request type to its handler. A deserialization failure returns a per-type
		/// ERROR_..._BD code instead of throwing. Unknown types answer ERROR_UNKNOWN_MESSAGE.
		/// </summary>
		private string HandleLocalMessage(LocalMessageType messageType, dynamic obj) {
			if (messageType == LocalMessageType.SettingsMessage) {
				try {
					// obj is the JSON object decoded by LocalMessagesProcessIncomingData. ToObject
					// turns it into the typed message.
					SettingsLocalMessage settings = obj.ToObject<SettingsLocalMessage>();
					return OnSettings(settings);
				} catch {
					return "ERROR_SETTINGS_BD";
				}
			}
			if (messageType == LocalMessageType.PingMessage) {
				try {
					PingLocalMessage ping = obj.ToObject<PingLocalMessage>();
					return OnPing(ping);
				} catch {
					return "ERROR_PING_BD";
				}
			}
			if (messageType == LocalMessageType.SubmitLapTimeMessage) {
				try {
					SubmitLapTimeLocalMessage submit = obj.ToObject<SubmitLapTimeLocalMessage>();
					return OnSubmitLapTime(submit);
				} catch {
					return "ERROR_SUBMIT_BD";
				}
			}
			if (messageType == LocalMessageType.GetTimesMessage) {
				try {
					GetTimesLocalMessage getTimes = obj.ToObject<GetTimesLocalMessage>();
					return OnGetTimes(getTimes);
				} catch {
					return "ERROR_GET_TIMES_BD";
				}
			}
			if (messageType == LocalMessageType.GetStandingsMessage) {
				try {
					GetStandingsLocalMessage getStandings = obj.ToObject<GetStandingsLocalMessage>();
					return OnGetStandings(getStandings);
				} catch {
					return "ERROR_GET_TIMES_BD";
				}
			}
			if (messageType == LocalMessageType.WantSetupDataMessage) {
				try {
					WantSetupDataLocalMessage wantSetup = obj.ToObject<WantSetupDataLocalMessage>();
					return OnWantSetupData(wantSetup);
				} catch {
					return "ERROR_WSD_BD";
				}
			}
			if (messageType == LocalMessageType.WantGhostCarDataMessage) {
				try {
					WantGhostCarDataLocalMessage wantGhost = obj.ToObject<WantGhostCarDataLocalMessage>();
					return OnWantGhostCarData(wantGhost);
				} catch {
					return "ERROR_WGCD_BD";
				}
			}
			if (messageType == LocalMessageType.DeleteGhostCarMessage) {
				try {
					DeleteGhostCarLocalMessage deleteGhost = obj.ToObject<DeleteGhostCarLocalMessage>();
					return OnDeleteGhostCar(deleteGhost);
				} catch {
					return "ERROR_DGC_BD";
				}
			}
			if (messageType == LocalMessageType.WantRaceDataMessage) {
				try {
					WantRaceDataLocalMessage wantRaceData = obj.ToObject<WantRaceDataLocalMessage>();
					return OnWantRaceData(wantRaceData);
				} catch {
					return "ERROR_WRD_BD";
				}
			}
			// Race result requests reuse the times request shape.
			if (messageType == LocalMessageType.GetRaceResultsMessage) {
				try {
					GetTimesLocalMessage getRaceResults = obj.ToObject<GetTimesLocalMessage>();
					return OnGetRaceResults(getRaceResults);
				} catch {
					return "ERROR_GET_TIMES_BD";
				}
			}
			// Exit arrives through the "_EXIT_" prefix with a null obj, so nothing is
			// deserialized.
			if (messageType == LocalMessageType.ExitMessage) {
				return OnExit();
			}
			return "ERROR_UNKNOWN_MESSAGE";
		}

		/// <summary>
		/// Stores a copy of the settings and returns an empty reply, so nothing is sent back. The
		/// name check only logs, and the settings are kept either way.
		/// </summary>
		private string OnSettings(SettingsLocalMessage settings) {
			if (DebugLevel >= 1) {
				Log.B("Got Settings: " + settings);
			}
			LocalSettings = new SettingsLocalMessage(settings);
			if (!StringHelper.a(LocalSettings.DriverName) || !StringHelper.a(LocalSettings.TrackName) || !StringHelper.a(LocalSettings.CarName)) {
				Log.h("Bad local settings data.");
			}
			return "";
		}

		/// <summary>
		/// A ping carrying a different process id is refused. If reading the current id throws, the
		/// exception is logged and the ping is accepted. An accepted ping re-arms the 20 s watchdog
		/// and cancels any pending PONG_NEED deadline.
		/// </summary>
		private string OnPing(PingLocalMessage ping) {
			try {
				int processId = Process.GetCurrentProcess().Id;
				if (processId != ping.PID) {
					Log.h($"Processes not the same ({ping.PID} != {processId})");
					return "ERROR_NOT_SAME_PROCESS";
				}
			} catch (Exception ex) {
				Log.A(ex);
			}
			if (DebugLevel >= 3) {
				Log.B("Got Ping.");
			}
			pingDueAt = DateTime.UtcNow.AddSeconds(PingTimeoutSeconds);
			pingRequestedUntil = null;
			return "PONG_OK";
		}

		/// <summary>
		/// Checks a lap before it goes to the server. The order is replay mode, supported mode,
		/// known track and car, LT1 equal to LT2, assist rules, then a match with the live lap time
		/// and names. Zero, too-fast and autopilot laps follow, then the tracker's validity check
		/// and today's best. Any exception becomes ERROR_SUBMIT_EX.
		/// </summary>
		private string OnSubmitLapTime(SubmitLapTimeLocalMessage submit) {
			try {
				if (DebugLevel >= 1) {
					Log.B("SUBMIT.");
				}
				if (raceTracker.IsReplayMode()) {
					return "ERROR_REPLAY_IS_ON";
				}
				if (!raceTracker.CanRunRace(false, false, false)) {
					return "ERROR_MODE_NOT_SUPPORTED";
				}
				// isTest is never changed after this line, so the session checks below always run.
				bool isTest = false;
				var trackCar = new TrackAndCar(submit.TN, submit.TC, submit.CN);
				Log.B($"{trackCar}: {submit.LT1} (V: {submit.VN}-{submit.SVN} | RT: {submit.RT}) (T: {BoolText.b(isTest)}).");
				Tracks.TrackEntry track = Tracks.A(GetContentFolder(), trackCar);
				if (track == null) {
					return "ERROR_CANT_FIND_TRACK";
				}
				CarRegistry.Car car = CarRegistry.FindOrCreateCar(GetContentFolder(), submit.CN);
				if (car == null) {
					return "ERROR_CANT_FIND_CAR";
				}
				if (submit.LT1 != submit.LT2) {
					Log.h($"Times problem ({submit.LT1} != {submit.LT2}).");
					return "ERROR_TIMES_PROBLEM";
				}
				string assistsProblem = CheckAssistsSettings();
				if (StringHelper.a(assistsProblem)) {
					return "ERROR_" + assistsProblem;
				}
				if (!isTest) {
					if (submit.LT1 != raceTracker.GetLastLapTime()) {
						Log.h("Time problem.");
						return "ERROR_TIME_PROBLEM";
					}
					if (!StringHelper.A(raceTracker.GetSessionName(), submit.DN)) {
						// A mismatching name is rejected when StringHelper.B of the submitted
						// value is 32 or less. Longer values are only logged. The car and track
						// checks below follow the same rule.
						if (StringHelper.B(submit.DN) <= 32) {
							Log.h(raceTracker.GetSessionName() + " not " + submit.DN + ".");
							return "ERROR_PN";
						}
						Log.g("Long player name => '" + submit.DN + "' != '" + raceTracker.GetSessionName() + "'.");
					}
					if (!StringHelper.A(raceTracker.GetCarModel(), submit.CN)) {
						if (StringHelper.B(submit.CN) <= 32) {
							Log.h(raceTracker.GetCarModel() + " not " + submit.CN + ".");
							return "ERROR_CN";
						}
						Log.g("Long car name => '" + submit.CN + "' != '" + raceTracker.GetCarModel() + "'.");
					}
					if (!StringHelper.A(raceTracker.GetTrackName(), submit.TN)) {
						if (StringHelper.B(submit.TN) <= 32) {
							Log.h(raceTracker.GetTrackName() + " not " + submit.TN + ".");
							return "ERROR_TN";
						}
						Log.g("Long track name => '" + submit.TN + "' != '" + raceTracker.GetTrackName() + "'.");
					}
				}
				// A time of zero means no lap was completed and is an OK reply. Under 1000 ms is
				// rejected.
				if (submit.LT1 == 0) {
					Log.f("No laps done.");
					return "OK_NO_LAPS";
				}
				if (submit.LT1 < 1000) {
					Log.B("Lap too fast.");
					return "ERROR_LTF";
				}
				if (raceTracker.IsAutoPilotUsed()) {
					PlaySound(SoundType.TimeNotAdded);
					return "ERROR_AUTO_PILOT_ON";
				}
				if (!raceTracker.CheckLapTimeValid(submit)) {
					PlaySound(SoundType.TimeNotAdded);
					return "OK_NOT_VALID";
				}
				// Answers locally when today's best for this track and car is already as fast.
				// Example: with a best of 90000 ms, a submit of 90000 gets reason 1 and 91000 gets
				// reason 2, both with position -1 and the TimeSame cue, while 89000 goes to the
				// server. A different track and car or a new day resets the tracker first.
				if (bestLapTracker != null) {
					if (!bestLapTracker.TrackCar.Matches(trackCar)) {
						Log.h($"Problem with _bestSubmittedLapTime ({bestLapTracker.TrackCar} != {trackCar}).");
						bestLapTracker = null;
					}
					if (bestLapTracker != null && bestLapTracker.Day != CalendarDate.Now()) {
						Log.f("On a different day now.");
						bestLapTracker = null;
					}
					if (bestLapTracker != null && bestLapTracker.LapTime <= submit.LT1) {
						if (submit.LT1 == bestLapTracker.LapTime) {
							Log.f("Already submitted the same lap time.");
							PlaySound(SoundType.TimeSame);
							return BuildSubmitResponse(0, 0, 1, -1);
						}
						Log.f("Already submitted a faster lap time.");
						PlaySound(SoundType.TimeSame);
						return BuildSubmitResponse(0, 0, 2, -1);
					}
				}
				string response = SubmitLapTime(submit, track.gS, car.DisplayName);
				if (DebugLevel >= 1 && StringHelper.a(response)) {
					Log.B("Returning: " + response);
				}
				return response;
			} catch (Exception ex) {
				Log.A(ex);
				return "ERROR_SUBMIT_EX";
			}
		}

		/// <summary>
		/// Compares the current assist values with the rules from the init reply and returns the
		/// first problem code, or null when all pass. A FlagNN set to true allows that assist
		/// without limit.
		/// </summary>
		internal string CheckAssistsSettings() {
			if (assistsSettings == null) {
				Log.h("No assists settings");
				return "ASSISTS_SETTINGS_PROBLEM";
			}
			AssistsWeightsLocalMessage curAssistsWeights = raceTracker?.BuildAssistsWeights();
			if (curAssistsWeights == null) {
				Log.h("No assists weights");
				return "ASSISTS_PROBLEM";
			}
			if (!assistsSettings.Flag18 && curAssistsWeights.CurIdealLine > 0) {
				Log.h("IL: " + curAssistsWeights.CurIdealLine);
				return "IDEAL_LINE_SETTING_PROBLEM";
			}
			if (!assistsSettings.Flag19 && curAssistsWeights.CurStabilityControl > assistsSettings.StabilityControlMax) {
				Log.h($"SC: {curAssistsWeights.CurStabilityControl} (Max: {assistsSettings.StabilityControlMax}).");
				return "STABILITY_CONTROL_SETTING_PROBLEM";
			}
			// Traction control and ABS use two flags. With factory allowed but full not allowed, a
			// value of 1 passes and 2 fails. With factory not allowed, any value of 1 or more
			// fails.
			if ((!assistsSettings.Flag20 && curAssistsWeights.CurTractionControl == 2) || (!assistsSettings.Flag21 && curAssistsWeights.CurTractionControl >= 1)) {
				Log.h("TC: " + curAssistsWeights.CurTractionControl);
				return "TC_SETTING_PROBLEM";
			}
			if ((!assistsSettings.Flag22 && curAssistsWeights.CurAbs == 2) || (!assistsSettings.Flag23 && curAssistsWeights.CurAbs >= 1)) {
				Log.h("ABS: " + curAssistsWeights.CurAbs);
				return "ABS_SETTING_PROBLEM";
			}
			// Damage below DamageMin, air or track temperature outside its min to max range, tyre
			// wear below Level31, slipstream above Level30 or penalties below 1 each fail unless
			// the matching flag allows it.
			if (!assistsSettings.Flag24 && curAssistsWeights.CurDamage < assistsSettings.DamageMin) {
				Log.h($"DM: {curAssistsWeights.CurDamage} (High: {assistsSettings.DamageMin}).");
				return "DAMAGE_SETTING_PROBLEM";
			}
			if (!assistsSettings.Flag25) {
				if (curAssistsWeights.CurAirTemp < assistsSettings.TyreTempMin || curAssistsWeights.CurAirTemp > assistsSettings.TyreTempMax) {
					Log.h($"Air Temp: {curAssistsWeights.CurAirTemp} ({assistsSettings.TyreTempMin} to {assistsSettings.TyreTempMax}).");
					return "AIR_TEMP_SETTING_PROBLEM";
				}
			}
			if (!assistsSettings.Flag26) {
				if (curAssistsWeights.CurTrackTemp < assistsSettings.Weight15 || curAssistsWeights.CurTrackTemp > assistsSettings.Weight16) {
					Log.h($"Track Temp: {curAssistsWeights.CurTrackTemp} ({assistsSettings.Weight15} to {assistsSettings.Weight16}).");
					return "TRACK_TEMP_SETTING_PROBLEM";
				}
			}
			if (!assistsSettings.Flag27 && curAssistsWeights.CurTyreWear < assistsSettings.Level31) {
				Log.h($"Type Wear: {curAssistsWeights.CurTyreWear}.");
				return "TYRE_WEAR_SETTING_PROBLEM";
			}
			if (!assistsSettings.Flag28 && curAssistsWeights.CurSlipStream > assistsSettings.Level30) {
				Log.h($"Slip Stream: {curAssistsWeights.CurSlipStream}.");
				return "SLIP_STREAM_SETTING_PROBLEM";
			}
			if (!assistsSettings.Flag29 && curAssistsWeights.CurPenalties < 1) {
				Log.h($"Penalties: {curAssistsWeights.CurPenalties}.");
				return "PENALTIES_SETTING_PROBLEM";
			}
			return null;
		}

		/// <summary>
		/// Serves a cached times reply when possible, otherwise asks the server. Before settings
		/// arrive it answers with an empty reply.
		/// </summary>
		private string OnGetTimes(GetTimesLocalMessage request) {
			if (LocalSettings == null) {
				Log.D("Local settings not setup yet.");
				return "";
			}
			// Cached lists older than the lifetime (the init Version, or 60 s) are purged first.
			// With exactly one match the TIMES_ reply is sent here and an empty string returned,
			// so ProcessLocalMessages sends nothing more. Several matches are logged and fall
			// through to the server. ProcessGetTimesResponse then swaps the matching cached entry
			// for a new SessionHolder.
			if (!request.ForceUpdate && CollectionUtil.a(savedTimes) && localServer != null) {
				double expirySeconds = timesCacheSeconds ?? DefaultTimesCacheSeconds;
				int removed = savedTimes.RemoveAll(saved => saved.ReceivedAt <= DateTime.UtcNow.AddSeconds(-expirySeconds));
				if (DebugLevel >= 1 && removed > 0) {
					Log.b(string.Format("Removed {0} older saved time(s) ({1}s).", removed, expirySeconds));
				}
				List<SessionHolder> matches = savedTimes.Where(saved => saved.MatchesLocal(request)).ToList();
				if (CollectionUtil.B(matches) == 1) {
					if (DebugLevel >= 1) {
						Log.b($"Returning saved times: {matches[0]}");
					}
					string response = ProcessGetTimesResponse(matches[0].Session);
					localServer.SendText(response, true);
					return "";
				}
				if (CollectionUtil.B(matches) > 1) {
					Log.h($"Multiple ({CollectionUtil.B(matches)}) saved times found ({request}).");
				} else if (DebugLevel >= 1) {
					Log.b($"No saved times found for: {request}");
				}
			} else if (DebugLevel >= 1) {
				Log.b("Not using saved times.");
			}
			try {
				if (DebugLevel >= 1) {
					Log.B("GET TIMES.");
				}
				string result = RequestTimes(request);
				if (DebugLevel >= 1 && StringHelper.a(result)) {
					Log.B("Returning: " + result);
				}
				return result;
			} catch (Exception ex) {
				Log.A(ex);
				return "ERROR_GET_TIMES_EX";
			}
		}

		/// <summary>
		/// Same cache flow as OnGetTimes for standings, with the lifetime from the init Revision or
		/// 60 s.
		/// </summary>
		private string OnGetStandings(GetStandingsLocalMessage request) {
			if (LocalSettings == null) {
				Log.D("Local settings not setup yet.");
				return "";
			}
			if (!request.ForceUpdate && CollectionUtil.a(savedStandings) && localServer != null) {
				double expirySeconds = standingsCacheSeconds ?? DefaultStandingsCacheSeconds;
				int removed = savedStandings.RemoveAll(saved => saved.ReceivedAt <= DateTime.UtcNow.AddSeconds(-expirySeconds));
				if (DebugLevel >= 1 && removed > 0) {
					Log.b(string.Format("Removed {0} older saved standing(s) ({1}s).", removed, expirySeconds));
				}
				List<StandingsHolder> matches = savedStandings.Where(saved => saved.MatchesLocal(request)).ToList();
				if (CollectionUtil.B(matches) == 1) {
					if (DebugLevel >= 1) {
						Log.b($"Returning saved standings: {matches[0]}");
					}
					string response = ProcessStandingsResponse(matches[0].Standings);
					localServer.SendText(response, true);
					return "";
				}
				if (CollectionUtil.B(matches) > 1) {
					Log.h($"Multiple ({CollectionUtil.B(matches)}) saved standings found ({request}).");
				} else if (DebugLevel >= 1) {
					Log.b($"No saved standings found for: {request}");
				}
			} else if (DebugLevel >= 1) {
				Log.b("Not using saved standings.");
			}
			try {
				if (DebugLevel >= 1) {
					Log.B("GET STANDINGS.");
				}
				string result = RequestStandings(request);
				if (DebugLevel >= 1 && StringHelper.a(result)) {
					Log.B("Returning: " + result);
				}
				return result;
			} catch (Exception ex) {
				Log.A(ex);
				return "ERROR_GET_STANDINGS_EX";
			}
		}

		/// <summary>
		/// Race results keep one cached set per kind, AI-level or all. The set is used while it is
		/// younger than the lifetime from the init Rank, or 60 s.
		/// </summary>
		private string OnGetRaceResults(GetTimesLocalMessage request) {
			if (LocalSettings == null) {
				Log.D("Local settings not setup yet.");
				return "";
			}
			double expirySeconds = raceResultsCacheSeconds ?? DefaultRaceResultsCacheSeconds;
			RaceResultsHolder cached = request.RaceAiLevelOnly ? savedAiRaceResults : savedRaceResults;
			// A cached set is served only while its ReceivedAt is later than now minus the
			// lifetime. Example: with 60 s, a set received 45 s ago is served and one received 70
			// s ago is fetched again.
			if (!request.ForceUpdate && cached != null && localServer != null) {
				if (cached.ReceivedAt > DateTime.UtcNow.AddSeconds(-expirySeconds)) {
					if (DebugLevel >= 1) {
						Log.b($"Returning saved race results: {cached}");
					}
					string response = ProcessRaceResultsResponse(cached.Results);
					localServer.SendText(response, true);
					return "";
				}
			}
			if (DebugLevel >= 1) {
				Log.b("Not using saved race results.");
			}
			try {
				if (DebugLevel >= 1) {
					Log.B("GET RACE RESULTS.");
				}
				string result = RequestRaceResults(request);
				if (DebugLevel >= 1 && StringHelper.a(result)) {
					Log.B("Returning: " + result);
				}
				return result;
			} catch (Exception ex) {
				Log.A(ex);
				return "ERROR_GET_RACE_RESULTS_EX";
			}
		}

		/// <summary>
		/// Logs the request and returns RequestSetupData's reply unchanged.
		/// </summary>
		private string OnWantSetupData(WantSetupDataLocalMessage request) {
			if (DebugLevel >= 1) {
				Log.B($"WantSetupData: {request}");
			}
			string result = RequestSetupData(request);
			if (DebugLevel >= 1 && StringHelper.a(result)) {
				Log.B("Returning: " + result);
			}
			return result;
		}

		/// <summary>
		/// Logs the request and returns RequestGhostCarData's reply unchanged.
		/// </summary>
		private string OnWantGhostCarData(WantGhostCarDataLocalMessage request) {
			if (DebugLevel >= 1) {
				Log.B($"WantGhostCarData: {request}");
			}
			string result = RequestGhostCarData(request);
			if (DebugLevel >= 1 && StringHelper.a(result)) {
				Log.B("Returning: " + result);
			}
			return result;
		}

		/// <summary>
		/// Deletes the current ghost file rather than moving it, and replies with an INFO_ message,
		/// GhostCarDeleted or GhostCarNotDeleted. A missing file counts as not deleted.
		/// </summary>
		private string OnDeleteGhostCar(DeleteGhostCarLocalMessage request) {
			if (DebugLevel >= 1) {
				Log.B($"DeleteGhostCar: {request}");
			}
			bool deleted = RemoveGhostCar(false);
			if (DebugLevel >= 1) {
				Log.B("Ghost car deleted: " + BoolText.B(deleted));
			}
			if (!deleted) {
				return BuildInfoMessage(InfoType.GhostCarNotDeleted);
			}
			return BuildInfoMessage(InfoType.GhostCarDeleted);
		}

		private string OnWantRaceData(WantRaceDataLocalMessage request) {
			if (DebugLevel >= 1) {
				Log.B($"WantRaceData: {request}");
			}
			string error = "";
			// The checks run in order, and each later one runs only while error is still empty, so
			// the first failure among them wins.
			if (ArrayHelper.A(request.CarDriverNames)) {
				error = "NO_CDN";
			}
			// NumCars is compared with RaceTracker.GetRaceLapCount here, and the config's LapCount
			// with GetRaceEntrants further down.
			if (StringHelper.A(error) && request.NumCars != raceTracker.GetRaceLapCount()) {
				error = "BAD_NCS";
			} else if (StringHelper.A(error) && raceTracker.GetRaceLapCount() <= 0) {
				error = "NO_CARS";
			}
			if (StringHelper.A(error) && request.CarDriverNames.Length < request.NumCars) {
				error = "NE_CDN";
			}
			if (StringHelper.A(error) && StringHelper.A(request.DriverName)) {
				error = "NO_DN";
			}
			// The driver name is stored even when a check failed.
			raceDriverName = request.DriverName;
			RaceTracker.RaceConfig config = null;
			if (StringHelper.A(error)) {
				config = raceTracker.LoadRaceConfig(true);
				if (config?.IsValid() == true) {
					// These four checks run one after another without looking at error, so when
					// several fail the last one's code remains.
					if (config.Parameters.EventType != channelState) {
						error = "BAD_RI_ET";
					}
					if (config.Parameters.EventId != eventId) {
						error = "BAD_RI_EID";
					}
					if (config.Parameters.RaceType != raceMode) {
						error = "BAD_RI_RT";
					}
					if (config.CarCount != request.NumCars) {
						error = "BAD_RI_NC";
					}
					if (StringHelper.A(error) && config.Penalties <= 0) {
						error = "BAD_RI_NP";
					}
					if (StringHelper.A(error) && config.Parameters.LapCount != raceTracker.GetRaceEntrants()) {
						error = "BAD_RI_NL";
					}
					if (StringHelper.A(error) && config.Parameters.AiLevel < 80) {
						error = "BAD_RI_AIL";
					}
					if (StringHelper.A(error)) {
						// Car 0 is not compared. Cars 1 to NumCars-1 must match the requested
						// driver names. Their AI level must then map through MathHelper.a to the
						// event level, or be exactly 100 when the event level is above 100.
						for (int carIndex = 1; carIndex < request.NumCars; carIndex++) {
							if (!StringHelper.A(request.CarDriverNames[carIndex], config.Cars[carIndex].DriverName)) {
								error = "BAD_CDN_" + carIndex;
							}
						}
					}
					if (StringHelper.A(error)) {
						for (int carIndex = 1; carIndex < request.NumCars; carIndex++) {
							RaceTracker.CarConfig car = config.Cars[carIndex];
							if (car.AiLevel != null && MathHelper.a(car.AiLevel.Value) == config.Parameters.AiLevel) {
								continue;
							}
							if (config.Parameters.AiLevel > 100 && car.AiLevel == 100) {
								continue;
							}
							error = "BAD_CAI_" + carIndex;
						}
					}
				} else {
					error = "BAD_RI";
				}
			}
			// The reply is built even when a check failed. Error carries the code, and missing
			// config values become 0. raceMode.Value needs an accepted race init.
			var raceData = new RaceDataLocalMessage {
				MessageID = 17, AssistsWeights = raceTracker.BuildAssistsWeights(), RaceType = (byte)raceMode.Value, RaceNum = (byte)(config?.Parameters?.RaceNumber ?? 0), NumCars = (byte)(config?.Parameters?.CarCount ?? 0), NumLaps = (byte)(config?.Parameters?.LapCount ?? 0), AiLevel = (byte)(config?.Parameters?.AiLevel ?? 0), Error = error
			};
			string json = JsonStore.ToJson(raceData);
			if (StringHelper.A(json)) {
				return "ERROR_BAD_RDM";
			}
			return "RDAT_" + json;
		}

		/// <summary>
		/// Only schedules the exit 3 s ahead. Update then runs SendLastSetup and returns false.
		/// </summary>
		private string OnExit() {
			Log.f("Exiting as requested.");
			exitAt = DateTime.UtcNow.AddSeconds(ExitDelaySeconds);
			return "OK_EXITING";
		}

		/// <summary>
		/// Sends an RSTA_ snapshot of the race from the tracker. It needs race mode and returns
		/// whether the local server sent the text.
		/// </summary>
		public bool SendRaceStatus(string statusText = null) {
			if (raceMode == null) {
				Log.Q();
				return false;
			}
			string json = JsonStore.ToJson(new RaceStatusLocalMessage {
				MessageID = 18, StatusText = statusText, Started = raceTracker.IsRaceInProgress(), Finished = raceTracker.IsRaceFinished(), CurLap = (sbyte)raceTracker.GetPreviousLap(), NumLaps = (sbyte)raceTracker.GetRaceEntrants(), RacePos = (sbyte)raceTracker.GetPosition(), Error = raceTracker.GetRaceProblem()
			});
			if (StringHelper.A(json)) {
				return false;
			}
			return localServer.SendText("RSTA_" + json, true);
		}

		/// <summary>
		/// Sends an RCON_ message and needs race mode. Missing values are sent as -1.
		/// </summary>
		public bool SendRaceCondition(int? attempts = null, byte? damage = null, uint? offRoad = null) {
			if (raceMode == null) {
				Log.Q();
				return false;
			}
			string json = JsonStore.ToJson(new RaceConditionLocalMessage {
				MessageID = 22, NumAttempts = attempts ?? -1, Damage = damage ?? -1, OffRoad = (int?)offRoad ?? -1
			});
			if (StringHelper.A(json)) {
				return false;
			}
			return localServer.SendText("RCON_" + json, true);
		}

		/// <summary>
		/// Sends an RRRS_ message about a submitted race result. It needs race mode.
		/// </summary>
		public bool SendRaceResultResponse(bool added, bool updated, int prevPos, int newPos) {
			if (raceMode == null) {
				Log.Q();
				return false;
			}
			string json = JsonStore.ToJson(new RaceResultResponse {
				MessageID = 21, Added = added, Updated = updated, PrevPos = prevPos, NewPos = newPos
			});
			if (StringHelper.A(json)) {
				return false;
			}
			return localServer.SendText("RRRS_" + json, true);
		}

		/// <summary>
		/// Sends an INFO_ message to the local client. It returns false when the message could not
		/// be built.
		/// </summary>
		public bool SendInfo(InfoType infoType, string text = null) {
			string message = BuildInfoMessage(infoType, text);
			if (StringHelper.A(message)) {
				return false;
			}
			return localServer.SendText(message, true);
		}

		/// <summary>
		/// Sends the given text with the ERROR_ prefix to the local client.
		/// </summary>
		public bool SendErrorMessage(string error) {
			return localServer.SendText("ERROR_" + error, true);
		}

		/// <summary>
		/// Builds the INFO_ text for an info code. It returns null when the local server is missing
		/// or serialization yields nothing.
		/// </summary>
		private string BuildInfoMessage(InfoType infoType, string text = null) {
			if (localServer == null) {
				Log.R();
				return null;
			}
			string json = JsonStore.ToJson(new InfoLocalMessage {
				IT = (byte)infoType, TX = StringHelper.b(text)
			});
			if (StringHelper.A(json)) {
				return null;
			}
			return "INFO_" + json;
		}

		/// <summary>
		/// Checks an init reply and, when it is accepted, turns it into the INIT_ message for the
		/// client. A rejected reply leaves accepted false and returns an ERROR_ string that
		/// ProcessUpdate forwards.
		/// </summary>
		public string ProcessInitMessage(Protocol.ReplayDetails init, bool noConnection, out bool accepted) {
			accepted = false;
			if (noConnection) {
				return "ERROR_LIIM_NO_CONNECTION";
			}
			if (init == null) {
				Log.K();
				return "ERROR_LIIM_IE1";
			}
			// A second init after the first was accepted is ignored with an empty reply.
			if (initReceived) {
				Log.h("Not expecting an Init message.");
				return "";
			}
			Log.f("Got an init message.");
			// A Title is passed on as popup text, and IsVerified set is treated as a version
			// problem. Either one rejects the init before any state changes.
			if (StringHelper.a(init.Title)) {
				Log.f($"Got message: {init.Title}");
				return "ERROR_POPUP_" + init.Title;
			}
			if (init.IsVerified) {
				Log.h("Version problem.");
				return "ERROR_VERSION";
			}
			if (init.Category == null) {
				Log.h("Init message problem.");
				return "ERROR_LIIM_IE2";
			}
			accepted = true;
			// Only positive cache lifetimes from the server replace the 60-second defaults.
			// Example: Version 30 makes cached times expire after 30 s.
			if (init.Version > 0) {
				timesCacheSeconds = init.Version;
			}
			if (init.Revision > 0) {
				standingsCacheSeconds = init.Revision;
			}
			if (init.Rank > 0) {
				raceResultsCacheSeconds = init.Rank;
			}
			// Assist rules that CheckAssistsSettings uses for the rest of the run.
			assistsSettings = new SettingsChecker.SettingsKey(init.Category);
			InitLocalMessage message = new InitLocalMessage {
				MID = 1,
				AppVersion = AppVersion3,
				BetaVersion = init.IsPublic,
				Notice = init.Description,
				DailyCompsArray = DigitsToString(init.DrivingData),
				WeeklyCompsArray = DigitsToString(init.WheelData),
				MonthlyCompsArray = DigitsToString(init.MotionData),
				IdealLineRed = init.Category.IdealLineWeight,
				StabilityControlRed = init.Category.StabilityControlWeight,
				TractionFactoryRed = init.Category.TractionControlLow,
				TractionFullRed = init.Category.TractionControlHigh,
				AbsFactoryRed = init.Category.AbsLow,
				AbsFullRed = init.Category.AbsHigh,
				DamageRed = init.Category.DamageWeight,
				AirTempRed = init.Category.TyreTempWeight,
				StabilityControlMax = init.Category.StabilityControlMax,
				DamageLow = init.Category.DamageMax,
				DamageHigh = init.Category.DamageMin,
				AirTempLow = init.Category.TyreTempMin,
				AirTempHigh = init.Category.TyreTempMax,
				AirTempRange = init.Category.TyreTempTolerance,
				TrackTempLow = init.Category.Weight15,
				TrackTempHigh = init.Category.Weight16,
				TrackTempRange = init.Category.Weight17,
				SlipStreamMaxValue = init.Category.Level30,
				TyreWearMinValue = init.Category.Level31,
				IdealLineAllowed = init.Category.Flag18,
				StabilityControlAllowed = init.Category.Flag19,
				TractionControlFactoryAllowed = init.Category.Flag21,
				TractionControlFullAllowed = init.Category.Flag20,
				AbsFactoryAllowed = init.Category.Flag23,
				AbsFullAllowed = init.Category.Flag22,
				DamageAllowed = init.Category.Flag24,
				AirTempAllowed = init.Category.Flag25,
				TrackTempAllowed = init.Category.Flag26,
				TyreWearAllowed = init.Category.Flag27,
				SlipStreamAllowed = init.Category.Flag28,
				NoPenaltiesAllowed = init.Category.Flag29,
				EventType = (byte)init.Kind,
				EventId = init.Serial,
				RaceType = init.RaceType2 == null ? -1 : (byte)init.RaceType2.Value,
				TrackFullNameForEvent = init.Notes,
				CarFullNameForEvent = init.Label
			};
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LIIM_IE3";
			}
			return "INIT_" + json;
		}

		/// <summary>
		/// Turns a digit array into text by adding the byte to '0'. Example: {3, 0, 7} gives "307".
		/// An empty array gives "", and a byte above 57 gives null.
		/// </summary>
		private static string DigitsToString(byte[] digits) {
			if (ArrayHelper.A(digits)) {
				return "";
			}
			string text = "";
			foreach (byte digit in digits) {
				if (digit >= 0 && digit <= 57) {
					text += ((char)(48 + digit)).ToString();
				} else {
					Log.P();
					return null;
				}
			}
			return text;
		}

		/// <summary>
		/// Plays the cue for a submit reply and updates the run's best position, the pending ghost
		/// upload, the caches and today's best lap. It then builds the SUBR_ reply.
		/// </summary>
		public string ProcessLapSubmitResponse(Protocol.SetupChange response) {
			if (response == null) {
				Log.K();
				return "ERROR_LISRM_IE1";
			}
			// Slot 0 plays TimeTop, 1 to 2 TimeGreat, 3 to 5 TimeGood, anything higher TimeAdded,
			// and a negative slot TimeAdded after a log. Example: slot 4 plays TimeGood.
			if (response.AddedCount > 0 || response.UpdatedCount > 0) {
				if (response.Slot >= 0) {
					if (response.Slot == 0) {
						PlaySound(SoundType.TimeTop);
					} else if (response.Slot <= 2) {
						PlaySound(SoundType.TimeGreat);
					} else if (response.Slot <= 5) {
						PlaySound(SoundType.TimeGood);
					} else {
						PlaySound(SoundType.TimeAdded);
					}
					// The lowest slot seen in this run is kept together with its reply for
					// SendLastSetup.
					if (bestPosition == null || response.Slot < bestPosition) {
						bestPosition = response.Slot;
						bestSubmitResponse = new Protocol.SetupChange(response);
					}
					// IsCurrent marks a pending ghost upload, which TrySendGhostCar handles on
					// later Update passes.
					if (response.IsCurrent) {
						ghostSubmitResponse = new Protocol.SetupChange(response);
						ghostSubmittedAt = DateTime.UtcNow;
						Log.B("Need to send ghost car data.");
					}
					// An added or updated time clears all cached standings and the cached times
					// for this track and car.
					if (savedStandings != null) {
						savedStandings.Clear();
						savedStandings = null;
					}
					savedTimes?.RemoveAll(saved => saved.MatchesReport(response.TrackAndCar4));
				} else {
					Log.h("No position.");
					PlaySound(SoundType.TimeAdded);
				}
			} else {
				PlaySound(SoundType.TimeSame);
			}
			// Count holds the submitted lap time. It becomes today's best when no best exists,
			// when it is faster or when the day has changed.
			if (response.Count <= 0 || response.TrackAndCar4?.IsValid() != true) {
				Log.h("Problem in submit reponse message: " + response);
			} else {
				if (bestLapTracker != null && !bestLapTracker.TrackCar.Matches(response.TrackAndCar4)) {
					Log.h($"Problem with _bestSubmittedLapTime ({bestLapTracker.TrackCar} != {response.TrackAndCar4}).");
					bestLapTracker = null;
				}
				if (bestLapTracker == null || response.Count < bestLapTracker.LapTime || bestLapTracker.Day != CalendarDate.Now()) {
					if (bestLapTracker == null) {
						bestLapTracker = new BestLapTracker(response.TrackAndCar4, response.Count);
					} else {
						bestLapTracker.Update(response.Count);
					}
					Log.f($"Best lap time for '{response.TrackAndCar4}' is {response.Count}.");
				}
			}
			return BuildSubmitResponse(response.AddedCount, response.UpdatedCount, (byte)response.Reason, response.Slot);
		}

		/// <summary>
		/// Wraps the four values in a SUBR_ message. Serialization failure returns ERROR_LISRM_IE2.
		/// </summary>
		private string BuildSubmitResponse(sbyte added, sbyte updated, byte reason, int position) {
			string json = JsonStore.ToJson(new SubmitResponseLocalMessage {
				MID = 6, Added = added, Updated = updated, Reason = reason, Position = position
			});
			if (StringHelper.A(json)) {
				return "ERROR_LISRM_IE2";
			}
			return "SUBR_" + json;
		}

		/// <summary>
		/// Builds a TIMES_ message from a server summary with local display names and lap rows,
		/// then caches the summary. An invalid track and car returns ERROR_LITM_IE1.
		/// </summary>
		public string ProcessGetTimesResponse(Protocol.LapSummary summary) {
			if (summary?.TrackAndCar2?.IsValid() != true) {
				Log.K();
				return "ERROR_LITM_IE1";
			}
			var message = new TimesLocalMessage {
				Id = 8, ViewNum = (byte)summary.Phase, SubViewNum = summary.Sequence, BaseNotExt = summary.IsBegin, TrackName = summary.TrackAndCar2.TrackId, TrackConfig = summary.TrackAndCar2.TrackLayout, CarName = summary.TrackAndCar2.CarId, DriverPos = summary.Lap, AssistsWeights = raceTracker?.BuildAssistsWeights(), LapTimes = new List<TimeEntry>(), InCompType = (byte)summary.SessionType, InCompNum = summary.SplitIndex, InCompIsBase = summary.IsValid, EventType = (byte)summary.Grade, EventId = summary.Reference
			};
			// Both branches look up the same names and differ only in their error codes.
			if (summary.Phase == default(Protocol.LapPhase)) {
				Tracks.TrackEntry track = Tracks.A(GetContentFolder(), summary.TrackAndCar2);
				if (track == null) {
					return "ERROR_LITM_NCT";
				}
				CarRegistry.Car car = CarRegistry.FindOrCreateCar(GetContentFolder(), summary.TrackAndCar2.CarId);
				if (car == null) {
					return "ERROR_LITM_NCC";
				}
				message.TrackFullName = track.gS;
				message.CarFullName = car.DisplayName;
			} else {
				Tracks.TrackEntry track = Tracks.A(GetContentFolder(), summary.TrackAndCar2);
				if (track == null) {
					return "ERROR_LITM_NT";
				}
				CarRegistry.Car car = CarRegistry.FindOrCreateCar(GetContentFolder(), summary.TrackAndCar2.CarId);
				if (car == null) {
					return "ERROR_LITM_NC";
				}
				message.TrackFullName = track.gS;
				message.CarFullName = car.DisplayName;
			}
			if (CollectionUtil.a(summary.Laps)) {
				foreach (Protocol.LapRecord lap in summary.Laps) {
					message.LapTimes.Add(new TimeEntry(lap));
				}
			}
			// GhostCarExists is set when the ghost path for the current session name exists on
			// disk.
			string ghostPath = GetGhostCarPath(summary.TrackAndCar2, raceTracker?.GetSessionName());
			if (StringHelper.a(ghostPath) && FileSystem.FileExists(ghostPath)) {
				message.GhostCarExists = true;
			}
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LITM_IE2";
			}
			// Replaces any cached entry matching this summary, creating the list on first use.
			savedTimes?.RemoveAll(saved => saved.Matches(summary));
			if (savedTimes == null) {
				savedTimes = new List<SessionHolder>();
			}
			savedTimes.Add(new SessionHolder(summary));
			return "TIMES_" + json;
		}

		/// <summary>
		/// Forwards the server result text to the client as popup error text.
		/// </summary>
		public string ProcessDeleteTimeResponse(Protocol.LapDeletionResult result) {
			if (result == null) {
				Log.K();
				return "ERROR_LIDRM_IE1";
			}
			Log.B("Got delete time response: " + result);
			return "ERROR_POPUP_" + result;
		}

		/// <summary>
		/// Builds a STANDINGS_ message from the server entries and caches the reply, replacing any
		/// matching cached one.
		/// </summary>
		public string ProcessStandingsResponse(Protocol.CompStandingsMessage standings) {
			if (standings == null) {
				Log.K();
				return "ERROR_LISM_IE1";
			}
			var message = new StandingsLocalMessage {
				Id = 10, CompType = (byte)standings.CompType, SingleOnly = standings.SingleOnly, CurrentOnly = standings.CurrentOnly, LocalPlayerPos = standings.LocalPlayerPos ?? -1, Standings = new List<StandingsLocalEntry>()
			};
			if (ArrayHelper.a(standings.Entries)) {
				foreach (Protocol.CompStandingsEntry entry in standings.Entries) {
					message.Standings.Add(new StandingsLocalEntry(entry));
				}
			}
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LISM_IE2";
			}
			savedStandings?.RemoveAll(saved => saved.Matches(standings));
			if (savedStandings == null) {
				savedStandings = new List<StandingsHolder>();
			}
			savedStandings.Add(new StandingsHolder(standings));
			return "STANDINGS_" + json;
		}

		/// <summary>
		/// Saves any returned setup and builds the SDR_ reply. A reply without a setup is still
		/// answered, with SavedOk false.
		/// </summary>
		public string ProcessSetupDataResponse(Protocol.SetupSelection selection) {
			if (selection == null) {
				Log.K();
				return "ERROR_LISDRM_BP";
			}
			bool saved = false;
			if (selection.Setup != null) {
				Log.B("Got setup data response.");
				saved = SaveSetup(selection);
			} else {
				Log.f("Got empty setup data response.");
			}
			var message = new SetupDataResponseLocalMessage {
				MessageID = 12,
				LapTimeEntry = selection.Lap == null ? new TimeEntry {
					Pos = -1
				} : new TimeEntry(selection.Lap),
				RaceAiLevel = selection.Percent,
				RaceDriverName = selection.Label,
				RacePos = selection.Priority,
				SavedOk = saved
			};
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LISDRM_IE9";
			}
			return "SDR_" + json;
		}

		/// <summary>
		/// Saves non-empty ghost data through SaveGhostCar and builds the GCDR_ reply. A row with
		/// Pos -1 stands for no lap.
		/// </summary>
		public string ProcessGhostCarDataResponse(Protocol.LapData lapData) {
			if (lapData == null) {
				Log.K();
				return "ERROR_LIGCDRM_BP";
			}
			bool saved = false;
			if (ArrayHelper.a(lapData.Data)) {
				// The size is logged as the byte count divided by ReceiveBufferSize.
				Log.B(string.Format("Got ghost car data response: {0} MB", ArrayHelper.B(lapData.Data) / ReceiveBufferSize));
				saved = SaveGhostCar(lapData, lapData.Data);
			} else {
				Log.f("Got empty ghost car data response.");
			}
			var message = new GhostCarDataResponseLocalMessage {
				MessageID = 14,
				LapTimeEntry = lapData.Lap == null ? new TimeEntry {
					Pos = -1
				} : new TimeEntry(lapData.Lap),
				SavedOk = saved
			};
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LIGCDRM_IE9";
			}
			return "GCDR_" + json;
		}

		/// <summary>
		/// Rejects results for another event id. Otherwise it builds the RRS_ message and caches
		/// the reply in the slot chosen by ForAiLevel.
		/// </summary>
		public string ProcessRaceResultsResponse(Protocol.RaceResultsMessage results) {
			if (results.RaceEventId != eventId) {
				Log.h("Bad event id.");
				return "ERROR_BAD_EV_ID";
			}
			var message = new RaceResultsLocalMessage {
				Id = RaceResultsMessageId, DriverPos = results.DriverPos, Results = new List<RaceResultEntry>()
			};
			if (CollectionUtil.a(results.RaceResults)) {
				foreach (Protocol.RaceResult result in results.RaceResults) {
					message.Results.Add(new RaceResultEntry(result));
				}
			}
			string json = JsonStore.ToJson(message);
			if (StringHelper.A(json)) {
				return "ERROR_LIRRM_IE1";
			}
			if (results.ForAiLevel != null) {
				savedAiRaceResults = new RaceResultsHolder(results);
			} else {
				savedRaceResults = new RaceResultsHolder(results);
			}
			return "RRS_" + json;
		}

		/// <summary>
		/// Forwards a server error text with the ERROR_ prefix. A null message gives an empty
		/// reply.
		/// </summary>
		public string ProcessErrorMessage(Protocol.ErrorMessage error) {
			if (error == null) {
				Log.K();
				return "";
			}
			Log.f("Sending on error: " + error.Message);
			return "ERROR_" + error.Message;
		}

		/// <summary>
		/// Sends a reply outside the normal request path, as ProcessUpdate does for init replies
		/// and errors. It is only logged when the client is not connected.
		/// </summary>
		private void SendResponse(string response) {
			if (localServer == null) {
				Log.R();
				return;
			}
			if (!localServer.IsConnected()) {
				Log.h("Ignoring message as local client is not connected.");
				if (DebugLevel >= 1) {
					Log.b("   Response: " + response);
				}
				return;
			}
			if (DebugLevel >= 1) {
				Log.B("Sending response: " + response);
			}
			localServer.SendText(response, true);
		}

		/// <summary>
		/// Decodes one message part and returns the reply text. "_EXIT_" bypasses JSON. Otherwise
		/// the MID value is parsed as a byte, and an unparsable message answers ERROR_BD or
		/// ERROR_MID.
		/// </summary>
		public string LocalMessagesProcessIncomingData(string data, LocalMessageHandler incomingLocalMessageCB) {
			if (StringHelper.A(data)) {
				Log.n();
				return "ERROR_NO_DATA";
			}
			if (data[0] == '_' && data.Length >= 6 && data.StartsWith("_EXIT_")) {
				if (incomingLocalMessageCB != null) {
					return incomingLocalMessageCB(LocalMessageType.ExitMessage, null);
				}
				return "ERROR_LOCAL_NOT_SETUP";
			}
			dynamic json = JsonStore.FromJson<object>(data, true, false);
			if (json == null) {
				return "ERROR_BD";
			}
			LocalMessageType messageType;
			try {
				messageType = (LocalMessageType)byte.Parse((string)json["MID"]);
			} catch (Exception ex) {
				Log.h("Could not get message id.");
				Log.A(ex);
				return "ERROR_MID";
			}
			if (incomingLocalMessageCB != null) {
				string text = incomingLocalMessageCB(messageType, json);
				// An ERROR_ reply is replaced by a more general one when the bridge cannot serve
				// the request. ERROR_CANNOT_CONTINUE comes first when allOk is false, then
				// ERROR_INITIALIZING before ready, then ERROR_MODE_NOT_SUPPORTED when the tracker
				// refuses this type in the current mode.
				if (StringHelper.a(text) && text[0] == 'E' && text.StartsWith("ERROR_")) {
					if (!allOk) {
						return "ERROR_CANNOT_CONTINUE";
					}
					if (!ready) {
						return "ERROR_INITIALIZING";
					}
					if (raceTracker?.CanRunRace(AllowedInRace(messageType), false, true) == false) {
						return "ERROR_MODE_NOT_SUPPORTED";
					}
					Log.h("Returning error: " + text);
					return text;
				}
				return text;
			}
			return "ERROR_LOCAL_NOT_SETUP";
		}

		/// <summary>
		/// Local message types refused while racing: lap submission and the setup and ghost car
		/// messages.
		/// </summary>
		private static bool AllowedInRace(LocalMessageType messageType) {
			switch (messageType) {
			case LocalMessageType.SubmitLapTimeMessage:
				return false;
			case LocalMessageType.Reserved6:
				return false;
			case LocalMessageType.WantSetupDataMessage:
				return false;
			case LocalMessageType.SetupDataResponseMessage:
				return false;
			case LocalMessageType.WantGhostCarDataMessage:
				return false;
			case LocalMessageType.GhostCarDataResponseMessage:
				return false;
			case LocalMessageType.DeleteGhostCarMessage:
				return false;
			default:
				return true;
			}
		}

		/// <summary>
		/// Finds the app folder that holds sounds/, trying the installed python app path first,
		/// then the working directory, app and ../app, and caches the result. No match returns null
		/// and caches nothing.
		/// </summary>
		private string GetAppFolder() {
			if (appFolder != null) {
				return appFolder;
			}
			string currentDirectory = Directory.GetCurrentDirectory();
			if (FileSystem.DirectoryExists("apps/python")) {
				appFolder = "apps/python/SetupsAndTimes/app";
			} else if (FileSystem.DirectoryExists("sounds")) {
				appFolder = ".";
			} else if (FileSystem.DirectoryExists("app/sounds")) {
				appFolder = "app";
			} else if (FileSystem.DirectoryExists("../app/sounds")) {
				appFolder = "../app";
			} else {
				Log.h("Unexpected cwd (AF): " + currentDirectory);
				return null;
			}
			return appFolder;
		}
	}
}
