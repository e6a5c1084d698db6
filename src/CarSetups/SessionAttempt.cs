/*
 * Holds a date and time to the second as separate fields and converts it to and from the packed
 * decimal number. Neither the constructor nor the unpacking rejects bad fields; IsValid is the
 * only range check.
 */
using System;
using ProtoBuf;

namespace CarSetups {
	/// <summary>
	/// A date and time to the second, as the server stores it. Its packed number is the decimal
	/// digits yyyyMMddHHmmss, e.g. 20230407153000.
	/// </summary>
	[ProtoContract]
	public struct SessionAttempt {
		[ProtoMember(1)]
		public int Year;
		[ProtoMember(2)]
		public sbyte Month;
		[ProtoMember(3)]
		public sbyte Day;
		[ProtoMember(4)]
		public sbyte Hour;
		[ProtoMember(5)]
		public sbyte Minute;
		[ProtoMember(6)]
		public sbyte Second;

		public SessionAttempt(int year, sbyte month, sbyte day, sbyte hour, sbyte minute, sbyte second) {
			Year = year;
			Month = month;
			Day = day;
			Hour = hour;
			Minute = minute;
			Second = second;
		}

		public CalendarDate Date {
			get { return new CalendarDate(Year, Month, Day); }
		}

		/// <summary>
		/// Month is checked before DateTime.DaysInMonth is called, because that method throws for a
		/// month outside 1 to 12. The &amp;&amp; short-circuit keeps it from ever seeing such a
		/// month or year.
		/// </summary>
		public bool IsValid() {
			return Year >= 1 && Year <= 9999 && Month >= 1 && Month <= 12 && Day >= 1 && Day <= DateTime.DaysInMonth(Year, Month) && Hour >= 0 && Hour < 24 && Minute >= 0 && Minute < 60 && Second >= 0 && Second < 60;
		}

		/// <summary>
		/// The divisions peel off digit pairs: 20230407153000 gives year 2023, month 4, day 7, hour
		/// 15, minute 30 and second 0.
		/// </summary>
		public static SessionAttempt A(ulong value) {
			return new SessionAttempt((int)(value / 10000000000UL), (sbyte)(value / 100000000UL % 100), (sbyte)(value / 1000000UL % 100), (sbyte)(value / 10000UL % 100), (sbyte)(value / 100UL % 100), (sbyte)(value % 100));
		}

		public ulong c() {
			return (ulong)Year * 10000000000UL + (ulong)Month * 100000000UL + (ulong)Day * 1000000UL + (ulong)Hour * 10000UL + (ulong)Minute * 100UL + (ulong)Second;
		}

		/// <summary>
		/// Fields are zero-padded, e.g. "2023-04-07 15:30:00".
		/// </summary>
		public override string ToString() {
			return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", Year, Month, Day, Hour, Minute, Second);
		}
	}
}
