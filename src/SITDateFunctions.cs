using System;

namespace VeldaFen
{
    static class SITDateFunctions
    {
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
            DateTimeOffset dtLocalOffset = DateTimeOffset.Now;
            int offset = (int)dtLocalOffset.Offset.TotalMinutes;
            if (dt.IsDaylightSavingTime())
            {
                offset = offset - 60;
            }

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
