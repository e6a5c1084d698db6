/*
 * Defines the message shapes the program serializes with protobuf-net, many of them also given
 * short Newtonsoft.Json key names so the same type can be written as compact JSON. Each nested
 * class is a ProtoContract whose public fields are identified on the wire by their ProtoMember
 * tag, not by declaration order or name. Several classes have copy constructors that first call
 * JsonStore.CopyFieldsAndProperties and then rebuild any nested list or array element by element,
 * so the copy gets collections of its own. Most ToString overrides build a short log line and
 * choose a format from whichever sub-code, ChannelState tier or LapPhase field is non-zero.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ProtoBuf;

namespace CarSetups
{
    using App.Telemetry;

    /// <summary>
    /// Holds no state of its own; it only nests the contract classes and the ModelCode and LapPhase
    /// enums, so callers refer to them as Protocol.X.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// A status reply with two byte sub-codes and a text. Each constructor that takes a message
        /// passes it through StringHelper.b before storing it, while the parameterless one leaves
        /// Message2 null.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class StatusMessage
        {
            /// <summary>
            /// Zero is the unset value for both sub-codes, and ToString relies on that to decide
            /// how much to print.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public byte SubCode12;

            [ProtoBuf.ProtoMember(2)]
            public byte SubCode22;

            [ProtoBuf.ProtoMember(3)]
            public string Message2;

            /// <summary>
            /// protobuf-net builds instances through this parameterless constructor when it
            /// deserializes, so it has to stay even though it is empty.
            /// </summary>
            public StatusMessage()
            {
            }

            public StatusMessage(string message)
            {
                this.Message2 = StringHelper.b(message);
            }

            /// <summary>
            /// The optional message defaults to null and is still handed to StringHelper.b, the
            /// same as an explicit text.
            /// </summary>
            public StatusMessage(byte subCode1, string message = null)
            {
                this.SubCode12 = subCode1;
                this.Message2 = StringHelper.b(message);
            }

            public StatusMessage(byte subCode1, byte subCode2, string message = null)
            {
                this.SubCode12 = subCode1;
                this.SubCode22 = subCode2;
                this.Message2 = StringHelper.b(message);
            }

            /// <summary>
            /// SubCode22 is tested first, so a non-zero second code prints both codes even when the
            /// first is 0. For example (0, 5, "x") gives "(0, 5): x", (3, 0, "x") gives "(3): x",
            /// and (0, 0, "x") gives just "x".
            /// </summary>
            public override string ToString()
            {
                if (this.SubCode22 != 0)
                {
                    return "(" + this.SubCode12 + ", " + this.SubCode22 + "): " + this.Message2;
                }
                else if (this.SubCode12 != 0)
                {
                    return "(" + this.SubCode12 + "): " + this.Message2;
                }
                else
                {
                    return this.Message2;
                }
            }
        }

        /// <summary>
        /// An acknowledgement with only two sub-codes and no text. In JSON the fields appear under
        /// the keys OK_SC1 and OK_SC2, so renaming the C# fields leaves the JSON unchanged.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class OkMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("OK_SC1")]
            public byte SubCode1;

            [ProtoBuf.ProtoMember(2), JsonProperty("OK_SC2")]
            public byte SubCode2;

            public OkMessage()
            {
            }

            /// <summary>
            /// Uses the same precedence as StatusMessage: SubCode1 = 2 and SubCode2 = 1 give "OK
            /// (2, 1)", and both zero gives a bare "OK".
            /// </summary>
            public override string ToString()
            {
                if (this.SubCode2 != 0)
                {
                    return "OK (" + this.SubCode1 + ", " + this.SubCode2 + ")";
                }
                else if (this.SubCode1 != 0)
                {
                    return "OK (" + this.SubCode1 + ")";
                }
                else
                {
                    return "OK";
                }
            }
        }

        /// <summary>
        /// Same layout as StatusMessage, with JSON keys ERR_SC1, ERR_SC2 and ERR_MSG. The tags 1 to
        /// 3 match StatusMessage in both order and field type.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class ErrorMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("ERR_SC1")]
            public byte SubCode1;

            [ProtoBuf.ProtoMember(2), JsonProperty("ERR_SC2")]
            public byte SubCode2;

            [ProtoBuf.ProtoMember(3), JsonProperty("ERR_MSG")]
            public string Message;

            /// <summary>
            /// Message starts as an empty string rather than null. A value read from protobuf or
            /// JSON replaces it when that value is present.
            /// </summary>
            public ErrorMessage()
            {
                this.Message = "";
            }

            public ErrorMessage(string message)
            {
                this.Message = StringHelper.b(message);
            }

            public ErrorMessage(byte subCode1, string message = null)
            {
                this.SubCode1 = subCode1;
                this.Message = StringHelper.b(message);
            }

            public ErrorMessage(byte subCode1, byte subCode2, string message = null)
            {
                this.SubCode1 = subCode1;
                this.SubCode2 = subCode2;
                this.Message = StringHelper.b(message);
            }

            /// <summary>
            /// Always carries an "Error" prefix. For example, SubCode1 = 4 with text "t" gives
            /// "Error (4): t", and no codes gives "Error: t".
            /// </summary>
            public override string ToString()
            {
                if (this.SubCode2 != 0)
                {
                    return "Error (" + this.SubCode1 + ", " + this.SubCode2 + "): " + this.Message;
                }
                else if (this.SubCode1 != 0)
                {
                    return "Error (" + this.SubCode1 + "): " + this.Message;
                }
                else
                {
                    return "Error: " + this.Message;
                }
            }
        }

        /// <summary>
        /// Per-session header that carries versions, a Steam id, a testing level, the track and
        /// car, and a race flag.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceSummary
        {
            [ProtoBuf.ProtoMember(1)]
            public int ClientVersion;

            [ProtoBuf.ProtoMember(2)]
            public int AppVersion2;

            [ProtoBuf.ProtoMember(3)]
            public ulong SteamId;

            /// <summary>
            /// Signed byte. ToString treats only values above 0 as testing, so zero and negative
            /// levels print the same.
            /// </summary>
            [ProtoBuf.ProtoMember(4)]
            public sbyte TestingLevel;

            [ProtoBuf.ProtoMember(5)]
            public TrackAndCar TrackAndCar6;

            [ProtoBuf.ProtoMember(6)]
            public bool IsRace;

            public RaceSummary()
            {
            }

            /// <summary>
            /// ClientVersion is left out of the line. For example, AppVersion2 = 12, IsRace = true
            /// and TestingLevel = 1 end with "… TC: &lt;track and car&gt; (Race) (Testing)".
            /// </summary>
            public override string ToString()
            {
                string isR = (this.IsRace) ? " (Race)" : "";
                string devMode = (this.TestingLevel > 0) ? " (Testing)" : "";

                return string.Format(
                    "AV: {0}, SID: {1}, TC: {2}", this.AppVersion2, this.SteamId, this.TrackAndCar6) + isR + devMode;
            }
        }

        /// <summary>
        /// Describes a stored replay: visibility and lock flags, title and texts, three raw byte
        /// payloads, two content-file lists, and an optional race type.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class ReplayDetails
        {
            [ProtoBuf.ProtoMember(1)]
            public bool IsPublic;

            [ProtoBuf.ProtoMember(2)]
            public bool IsVerified;

            [ProtoBuf.ProtoMember(3)]
            public string Title;

            [ProtoBuf.ProtoMember(4)]
            public int Version;

            [ProtoBuf.ProtoMember(5)]
            public int Revision;

            /// <summary>
            /// DrivingData, WheelData and MotionData are opaque byte arrays here. ToString reports
            /// them only through ArrayHelper.B and never looks at their contents.
            /// </summary>
            [ProtoBuf.ProtoMember(6)]
            public byte[] DrivingData;

            [ProtoBuf.ProtoMember(7)]
            public byte[] WheelData;

            [ProtoBuf.ProtoMember(8)]
            public byte[] MotionData;

            [ProtoBuf.ProtoMember(9)]
            public SettingsChecker.SettingsKey Category;

            [ProtoBuf.ProtoMember(10)]
            public string Description;

            [ProtoBuf.ProtoMember(11)]
            public Hashing.ContentFile[] PrimaryItems;

            [ProtoBuf.ProtoMember(12)]
            public Hashing.ContentFile[] SecondaryItems;

            [ProtoBuf.ProtoMember(13)]
            public bool IsLocked;

            [ProtoBuf.ProtoMember(14)]
            public bool IsHidden;

            /// <summary>
            /// Nullable, so a replay with no race type can be told apart from one whose type is the
            /// enum's zero value.
            /// </summary>
            [ProtoBuf.ProtoMember(15)]
            public EncodingMode? RaceType2;

            [ProtoBuf.ProtoMember(16)]
            public string Notes;

            [ProtoBuf.ProtoMember(17)]
            public string Label;

            [ProtoBuf.ProtoMember(18)]
            public int Rank;

            [ProtoBuf.ProtoMember(19)]
            public ulong Serial;

            /// <summary>
            /// ToString casts this to byte, and any non-zero value adds the Kind_Serial suffix.
            /// </summary>
            [ProtoBuf.ProtoMember(20)]
            public ChannelState Kind;

            public ReplayDetails()
            {
            }

            /// <summary>
            /// The suffix appears only when (byte)Kind &gt; 0. A null RaceType2 formats as an empty
            /// string, so the suffix then ends with "(RT:)".
            /// </summary>
            public override string ToString()
            {
                return "VP: " + BoolText.b(this.IsVerified) + ", " + this.Title + ", " + this.Description + ", " + string.Format(
                    "D: {0}, W: {1}, M: {2}",
                    ArrayHelper.B<byte>(this.DrivingData, false), ArrayHelper.B<byte>(this.WheelData, false), ArrayHelper.B<byte>(this.MotionData, false)) + (((byte)this.Kind > 0) ? string.Format(", {0}_{1} (RT:{2})", this.Kind, this.Serial, this.RaceType2) : "");
            }
        }

        /// <summary>
        /// One lap or session marker. Tag 9 is not used and Tier takes tag 10, so new fields must
        /// pick tags that are unused rather than renumber existing ones.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapEntry
        {
            [ProtoBuf.ProtoMember(1)]
            public LapPhase Phase;

            [ProtoBuf.ProtoMember(2)]
            public int Sequence;

            [ProtoBuf.ProtoMember(3)]
            public bool IsBegin;

            [ProtoBuf.ProtoMember(4)]
            public TrackAndCar TrackAndCar7;

            [ProtoBuf.ProtoMember(5)]
            public ulong Value;

            [ProtoBuf.ProtoMember(6)]
            public bool IsReversed;

            [ProtoBuf.ProtoMember(7)]
            public bool IsActive;

            [ProtoBuf.ProtoMember(8)]
            public int Index;

            [ProtoBuf.ProtoMember(10)]
            public ChannelState Tier;

            [ProtoBuf.ProtoMember(11)]
            public ulong Identifier;

            public LapEntry()
            {
            }

            /// <summary>
            /// Tier wins over Phase, which wins over the plain form. For example, Tier 0 with Phase
            /// = Middle, Sequence = 4 and IsBegin = false gives "Middle:4 (E)", and with both at
            /// zero it gives "&lt;track and car&gt; (&lt;Value&gt;)".
            /// </summary>
            public override string ToString()
            {
                if ((byte)this.Tier != 0)
                {
                    return string.Format("{0}_{1}: {2} ({3})", this.Tier, this.Identifier, this.TrackAndCar7, this.Value);
                }
                else if ((byte)this.Phase != 0)
                {
                    return string.Format("{0}:{1}", this.Phase, this.Sequence) + (this.IsBegin ? " (B)" : " (E)");
                }
                else
                {
                    return string.Format("{0} ({1})", this.TrackAndCar7, this.Value);
                }
            }
        }

        /// <summary>
        /// Summary of a timed session for one track and car, with its lap records. Tag 11 is not
        /// used between IsValid (10) and Grade (12).
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapSummary
        {
            [ProtoBuf.ProtoMember(1)]
            public LapPhase Phase;

            [ProtoBuf.ProtoMember(2)]
            public int Sequence;

            [ProtoBuf.ProtoMember(3)]
            public bool IsBegin;

            [ProtoBuf.ProtoMember(4)]
            public TrackAndCar TrackAndCar2;

            [ProtoBuf.ProtoMember(5)]
            public int Lap;

            /// <summary>
            /// Printed as the "Time(s)" count. Nothing here keeps it equal to Laps.Count.
            /// </summary>
            [ProtoBuf.ProtoMember(6)]
            public uint TimeCount;

            [ProtoBuf.ProtoMember(7)]
            public List<LapRecord> Laps;

            [ProtoBuf.ProtoMember(8)]
            public PacketFormat SessionType;

            [ProtoBuf.ProtoMember(9)]
            public int SplitIndex;

            [ProtoBuf.ProtoMember(10)]
            public bool IsValid;

            [ProtoBuf.ProtoMember(12)]
            public ChannelState Grade;

            [ProtoBuf.ProtoMember(13)]
            public ulong Reference;

            public LapSummary()
            {
            }

            /// <summary>
            /// Deep copy constructor. A null source calls Log.K and returns early, which leaves
            /// every field at its default and Laps null.
            /// </summary>
            public LapSummary(LapSummary other)
            {
                if (other == null)
                {
                    Log.K(null);
                    return;
                }

                // This first copies every field across, Laps included; the next lines then replace
                // the list so the two objects do not end up sharing it.
                JsonStore.CopyFieldsAndProperties<LapSummary>(this, other);

                // A null Laps in the source stays null here, and it does not become an empty list.
                this.Laps = null;
                if (other.Laps != null)
                {
                    this.Laps = new List<LapRecord>();
                    foreach (var lap in other.Laps)
                    {
                        // Each element goes through the LapRecord copy constructor. A null element
                        // still yields a new LapRecord with Index 0 after Log.K, because that
                        // constructor does not chain to the one that sets -1.
                        this.Laps.Add(new LapRecord(lap));
                    }
                }
            }

            /// <summary>
            /// The format is chosen by Grade. For example, Grade 0, Phase = Start, Sequence = 2,
            /// IsBegin = true and TimeCount = 5 give "&lt;tc&gt; (Start:2:B): 5 Time(s)".
            /// </summary>
            public override string ToString()
            {
                if ((byte)this.Grade != 0)
                {
                    return string.Format(
                        "{0} ({1}_{2}): {3} Time(s)", this.TrackAndCar2, this.Grade, this.Reference, this.TimeCount);
                }
                else
                {
                    return string.Format(
                        "{0} ({1}:{2}:", this.TrackAndCar2, this.Phase, this.Sequence) + (this.IsBegin ? "B" : "E") + string.Format(
                        "): {0} Time(s)", this.TimeCount);
                }
            }
        }

        /// <summary>
        /// One driver's lap time entry, used inside LapSummary, TrackLapInfo, LapHeader, LapData
        /// and SetupSelection.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapRecord
        {
            [ProtoBuf.ProtoMember(1)]
            public int Index;

            [ProtoBuf.ProtoMember(2)]
            public string Driver;

            [ProtoBuf.ProtoMember(3)]
            public string CountryCode2;

            /// <summary>
            /// An unsigned raw value. ToString prints it unformatted.
            /// </summary>
            [ProtoBuf.ProtoMember(4)]
            public uint LapTime;

            [ProtoBuf.ProtoMember(5)]
            public SessionAttempt Session;

            [ProtoBuf.ProtoMember(6)]
            public bool IsDisqualified;

            [ProtoBuf.ProtoMember(7)]
            public bool IsGuest;

            [ProtoBuf.ProtoMember(8)]
            public ulong SteamId;

            public LapRecord()
            {
                // -1 marks "no index assigned". Every member is written on the wire, zero too
                // (JsonStore.ConfigureProtoDefaults), so a real index of 0 is read back as 0.
                this.Index = -1;
            }

            /// <summary>
            /// Stores each argument as given, except driver and countryCode, which pass through
            /// StringHelper.b first.
            /// </summary>
            public LapRecord(int index, ulong steamId, string driver, string countryCode, uint lapTime, SessionAttempt session, bool isDisqualified, bool isGuest)
            {
                this.Index = index;
                this.SteamId = steamId;
                this.Driver = StringHelper.b(driver);
                this.CountryCode2 = StringHelper.b(countryCode);
                this.LapTime = lapTime;
                this.Session = session;
                this.IsDisqualified = isDisqualified;
                this.IsGuest = isGuest;
            }

            /// <summary>
            /// This does not chain to the parameterless constructor, so a null source leaves Index
            /// at 0 rather than -1. A non-null source has its Index copied along with the other
            /// fields.
            /// </summary>
            public LapRecord(LapRecord other)
            {
                if (other == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<LapRecord>(this, other);
            }

            /// <summary>
            /// Flags are appended only when set. For example, Index 3, LapTime 83512, driver "A",
            /// country "GB" and IsDisqualified give "[3] 83512 by A (GB) on &lt;session&gt; (D)".
            /// </summary>
            public override string ToString()
            {
                var isD = this.IsDisqualified ? " (D)" : "";
                var isG = this.IsGuest ? " (G)" : "";

                return string.Format(
                    "[{0}] {1} by {2} ({3}) on {4}{5}{6}",
                    this.Index, this.LapTime, this.Driver, this.CountryCode2, this.Session, isD, isG);
            }
        }

        /// <summary>
        /// A listed setup entry for one track and car, with author, texts, flags and an optional
        /// timestamp. Tag 14 is not used between Revision (13) and Level (15).
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SessionEntry
        {
            [ProtoBuf.ProtoMember(1)]
            public TrackAndCar TrackAndCar3;

            [ProtoBuf.ProtoMember(2)]
            public ulong Version;

            [ProtoBuf.ProtoMember(3)]
            public string Author;

            [ProtoBuf.ProtoMember(4)]
            public int Position;

            [ProtoBuf.ProtoMember(5)]
            public string Title;

            [ProtoBuf.ProtoMember(6)]
            public string Description;

            [ProtoBuf.ProtoMember(7)]
            public LapPhase Phase;

            [ProtoBuf.ProtoMember(8)]
            public int Count;

            [ProtoBuf.ProtoMember(9)]
            public bool IsEnabled;

            /// <summary>
            /// A nested ChannelSettings contract holding ten byte channels. It is null unless
            /// something sets it.
            /// </summary>
            [ProtoBuf.ProtoMember(10)]
            public ChannelSettings Flags;

            [ProtoBuf.ProtoMember(11)]
            public bool IsHidden;

            /// <summary>
            /// Nullable, so a missing timestamp stays null instead of becoming DateTime.MinValue.
            /// </summary>
            [ProtoBuf.ProtoMember(12)]
            public DateTime? Timestamp;

            [ProtoBuf.ProtoMember(13)]
            public int Revision;

            [ProtoBuf.ProtoMember(15)]
            public ChannelState Level;

            [ProtoBuf.ProtoMember(16)]
            public ulong Number;

            public SessionEntry()
            {
            }

            /// <summary>
            /// Unlike LapSummary, nothing is rebuilt after the field copy. Nested members such as
            /// Flags and TrackAndCar3 end up however CopyFieldsAndProperties leaves them.
            /// </summary>
            public SessionEntry(SessionEntry other)
            {
                if (other == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<SessionEntry>(this, other);
            }

            /// <summary>
            /// A zero Level prints "[Normal]". For example, Position 2 and author "x" give
            /// "&lt;tc&gt;: 2 by 'x' [Normal]".
            /// </summary>
            public override string ToString()
            {
                string setups = ((byte)this.Level != 0) ? string.Format("{0}_{1}", this.Level, this.Number) : "[Normal]";

                return string.Format(
                    "{0}: {1} by '{2}' ", this.TrackAndCar3, this.Position, this.Author) + setups;
            }
        }

        /// <summary>
        /// Ten independent byte channels on tags 1 to 10. There is no ToString override, so logging
        /// one prints only its type name.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class ChannelSettings
        {
            [ProtoBuf.ProtoMember(1)]
            public byte Channel1;

            [ProtoBuf.ProtoMember(2)]
            public byte Channel2;

            [ProtoBuf.ProtoMember(3)]
            public byte Channel3;

            [ProtoBuf.ProtoMember(4)]
            public byte Channel4;

            [ProtoBuf.ProtoMember(5)]
            public byte Channel5;

            [ProtoBuf.ProtoMember(6)]
            public byte Channel6;

            [ProtoBuf.ProtoMember(7)]
            public byte Channel7;

            [ProtoBuf.ProtoMember(8)]
            public byte Channel8;

            [ProtoBuf.ProtoMember(9)]
            public byte Channel9;

            [ProtoBuf.ProtoMember(10)]
            public byte Channel10;

            public ChannelSettings()
            {
            }
        }

        /// <summary>
        /// Reports the outcome of a setup change: counts of added and updated items, a reason, a
        /// slot, and two scope flags.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupChange
        {
            [ProtoBuf.ProtoMember(1)]
            public TrackAndCar TrackAndCar4;

            [ProtoBuf.ProtoMember(2)]
            public ulong DriverId;

            [ProtoBuf.ProtoMember(3)]
            public string Label;

            [ProtoBuf.ProtoMember(4)]
            public int Count;

            /// <summary>
            /// AddedCount and UpdatedCount are signed bytes, limited to -128..127. ToString only
            /// shows them after EnumConverter.A and BoolText.B.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public sbyte AddedCount;

            [ProtoBuf.ProtoMember(6)]
            public sbyte UpdatedCount;

            [ProtoBuf.ProtoMember(7)]
            public ChangeReason Reason;

            [ProtoBuf.ProtoMember(8)]
            public int Slot;

            [ProtoBuf.ProtoMember(9)]
            public bool IsCurrent;

            [ProtoBuf.ProtoMember(10)]
            public bool IsSingle;

            public SetupChange()
            {
            }

            /// <summary>
            /// A flat copy through CopyFieldsAndProperties. A null source calls Log.K and leaves
            /// the defaults, with Reason at Default.
            /// </summary>
            public SetupChange(SetupChange other)
            {
                if (other == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<SetupChange>(this, other);
            }

            public override string ToString()
            {
                return string.Format(
                    "Added: {0}, Updated: {1}, Reason: {2}", BoolText.B(EnumConverter.A(this.AddedCount)), BoolText.B(EnumConverter.A(this.UpdatedCount)), this.Reason);
            }

            /// <summary>
            /// Byte-backed. Default = 0 is what an unset or missing Reason reads as.
            /// </summary>
            public enum ChangeReason : byte
            {
                Default = 0,

                Manual = 1,

                Automatic = 2,

                Forced = 3
            }
        }

        /// <summary>
        /// Names a driver's entry for a track and car with a phase and an active flag. ToString
        /// prints the phase under the label "V".
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class DriverVersion
        {
            [ProtoBuf.ProtoMember(1)]
            public TrackAndCar Track;

            [ProtoBuf.ProtoMember(2)]
            public ulong DriverSteamId2;

            [ProtoBuf.ProtoMember(3)]
            public LapPhase Phase;

            [ProtoBuf.ProtoMember(4)]
            public bool IsActive;

            public DriverVersion()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} (DSID: {1}, V: {2})", this.Track, this.DriverSteamId2, this.Phase);
            }
        }

        /// <summary>
        /// The only field is the count of deleted laps, and ToString prints it as "N lap(s)
        /// deleted.".
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapDeletionResult
        {
            [ProtoBuf.ProtoMember(1)]
            public int LapsDeleted;

            public LapDeletionResult()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} lap(s) deleted.", this.LapsDeleted);
            }
        }

        /// <summary>
        /// Pairs a car setup with its track and car, owner id, position and tier.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapSetupRecord
        {
            [ProtoBuf.ProtoMember(1)]
            public TrackAndCar TrackAndCar8;

            [ProtoBuf.ProtoMember(2)]
            public ulong SteamId;

            [ProtoBuf.ProtoMember(3)]
            public int Position;

            [ProtoBuf.ProtoMember(4)]
            public CarSetupFile.CarSetup Setup;

            [ProtoBuf.ProtoMember(5)]
            public ChannelState Tier;

            [ProtoBuf.ProtoMember(6)]
            public ulong Identifier;

            [ProtoBuf.ProtoMember(7)]
            public int Count;

            public LapSetupRecord()
            {
            }

            /// <summary>
            /// Both trackAndCar and setup are required. If either is null, it logs and returns
            /// before any field is set, so Position stays 0 rather than -1 and Count stays 0.
            /// </summary>
            public LapSetupRecord(TrackAndCar trackAndCar, ulong steamId, int? position, CarSetupFile.CarSetup setup, ChannelState tier, ulong identifier, int? count)
            {
                if (trackAndCar == null)
                {
                    Log.K(null);
                    return;
                }

                if (setup == null)
                {
                    Log.n(null);
                    return;
                }

                // The track and car gets a new instance through its constructor, while Setup is
                // stored exactly as passed.
                this.TrackAndCar8 = new TrackAndCar(trackAndCar);
                this.SteamId = steamId;
                // A missing position becomes -1 and a missing count becomes 0. For example, (tc,
                // 7, null, s, tier, 9, null) gives Position -1 and Count 0.
                this.Position = position ?? -1;
                this.Setup = setup;
                this.Tier = tier;
                this.Identifier = identifier;
                this.Count = count ?? 0;
            }

            /// <summary>
            /// The tier suffix is added only for a non-zero tier. For example, Tier 0 and Position
            /// 3 give "&lt;tc&gt;, P:3".
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "{0}, P:{1}", this.TrackAndCar8, this.Position) + ((byte)this.Tier > 0 ? string.Format(" ({0}_{1})", this.Tier, this.Identifier) : "");
            }
        }

        /// <summary>
        /// Lap information for a track, layout and car named by strings, plus an optional lap and a
        /// car setup id.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class TrackLapInfo
        {
            [ProtoBuf.ProtoMember(1)]
            public string TrackName;

            [ProtoBuf.ProtoMember(2)]
            public string TrackConfig;

            [ProtoBuf.ProtoMember(3)]
            public string CarName2;

            [ProtoBuf.ProtoMember(4)]
            public ulong Id2;

            [ProtoBuf.ProtoMember(5)]
            public LapRecord Lap;

            [ProtoBuf.ProtoMember(6)]
            public LapPhase Phase;

            [ProtoBuf.ProtoMember(7)]
            public ulong CarSetupId;

            public TrackLapInfo()
            {
            }

            /// <summary>
            /// When Lap is null, the line falls back to the setup id. For example, a null Lap with
            /// CarSetupId 42 ends with " - CS: 42".
            /// </summary>
            public override string ToString()
            {
                return TrackNameFormatter.a(this.TrackName, this.TrackConfig, this.CarName2) + " - " + ((this.Lap != null) ? this.Lap.ToString() : string.Format("CS: {0}", this.CarSetupId));
            }
        }

        /// <summary>
        /// A chosen setup, identified either by a lap record or by a label with a percent and
        /// priority.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupSelection
        {
            [ProtoBuf.ProtoMember(1)]
            public LapRecord Lap;

            [ProtoBuf.ProtoMember(2)]
            public CarSetupFile.CarSetup Setup;

            [ProtoBuf.ProtoMember(3)]
            public string Label;

            /// <summary>
            /// Percent and Priority are bytes, so they can only hold 0..255.
            /// </summary>
            [ProtoBuf.ProtoMember(4)]
            public byte Percent;

            [ProtoBuf.ProtoMember(5)]
            public byte Priority;

            public SetupSelection()
            {
            }

            /// <summary>
            /// A non-null Lap selects the lap form. Otherwise Label, Percent and Priority print,
            /// for example "[ 'fast', 80%, P1 ] : &lt;setup&gt;".
            /// </summary>
            public override string ToString()
            {
                if (this.Lap != null)
                {
                    return string.Format(
                        "[ {0} ] : {1}", this.Lap, this.Setup);
                }
                else
                {
                    return string.Format(
                        "[ '{0}', {1}%, P{2} ] : {3}", this.Label, this.Percent, this.Priority, this.Setup);
                }
            }
        }

        /// <summary>
        /// A setup file's raw bytes together with its owner, track and car, and a stored length.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupFile
        {
            [ProtoBuf.ProtoMember(1)]
            public TrackAndCar TrackAndCar5;

            [ProtoBuf.ProtoMember(2)]
            public ulong SteamId;

            [ProtoBuf.ProtoMember(3)]
            public int Length;

            [ProtoBuf.ProtoMember(4)]
            public byte[] Data;

            [ProtoBuf.ProtoMember(5)]
            public bool IsSingle;

            public SetupFile()
            {
            }

            /// <summary>
            /// Builds the file from a SetupChange and its data. Either guard failing returns early,
            /// leaving Data null and Length 0.
            /// </summary>
            public SetupFile(SetupChange change, byte[] data)
            {
                if (change == null)
                {
                    Log.K(null);
                    return;
                }

                // When ArrayHelper.A holds for data, it calls Log.n and returns before anything is
                // copied from change.
                if (ArrayHelper.A<byte>(data, false))
                {
                    Log.n(null);
                    return;
                }

                // TrackAndCar4 is copied into a new TrackAndCar, and DriverId becomes SteamId.
                this.TrackAndCar5 = new TrackAndCar(change.TrackAndCar4);
                this.SteamId = change.DriverId;
                this.IsSingle = change.IsSingle;

                // Length is taken from data once here. Replacing Data later does not update it.
                this.Length = data.Length;
                this.Data = data;
            }

            public override string ToString()
            {
                return string.Format(
                    "{0}, {1} KB", this.TrackAndCar5, ArrayHelper.B<byte>(this.Data, false) / 1024);
            }
        }

        /// <summary>
        /// Tags 1 to 6 carry the same field types as TrackLapInfo's tags 1 to 6. TrackLapInfo adds
        /// only CarSetupId on tag 7.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapHeader
        {
            [ProtoBuf.ProtoMember(1)]
            public string TrackName;

            [ProtoBuf.ProtoMember(2)]
            public string TrackConfig;

            [ProtoBuf.ProtoMember(3)]
            public string CarName3;

            [ProtoBuf.ProtoMember(4)]
            public ulong Id3;

            [ProtoBuf.ProtoMember(5)]
            public LapRecord Lap;

            [ProtoBuf.ProtoMember(6)]
            public LapPhase Phase;

            public LapHeader()
            {
            }

            /// <summary>
            /// A null Lap formats as an empty string after the " - ".
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "{0} - {1}", TrackNameFormatter.a(this.TrackName, this.TrackConfig, this.CarName3), this.Lap);
            }
        }

        /// <summary>
        /// A lap record bundled with an opaque byte payload.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class LapData
        {
            [ProtoBuf.ProtoMember(1)]
            public LapRecord Lap;

            [ProtoBuf.ProtoMember(2)]
            public byte[] Data;

            public LapData()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "[ {0} ] : {1} KB", this.Lap, ArrayHelper.B<byte>(this.Data, false) / 1024);
            }
        }

        /// <summary>
        /// Request for competition details. Its JSON keys CT, TST, AVR and PRV are reused by
        /// GetRaceDetailsWebMessage.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetCompDetailsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("TST")]
            public bool ForTesting;

            [ProtoBuf.ProtoMember(3), JsonProperty("AVR")]
            public int AppVersion;

            [ProtoBuf.ProtoMember(4), JsonProperty("PRV")]
            public bool Previous;

            public GetCompDetailsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} (T: {1}, V: {2}, P: {3})", this.CompType, BoolText.b(this.ForTesting), this.AppVersion, BoolText.b(this.Previous));
            }
        }

        /// <summary>
        /// Competition details: a type, a list of track and car entries, a position-points array
        /// and a multiplier.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class CompDetailsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("ET")]
            public CompDetailsEntry[] Entries;

            /// <summary>
            /// A plain int array. The meaning of the positions and of PosPointsMult depends on code
            /// that reads them, not on this class.
            /// </summary>
            [ProtoBuf.ProtoMember(3), JsonProperty("PP")]
            public int[] PosPoints;

            [ProtoBuf.ProtoMember(4), JsonProperty("PPM")]
            public int PosPointsMult;

            public CompDetailsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} ({1} entries)", this.CompType, ArrayHelper.B<CompDetailsEntry>(this.Entries, false));
            }
        }

        /// <summary>
        /// A base track and car with an optional extension. The getters and matchers treat a
        /// missing base as an error and a missing extension as normal.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class CompDetailsEntry
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("BTC")]
            public TrackAndCar BaseTrackAndCar;

            [ProtoBuf.ProtoMember(2), JsonProperty("ETC")]
            public TrackAndCar ExtTrackAndCar;

            public CompDetailsEntry()
            {
            }

            /// <summary>
            /// Each non-null side gets a new TrackAndCar. A null side stays null, so HasExt on the
            /// copy answers the same as on the source.
            /// </summary>
            public CompDetailsEntry(CompDetailsEntry cde)
            {
                if (cde == null)
                {
                    Log.K(null);
                    return;
                }

                if (cde.BaseTrackAndCar != null)
                {
                    this.BaseTrackAndCar = new TrackAndCar(cde.BaseTrackAndCar);
                }

                if (cde.ExtTrackAndCar != null)
                {
                    this.ExtTrackAndCar = new TrackAndCar(cde.ExtTrackAndCar);
                }
            }

            /// <summary>
            /// The extension is optional, and this is the single test used by ToString.
            /// </summary>
            public bool HasExt()
            {
                return this.ExtTrackAndCar != null;
            }

            /// <summary>
            /// All three base getters call Log.R and return "" when BaseTrackAndCar is null.
            /// Otherwise they return TrackId, TrackLayout or CarId.
            /// </summary>
            public string GetBaseTrackName()
            {
                if (this.BaseTrackAndCar == null)
                {
                    Log.R(null);
                    return "";
                }

                return this.BaseTrackAndCar.TrackId;
            }

            public string GetBaseTrackConfig()
            {
                if (this.BaseTrackAndCar == null)
                {
                    Log.R(null);
                    return "";
                }

                return this.BaseTrackAndCar.TrackLayout;
            }

            public string GetBaseCarName()
            {
                if (this.BaseTrackAndCar == null)
                {
                    Log.R(null);
                    return "";
                }

                return this.BaseTrackAndCar.CarId;
            }

            /// <summary>
            /// The extension getters return "" when there is no extension. They call Log.R only if
            /// the caller passes showErrorIfNone = true.
            /// </summary>
            public string GetExtTrackName(bool showErrorIfNone = false)
            {
                if (this.ExtTrackAndCar == null)
                {
                    if (showErrorIfNone)
                    {
                        Log.R(null);
                    }

                    return "";
                }

                return this.ExtTrackAndCar.TrackId;
            }

            public string GetExtTrackConfig(bool showErrorIfNone = false)
            {
                if (this.ExtTrackAndCar == null)
                {
                    if (showErrorIfNone)
                    {
                        Log.R(null);
                    }

                    return "";
                }

                return this.ExtTrackAndCar.TrackLayout;
            }

            public string GetExtCarName(bool showErrorIfNone = false)
            {
                if (this.ExtTrackAndCar == null)
                {
                    if (showErrorIfNone)
                    {
                        Log.R(null);
                    }

                    return "";
                }

                return this.ExtTrackAndCar.CarId;
            }

            /// <summary>
            /// A null tac calls Log.K and a missing base calls Log.R, and both return false.
            /// Otherwise the answer comes from TrackAndCar.Matches.
            /// </summary>
            public bool BaseMatches(TrackAndCar tac)
            {
                if (tac == null)
                {
                    Log.K(null);
                    return false;
                }

                if (this.BaseTrackAndCar == null)
                {
                    Log.R(null);
                    return false;
                }

                if (this.BaseTrackAndCar.Matches(tac))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Unlike BaseMatches, a missing extension returns false without logging, because
            /// entries without one are expected.
            /// </summary>
            public bool ExtMatches(TrackAndCar tac)
            {
                if (tac == null)
                {
                    Log.K(null);
                    return false;
                }

                if (this.ExtTrackAndCar == null)
                {
                    return false;
                }

                if (this.ExtTrackAndCar.Matches(tac))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The base is checked first, so when both sides match, baseNotExt is true. For
            /// example, if tac matches only the extension, it returns true with baseNotExt false.
            /// </summary>
            public bool BaseOrExtMatches(TrackAndCar tac, out bool baseNotExt)
            {
                if (this.BaseMatches(tac))
                {
                    baseNotExt = true;
                    return true;
                }

                if (this.ExtMatches(tac))
                {
                    baseNotExt = false;
                    return true;
                }

                // The out value must be assigned on every path. On no match it is set to true and
                // the result is false.
                baseNotExt = true;
                return false;
            }

            /// <summary>
            /// With an extension it prints "[ base ] &amp; [ ext ]". Without one it prints the base
            /// alone, or "" if the base is null too.
            /// </summary>
            public override string ToString()
            {
                if (this.HasExt())
                {
                    return string.Format(
                    "[ {0} ] & [ {1} ]", this.BaseTrackAndCar, this.ExtTrackAndCar);
                }

                return this.BaseTrackAndCar?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Request for competition standings, filtered by single and current flags, driver and an
        /// optional limit.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetCompStandingsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("SO")]
            public bool SingleOnly;

            [ProtoBuf.ProtoMember(3), JsonProperty("CO")]
            public bool CurrentOnly;

            [ProtoBuf.ProtoMember(4), JsonProperty("SID")]
            public ulong DriverSteamID;

            /// <summary>
            /// Nullable, so "no limit given" can be told apart from an explicit 0.
            /// </summary>
            [ProtoBuf.ProtoMember(5), JsonProperty("MN")]
            public int? MaxNumberToReturn;

            [ProtoBuf.ProtoMember(6), JsonProperty("TST")]
            public bool ForTesting;

            [ProtoBuf.ProtoMember(7), JsonProperty("AVR")]
            public int AppVersion;

            public GetCompStandingsMessage()
            {
            }

            /// <summary>
            /// Only CompType and the two filters appear in the line. The driver, limit, testing
            /// flag and version are left out.
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "CT: {0}, SO: {1}, CO: {2}",
                    this.CompType,
                    BoolText.b(this.SingleOnly),
                    BoolText.b(this.CurrentOnly));
            }
        }

        /// <summary>
        /// Standings reply that echoes the request filters, with an optional local player position
        /// and the entries.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class CompStandingsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("SO")]
            public bool SingleOnly;

            [ProtoBuf.ProtoMember(3), JsonProperty("CO")]
            public bool CurrentOnly;

            [ProtoBuf.ProtoMember(4), JsonProperty("LPP")]
            public int? LocalPlayerPos;

            [ProtoBuf.ProtoMember(5), JsonProperty("ET")]
            public CompStandingsEntry[] Entries;

            public CompStandingsMessage()
            {
            }

            /// <summary>
            /// Deep copy. After the field copy, Entries is replaced with a new array of copied
            /// entries.
            /// </summary>
            public CompStandingsMessage(CompStandingsMessage msg)
            {
                if (msg == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<CompStandingsMessage>(this, msg);

                this.Entries = null;
                if (msg.Entries != null)
                {
                    // The new array has the same length as the source, so positions line up one to
                    // one.
                    this.Entries = new CompStandingsEntry[msg.Entries.Length];
                    for (int i = 0; i < msg.Entries.Length; i++)
                    {
                        // A null source element does not stay null. The CompStandingsEntry copy
                        // constructor calls Log.K and yields an entry with default fields.
                        this.Entries[i] = new CompStandingsEntry(msg.Entries[i]);
                    }
                }
            }

            public override string ToString()
            {
                return string.Format(
                    "CT: {0}, SO: {1}, CO: {2} ({3} entries)", this.CompType, BoolText.b(this.SingleOnly), BoolText.b(this.CurrentOnly), ArrayHelper.B<CompStandingsEntry>(this.Entries, false));
            }
        }

        /// <summary>
        /// One standings row. Pos is nullable, so a row can have no position.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class CompStandingsEntry
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("P")]
            public int? Pos;

            [ProtoBuf.ProtoMember(2), JsonProperty("DN")]
            public string DriverName;

            [ProtoBuf.ProtoMember(3), JsonProperty("DCC")]
            public string DriverCountryCode;

            [ProtoBuf.ProtoMember(4), JsonProperty("DID")]
            public ulong DriverID;

            [ProtoBuf.ProtoMember(5), JsonProperty("DSID")]
            public ulong DriverSteamID;

            [ProtoBuf.ProtoMember(6), JsonProperty("DP")]
            public int Points;

            public CompStandingsEntry()
            {
            }

            public CompStandingsEntry(CompStandingsEntry cse)
            {
                if (cse == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<CompStandingsEntry>(this, cse);
            }

            public override string ToString()
            {
                return string.Format(
                    "{0}: {1} from {2} - {3} points", this.Pos, this.DriverName, this.DriverCountryCode, this.Points);
            }
        }

        /// <summary>
        /// Request for one driver's points breakdown. Tags 1 to 5 and their JSON keys match
        /// PointsDetailsMessage's first five fields.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetPointsDetailsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("PS")]
            public int Pos;

            [ProtoBuf.ProtoMember(3), JsonProperty("DID")]
            public ulong DriverID;

            [ProtoBuf.ProtoMember(4), JsonProperty("SO")]
            public bool SingleOnly;

            [ProtoBuf.ProtoMember(5), JsonProperty("CO")]
            public bool CurrentOnly;

            [ProtoBuf.ProtoMember(6), JsonProperty("TST")]
            public bool ForTesting;

            public GetPointsDetailsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "CT: {0}, PS: {1}, DID: {2}, SO: {3} CO: {4}",
                    this.CompType, this.Pos, this.DriverID, BoolText.b(this.SingleOnly), BoolText.b(this.CurrentOnly));
            }
        }

        /// <summary>
        /// Reply that echoes the request's type, position, driver and filters, and adds the
        /// breakdown entries.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class PointsDetailsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompType;

            [ProtoBuf.ProtoMember(2), JsonProperty("PS")]
            public int Pos;

            [ProtoBuf.ProtoMember(3), JsonProperty("DID")]
            public ulong DriverID;

            [ProtoBuf.ProtoMember(4), JsonProperty("SO")]
            public bool SingleOnly;

            [ProtoBuf.ProtoMember(5), JsonProperty("CO")]
            public bool CurrentOnly;

            [ProtoBuf.ProtoMember(6), JsonProperty("ET")]
            public PointsDetailsEntry[] Entries;

            public PointsDetailsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "CT: {0}, PS: {1}, DID: {2}, SO: {3} , CO: {4} ({5} entries)",
                    this.CompType, this.Pos, this.DriverID, BoolText.b(this.SingleOnly), BoolText.b(this.CurrentOnly), ArrayHelper.B<PointsDetailsEntry>(this.Entries, false));
            }
        }

        /// <summary>
        /// One points item: a competition, a span, a finishing position, the points, and whether it
        /// came from the base or the extension track and car.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class PointsDetailsEntry
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public PacketFormat CompetitionType;

            [ProtoBuf.ProtoMember(2), JsonProperty("CN")]
            public int CompetitionNum;

            [ProtoBuf.ProtoMember(3), JsonProperty("SP")]
            public int Span;

            [ProtoBuf.ProtoMember(4), JsonProperty("PS")]
            public int Pos;

            [ProtoBuf.ProtoMember(5), JsonProperty("PT")]
            public int Points;

            [ProtoBuf.ProtoMember(6), JsonProperty("TC")]
            public TrackAndCar TrackAndCar;

            [ProtoBuf.ProtoMember(7), JsonProperty("BE")]
            public bool BaseNotExt;

            public PointsDetailsEntry()
            {
            }

            /// <summary>
            /// Every argument is stored as given, except trackAndCar, which is passed to the
            /// TrackAndCar constructor to make a separate instance.
            /// </summary>
            public PointsDetailsEntry(PacketFormat compType, int compNum, int span, int pos, int points, TrackAndCar trackAndCar, bool baseNotExt)
            {
                this.CompetitionType = compType;
                this.CompetitionNum = compNum;
                this.Span = span;
                this.Pos = pos;
                this.Points = points;
                this.TrackAndCar = new TrackAndCar(trackAndCar);
                this.BaseNotExt = baseNotExt;
            }

            /// <summary>
            /// For example, CompetitionNum 3, Span 2, BaseNotExt true, Pos 1 and Points 25 give
            /// "&lt;type&gt;-3-2-B: &lt;tc&gt;: Pos 1 =&gt; 25 points".
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}-{1}-{2}-", this.CompetitionType, this.CompetitionNum, this.Span) + (this.BaseNotExt ? "B" : "E") + string.Format(": {0}: Pos {1} => {2} points", this.TrackAndCar, this.Pos, this.Points);
            }
        }

        /// <summary>
        /// A batch wrapper with no ToString. Items stays null until it is set.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupBatch
        {
            [ProtoBuf.ProtoMember(1)]
            public List<SetupItem> Items;

            public SetupBatch()
            {
            }
        }

        /// <summary>
        /// A named car setup inside a SetupBatch.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupItem
        {
            [ProtoBuf.ProtoMember(1)]
            public string Name;

            [ProtoBuf.ProtoMember(2)]
            public CarSetupFile.CarSetup Setup;

            public SetupItem()
            {
            }
        }

        /// <summary>
        /// Holds an array of CarRegistry.Car under tag 1, and nothing else.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupList
        {
            [ProtoBuf.ProtoMember(1)]
            public CarRegistry.Car[] Setups;

            public SetupList()
            {
            }
        }

        /// <summary>
        /// Mirrors GetCompDetailsMessage field for field, with an EncodingMode race type in place
        /// of the competition type. It even keeps the JSON key CT.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetRaceDetailsWebMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("CT")]
            public EncodingMode RaceType;

            [ProtoBuf.ProtoMember(2), JsonProperty("TST")]
            public bool ForTesting;

            [ProtoBuf.ProtoMember(3), JsonProperty("AVR")]
            public int AppVersion;

            [ProtoBuf.ProtoMember(4), JsonProperty("PRV")]
            public bool Previous;

            public GetRaceDetailsWebMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} (T: {1}, V: {2}, P: {3})", this.RaceType, BoolText.b(this.ForTesting), this.AppVersion, BoolText.b(this.Previous));
            }
        }

        /// <summary>
        /// The reply uses the key RT for its race type, while the request above uses CT for the
        /// same kind of value.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceDetailsWebMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("RT")]
            public EncodingMode RaceType;

            [ProtoBuf.ProtoMember(2), JsonProperty("RS")]
            public ScoringSettings Scoring;

            [ProtoBuf.ProtoMember(3), JsonProperty("RE")]
            public RaceDetailsWebEntry[] Entries;

            public RaceDetailsWebMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0} ({1} entries)", this.RaceType, ArrayHelper.B<RaceDetailsWebEntry>(this.Entries, false));
            }
        }

        /// <summary>
        /// Every field has an initializer, so a freshly constructed instance already holds the
        /// values listed here.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class ScoringSettings
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("AIH")]
            public int AiHigh = 100;

            [ProtoBuf.ProtoMember(2), JsonProperty("AIL")]
            public int AiLow = 50;

            [ProtoBuf.ProtoMember(3), JsonProperty("MAI")]
            public int MaxAi = 80;

            /// <summary>
            /// Ten entries that fall from 25 down to 1. Each ScoringSettings instance gets its own
            /// array.
            /// </summary>
            [ProtoBuf.ProtoMember(4), JsonProperty("RPP")]
            public int[] RacePointTable = new int[] { 25, 18, 15, 12, 10, 8, 6, 4, 2, 1 };

            [ProtoBuf.ProtoMember(5), JsonProperty("ATP")]
            public int AtPoints = 1;

            [ProtoBuf.ProtoMember(6), JsonProperty("DMP")]
            public int DamagePenalty = 20;

            [ProtoBuf.ProtoMember(7), JsonProperty("MDM")]
            public int MaxDamageMult = 50;

            [ProtoBuf.ProtoMember(8), JsonProperty("OFP")]
            public int OffroadPenalty = 10;

            [ProtoBuf.ProtoMember(9), JsonProperty("MOR")]
            public int MaxOffRoad = 100;

            [ProtoBuf.ProtoMember(10), JsonProperty("SCP")]
            public int ScoreCap = 8;

            [ProtoBuf.ProtoMember(11), JsonProperty("TCP")]
            public int TrackCountPoints = 2;

            [ProtoBuf.ProtoMember(12), JsonProperty("ABP")]
            public int AbsPenalty = 1;

            [ProtoBuf.ProtoMember(13), JsonProperty("RTM")]
            public int RaceTimeMinutes = 10;

            [ProtoBuf.ProtoMember(14), JsonProperty("RTW")]
            public int RaceTimeWarn = 5;

            [ProtoBuf.ProtoMember(15), JsonProperty("RTD")]
            public int RaceTimeDelta = 2;

            [ProtoBuf.ProtoMember(16), JsonProperty("ART")]
            public int AverageRaceTime = 30;

            [ProtoBuf.ProtoMember(17), JsonProperty("FRT")]
            public int FastRaceTurns = 2;

            [ProtoBuf.ProtoMember(18), JsonProperty("FLT")]
            public int FastLapTurns = 1;

            [ProtoBuf.ProtoMember(19), JsonProperty("XAI")]
            public int ExtraAi = 110;

            /// <summary>
            /// The only default that is negative.
            /// </summary>
            [ProtoBuf.ProtoMember(20), JsonProperty("PFL")]
            public int PenaltyFloor = -20;
        }

        /// <summary>
        /// One race in a race-details reply, given by numeric race, track and car ids, lap and car
        /// counts, and three optional conditions.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceDetailsWebEntry
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("RID")]
            public ulong RaceID;

            [ProtoBuf.ProtoMember(2), JsonProperty("TID")]
            public ulong TrackID;

            [ProtoBuf.ProtoMember(3), JsonProperty("CID")]
            public ulong CarID;

            [ProtoBuf.ProtoMember(4), JsonProperty("NL")]
            public int NumLaps;

            [ProtoBuf.ProtoMember(5), JsonProperty("NC")]
            public int NumCars;

            /// <summary>
            /// Temperature, TrackState and TimeOfDay are nullable, so any of them may be absent for
            /// a race.
            /// </summary>
            [ProtoBuf.ProtoMember(6), JsonProperty("TM")]
            public int? Temperature;

            [ProtoBuf.ProtoMember(7), JsonProperty("TS")]
            public int? TrackState;

            [ProtoBuf.ProtoMember(8), JsonProperty("TD")]
            public int? TimeOfDay;

            public RaceDetailsWebEntry()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "R: {0}, T: {1}, C: {2}", this.RaceID, this.TrackID, this.CarID);
            }
        }

        /// <summary>
        /// One attempt at a race or setup. Tag 9 is not used between Duration (8) and Flags (10).
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class AttemptRecord
        {
            [ProtoBuf.ProtoMember(1)]
            public int Index;

            [ProtoBuf.ProtoMember(2)]
            public EncodingMode Type;

            [ProtoBuf.ProtoMember(3)]
            public TrackAndCar TrackAndCar9;

            [ProtoBuf.ProtoMember(4)]
            public ulong Serial;

            [ProtoBuf.ProtoMember(5)]
            public string Note;

            [ProtoBuf.ProtoMember(6)]
            public byte Percent;

            /// <summary>
            /// Nullable. ToString prints "Pos: n" when it has a value and "Attempt" when it does
            /// not.
            /// </summary>
            [ProtoBuf.ProtoMember(7)]
            public int? Position;

            [ProtoBuf.ProtoMember(8)]
            public int Duration;

            [ProtoBuf.ProtoMember(10)]
            public ChannelSettings Flags;

            /// <summary>
            /// The three sector times are unsigned raw values that nothing in this class formats.
            /// </summary>
            [ProtoBuf.ProtoMember(11)]
            public uint Sector1Time;

            [ProtoBuf.ProtoMember(12)]
            public uint Sector2Time;

            [ProtoBuf.ProtoMember(13)]
            public uint Sector3Time;

            [ProtoBuf.ProtoMember(14)]
            public ChannelState Tier;

            [ProtoBuf.ProtoMember(15)]
            public ulong SetupId2;

            public AttemptRecord()
            {
            }

            /// <summary>
            /// For example, Position 2 and Percent 80 give "&lt;tier&gt;:&lt;id&gt;:&lt;type&gt; -
            /// &lt;tc&gt; - '&lt;note&gt;' - 80% - Pos: 2".
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "{0}:{1}:{2} - {3} - '{4}' - {5}% - ",
                    this.Tier, this.SetupId2, this.Type, this.TrackAndCar9, this.Note, this.Percent) + (this.Position.HasValue ? string.Format("Pos: {0}", this.Position) : "Attempt");
            }
        }

        /// <summary>
        /// The outcome of an attempt: auto-drive and upgrade flags, a position out of a total, an
        /// attempt count and a note.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class AttemptResult
        {
            [ProtoBuf.ProtoMember(1)]
            public bool IsAutoDrive;

            [ProtoBuf.ProtoMember(2)]
            public bool IsUpgrade;

            [ProtoBuf.ProtoMember(3)]
            public int TotalPositions;

            [ProtoBuf.ProtoMember(4)]
            public int Position;

            [ProtoBuf.ProtoMember(5)]
            public int Attempts2;

            [ProtoBuf.ProtoMember(6)]
            public string Note;

            /// <summary>
            /// The note is appended after " - " only when StringHelper.a(Note) is true.
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "AD: {0}, UP: {1}, Pos: {2} ({3}), ATT: {4}",
                    BoolText.b(this.IsAutoDrive), BoolText.b(this.IsUpgrade), this.Position, this.TotalPositions, this.Attempts2) + (StringHelper.a(this.Note) ? " - " + this.Note : "");
            }

            public AttemptResult()
            {
            }
        }

        /// <summary>
        /// Its tags start at 5 and skip 7 and 9. Only the tags listed here take part in the
        /// protobuf form.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetRaceResultsMessage
        {
            [ProtoBuf.ProtoMember(5), JsonProperty("SID")]
            public ulong DriverSteamId;

            [ProtoBuf.ProtoMember(6), JsonProperty("TST")]
            public bool ForTesting;

            [ProtoBuf.ProtoMember(8), JsonProperty("AVR")]
            public int AppVersion;

            /// <summary>
            /// Nullable. ToString adds " (n%)" only when it has a value.
            /// </summary>
            [ProtoBuf.ProtoMember(10), JsonProperty("AIL")]
            public int? ForAiLevel;

            [ProtoBuf.ProtoMember(11), JsonProperty("RID")]
            public ulong RaceEventId;

            public GetRaceResultsMessage()
            {
            }

            /// <summary>
            /// For example, RaceEventId 7, ForAiLevel 90 and ForTesting true give "RE_7 (90%)
            /// (Testing)".
            /// </summary>
            public override string ToString()
            {
                return string.Format("RE_{0}", this.RaceEventId) + (this.ForAiLevel.HasValue ? string.Format(" ({0}%)", this.ForAiLevel) : "") + (this.ForTesting ? " (Testing)" : "");
            }
        }

        /// <summary>
        /// Race results reply. Its tags start at 2.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceResultsMessage
        {
            /// <summary>
            /// This is the count ToString prints, and nothing here keeps it equal to
            /// RaceResults.Count.
            /// </summary>
            [ProtoBuf.ProtoMember(2), JsonProperty("NRR")]
            public uint NumRaceResults;

            [ProtoBuf.ProtoMember(3), JsonProperty("RRS")]
            public List<RaceResult> RaceResults;

            [ProtoBuf.ProtoMember(4), JsonProperty("AIL")]
            public int? ForAiLevel;

            [ProtoBuf.ProtoMember(5), JsonProperty("DP")]
            public int DriverPos;

            [ProtoBuf.ProtoMember(6), JsonProperty("RID")]
            public ulong RaceEventId;

            public RaceResultsMessage()
            {
            }

            /// <summary>
            /// Deep copy. After the field copy, the list is rebuilt with a copy of each RaceResult,
            /// and a null source list stays null.
            /// </summary>
            public RaceResultsMessage(RaceResultsMessage msg)
            {
                if (msg == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<RaceResultsMessage>(this, msg);

                this.RaceResults = null;
                if (msg.RaceResults != null)
                {
                    this.RaceResults = new List<RaceResult>();
                    foreach (RaceResult rr in msg.RaceResults)
                    {
                        this.RaceResults.Add(new RaceResult(rr));
                    }
                }
            }

            public override string ToString()
            {
                return string.Format("RE: {0}", this.RaceEventId) + (this.ForAiLevel.HasValue ? string.Format(" ({0}%)", this.ForAiLevel) : "") + string.Format(": {0} Result(s)", this.NumRaceResults);
            }
        }

        /// <summary>
        /// One driver's race result. Only tags 1 to 11 go over protobuf, while the extra fields
        /// below travel only in JSON.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceResult
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("POS")]
            public int Pos;

            [ProtoBuf.ProtoMember(2), JsonProperty("SID")]
            public ulong DriverSteamId;

            [ProtoBuf.ProtoMember(3), JsonProperty("DNM")]
            public string DriverName;

            [ProtoBuf.ProtoMember(4), JsonProperty("DCC")]
            public string CountryCode;

            /// <summary>
            /// There is no JsonProperty here, so Newtonsoft.Json writes this public field under its
            /// own name "AddedOn".
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public SessionAttempt AddedOn;

            [ProtoBuf.ProtoMember(6), JsonProperty("AIL")]
            public byte AiLevel;

            [ProtoBuf.ProtoMember(7), JsonProperty("PTS")]
            public int Points;

            [ProtoBuf.ProtoMember(8), JsonProperty("RPS")]
            public byte RacePos;

            [ProtoBuf.ProtoMember(9), JsonProperty("DMG")]
            public byte Damage;

            [ProtoBuf.ProtoMember(10), JsonProperty("ATT")]
            public byte Attempts;

            [ProtoBuf.ProtoMember(11), JsonProperty("SET")]
            public ulong SetupDataId;

            /// <summary>
            /// From here to FastestLapTime there is no ProtoMember, so these values are lost in a
            /// protobuf round trip and kept only in JSON.
            /// </summary>
            [JsonProperty("ORD")]
            public byte OffRoad;

            [JsonProperty("ASL")]
            public byte AssistsIL;

            [JsonProperty("ASC")]
            public byte AssistsSC;

            [JsonProperty("ATC")]
            public byte AssistsTC;

            [JsonProperty("AAB")]
            public byte AssistsAbs;

            [JsonProperty("ADN")]
            public ulong AddedOnNumber;

            [JsonProperty("TRT")]
            public uint TotalRaceTime;

            [JsonProperty("FLT")]
            public uint FastestLapTime;

            /// <summary>
            /// Internal, with neither attribute, so neither serializer writes it by default. Only
            /// the long constructor sets it.
            /// </summary>
            internal ulong _raceEventId;

            /// <summary>
            /// Pos -1 marks a result that has no position yet.
            /// </summary>
            public RaceResult()
            {
                this.Pos = -1;
            }

            /// <summary>
            /// The arguments are positional and many share the type byte. Note that offRoad comes
            /// before attempts, and setupDataId comes last.
            /// </summary>
            public RaceResult(ulong raceEventId, int pos, ulong steamId, string name, string countryCode, SessionAttempt addedOn
                , byte aiLevel, int points, byte racePos, byte damage, byte offRoad, byte attempts
                , byte assistsIL, byte assistsSC, byte assistsTC, byte assistsAbs
                , uint totalRaceTime, uint fastestLapTime, ulong setupDataId)
            {
                this.Pos = pos;
                this.DriverSteamId = steamId;
                // Unlike LapRecord, name and countryCode are stored without passing through
                // StringHelper.b.
                this.DriverName = name;
                this.CountryCode = countryCode;
                this.AddedOn = addedOn;
                this.AiLevel = aiLevel;
                this.Points = points;
                this.RacePos = racePos;
                this.Damage = damage;
                this.OffRoad = offRoad;

                this.AssistsIL = assistsIL;
                this.AssistsSC = assistsSC;
                this.AssistsTC = assistsTC;
                this.AssistsAbs = assistsAbs;

                this.TotalRaceTime = totalRaceTime;
                this.FastestLapTime = fastestLapTime;

                this.Attempts = attempts;

                this.SetupDataId = setupDataId;

                this._raceEventId = raceEventId;
            }

            /// <summary>
            /// This does not chain to the parameterless constructor, so a null source calls Log.K
            /// and leaves Pos at 0 rather than -1.
            /// </summary>
            public RaceResult(RaceResult rr)
            {
                if (rr == null)
                {
                    Log.K(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties<RaceResult>(this, rr);
            }

            /// <summary>
            /// For example, Pos 1, AiLevel 95 and Points 25 give "[1] AI 95% - 25 - &lt;name&gt;
            /// (&lt;cc&gt;) - &lt;added on&gt;".
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "[{0}] AI {1}% - {2} - {3} ({4}) - {5}", this.Pos, this.AiLevel, this.Points, this.DriverName, this.CountryCode, this.AddedOn);
            }
        }

        /// <summary>
        /// Request for race standings. Its limit uses the JSON key MNM, while
        /// GetCompStandingsMessage uses MN.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetRaceStandingsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("RID")]
            public ulong RaceEventId;

            [ProtoBuf.ProtoMember(2), JsonProperty("SID")]
            public ulong DriverSteamID;

            [ProtoBuf.ProtoMember(3), JsonProperty("CO")]
            public bool CurrentOnly;

            [ProtoBuf.ProtoMember(4), JsonProperty("MNM")]
            public int? MaxNumberToReturn;

            [ProtoBuf.ProtoMember(5), JsonProperty("AVR")]
            public int AppVersion;

            [ProtoBuf.ProtoMember(6), JsonProperty("TST")]
            public bool ForTesting;

            public GetRaceStandingsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "RID: {0} (DSID: {1})", this.RaceEventId, this.DriverSteamID);
            }
        }

        /// <summary>
        /// The standings reply, holding an optional local player position and the rows.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceStandingsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("LPP")]
            public int? LocalPlayerPos;

            [ProtoBuf.ProtoMember(2), JsonProperty("ETS")]
            public RaceStandingsEntry[] Entries;

            public RaceStandingsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format("{0} standings.", ArrayHelper.B<RaceStandingsEntry>(this.Entries, false));
            }
        }

        /// <summary>
        /// DriverSteamID is declared second but uses tag 5, and the tags, not the order of fields,
        /// define the wire layout.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class RaceStandingsEntry
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("POS")]
            public int? Pos;

            [ProtoBuf.ProtoMember(5), JsonProperty("SID")]
            public ulong DriverSteamID;

            [ProtoBuf.ProtoMember(2), JsonProperty("DNM")]
            public string DriverName;

            [ProtoBuf.ProtoMember(3), JsonProperty("DCC")]
            public string DriverCountryCode;

            [ProtoBuf.ProtoMember(4), JsonProperty("PTS")]
            public int Points;

            public RaceStandingsEntry()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "{0}: {1} from {2} - {3} points", this.Pos, this.DriverName, this.DriverCountryCode, this.Points);
            }
        }

        /// <summary>
        /// Asks for a setup's details by id and car name.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class GetSetupDetailsWebMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("SID")]
            public ulong SetupId;

            [ProtoBuf.ProtoMember(2), JsonProperty("CNM")]
            public string CarName;

            public GetSetupDetailsWebMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "SID: {0}, C: {1}", this.SetupId, this.CarName);
            }
        }

        /// <summary>
        /// The reply carries a list of text lines, and ToString reports how many there are as
        /// "Difference(s)".
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SetupDetailsMessage
        {
            [ProtoBuf.ProtoMember(1), JsonProperty("SID")]
            public ulong SetupId;

            [ProtoBuf.ProtoMember(2), JsonProperty("TXTS")]
            public List<string> Texts;

            public SetupDetailsMessage()
            {
            }

            public override string ToString()
            {
                return string.Format(
                    "SID: {0}, {1} Difference(s).", this.SetupId, CollectionUtil.B<string>(this.Texts, false));
            }
        }

        /// <summary>
        /// Byte-backed codes from Code0 to Code42, 43 values in all, where each value equals the
        /// number in its name.
        /// </summary>
        public enum ModelCode : byte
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
            Code11 = 11,
            Code12 = 12,
            Code13 = 13,
            Code14 = 14,
            Code15 = 15,
            Code16 = 16,
            Code17 = 17,
            Code18 = 18,
            Code19 = 19,
            Code20 = 20,
            Code21 = 21,
            Code22 = 22,
            Code23 = 23,
            Code24 = 24,
            Code25 = 25,
            Code26 = 26,
            Code27 = 27,
            Code28 = 28,
            Code29 = 29,
            Code30 = 30,
            Code31 = 31,
            Code32 = 32,
            Code33 = 33,
            Code34 = 34,
            Code35 = 35,
            Code36 = 36,
            Code37 = 37,
            Code38 = 38,
            Code39 = 39,
            Code40 = 40,
            Code41 = 41,
            Code42 = 42
        }

        /// <summary>
        /// Byte-backed. None = 0 is what ToString methods test, casting to byte, to decide whether
        /// a phase is set.
        /// </summary>
        public enum LapPhase : byte
        {
            None = 0,
            Start = 1,
            Middle = 2,
            End = 3
        }
    }
}
