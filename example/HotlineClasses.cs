/*
 * Connects the hotline library to this program's stored procedures. HotlineDataSource overrides
 * the setupStore hooks: each override builds a SqlStore that names one procedure and binds the
 * args array by position, except setupStoreGetListUsers, which extends the store its base builds.
 * getEntityByID is answered with a parameterized SELECT instead of a procedure. HotlineManager
 * adds nothing to its base. PortalManager only puts the data source it is given into the base's
 * mEDS field, and Program hands both managers the same HotlineDataSource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Cutils;
using NORVOVAN.DRARINO.RENRENIA.WSDevKit;
using RENRENIA.Packages.PortalCore.PortalUserManagementLibrary;
using RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration;

namespace RENRENIA.Packages.PortalCore.Example
{
    /// <summary>
    /// The caller's hotline data source: binds each setupStore hook to a procedure of
    /// sql/hotline.sql.
    /// </summary>
    public class HotlineDataSource : HotlineEntityDataSource
    {
        public HotlineDataSource(string connstr) : base(connstr)
        {
        }

        /// <summary>
        /// Args are {filter name, department id}.
        /// </summary>
        protected override SqlStore setupStoreGetListUsers(SqlConnection cn, object[] args)
        {
            // The procedure and parameters set up by the base store are kept, and only
            // @DepartmentID is added from args[1]. If args has fewer than two entries, args[1]
            // throws IndexOutOfRangeException.
            return base.setupStoreGetListUsers(cn, args).addParam("@DepartmentID", args[1]);
        }

        public override SqlStore setupStoreGetListCategoryByDepartment(SqlConnection cn, object[] args)
        {
            // A null args[0] is not an error: addParam sends it as NULL.
            return SqlStore.init(cn, "Categories_FilterByDepartment").addParam("@DepartmentID", args[0]);
        }

        public override SqlStore setupStoreFilterDepartmentByLevel(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Departments_FilterByLevel").addParam("@Level", args[0]);
        }

        public override SqlStore setupStoreFilterDepartmentByUser(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Departments_FilterByUser").addParam("@UserID", args[0]);
        }

        /// <summary>
        /// Only categories have an add procedure; args are {department id, name}.
        /// </summary>
        public override SqlStore setupStoreAddEntity(SqlConnection cn, string entityName, object[] args)
        {
            // The string comparison is ordinal and case-sensitive, so a name that differs from
            // ENT_CATEGORIES only in letter case is refused as well.
            if (entityName != ENT_CATEGORIES)
            {
                throw new NotSupportedException("No add procedure for " + entityName);
            }
            // Nothing runs yet. init and addParam only build the command, and the caller executes
            // it through getTable or exec.
            return SqlStore.init(cn, "Categories_Add").addParam("@DepartmentID", args[0]).addParam("@Name", args[1]);
        }

        /// <summary>
        /// Only categories have a delete procedure; args are {category id}.
        /// </summary>
        public override SqlStore setupStoreDeleteTable(SqlConnection cn, string tableName, object[] args)
        {
            if (tableName != ENT_CATEGORIES)
            {
                throw new NotSupportedException("No delete procedure for " + tableName);
            }
            return SqlStore.init(cn, "Categories_Delete").addParam("@ID", args[0]);
        }

        /// <summary>
        /// Args are {department id, category id, in use}.
        /// </summary>
        public override SqlStore setupStoreUpdateCategoryUsage(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Categories_UpdateUsage").addParam("@DepartmentID", args[0]).addParam("@ID", args[1]).addParam("@InUse", args[2]);
        }

        public override SqlStore setupStoreUpdateDepartmentUsage(SqlConnection cn, object[] args)
        {
            // Only args[0] is sent, as @ID, and any further args are ignored.
            return SqlStore.init(cn, "Departments_Disable").addParam("@ID", args[0]);
        }

        /// <summary>
        /// Args are {request id, status}.
        /// </summary>
        public override SqlStore setupStoreUpdateRequestStatus(SqlConnection cn, object[] args)
        {
            return SqlStore.init(cn, "Requests_UpdateStatus").addParam("@ID", args[0]).addParam("@Status", args[1]);
        }

        /// <summary>
        /// The row whose ID column is id, or null.
        /// </summary>
        public override Dictionary<string, object> getEntityByID(string entName, string id)
        {
            // This method opens its own connection instead of using a SqlStore. The using block
            // closes that connection once the row has been copied out.
            using (SqlConnection cn = new SqlConnection(getConnectionString()))
            {
                // A table name cannot be a parameter, so it is bracketed with any ']' doubled, the
                // same way SQLUtils.quoteName does it. The id goes in as the parameter @ID.
                SqlCommand cmd = new SqlCommand("SELECT * FROM [" + entName.Replace("]", "]]") + "] WHERE ID = @ID", cn);
                cmd.Parameters.AddWithValue("@ID", id);
                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                // Only the first row is returned, even if several rows share the ID. Its keys are
                // the table's column names.
                return dt.Rows.Count == 0 ? null : SQLUtils.table2ListDict(dt)[0];
            }
        }
    }

    public class HotlineManager : HotlineEntityManager
    {
    }

    /// <summary>
    /// The base's mEDS field is the only thing set here. Program checks that a manager built with
    /// the parameterless constructor gets a NullReferenceException from hasEntity.
    /// </summary>
    public class PortalManager : PAPortalCoreEntityManager
    {
        public PortalManager(IEntityDataSource dataSource)
        {
            mEDS = dataSource;
        }
    }
}
