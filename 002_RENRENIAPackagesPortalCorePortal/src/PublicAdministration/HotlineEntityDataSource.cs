/*
 * Implements entity access for a hotline database by routing each call, keyed on entity name,
 * filter name or update task, to a stored-procedure setup method. Most of these setup methods are
 * abstract, so a concrete subclass supplies procedure names and parameters. Whole-table work
 * (select all, delete all, count, max) runs bracket-quoted SQL text built here instead. Each call
 * creates its own connection from the string given to the constructor. Unknown entity or filter
 * combinations return null from the list methods and false from updateEntity rather than throwing.
 */
using Cutils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NORVOVAN.DRARINO.RENRENIA.WSDevKit;

namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration
{
    public abstract class HotlineEntityDataSource : BaseEntityDataSource
    {
        /// <summary>
        /// Filter names matched with == in filter; HotlineEntityManager also passes
        /// FILTER_BY_DEPARTMENT as the first element of args.
        /// </summary>
        public const string FILTER_BY_LEVEL = "byLevel";
        public const string FILTER_BY_USER = "byUser";
        public const string FILTER_BY_DEPARTMENT = "byDept";

        /// <summary>
        /// Update task names; updateEntity accepts each one for a single entity only.
        /// </summary>
        public const string UPDATE_TASK_DISABLE = "update.task.disable";
        public const string UPDATE_TASK_STATUS = "update.task.trangthai";
        public const string UPDATE_TASK_USAGE = "update.task.usage";

        /// <summary>
        /// Entity names are non-readonly instance fields compared with ordinal, case-sensitive ==,
        /// so "Departments" does not match and falls through to null or false.
        /// </summary>
        public string ENT_DEPARTMENTS = "DEPARTMENTS";
        public string ENT_CATEGORIES = "CATEGORIES";
        public string ENT_REQUESTS = "REQUESTS";
        public string ENT_USERS = "USERS";

        private string connstr;
        public HotlineEntityDataSource(string connstr)
        {

            this.connstr = connstr;
        }

        public override string getConnectionString()
        {
            return connstr;
        }

        public override List<Dictionary<string, object>> getEntityList(string entityName, object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                
                // A null args array means an unfiltered read: the whole table named by entityName
                // is selected with plain SQL rather than through a stored procedure.
                if (args == null)
                {
                    string sql = this.setupSelectAllQuery(entityName);
                    return SQLUtils.table2ListDict(SQLUtils.selectTable(cn, sql));
                }

                SqlStore store = null;
                if (entityName == this.ENT_CATEGORIES)
                {
                    store = setupStoreGetListCategories(cn, args);
                }
                else if (entityName == ENT_DEPARTMENTS)
                {
                    store = setupStoreGetListDepartments(cn, args);
                }
                else if (entityName == ENT_REQUESTS)
                {
                    store = setupStoreGetListRequests(cn, args);
                }
                else if (entityName == ENT_USERS)
                {
                    store = setupStoreGetListUsers(cn, args);
                }

                // Any entity name other than the four known ones leaves store null, and the caller
                // gets null rather than an empty list.
                if (store == null)
                {
                    return null;
                }
                return SQLUtils.table2ListDict(store.getTable());
            }
        }

        public virtual string setupSelectAllQuery(string entityName)
        {
            return string.Format("SELECT * FROM {0}", quoteName(entityName));
        }

        private static string quoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
        public override List<Dictionary<string, object>> getEntityList(string entityName)
        {
            return getEntityList(entityName, null);
        }
        /// <summary>
        /// Skips the null-args shortcut of getEntityList, so null args reach setupStoreGetListUsers
        /// instead of triggering a SELECT *.
        /// </summary>
        public List<Dictionary<string, object>> getListUsers( object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                SqlStore store = setupStoreGetListUsers(cn, args);
                return SQLUtils.table2ListDict(store.getTable());
            }
        }

        public List<Dictionary<string, object>> getListDepartments(object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                SqlStore store = setupStoreGetListDepartments(cn, args);
                return SQLUtils.table2ListDict(store.getTable());
            }
        }

        public override List<Dictionary<string, object>> filter(string entityName, string filterName, object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                SqlStore store = null;
                if (entityName == ENT_DEPARTMENTS)
                {
                    if (filterName == FILTER_BY_LEVEL)
                    {
                        store = setupStoreFilterDepartmentByLevel(cn, args);
                    }
                    else if (filterName == FILTER_BY_USER)
                    {
                        store = setupStoreFilterDepartmentByUser(cn, args);
                    }
                }
                else if (entityName == ENT_CATEGORIES)
                {
                    // Categories ignore filterName: any filter name, not only
                    // FILTER_BY_DEPARTMENT, reaches the category-by-department procedure.
                    store = setupStoreGetListCategoryByDepartment(cn, args);
                }
                if (store == null)
                {
                    return null;
                }
                return SQLUtils.table2ListDict(store.getTable());
            }
        }

        /// <summary>
        /// The default list procedures ignore args; subclasses override these methods to pass
        /// parameters.
        /// </summary>
        protected virtual SqlStore setupStoreGetListCategories(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Categories_GetList");
        }

        public abstract SqlStore setupStoreGetListCategoryByDepartment(SqlConnection cn, object[] args);

        protected virtual SqlStore setupStoreGetListDepartments(SqlConnection cn, object[] args) {
            return SqlStore.init(cn, "Departments_GetList");
        }

        protected virtual SqlStore setupStoreGetListRequests(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Requests_GetList");
        }

        protected virtual SqlStore setupStoreGetListUsers(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Users_GetList");
        }

        public override int getNumberConfig(string id)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                cn.Open();
                // The name is sent as a Unicode literal with its apostrophes doubled, so id "a'b"
                // becomes N'a''b'.
                return SQLUtils.selectInt(cn, 0, string.Format("SELECT value FROM Number_Configs where name=N'{0}'", (id ?? "").Replace("'", "''")));
            }
        }
        public abstract SqlStore setupStoreFilterDepartmentByUser(SqlConnection cn, object[] args);
        public abstract SqlStore setupStoreFilterDepartmentByLevel(SqlConnection cn, object[] args);
        public override int addEntity(string entityName, object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                SqlStore store = setupStoreAddEntity(cn, entityName, args);
                // Returns 0 whatever the procedure did; success shows only in the absence of an
                // exception.
                store.exec();
                return 0;
            }
        }

        public abstract SqlStore setupStoreAddEntity(SqlConnection cn, string entityName, object[] args);

        public override int deleteEntity(string entityName, object[] args)
        {
            using(SqlConnection cn = new SqlConnection(connstr))
            {
                // Null args delete every row through setupDeleteEntityQuery, for example DELETE
                // [REQUESTS]; any non-null array, even an empty one, goes to the subclass's delete
                // procedure.
                if (args == null)
                {
                    SQLUtils.execNonQuery(cn, setupDeleteEntityQuery(entityName));
                } else {
                    SqlStore store = setupStoreDeleteTable(cn, entityName, args);
                    store.exec();
                }
                return 0;
            }
        }

        public virtual string setupDeleteEntityQuery(string entityName)
        {
            return string.Format("DELETE {0}", quoteName(entityName));
        }

        public abstract SqlStore setupStoreDeleteTable(SqlConnection cn, string tableName, object[] args);

        /// <summary>
        /// Three entity/task pairs are recognised: categories with usage, departments with disable,
        /// and requests with status. true means the procedure ran without throwing, not that any
        /// rows changed; any other pair returns false without running a procedure.
        /// </summary>
        public override bool updateEntity(string entityName, string updateTaskName, object[] args)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                if (entityName == ENT_CATEGORIES)
                {
                    if (updateTaskName == UPDATE_TASK_USAGE)
                    {
                        setupStoreUpdateCategoryUsage(cn, args).exec();
                        return true;
                    }
                } else if (entityName == ENT_DEPARTMENTS)
                {
                    if (updateTaskName == UPDATE_TASK_DISABLE)
                    {
                        setupStoreUpdateDepartmentUsage(cn, args).exec();
                        return true;
                    }
                }
                else if (entityName == ENT_REQUESTS)
                {
                    if (updateTaskName == UPDATE_TASK_STATUS)
                    {
                        setupStoreUpdateRequestStatus(cn, args).exec();
                        return true;
                    }
                }
                return false;

            }
        }

        public abstract SqlStore setupStoreUpdateDepartmentUsage(SqlConnection cn, object[] args);
        public abstract SqlStore setupStoreUpdateRequestStatus(SqlConnection cn, object[] args);
        public abstract SqlStore setupStoreUpdateCategoryUsage(SqlConnection cn, object[] args);

        /// <summary>
        /// Not an override: this hides BaseEntityDataSource.countAllRecords. Calls through the
        /// interface or the base type use the base version, while calls on this type run the
        /// Count(*) query from createEntityCountQuery.
        /// </summary>
        public int countAllRecords(string entityName)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                return SQLUtils.selectInt(cn, 0, createEntityCountQuery(entityName));
            }
        }

        protected virtual string createEntityCountQuery(string entityName)
        {
            return "SELECT Count(*) cnt FROM " + quoteName(entityName);
        }

        /// <summary>
        /// args is ignored, so the count always covers the whole table.
        /// </summary>
        public override int countEntity(string entityName, object[] args)
        {
            return countAllRecords(entityName);
        }

        public override int getMaxInt(string entityName, string columnName)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                // For column "ID" of "USERS" this runs select max([ID]) m from [USERS].
                return SQLUtils.selectInt(cn, 0, string.Format("select max({0}) m from {1}", quoteName(columnName), quoteName(entityName)));
            }
        }

        public override Dictionary<string, string> getStringPreference(string prefName)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {

                // Preferences live in a table named PREF_ plus prefName, for example PREF_Mail for
                // "Mail", with name and value columns.
                DataTable dt = SQLUtils.selectTable(cn, string.Format("select [name], [value] from {0} order by [name]", quoteName("PREF_" + prefName)));
                Dictionary<string, string> rows = new Dictionary<string, string>();
                foreach (DataRow dr in dt.Rows)
                {
                    // Dictionary.Add throws ArgumentException if two rows share a name; a NULL
                    // value becomes an empty string through DBNull.ToString.
                    rows.Add(dr[0].ToString(), dr[1].ToString());
                }
                return rows;
            }
        }

        public override string getStringFromPref(string prefName, string keyName)
        {
            using (SqlConnection cn = new SqlConnection(connstr))
            {
                // Reads the value column, aliased as vReturn, for one key; the key's apostrophes
                // are doubled and the table name is bracket-quoted.
                return SQLUtils.selectString(cn, "vReturn", string.Format("select [value] as vReturn from {0} WHERE [name]='{1}'", quoteName("PREF_" + prefName), (keyName ?? "").Replace("'", "''")));
            }
        }
    }
}
