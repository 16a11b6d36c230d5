using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Cutils
{
    /// <summary>
    /// Plain SQL helpers over a connection. Each opens the connection when it is closed and leaves
    /// closing to the caller's using.
    /// </summary>
    public static class SQLUtils
    {
        internal static SqlConnection open(SqlConnection cn)
        {
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            return cn;
        }

        /// <summary>
        /// Brackets a table name, doubling any ']' inside it.
        /// </summary>
        internal static string quoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Fills a DataTable from the command's first result set.
        /// </summary>
        internal static DataTable fillTable(SqlCommand cmd)
        {
            open(cmd.Connection);
            DataTable dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// The first column of the first row as int, or defaultValue when there is no row or the
        /// value is NULL.
        /// </summary>
        public static int selectInt(SqlConnection cn, int defaultValue, string sql)
        {
            object value = new SqlCommand(sql, open(cn)).ExecuteScalar();
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// The named column of the first row as text, or null when there is no row or the value
        /// is NULL.
        /// </summary>
        public static string selectString(SqlConnection cn, string columnName, string sql)
        {
            DataTable dt = selectTable(cn, sql);
            if (dt.Rows.Count == 0 || dt.Rows[0][columnName] == DBNull.Value)
            {
                return null;
            }
            return dt.Rows[0][columnName].ToString();
        }

        public static int countRecords(SqlConnection cn, string tableName)
        {
            return selectInt(cn, 0, "SELECT count(*) FROM " + quoteName(tableName));
        }

        /// <summary>
        /// Returns the rows affected.
        /// </summary>
        public static int execNonQuery(SqlConnection cn, string sql)
        {
            return new SqlCommand(sql, open(cn)).ExecuteNonQuery();
        }

        public static DataTable selectTable(SqlConnection cn, string sql)
        {
            return fillTable(new SqlCommand(sql, cn));
        }

        /// <summary>
        /// One column-name-to-value dictionary per row, in row order.
        /// </summary>
        public static List<Dictionary<string, object>> table2ListDict(DataTable dt)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (DataRow dr in dt.Rows)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                foreach (DataColumn dc in dt.Columns)
                {
                    row[dc.ColumnName] = dr[dc];
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
