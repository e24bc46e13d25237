using System;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// Shared checks used by HAL before commands go to the device.
    /// </summary>
    public static class EARfitHardwareUtils
    {
        /// <summary>
        /// Returns true only for a non-null object whose volume lies in 49..128, both ends
        /// included. HAL maps a false result to InvalidParameter.
        /// </summary>
        public static bool ValidateAudioParameters(AudioParameters parameters)
        {
            var result = false;
            if (parameters != null)
            {
                if ((parameters.VolumeSpeaker >= 49) && (parameters.VolumeSpeaker <= 128))
                {
                    result = true;
                }
            }

            return result;

        }
    }

    public static class EARfitHardwareConstants
    {
        // SQL server has issues with date/time, so we take the larger of SQL limit and .Net limits to determine min/max dates...
        // "DateTime" in SQL allows datetimes from "Jan 1, 1753 to Dec 31, 9999".  
        // Also, SQL has datetime2 that allows 0001 to "dec 31, 9999".  We don't use datetime2 because of 
        // https://technet.microsoft.com/en-us/library/ms143179(v=sql.110).aspx
        // As a result, we also limit the new datetime, datetime2 to be "Jan 1, 1753 to Dec 31, 9999"
        // "When inserting a value into a datetime or smalldatetime column, SQL Server interprets values of the parameters or variables to the local server date.
        // If neither a date part or a time part is specified, the default value for the date part is January 1, 1900 in UTC. 
        private static readonly DateTime Year3000Utc = new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc); // used for fitted serial number "year" offset
        /// <summary>
        /// These are the full .NET tick range, 0 to DateTime.MaxValue.Ticks.
        /// </summary>
        public static readonly long MIN_TICK_VALUE = DateTime.MinValue.Ticks;
        public static readonly long MAX_TICK_VALUE = DateTime.MaxValue.Ticks;
        // .NET values...
        public static readonly DateTime MinSqlDateLocal = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Local);
        public static readonly DateTime MinSqlDateUtc = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime MaxSqlDateLocal = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Local);
        public static readonly DateTime MaxSqlDateUtc = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
        /// <summary>
        /// This is one tick before 3000-01-01 UTC.
        /// </summary>
        public static readonly DateTime MaxCalDateUtc = Year3000Utc.AddTicks(-1);

        public static DateTime MinSqlDate
        {
            get
            {
                // DateTime comparison uses ticks and ignores Kind. Both values have equal ticks,
                // so this returns the Utc one.
                return (MinSqlDateLocal > MinSqlDateUtc) ? MinSqlDateLocal : MinSqlDateUtc;
            }
        }
        public static DateTime MaxSqlDate
        {
            get
            {
                // The ticks are equal here too, so this also returns the Utc value.
                return (MaxSqlDateLocal < MaxSqlDateUtc) ? MaxSqlDateLocal : MaxSqlDateUtc;
            }
        }

        /// <summary>
        /// A fit test count of -1 marks an invalid count. The simulator reports its right count
        /// this way.
        /// </summary>
        public const int InvalidFitTestCount = -1;

        public const int MaxFitTestCount = 1000000; // The max fit test count is 1,000,000

        /// <summary>
        /// A stored count is the count plus the ticks of 3000-01-01. For example, 25 tests are
        /// stored as Year3000Utc.Ticks + 25, which keeps every stored value above MinSqlDate.Ticks.
        /// </summary>
        public static readonly long FitTestCountOffset = Year3000Utc.Ticks;    // Offset to keep encoded fit test count above MinSqlDate.Ticks
        internal static readonly long MinStoredFitTestCount = FitTestCountOffset;
        /// <summary>
        /// The stored range runs from the offset (count 0) to the offset plus 1,000,000.
        /// </summary>
        internal static readonly long MaxStoredFitTestCount = MaxFitTestCount + FitTestCountOffset;
    }
}
