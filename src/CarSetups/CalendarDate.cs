using System;

namespace CarSetups
{
    /// <summary>
    /// A day of the calendar: the year, the month (1-12) and the day of the month (1-31).
    /// </summary>
    public struct CalendarDate
    {
        public int Year;
        public sbyte Month;
        public sbyte Day;

        public CalendarDate(int year, sbyte month, sbyte day)
        {
            Year = year;
            Month = month;
            Day = day;
        }

        /// <summary>
        /// Today, by the local clock.
        /// </summary>
        public static CalendarDate Now()
        {
            DateTime now = DateTime.Now;
            return new CalendarDate(now.Year, (sbyte)now.Month, (sbyte)now.Day);
        }

        public static bool operator ==(CalendarDate left, CalendarDate right)
        {
            return left.Year == right.Year && left.Month == right.Month && left.Day == right.Day;
        }

        public static bool operator !=(CalendarDate left, CalendarDate right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is CalendarDate other && this == other;
        }

        public override int GetHashCode()
        {
            return (Year * 13 + Month) * 32 + Day;
        }
    }
}
