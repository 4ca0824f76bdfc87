/*
 * Formats date-times as text in two forms. The XML form is followed by the offset that
 * DateTimeOffset gives the value, written as +HHMM or -HHMM. The plain form is space-separated and
 * has no offset. The parameterless overloads use the current local time.
 */
using System;

namespace VeldaFen
{
    static class SITDateFunctions
    {
        /// <summary>
        /// The colons are quoted so they stay literal, whatever time separator the culture uses.
        /// </summary>
        private const String XMLDATEFORMAT = "yyyy-MM-ddTHH':'mm':'ss";
        private const String DATEFORMAT = "yyyy-MM-dd HH':'mm':'ss";
        
        public static String GetDateTimeAsXML()
        {
            return GetDateTimeAsXML(DateTime.Now);
        }

        public static String GetDateTimeAsXML(DateTime dt)
        {
            return dt.ToString(XMLDATEFORMAT) + GetTimeZone(dt);
        }

        public static String GetDateTimeAsString()
        {
            return GetDateTimeAsString(DateTime.Now);
        }

        public static String GetDateTimeAsString(DateTime dt)
        {
            return dt.ToString(DATEFORMAT);
        }

        private static String GetTimeZone(DateTime dt)
        {
            // The offset of dt's own day, daylight saving time included.
            DateTimeOffset dtLocalOffset = new DateTimeOffset(dt);
            // The offset in whole minutes is written as a sign, two-digit hours and two-digit
            // minutes. For example, -330 gives "-", hours 5 and mins 30, so the result is "-0530".
            int offset = (int)dtLocalOffset.Offset.TotalMinutes;

            String strSign = "";
            if (offset >= 0)
            {
                strSign = "+";
            }
            else
            {
                strSign = "-";
                offset = -offset;
            }
            
            int hours = offset / 60;
            int mins = offset % 60;

            return String.Format("{0}{1:00}{2:00}", strSign, hours, mins);
        }
    }
}
