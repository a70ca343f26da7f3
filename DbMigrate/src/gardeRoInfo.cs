using System.Collections.Generic;

namespace DbMigrate
{
    /// <summary>
    /// 《gardeRo软件信息》
    /// </summary>
    public class gardeRoInfo
    {
        /// <summary>
        /// 产品名
        /// </summary>
        public string productName;
        /// <summary>
        /// 安装路径
        /// </summary>
        public string installPath;

        /// <summary>
        /// 导出路径
        /// </summary>
        public string exportPath;

        /// <summary>
        /// 统计信息
        /// <para>key -> (表名) 如：app</para>
        /// <para>value -> (总行数) 如： 12300</para>
        /// <para>value -> (csv大小) 如：2150</para>
        /// <para>value -> (总列数) 如： 20</para>
        /// <para>value -> (总失败次数) 如：2</para>
        /// </summary>
        public Dictionary<string, CsvInfo> sysSummaryInfo;

        public gardeRoInfo()
        {
            productName = "";
            installPath = "";
            exportPath = "";
            // Starts empty rather than null, so callers can add entries at once. Keys use the
            // default case-sensitive comparer, so "App" and "app" are separate tables.
            sysSummaryInfo = new Dictionary<string, CsvInfo>();
        }
    }
}
