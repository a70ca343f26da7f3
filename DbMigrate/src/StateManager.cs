/*
 * Holds keyed collections for export state: a list of data dates, an integer status per key, CSV
 * summaries, nested log status, export status and configuration strings. The constructor adds
 * nothing to them.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace DbMigrate
{
    public class StateManager
    {
        List<string> _dataDates = new List<string>();

        // data status
        Dictionary<string, int> _dataStatus = new Dictionary<string, int>();

        Dictionary<string, CsvInfo> _csvSummaryInfo = new Dictionary<string, CsvInfo>();

        // export log status
        Dictionary<string, Dictionary<string, string>> _logStatus = new Dictionary<string, Dictionary<string, string>>();

        // export table status
        Dictionary<string, string> _exportStatus = new Dictionary<string, string>();

        Dictionary<string, string> _config = new Dictionary<string, string>();

        public StateManager()
        {
        }
    }
}
