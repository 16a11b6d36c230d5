/*
 * Supplies shared SQL Server plumbing for entity data sources, leaving per-entity queries,
 * preferences and the connection string to subclasses. Each helper creates its own SqlConnection
 * from getConnectionString() inside a using block, so no connection outlives a call. Table and
 * column names are bracket-quoted by quoteName before being spliced into SQL. Insert values are
 * rendered by the table's EntityModel, which getEntityModel loads once and caches in emMap.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Cutils;
using Cutils.DB;

namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary
{
    public abstract class BaseEntityDataSource : IEntityDataSource
    {
        /// <summary>
        /// Cache of table models keyed by lower-cased entity name; getEntityModel fills it lazily
        /// and nothing here clears it.
        /// </summary>
        protected Dictionary<string, EntityModel> emMap = new Dictionary<string, EntityModel>();

        private ILog mLogger;

        public abstract int addEntity(string entityName, object[] args);
        public abstract int countEntity(string entityName, object[] args);
        public abstract int deleteEntity(string entityName, object[] args);
        public abstract List<Dictionary<string, object>> filter(string entityName, string filterName, object[] args);
        public abstract string getConnectionString();
        public abstract List<Dictionary<string, object>> getEntityList(string entityName, object[] args);
        public abstract List<Dictionary<string, object>> getEntityList(string entityName);
        public abstract int getMaxInt(string entityName, string columnName);
        public abstract int getNumberConfig(string id);
        public abstract string getStringFromPref(string prefName, string keyName);
        public abstract Dictionary<string, string> getStringPreference(string prefName);
        public abstract bool updateEntity(string entityName, string updateTaskName, object[] args);

        public abstract Dictionary<string, object> getEntityByID(string entName, string id);

        /// <summary>
        /// Creates the logger on first call and names it after the runtime type, so a subclass logs
        /// under its own class name.
        /// </summary>
        public ILog GetLogger()
        {
            if (mLogger == null)
            {
                mLogger = LogManager.GetLogger(this.GetType().ToString());
            }
            return mLogger;
        }

        public EntityModel getEntityModel(string entityName)
        {
            // Lower-casing makes the cache case-insensitive: "Users" and "USERS" both map to the
            // key "users" and share one model, which is also loaded under the lower-cased name.
            string fixName = entityName.ToLower();
            if (emMap.ContainsKey(fixName))
            {
                return emMap[fixName];
            }
            emMap[fixName] = loadModelFromDB(fixName);
            return emMap[fixName];
        }

        public EntityModel loadModelFromDB(string tableName)
        {
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            {
                return EntityModel.load(cn, tableName);
            }
        }

        public virtual bool hasEntity(string entityName)
        {
            // True only when exactly one table has this name; the same name in two schemas gives a
            // count of 2 and so false. Apostrophes are doubled to keep the name inside the
            // literal.
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            { return SQLUtils.selectInt(cn, 0, "SELECT count(TABLE_NAME) cnt" + " FROM INFORMATION_SCHEMA.TABLES" + " WHERE TABLE_NAME = '" + (entityName ?? "").Replace("'", "''") + "'") == 1; }
        }

        public int countAllRecords(string entityName)
        {
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            { return SQLUtils.countRecords(cn, entityName); }
        }

        public int deleteAllRecords(string entityName)
        {
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            {
                // The count is taken before the DELETE runs, so the result is the number of rows
                // that existed just before, not a figure reported by the delete.
                int cnt = SQLUtils.countRecords(cn, entityName);
                string sql = "DELETE " + quoteName(entityName);
                SQLUtils.execNonQuery(cn, sql);
                return cnt;
            } 
        }

        public DataTable selectAllRecords(string entityName)
        {
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            { return SQLUtils.selectTable(cn, "SELECT * FROM " + quoteName(entityName)); }
        }

        /// <summary>
        /// Doubles any closing bracket and wraps the name in brackets, so "a]b" becomes "[a]]b]"
        /// and null becomes "[]".
        /// </summary>
        private static string quoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Builds an INSERT from parallel arrays, with values[i] rendered for columns[i] by the
        /// model, so values needs at least as many items as columns. For columns {"Name","Age"} the
        /// text is Insert [model name] ([Name], [Age]) VALUES (v1, v2). An error while building or
        /// executing is logged and yields 0; otherwise the result is the rows-affected count.
        /// </summary>
        public int addEntity(string entityName, string[] columns, object[] values)
        {
            string sql = "";
            try
            {
                EntityModel em = getEntityModel(entityName);
                string cols = "";
                string data = "";
                for (int i=0;i < columns.Length;i++)
                {
                    if (cols.Length > 0)
                    {
                        cols = cols + ", ";
                        data = data + ", ";
                    }
                    cols = cols + quoteName(columns[i]);
                    data = data + em.getSQLString(columns[i], values[i]);
                }
                sql = "Insert " + quoteName(em.Name) + " (" + cols + ") VALUES (" + data + ")";

            }
            catch (Exception ex)
            {
                GetLogger().Error(ex);
                return 0;
            }

            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            {
                try
                {
                    cn.Open();
                    return new SqlCommand(sql, cn).ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    GetLogger().Error(e);
                }
                return 0;
            }
        }

        /// <summary>
        /// Casts the first column of each row to int, so a column of another type makes the cast
        /// throw. Because the list is created before the try, a failure is logged and the rows
        /// gathered so far are returned.
        /// </summary>
        public List<int> getIntList(string sql)
        {
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            {
                List<int> intList = new List<int>();
                try
                {
                    cn.Open();
                    SqlCommand cmd = new SqlCommand(sql, cn);
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                    foreach(DataRow row in dt.Rows)
                    {
                        intList.Add((int) row[0]);
                    }
                    return intList;
                }
                catch (Exception ex)
                {
                    GetLogger().Error(ex);
                }
                return intList;
            }
        }
    }
}
