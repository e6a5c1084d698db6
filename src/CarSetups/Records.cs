/*
 * Groups row types for a set of database tables. Each nested class pairs string constants that
 * name a table and its columns with public fields holding one row's values, and most add a
 * ToString that gives a short summary. Apart from formatting and RaceResultRecord.ScaleToByte, the
 * classes have no behaviour and share no state. The enums at the end type several of the fields.
 * Column constants are plain names, except the events table's when column, which carries its own
 * quoting.
 */
using System;
using App.Telemetry;

namespace CarSetups
{
    /// <summary>
    /// A static holder: only the nested classes are ever created, never this class.
    /// </summary>
    public static class Records
    {
        public const int SizeLimit1 = 48;
        public const int SizeLimit2 = 32;
        public const int SizeLimit3 = 90;
        public const int SizeLimit4 = 48;
        public const int SizeLimit5 = 64;
        public const int SizeLimit6 = 32;
        public const int SizeLimit7 = 100;
        public const int SizeLimit8 = 50;

        /// <summary>
        /// One track row. ToString adds FullName in the middle only when it is non-empty.
        /// </summary>
        public class TrackRecord
        {
            /// <summary>
            /// Table and column names as they appear in queries. TrackIdKey has the same text as
            /// TrackIdColumn but is a separate constant, so changing one does not change the other.
            /// </summary>
            public const string TracksTable = "sat_tracks";
            public const string TrackIdColumn = "track_id";
            public const string TrackIdKey = "track_id";
            public const string NameColumn = "name";
            public const string ConfigurationColumn = "configuration";
            public const string AddedColumn = "added";
            public const string TrackTypeColumn = "track_type";
            public const string FullNameColumn = "full_name";
            public const string DlcPackColumn = "dlc_pack";
            public const string UrlColumn = "url";

            public ulong TrackId;
            public string Name;
            public string FullName;
            public DateTime Added;
            /// <summary>
            /// Typed by the Configuration enum below, so a stored number maps to that member.
            /// </summary>
            public Configuration Configuration;
            public string Url;
            public Category Category;
            public string DlcPack;

            public override string ToString()
            {
                // Example: Name "Oval" with Configuration Reversed and no FullName prints "Oval
                // (Reversed)". Enums print as their member name, and a number with no member
                // prints as that number.
                if (StringHelper.IsNullOrEmpty(FullName))
                    return string.Format("{0} ({1})", Name, Configuration);
                return string.Format("{0} ({1}) ({2})", Name, FullName, Configuration);
            }
        }

        /// <summary>
        /// One car row; ToString prints Name and then CarType in parentheses, such as "Name
        /// (Type2)".
        /// </summary>
        public class CarRecord
        {
            public const string CarsTable = "sat_cars";
            public const string CarIdColumn = "car_id";
            /// <summary>
            /// Same text as CarIdColumn, kept as a separate constant.
            /// </summary>
            public const string CarIdKey = "car_id";
            public const string NameColumn = "name";
            public const string AddedColumn = "added";
            public const string CarTypeColumn = "car_type";
            public const string DlcPackColumn = "dlc_pack";
            public const string FullNameColumn = "full_name";

            public ulong CarId;
            public string Name;
            public DateTime Added;
            public CarType CarType;
            public Category Category;
            public string DlcPack;

            public override string ToString()
            {
                return string.Format("{0} ({1})", Name, CarType);
            }
        }

        /// <summary>
        /// One driver row, identified by DriverId, with SteamId held beside it.
        /// </summary>
        public class DriverRecord
        {
            public const string DriversTable = "sat_drivers";
            public const string DriverIdColumn = "driver_id";
            public const string DriverIdKey = "driver_id";
            public const string SteamIdColumn = "steam_id";
            public const string NameColumn = "name";
            public const string CountryCodeColumn = "country_code";
            public const string EmailColumn = "email";
            public const string ExpiresColumn = "expires";
            public const string TrialColumn = "trial";
            public const string JoinedColumn = "joined";
            public const string LastActiveColumn = "last_active";

            public ulong SteamId;
            public ulong DriverId;
            public string Name;
            public string CountryCode;
            public string Email;
            public DateTime Expires;
            public sbyte TrialFlag;
            public DateTime Joined;
            public DateTime LastActive;

            public override string ToString()
            {
                // String concatenation turns a null Name or CountryCode into empty text, so a new
                // record prints " ()".
                return Name + " (" + CountryCode + ")";
            }
        }

