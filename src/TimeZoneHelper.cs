using ElleLix.Historian.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Permissions;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// This class provides extensions methods for converting to and from local timezone to and from UTC date time formats.
    /// This class also provides static methods for getting a list of global time zones, namespace daylight/standard time zones
    /// </summary>
    public class TimeZoneHelper
    {
        /// <summary>
        /// private member variable
        /// </summary>
        private string standardName;

        /// <summary>
        /// private member variable
        /// </summary>
        private string daylightName;

        /// <summary>
        /// private member variable - standard offset from UTC
        /// </summary>
        private int standardOffset;
       
        /// <summary>
        /// private member variable - daylight savings offset from UTC
        /// </summary>
        private int daylightOffset;

        /// <summary>
        /// private member variable
        /// </summary>
        private TransitionTimeInfo daylightEndInfo;

        /// <summary>
        /// private member variable
        /// </summary>
        private TransitionTimeInfo daylightStartInfo;

        /// <summary>
        /// private member variable
        /// </summary>
        private TimeZoneInfo timeZoneInformation;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stdName"></param>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        public TimeZoneHelper(string stdName)
        {
            string path = Path.Combine(Microsoft.Win32.Registry.LocalMachine.Name,
                Properties.Resources.TimeZoneRegistryPath + stdName);

            RegistryPermission r = new RegistryPermission(RegistryPermissionAccess.Read, path);
            r.Assert();
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(Properties.Resources.TimeZoneRegistryPath + stdName);
                this.standardName = key.GetValue("Std").ToString();
                this.daylightName = key.GetValue("Dlt").ToString();
                byte[] tzi = key.GetValue("TZI") as byte[];
                key.Close();

                int utcOffset = -TransitionTimeInfo.GetInt(tzi, 0);

                this.standardOffset = utcOffset - TransitionTimeInfo.GetInt(tzi, 4);
                this.daylightOffset = utcOffset - TransitionTimeInfo.GetInt(tzi, 8);

                this.daylightEndInfo = new TransitionTimeInfo(tzi, 12, this.daylightOffset);
                this.daylightStartInfo = new TransitionTimeInfo(tzi, 28, this.standardOffset);
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        /// <summary>
        /// Returns the time zone information of the instance
        /// </summary>
        public TimeZoneInfo TimeZoneInformation
        {
            get
            {
                if (timeZoneInformation != null)
                {
                    return timeZoneInformation;
                }
                else
                {
                    return this.GetTimeZone(this.standardName);
                }
            }
        }

        /// <summary>
        /// this api gets the standard name of the input time zone name
        /// </summary>
        /// <param name="daylightOrStdName"></param>
        /// <returns></returns>
        public static string GetTimeZoneName(string daylightOrStdName)
        {
            string timeZoneString = string.Empty;
            foreach (TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones())
            {
                 if ((info.StandardName.ToUpper() == daylightOrStdName.ToUpper()) ||
                     (info.DaylightName.ToUpper() == daylightOrStdName.ToUpper()))
                 {
                     timeZoneString = info.StandardName;
                     break;
                 }
            }
            return timeZoneString;
        }

        /// <summary>
        /// This api determines if the given time zone says Daylight Savings Time
        /// </summary>
        /// <param name="daylightOrStdName"></param>
        /// <returns></returns>
        public static bool IsDSTTimeZone(string daylightOrStdName)
        {
            bool supportsDST = false;
            foreach (TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones())
            {
                if ((info.StandardName.ToUpper() == daylightOrStdName.ToUpper()) ||
                (info.DaylightName.ToUpper() == daylightOrStdName.ToUpper()))
                {
                    supportsDST = info.SupportsDaylightSavingTime;
                    break;
                }
            }
            return supportsDST;
        }

        /// <summary>
        /// converts query from a local timezone to a list of query tuples spliced at dst offset boundries
        /// each tuple is of the format
        /// Item1 : DateTime StartTime
        /// Item2 : DateTime EndTime 
        /// Item3 : double resolution milliseconds
        /// </summary>
        /// <param name="query">Aggregates query</param>
        /// <returns>List of tuples</returns>
        public List<Tuple<DateTime, DateTime, double>> ConvertToRanges(SummaryQueryParameter query)
        {
            List<Tuple<DateTime, DateTime, double>> ranges = new List<Tuple<DateTime, DateTime, double>>();

            DateTime startTime = DateTime.SpecifyKind(query.StartTime.Value.DateTime, DateTimeKind.Utc);
            DateTime loopTime = DateTime.SpecifyKind(query.StartTime.Value.DateTime, DateTimeKind.Utc);
            DateTime endTime = DateTime.SpecifyKind(query.EndTime.Value.DateTime, DateTimeKind.Utc);
            DateTime loopEndTime = loopTime;

            if (query.Resolution.Equals(0.0))
            {
                ranges.Add(new Tuple<DateTime, DateTime, double>(query.StartTime.Value.DateTime,
                           query.EndTime.Value.DateTime, query.Resolution));
                return ranges;
            }

            while (query.EndTime.Value.DateTime.CompareTo(loopTime) > 0)
            {
                endTime = loopTime.AddMilliseconds(query.Resolution);

                if (endTime >= query.EndTime.Value.DateTime)
                {
                    ranges.Add(new Tuple<DateTime, DateTime, double>(startTime, query.EndTime.Value.DateTime, query.Resolution));
                    break;
                }

                int utcOffset = (int)(this.TimeZoneInformation.GetUtcOffset(
                    loopEndTime.AddMilliseconds(-1))
                    - this.TimeZoneInformation.GetUtcOffset(
                   endTime.AddMilliseconds(-1))).TotalMinutes;

                loopEndTime = loopEndTime.AddMilliseconds(query.Resolution);

                if (utcOffset == 0)
                {
                    loopEndTime = loopTime = endTime;
                }
                else
                {
                    if (loopTime > startTime)
                    {
                        ranges.Add(new Tuple<DateTime, DateTime, double>(startTime, loopTime, query.Resolution));
                    }

                    endTime = endTime.AddMinutes(utcOffset);
                    ranges.Add(new Tuple<DateTime, DateTime, double>(loopTime, endTime, 0));

                    startTime = loopTime = endTime;
                }
            }

            return ranges;
        }

        /// <summary>
        /// This api determines if the endtime /stat time is in daylight savings one of the other
        /// </summary>
        /// <param name="endTime"></param>
        /// /// <param name="startTime"></param>
        /// <returns></returns>
        public bool IsDstTransaction(DateTime startTime, DateTime endTime)
        {
            bool isDstTransaction = false;
            DateTime daylightStart = daylightStartInfo.GetUtcDateTimeInYear(startTime.Year);
            DateTime daylightEnd = daylightEndInfo.GetUtcDateTimeInYear(startTime.Year);

            if ((startTime.CompareTo(daylightStart) < 0 && endTime.CompareTo(daylightStart) > 0) ||
                (startTime.CompareTo(daylightEnd) < 0 && endTime.CompareTo(daylightEnd) > 0))
            {
                isDstTransaction = true;
            }

            return isDstTransaction;
        }

        /// <summary>
        /// Returns the timezone info from OS given a daylight name or standard name
        /// </summary>
        /// <param name="daylightOrStdName"></param>
        /// <returns></returns>
        private TimeZoneInfo GetTimeZone(string daylightOrStdName)
        {
            TimeZoneInfo tzi = null;
            foreach (TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones())
            {
                if ((info.StandardName.ToUpper() == daylightOrStdName.ToUpper()) ||
                     (info.DaylightName.ToUpper() == daylightOrStdName.ToUpper()))
                {
                    tzi = info;
                    break;
                }
            }
            return tzi;
        }
    }

    /// <summary>
    /// This class provides methods for computing date/time in local time zone
    /// </summary>
    internal class TransitionTimeInfo
    {
        /// <summary>
        /// private member
        /// </summary>
        private readonly bool absolute;

        /// <summary>
        /// private member
        /// </summary>
        private readonly int dayOfWeek;

        /// <summary>
        /// private member
        /// </summary>
        private readonly int day;

        /// <summary>
        /// private member
        /// </summary>
        private readonly int utcOffset;

        /// <summary>
        /// private member
        /// </summary>
        private DateTime dateTime;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tzi"></param>
        /// <param name="offset"></param>
        /// <param name="utcoffset"></param>
        public TransitionTimeInfo(byte[] tzi, int offset, int utcoffset)
        {
            utcOffset = utcoffset;
            int month = GetShort(tzi, offset + 2);
            DstObserved = (month != 0);

            if (DstObserved)
            {
                dateTime = new DateTime(1, month, 1, GetShort(tzi, offset + 8),
                    GetShort(tzi, offset + 10), GetShort(tzi, offset + 12),
                    GetShort(tzi, offset + 14));

                dayOfWeek = GetShort(tzi, offset + 4);
                day = GetShort(tzi, offset + 6);
                absolute = (GetShort(tzi, offset + 0) != 0);
                if (absolute)
                {
                    dateTime = dateTime.AddDays(day - 1);
                }
            }
        }

        /// <summary>
        /// Local date time property
        /// </summary>
        public DateTime DateTime { get { return this.dateTime; } }

        /// <summary>
        ///  boolean flag for day light savings or not
        /// </summary>
        public bool DstObserved { get; set; }

        /// <summary>
        /// This is a helper to convert byte array to an integer
        /// </summary>
        /// <param name="a"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static int GetInt(byte[] a, int offset)
        {
            return (GetShort(a, offset + 2) << 16) + (0x0FFFF & GetShort(a, offset));
        }

        /// <summary>
        /// Gets the date time reference using local time zone info
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public DateTime GetDateTimeInYear(int year)
        {
            DateTime ref1 = dateTime.AddYears(year - 1);
            if (!absolute)
            {
                int num = (7 + dayOfWeek - (int)ref1.DayOfWeek) % 7;
                ref1 = ref1.AddDays(num + (day - 1) * 7);
                if (ref1.Month > dateTime.Month)
                {
                    ref1 = ref1.AddDays(-7);
                }

                if (dateTime.Hour == 0)
                {
                    ref1 = ref1.AddDays(1);
                }
            }

            return ref1;
        }

        /// <summary>
        /// Gets the date time reference in the given year in UTC timechange
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public DateTime GetUtcDateTimeInYear(int year)
        {
            return this.GetDateTimeInYear(year).AddMinutes(-utcOffset);
        }

        /// <summary>
        /// Checkes if the local time zone info has conversion at this point
        /// </summary>
        /// <param name="when"></param>
        /// <returns></returns>
        public bool LessThan(DateTime when)
        {
            return this.GetUtcDateTimeInYear(when.Year).CompareTo(when) > 0;
        }

        /// <summary>
        /// Helper method to convert byte array to Short
        /// </summary>
        /// <param name="a"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private static short GetShort(byte[] a, int offset)
        {
            return (short)((a[offset + 1] << 8) + a[offset]);
        }
    }
}
