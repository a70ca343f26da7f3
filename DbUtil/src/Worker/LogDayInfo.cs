using MySql.Data.MySqlClient;
using System.Xml.Serialization;
using PublicUtil;
using DbUtil;

namespace Worker
{
    /// <summary>
    /// This class defines an information package
    /// for each day which has recorded meter/sensor's data.
    /// </summary>
    public class LogDayInfo
    {
        /// <summary>
        /// Totals start at zero in the constructor, so a day with no matching log files reports
        /// zero rows and zero estimated CSV size.
        /// </summary>
        public long rows; // number of records for the day. Only 1st log file which has not expired
        public long csvSize; // estimated csv file size for the day, including *all* log files for 30 day history.

        public LogDayInfo()
        {
            rows = 0;
            csvSize = 0;
        }
    }
}