        /// <summary>
        /// One lap-time row: track, car and driver ids, CompType, LapTime as a uint, and one byte
        /// for each assist setting.
        /// </summary>
        public class LapTimeRecord
        {
            public const string LapTimesTable = "sat_lap_times";
            public const string LapTimeIdColumn = "lap_time_id";
            public const string TrackIdColumn = "track_id";
            public const string CarIdColumn = "car_id";
            public const string DriverIdColumn = "driver_id";
            public const string CompTypeColumn = "comp_type";
            public const string LapTimeColumn = "lap_time";
            public const string AddedColumn = "added";
            public const string SetupDataIdColumn = "setup_data_id";
            public const string GhostCarIdColumn = "ghost_car_id";
            public const string ExDSteamIdColumn = "ex_d_steam_id";
            public const string ExDNameColumn = "ex_d_name";
            public const string ExDCountryCodeColumn = "ex_d_country_code";
            /// <summary>
            /// These assist column names are long forms, while EventLapTimeRecord uses short ones
            /// such as "a_il", so the two tables cannot share these constants.
            /// </summary>
            public const string IdealLineAssistColumn = "a_ideal_line";
            public const string StabilityControlAssistColumn = "a_stabilty_control";
            public const string TractionControlAssistColumn = "a_traction_control";
            public const string AbsAssistColumn = "a_abs";
            public const string DamageAssistColumn = "a_damage";
            public const string AirTempAssistColumn = "a_air_temp";
            public const string TrackTempAssistColumn = "a_track_temp";
            public const string ExAssistsPercColumn = "ex_assists_perc";
            public const string VersionColumn = "version";

            public ulong LapTimeId;
            public ulong TrackId;
            public ulong CarId;
            public ulong DriverId;
            /// <summary>
            /// Typed by PacketFormat, so ToString prints its member name.
            /// </summary>
            public PacketFormat CompType;
            public uint LapTime;
            public DateTime Added;
            public ulong SetupDataId;
            public ulong GhostCarId;
            public ulong ExDSteamId;
            public string ExDName;
            public string ExDCountryCode;
            public byte IdealLineAssist;
            public byte StabilityControlAssist;
            public byte TractionControlAssist;
            public byte AbsAssist;
            public byte DamageAssist;
            public byte AirTempAssist;
            public byte TrackTempAssist;
            public byte ExAssistsPerc;
            public byte Version;

            public override string ToString()
            {
                // Prints CompType, then the track, car and driver ids, then LapTime as a plain
                // number.
                return string.Format("CT: {0}, T: {1}, C: {2}, D: {3}, LT: {4}", CompType, TrackId, CarId, DriverId, LapTime);
            }
        }

        /// <summary>
        /// Lap times tied to an event, not a track and car. EventType and EventId give the event,
        /// and only four assist bytes are kept: no damage, temperature or version fields.
        /// </summary>
        public class EventLapTimeRecord
        {
            public const string EventLapTimesTable = "sat_event_lap_times";
            public const string IdColumn = "id";
            public const string EventTypeColumn = "event_type";
            public const string EventIdColumn = "event_id";
            public const string DriverIdColumn = "driver_id";
            public const string LapTimeColumn = "lap_time";
            public const string AddedColumn = "added";
            public const string SetupDataIdColumn = "setup_data_id";
            public const string GhostCarIdColumn = "ghost_car_id";
            public const string ExDSteamIdColumn = "ex_d_steam_id";
            public const string ExDNameColumn = "ex_d_name";
            public const string ExDCountryCodeColumn = "ex_d_country_code";
            /// <summary>
            /// Short column names for the four assists this table stores.
            /// </summary>
            public const string IdealLineAssistColumn = "a_il";
            public const string StabilityControlAssistColumn = "a_sc";
            public const string TractionControlAssistColumn = "a_tc";
            public const string AbsAssistColumn = "a_ab";

            public ulong Id;
            /// <summary>
            /// Typed by ChannelState, so the stored number maps to that enum's members.
            /// </summary>
            public ChannelState EventType;
            public ulong EventId;
            public ulong DriverId;
            public uint LapTime;
            public DateTime Added;
            public ulong SetupDataId;
            public ulong GhostCarId;
            public ulong ExDSteamId;
            public string ExDName;
            public string ExDCountryCode;
            public byte IdealLineAssist;
            public byte StabilityControlAssist;
            public byte TractionControlAssist;
            public byte AbsAssist;

