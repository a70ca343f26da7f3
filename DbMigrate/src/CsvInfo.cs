/*
 * Holds per-table export statistics: row count, CSV size, column count, failure count and a data
 * day. Sum merges one batch into running totals, Set overwrites them, and GetAverageSize divides
 * size by rows to give the average row size.
 */
using System;

namespace DbMigrate
{
    /// <summary>
    /// 《表信息》
    /// </summary>
    public class CsvInfo
    {
        /// <summary>表名
        /// 
        /// </summary>
        public string _tblName;
        /// <summary>总行数
        /// 
        /// </summary>
        public long _tblRows;
        /// <summary>csv大小
        /// 
        /// </summary>
        public long _tblCsvSize;
        /// <summary>总列数
        /// 
        /// </summary>
        public long _tblColumns;
        /// <summary>总失败次数
        /// 
        /// </summary>
        public long _tblFailedCount;
        /// <summary>数据日期
        /// 
        /// </summary>
        public string _tblDay;

        public CsvInfo()
        {
            _tblName = "";
            _tblRows = 0;
            _tblCsvSize = 0;
            _tblColumns = 0;
            _tblFailedCount = 0;
            _tblDay = "";
        }

        public CsvInfo(string tblName = "")
        {
            _tblName = tblName;
            _tblRows = 0;
            _tblCsvSize = 0;
            _tblColumns = 0;
            _tblFailedCount = 0;
            _tblDay = "";
        }

        /// <summary>信息累加
        /// 
        /// </summary>
        public void Sum(long rows, long csvSize, long columns, long failedCount, string day)
        {
            // Rows, size and failures accumulate across calls, while columns and day below are
            // overwritten, so the last call's values win for those two.
            _tblRows += rows;
            _tblCsvSize += csvSize;
            _tblColumns = columns;
            _tblFailedCount += failedCount;
            // Hyphens are removed, e.g. "12-34" becomes "1234"; a null day throws before this
            // field changes, after the counters above have already been added.
            _tblDay = day.Replace("-", "");
        }

        /// <summary>对成员进行设置
        /// 
        /// </summary>
        public void Set(long rows, long csvSize, long columns, long failedCount, string day)
        {
            _tblRows = rows;
            _tblCsvSize = csvSize;
            _tblColumns = columns;
            _tblFailedCount = failedCount;
            _tblDay = day.Replace("-", "");
        }

        /// <summary>计算平均行大小
        /// 
        /// </summary>
        public double GetAverageSize()
        {
            // Zero or negative rows return 0 instead of the infinity or NaN that floating division
            // would give.
            if(_tblRows <= 0)
            {
                return 0;
            }
            // The cast forces floating division, e.g. 1000 bytes over 400 rows gives 2.5, not 2.
            return (double)_tblCsvSize / _tblRows;
        }
    }
}
