/*
 * Carries the settings for one export run: whether system databases are included, an inclusive day
 * range, the last-log position markers, row and size estimates, and the CSV formatting strings.
 * The constructor fills every field with a neutral default. The four getters turn the day bounds
 * into yyyyMMdd text or numbers.
 */
using System;

namespace DbMigrate
{
    public class ConvertOption
    {
        public Boolean _includeSysdb;
        public DateTime _beginDay;
        public DateTime _endDay;
        public string _lastLogFile;
        public Int64 _lastLogCount;
        public Int64 _lastLogID;
	    public Int64 _lastLogTUID;
	
        public Int64 _totalRows;    // for estimation
        public double _estiFinalSize;

        public string _EXPORT_ROOT;
        public string _COL_DELIMITER;
        public string _TEXT_ENCLOSER;
        public string _NULL_FIELD;
        public string _LINE_FEED;

        public ConvertOption()
        {
            _includeSysdb = false;
            _beginDay = DateTime.MinValue;
            // Default range is open-ended, so until set GetBeginDayLong returns 10101 and
            // GetEndDayLong returns 99991231.
            _endDay   = DateTime.MaxValue;

            _lastLogFile = "";
            // -1 is the unset value for all three last-log markers.
            _lastLogCount = -1;
            _lastLogID = -1;
            _lastLogTUID = -1;

            _EXPORT_ROOT     = "";
            _COL_DELIMITER   = "";
            _TEXT_ENCLOSER   = "";
            _NULL_FIELD      = "";
            _LINE_FEED       = "";

            _totalRows       = 0;
            _estiFinalSize   = 0;
        }
        public string GetBeginDayString()
        {
            return _beginDay.ToString("yyyyMMdd");
        }
        public Int64 GetBeginDayLong()
        {
            // Parsing the yyyyMMdd digits makes numeric order match calendar order, so days
            // compare as plain integers.
            return Convert.ToInt64(_beginDay.ToString("yyyyMMdd"));
        }

        public string GetEndDayString()
        {
            return _endDay.ToString("yyyyMMdd");
        }
        public Int64 GetEndDayLong()
        {
            return Convert.ToInt64(_endDay.ToString("yyyyMMdd"));
        }
    }

}