            public override string ToString()
            {
                // Prints EventType, EventId, DriverId and LapTime; the ex_d and assist fields are
                // left out.
                return string.Format("E: {0}, EID: {1}, D: {2}, LT: {3}", EventType, EventId, DriverId, LapTime);
            }
        }

        /// <summary>
        /// A setup stored as raw bytes under SetupId; no layout is checked here.
        /// </summary>
        public class SetupRecord
        {
            public const string SetupsTable = "sat_setups";
            public const string SetupIdColumn = "setup_id";
            public const string CarSetupColumn = "car_setup";

            public ulong SetupId;
            public byte[] CarSetup;
        }

        /// <summary>
        /// Raw ghost-car bytes under GhostCarId.
        /// </summary>
        public class GhostCarRecord
        {
            public const string GhostCarsTable = "sat_ghost_cars";
            public const string GhostCarIdColumn = "ghost_car_id";
            public const string DataColumn = "data";

            /// <summary>
            /// 2097152 is 2 × 1024 × 1024; nothing in this class checks Data against it.
            /// </summary>
            public const int MaxDataSize = 2097152;

            public ulong GhostCarId;
            public byte[] Data;
        }

        /// <summary>
        /// Default setup bytes and a URL for one car name, keyed by Id.
        /// </summary>
        public class CarDataRecord
        {
            public const string CarDataTable = "sat_car_data";
            public const string IdColumn = "id";
            public const string CarNameColumn = "car_name";
            public const string DefaultSetupDataColumn = "default_setup_data";
            public const string UrlColumn = "url";

            /// <summary>
            /// Caps for CarName and Url; the fields themselves do not enforce them.
            /// </summary>
            public const int MaxCarNameLength = 512;
            public const int MaxUrlLength = 512;

            public ulong Id;
            public string CarName;
            public byte[] DefaultSetupData;
            public string Url;
        }

        /// <summary>
        /// One logged event: the action, when it happened, a version number, and the Steam id,
        /// track, car and CompType it concerns.
        /// </summary>
        public class EventRecord
        {
            public const string EventsTable = "sat_events";
            public const string IdColumn = "id";
            public const string ActionColumn = "action";
            /// <summary>
            /// Backticks quote the name because WHEN is an SQL keyword. The constant must be used
            /// as written so that queries keep the quoting.
            /// </summary>
            public const string WhenColumn = "`when`";
            public const string VersionColumn = "version";
            public const string SteamIdColumn = "steam_id";
            public const string TrackIdColumn = "track_id";
            public const string CarIdColumn = "car_id";
            public const string CompTypeColumn = "comp_type";

            public ulong Id;
            /// <summary>
            /// Backed by byte, so every action fits in one byte.
            /// </summary>
            public EventAction Action;
            public DateTime When;
            public ushort Version;
            public ulong SteamId;
            public ulong TrackId;
            public ulong CarId;
            public PacketFormat CompType;

            public override string ToString()
            {
                // When comes first and uses DateTime's default format for the current culture.
                return string.Format("{0} {1} V: {2}, T: {3}, C: {4}, S: {5}, {6}", When, Action, Version, TrackId, CarId, SteamId, CompType);
            }
        }

        /// <summary>
        /// One race event. Temperature, TrackState and TimeOfDay are nullable, so each can hold no
        /// value, unlike NumLaps and NumCars.
        /// </summary>
        public class RaceEventRecord
        {
            public const string RaceEventsTable = "sat_race_events";
            public const string IdColumn = "id";
            public const string RaceTypeColumn = "race_type";
            public const string DateColumn = "date";
            public const string TrackIdColumn = "track_id";
            public const string CarIdColumn = "car_id";
            public const string NumLapsColumn = "num_laps";
            public const string NumCarsColumn = "num_cars";
            public const string TemperatureColumn = "temperature";
            public const string TrackStateColumn = "track_state";
            public const string TimeOfDayColumn = "time_of_day";

            public ulong Id;
            public EncodingMode RaceType;
            public DateTime Date;
            public ulong TrackId;
            public ulong CarId;
            public byte NumLaps;
            public byte NumCars;
            public byte? Temperature;
            public TrackState? TrackState;
            public byte? TimeOfDay;

            public override string ToString()
            {
                // ToShortDateString follows the current culture's short date pattern, so the text
                // differs between machines.
                return string.Format("RT: {0}, D: {1}, TID: {2}, CID: {3}", RaceType, Date.ToShortDateString(), TrackId, CarId);
            }
        }

