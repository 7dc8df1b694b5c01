using System;
using System.Globalization;
using IDTechSDK;

namespace SelnoLor
{
    /// <summary>
    /// Time texts for the signed and sent data: digits only, of even length, so they can be joined
    /// into hex data.
    /// </summary>
    public class Utility
    {
        public static string getStringTimeStamp(DateTime time)
        {
            return time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static string getStringDate_NGA(DateTime time)
        {
            return time.ToString("yyMMddHHmm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the current UTC date as readable text, and fills dateTime with the bytes sent to
        /// the reader: year, month, day, hour, minute and second, two digits a byte (yyyyMMddHHmmss).
        /// </summary>
        public static string getUTCDate(ref byte[] dateTime)
        {
            DateTime now = DateTime.UtcNow;
            dateTime = Common.getByteArray(getStringTimeStamp(now));
            return now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
