using System;
using System.Data;
using System.Data.SqlClient;
using Cutils;

namespace NORVOVAN.DRARINO.RENRENIA.WSDevKit
{
    /// <summary>
    /// A stored-procedure call on a connection: init names the procedure, addParam adds its named
    /// parameters, then getTable or exec runs it.
    /// </summary>
    public class SqlStore
    {
        private SqlCommand cmd;

        public static SqlStore init(SqlConnection cn, string procName)
        {
            SqlStore store = new SqlStore();
            store.cmd = new SqlCommand(procName, cn);
            store.cmd.CommandType = CommandType.StoredProcedure;
            return store;
        }

        /// <summary>
        /// Adds a named input parameter; null is sent as NULL. Returns this store.
        /// </summary>
        public SqlStore addParam(string name, object value)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return this;
        }

        /// <summary>
        /// The procedure's first result set.
        /// </summary>
        public DataTable getTable()
        {
            return SQLUtils.fillTable(cmd);
        }

        /// <summary>
        /// Runs the procedure and returns the rows it affected.
        /// </summary>
        public int exec()
        {
            SQLUtils.open(cmd.Connection);
            return cmd.ExecuteNonQuery();
        }
    }
}
