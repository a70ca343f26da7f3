/*
 * Checks that settings survive a save and load: flat and tree configs, a gardeRoInfo object file,
 * and the counts gardeRoStatus keeps in gardero_info.xml in the base folder. A second test
 * serializes a parameter block with CustomXmlSerializer and reads it back as a worker would,
 * checking that key order, long keys, DataTable column types and nulls all come back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using CustomXmlSerialization;
using PublicUtil;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs alone under the assembly-wide setting in Sample.cs, since DbAPI and gardero_info.xml
    /// are shared state.
    /// </summary>
    public class SettingsTests
    {
        private static string TempFile()
        {
            // The name is unique under the temp folder, and the test deletes the file itself.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void SettingsFilesRoundTrip()
        {
            string file = TempFile();
            // The values include a blank, an empty string and a CRLF, to check they come back
            // unchanged rather than trimmed or normalized.
            Dictionary<string, string> config = new Dictionary<string, string>()
            {
                { "20160101", "OK" }, { "HISTORY_END", "20160102" }, { "blank", " " }, { "empty", "" }, { "crlf", "a\r\nb" }
            };
            // The third argument is the file's type. After SaveTreeConfig overwrites the file as
            // "LogStatus", LoadConfig returns null for it.
            Common.SaveConfig(file, config, "DataStatus");
            Assert.Equal(config, Common.LoadConfig(file));

            Dictionary<string, Dictionary<string, string>> tree = new Dictionary<string, Dictionary<string, string>>()
            {
                { "20160101", new Dictionary<string, string>() { { "LOG_LAST_ID", "12" }, { "LOG_LAST_FILE", "LOG1.log" } } },
                { "20160102", new Dictionary<string, string>() }
            };
            Common.SaveTreeConfig(file, tree, "LogStatus");
            Dictionary<string, Dictionary<string, string>> back = Common.LoadTreeConfig(file);
            // The empty dictionary for 20160102 shows up only in the key comparison; only the
            // first entry's contents are compared.
            Assert.Equal(tree.Keys, back.Keys);
            Assert.Equal(tree["20160101"], back["20160101"]);
            // A file of another type is no config: LoadConfig answers null.
            Assert.Null(Common.LoadConfig(file));

            // gardero_info.xml: DbMigrate's bindings with their table counts (public fields).
            DbMigrate.gardeRoInfo info = new DbMigrate.gardeRoInfo() { installPath = "C:\\src\\", exportPath = "C:\\src\\migrate\\" };
            info.sysSummaryInfo["DEVICE"] = new DbMigrate.CsvInfo("DEVICE");
            // The day is passed as "2016-01-01" but comes back as "20160101". The counts come back
            // as long values, as the check below shows.
            info.sysSummaryInfo["DEVICE"].Set(2, 120, 34, 0, "2016-01-01");
            Common.SaveConfigObject(file, new Dictionary<string, DbMigrate.gardeRoInfo>() { { "C:\\src\\", info } }, "PathBinder");
            DbMigrate.gardeRoInfo infoBack = ((Dictionary<string, DbMigrate.gardeRoInfo>)Common.LoadConfigObject(file))["C:\\src\\"];
            Assert.Equal(info.exportPath, infoBack.exportPath);
            DbMigrate.CsvInfo device = infoBack.sysSummaryInfo["DEVICE"];
            Assert.Equal(new object[] { "DEVICE", 2L, 120L, 34L, "20160101" }, new object[] { device._tblName, device._tblRows, device._tblCsvSize, device._tblColumns, device._tblDay });
            File.Delete(file);
            // A file that no longer exists also loads as null.
            Assert.Null(Common.LoadConfig(file));

            // Counts stored by one instance (or program) are read by a new one.
            string ecoPath = "C:\\" + Guid.NewGuid().ToString("N") + "\\";
            DataTable rows = new DataTable();
            foreach (string column in new[] { "TableName", "Rows", "Columns", "FailedRows", "Date" })
            {
                rows.Columns.Add(column);
            }
            // The columns are untyped, so the values are stored as strings, such as "2".
            rows.Rows.Add("DEVICE", 2, 34, 0, "20160101");
            // Each call uses a new instance, so the counts must pass through the shared file that
            // is deleted at the end.
            new DbMigrate.gardeRoStatus().UpdateCalculated(ecoPath, rows);
            Assert.Equal(2, new DbMigrate.gardeRoStatus().GetTotalRows(ecoPath));
            Assert.Equal(2, new DbMigrate.gardeRoStatus().GetLastFinished(ecoPath, new List<string>() { "20160101" }));
            // The file is removed so later tests start without stored bindings; Gui.Start deletes
            // it as well.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "gardero_info.xml");
        }

        [Fact]
        public void ParameterBlockKeepsTypesOfCodeBookAndTable()
        {
            // Insertion order is 40000 then 3, not sorted; the order is checked after the round
            // trip.
            OrderedDictionary devices = new OrderedDictionary() { { 40000L, 1L }, { 3L, 3L } };
            OrderedDictionary macs = new OrderedDictionary() { { 1L, "00:10:74:AA:BB:01" } };
            DataTable table = new DataTable("QueryResult");
            table.Columns.Add("TableName", typeof(string));
            table.Columns.Add("Rows", typeof(int));
            table.Rows.Add("DEVICE", 2);
            // A null in a row reads back as DBNull.Value.
            table.Rows.Add(null, 0);
            Dictionary<string, object> pairs = new Dictionary<string, object>()
            {
                { "WORKER_TYPE=", "CONVERT_SYSDB" }, { "_cvtDevID", devices }, { "_newDev2MAC", macs }, { "table", table }, { "none", null }
            };
            // As DbWorker.Run reads a parameter block: UTF-16 XML that Windows may pad with NULs.
            string xml = CustomXmlSerializer.Serialize(pairs, CustomXmlSerializer.Options.PrimitiveAndKnownTypes, "ChildParameters").OuterXml + "\0\0";
            Dictionary<string, object> back = (Dictionary<string, object>)CustomXmlDeserializer.Deserialize(xml, 8, new TestMeTypeConverter());

            Assert.Equal("CONVERT_SYSDB", back["WORKER_TYPE="]);
            Assert.Null(back["none"]);
            OrderedDictionary devBack = (OrderedDictionary)back["_cvtDevID"];
            Assert.Equal(new object[] { 40000L, 3L }, new List<object>(Keys(devBack)).ToArray());
            // The explicit object cast makes the indexer look up by key rather than by position.
            Assert.Equal(1L, devBack[(object)40000L]);
            Assert.Equal("00:10:74:AA:BB:01", ((OrderedDictionary)back["_newDev2MAC"])[(object)1L]);
            DataTable tableBack = (DataTable)back["table"];
            Assert.Equal("QueryResult", tableBack.TableName);
            Assert.Equal(typeof(int), tableBack.Columns["Rows"].DataType);
            Assert.Equal(2, tableBack.Rows[0]["Rows"]);
            Assert.Equal(DBNull.Value, tableBack.Rows[1]["TableName"]);
        }

        /// <summary>
        /// Yields the keys in insertion order so they can be compared as an array.
        /// </summary>
        private static IEnumerable<object> Keys(OrderedDictionary d)
        {
            foreach (object key in d.Keys)
            {
                yield return key;
            }
        }
    }
}
