using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Cutils.DB
{
    /// <summary>
    /// A table's columns and their .NET types, read once from the database, used to write values
    /// as T-SQL literals. Column names are matched case-insensitively.
    /// </summary>
    public class EntityModel
    {
        private Dictionary<string, Type> columnTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; private set; }

        /// <summary>
        /// Reads the columns from an empty SELECT; a missing table throws SqlException.
        /// </summary>
        public static EntityModel load(SqlConnection cn, string tableName)
        {
            DataTable dt = SQLUtils.selectTable(cn, "SELECT * FROM " + SQLUtils.quoteName(tableName) + " WHERE 1=0");
            EntityModel em = new EntityModel();
            em.Name = tableName;
            foreach (DataColumn dc in dt.Columns)
            {
                em.columnTypes[dc.ColumnName] = dc.DataType;
            }
            return em;
        }

        /// <summary>
        /// The value as a literal of the column's type: NULL, a number in invariant culture, 1 or 0
        /// for bit, otherwise N'...' with quotes doubled. An unknown column throws.
        /// </summary>
        public string getSQLString(string columnName, object value)
        {
            Type type;
            if (!columnTypes.TryGetValue(columnName, out type))
            {
                throw new ArgumentException("Unknown column " + columnName + " in " + Name);
            }
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }
            if (type == typeof(bool))
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
            }
            if ((type.IsPrimitive && type != typeof(char)) || type == typeof(decimal))
            {
                return Convert.ToString(Convert.ChangeType(value, type, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            return "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }
}
