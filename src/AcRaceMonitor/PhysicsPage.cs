/*
 * Declares the three structs SharedMemoryReader marshals from shared memory. The reader sizes its
 * buffers with Marshal.SizeOf and converts them with PtrToStructure, so field order, types and
 * SizeConst values alone fix each byte offset. Pack 4 aligns 4-byte fields on 4-byte boundaries.
 * ByValArray fields are stored inline with exactly SizeConst elements. CharSet Unicode makes each
 * ByValTStr a fixed run of SizeConst UTF-16 characters, and enum fields marshal as their int base
 * type.
 */
namespace AcRaceMonitor
{
	/// <summary>
	/// Traced through this layout the struct is 580 bytes: eight 4-byte scalars come first, so
	/// Velocity starts at byte 32.
	/// </summary>
	[global::System.Serializable]
	[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
	public struct PhysicsPage
	{
		public int PacketId;

		public float Gas;

		public float Brake;

		public float Fuel;

		public int Gear;

		public int Rpms;

		public float SteerAngle;

		public float SpeedKmh;

		/// <summary>
		/// Each float array takes 4 bytes per element inline: Velocity is 12 bytes at 32,
		/// AccelerationG starts at 44, and the 4-element arrays take 16 bytes each from 56 to 200.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
		public float[] Velocity;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
		public float[] AccelerationG;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] WheelSlip;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] WheelLoad;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] WheelsPressure;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] WheelAngularSpeed;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreWear;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreDirtyLevel;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreCoreTemperature;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] CamberRad;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] SuspensionTravel;

		public float Drs;

		public float Tc;

		public float Heading;

		public float Pitch;

		public float Roll;

		public float CgHeight;

		/// <summary>
		/// Five floats, 20 bytes, at offsets 224 to 244.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 5)]
		public float[] CarDamage;

		public int NumberOfTyresOut;

		public int PitLimiterOn;

		public float Abs;

		public float KersCharge;

		public float KersInput;

		public int AutoShifterOn;

		/// <summary>
		/// Two floats, 8 bytes, at offsets 268 to 276.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
		public float[] RideHeight;

		public float TurboBoost;

		public float Ballast;

		public float AirDensity;

		public float AirTemp;

		public float RoadTemp;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
		public float[] LocalAngularVelocity;

		public float FinalFF;

		public float PerformanceMeter;

		public int EngineBrake;

		public int ErsRecoveryLevel;

		public int ErsPowerLevel;

		public int ErsHeatCharging;

		public int ErsIsCharging;

		public float KersCurrentKj;

		public int DrsAvailable;

		public int DrsEnabled;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] BrakeTemp;

		public float Clutch;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreTempInner;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreTempMiddle;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] TyreTempOuter;

		public int IsAiControlled;

		/// <summary>
		/// Each Vector3 element is 12 bytes, so each of these three arrays takes 48, starting at
		/// 420, 468 and 516 and ending at 564.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public Vector3[] TyreContactPoint;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public Vector3[] TyreContactNormal;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public Vector3[] TyreContactHeading;

		/// <summary>
		/// Its 4 bytes keep LocalVelocity at offset 568; removing it would shift that field.
		/// </summary>
		private float _reserved;

		/// <summary>
		/// A single inline Vector3 that ends the struct at byte 580.
		/// </summary>
		public Vector3 LocalVelocity;
	}
	/// <summary>
	/// The game's graphics page. Sequential with Pack 4, like its siblings: fields and sizes must
	/// stay in this order to match the shared-memory layout.
	/// </summary>
	[global::System.Serializable]
	[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
	public struct GraphicsPage
	{
		public int PacketId;

		/// <summary>
		/// Game status: 0 off, 1 replay, 2 live (Yellow), 3 paused.
		/// </summary>
		public LapFlag eX;

		/// <summary>
		/// Session type: -1 unknown, 0 practice, 1 qualify, 2 race, 3 hotlap, 4 time attack, 5 drift, 6 drag.
		/// </summary>
		public GearState ex;

		/// <summary>
		/// Four 15-character UTF-16 strings of 30 bytes each run from offset 12 to 132, where FA
		/// starts already 4-byte aligned with no padding.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string CurrentTime;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string LastTime;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string BestTime;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string Split;

		/// <summary>
		/// Completed laps.
		/// </summary>
		public int FA;

		/// <summary>
		/// Position.
		/// </summary>
		public int Fa;

		/// <summary>
		/// Current lap time in ms.
		/// </summary>
		public int FB;

		/// <summary>
		/// Last lap time in ms.
		/// </summary>
		public int Fb;

		/// <summary>
		/// Best lap time in ms.
		/// </summary>
		public int FC;

		/// <summary>
		/// Session time left in ms; positive before the start of a race, negative once it runs.
		/// </summary>
		public float Fc;

		public float DistanceTraveled;

		public int IsInPit;

		public int CurrentSectorIndex;

		public int LastSectorTime;

		/// <summary>
		/// Number of laps of the session.
		/// </summary>
		public int FF;

		/// <summary>
		/// 33 UTF-16 characters take 66 bytes, from 176 to 242; two padding bytes put
		/// ReplayTimeMultiplier at 244.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string TyreCompound;

		public float ReplayTimeMultiplier;

		/// <summary>
		/// Normalized car position on the track, 0 to 1.
		/// </summary>
		public float Fg;

		/// <summary>
		/// Three floats at offsets 252 to 264.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
		public float[] CarCoordinates;

		/// <summary>
		/// Penalty time.
		/// </summary>
		public float Fh;

		/// <summary>
		/// Flag shown: 0 none, 1 blue, 2 yellow, 3 black, 4 white, 5 chequered (RainAlt), 6 penalty.
		/// </summary>
		public WeatherKind FI;

		public int IdealLineOn;

		public int IsInPitLane;

		public float SurfaceGrip;

		/// <summary>
		/// Last field, at offset 284; the struct totals 288 bytes.
		/// </summary>
		public int MandatoryPitDone;
	}
	/// <summary>
	/// Follows the same layout rules as its siblings and comes to 684 bytes, with padding at the
	/// points traced below.
	/// </summary>
	[global::System.Serializable]
	[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
	public struct StaticPage
	{
		/// <summary>
		/// Name and Code take 30 bytes each and end at 60, so Count needs no padding.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string Name;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 15)]
		public string Code;

		public int Count;

		public int Flags;

		/// <summary>
		/// Five 33-character strings of 66 bytes each run from 68 to 398; Level is padded to 400.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Title;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Subtitle;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Description;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Label;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Note;

		public int Level;

		public float Factor;

		public float Limit;

		public int Steps;

		public float Scale;

		/// <summary>
		/// Two 4-float arrays of 16 bytes each, at offsets 420 and 436.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] Coefficients;

		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
		public float[] Offsets;

		public float Start;

		public float End;

		public float Minimum;

		public int Slots;

		public float Maximum;

		public float Rate;

		public float Ratio;

		public int Index;

		public float Weight;

		public int Priority;

		public int Channel;

		public int Mode;

		public int Version;

		public int Revision;

		public float Offset;

		public int Retries;

		public int Tries;

		public float Threshold;

		/// <summary>
		/// Spans 524 to 590; Margin is padded to 592.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Summary;

		public float Margin;

		public int Capacity;

		public int Sequence;

		/// <summary>
		/// Spans 604 to 670; Total is padded to 672, and Checksum at 680 ends the struct at 684.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Details;

		public int Total;

		public int Remaining;

		public int Checksum;
	}
}