        /// <summary>
        /// One driver's result in a race event, linked by RaceEventId, with position, timing, AI
        /// level, verification, damage, off-road and assist bytes.
        /// </summary>
        public class RaceResultRecord
        {
            public const string RaceResultsTable = "sat_race_results";
            public const string IdColumn = "id";
            public const string RaceEventIdColumn = "race_event_id";
            public const string AddedColumn = "added";
            public const string DriverIdColumn = "driver_id";
            public const string AiLevelColumn = "ai_level";
            public const string VerifiedColumn = "verified";
            public const string RacePosColumn = "race_pos";
            public const string TotalTimeColumn = "total_time";
            public const string FastestLapTimeColumn = "fastest_lap_time";
            public const string AttemptsColumn = "attempts";
            public const string DamageColumn = "damage";
            public const string OffroadColumn = "offroad";
            public const string IdealLineAssistColumn = "a_ideal_line";
            public const string StabilityControlAssistColumn = "a_stability_control";
            public const string TractionControlAssistColumn = "a_traction_control";
            public const string AbsAssistColumn = "a_abs";
            public const string CarSetupIdColumn = "car_setup_id";
            public const string ExDSteamIdColumn = "ex_d_steam_id";
            public const string ExDNameColumn = "ex_d_name";
            public const string ExDCountryCodeColumn = "ex_d_country_code";

            public ulong Id;
            public ulong RaceEventId;
            public DateTime Added;
            public ulong DriverId;
            public byte AiLevel;
            public byte Verified;
            public byte RacePos;
            public uint TotalTime;
            public uint FastestLapTime;
            public byte Attempts;
            public byte Damage;
            public byte Offroad;
            public byte IdealLineAssist;
            public byte StabilityControlAssist;
            public byte TractionControlAssist;
            public byte AbsAssist;
            public ulong CarSetupId;
            public ulong ExDSteamId;
            public string ExDName;
            public string ExDCountryCode;

            public override string ToString()
            {
                // AiLevel is printed with a percent sign, Verified as its number, and " [S]" is
                // added only when CarSetupId is non-zero.
                return string.Format("RD: {0}, AD: {1}, AO: {2}%, D: {3}, RP: {4}, V: {5}{6}", RaceEventId, Added.ToShortDateString(), AiLevel, DriverId, RacePos, Verified, CarSetupId > 0 ? " [S]" : "");
            }

            /// <summary>
            /// Integer division by 100, capped at 200, so the result always fits in a byte. For
            /// example, 12345 gives 123, 99 gives 0, and 25000 would give 250 but is capped to 200.
            /// </summary>
            public static byte ScaleToByte(uint value)
            {
                uint scaled = value / 100;
                if (scaled > 200)
                    return 200;
                return (byte)scaled;
            }
        }

        /// <summary>
        /// Every enum here assigns its numbers explicitly, so a stored number keeps its member only
        /// while these assignments stay the same.
        /// </summary>
        public enum Configuration
        {
            Standard = 0,
            Alternate = 1,
            Extended = 2,
            Reversed = 3,
            Night = 4,
        }

        /// <summary>
        /// Twelve members, Class0 to Class11, holding 0 to 11.
        /// </summary>
        public enum Category
        {
            Class0 = 0,
            Class1 = 1,
            Class2 = 2,
            Class3 = 3,
            Class4 = 4,
            Class5 = 5,
            Class6 = 6,
            Class7 = 7,
            Class8 = 8,
            Class9 = 9,
            Class10 = 10,
            Class11 = 11,
        }

        /// <summary>
        /// Five members, holding 0 to 4.
        /// </summary>
        public enum CarType
        {
            Type0 = 0,
            Type1 = 1,
            Type2 = 2,
            Type3 = 3,
            Type4 = 4,
        }

        /// <summary>
        /// The byte base type keeps every value to one byte.
        /// </summary>
        public enum EventAction : byte
        {
            Code0 = 0,
            Code1 = 1,
            Code2 = 2,
            Code3 = 3,
            Code4 = 4,
            Code5 = 5,
            Code6 = 6,
            Code7 = 7,
            Code8 = 8,
            Code9 = 9,
            Code10 = 10,
            Code12 = 12,
            Code13 = 13,
            Code14 = 14,
            Code15 = 15,
            Code16 = 16,
        }

        /// <summary>
        /// Six members, holding 0 to 5; RaceEventRecord holds it as a nullable field.
        /// </summary>
        public enum TrackState
        {
            State0 = 0,
            State1 = 1,
            State2 = 2,
            State3 = 3,
            State4 = 4,
            State5 = 5,
        }
    }
}
