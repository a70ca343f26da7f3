using MySql.Data.MySqlClient;
using System.Xml.Serialization;
using System.Data.SqlClient;
using PublicUtil;
using CustomXmlSerialization;

namespace DbUtil
{
    /// <summary>
    /// The id associated with one-to-one mapping of device type in database
    /// </summary>
    public enum IdType
    {
        /// <summary>
        /// These values are a one-to-one mapping to device types stored in the database, so
        /// renumbering them changes what existing rows mean.
        /// </summary>
        OUTLET = 0,
        BANK = 1,
        LINE = 2,
        SENSOR = 3,
        DOOR_SENSOR = 4,
    }
}
