/*
 * Exercises the portal and hotline managers and the data source against the SQL Server named by
 * args[0] and prints one "label: value" line per call. Before that it writes one key through the
 * Redis client at args[1]. A single HotlineDataSource is shared: HotlineManager gets it through
 * init, PortalManager through its constructor, so both work on the same tables. fill seeds those
 * tables through the generic addEntity before anything else, and the later reads depend on its
 * ids. Order matters at the end, where REQUESTS is emptied just before getMaxInt reads it. format
 * flattens DataTables, dictionaries and sequences into one line for show.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using Cutils;
using log4net;
using log4net.Config;
using RENRENIA.CS.Clients.RedisService;
using RENRENIA.Packages.PortalCore.PortalUserManagementLibrary;
using RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration;

namespace RENRENIA.Packages.PortalCore.Example
{
    /// <summary>
    /// Calls each operation of both libraries once and prints what came back.
    /// Arguments: the SQL Server connection string, then the Redis endpoint.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // This runs first so that log4net output from every later call goes to the console
            // appender that BasicConfigurator adds.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            // Only args[1] is read here, and args[0] is first read on the next statement. Called
            // with no arguments at all, this line therefore throws IndexOutOfRangeException before
            // any database work.
            show("redis set example:hotline", new RedisServiceClient(args[1]).set("example:hotline", "City hotline"));

            HotlineDataSource ds = new HotlineDataSource(args[0]);
            HotlineManager hotline = new HotlineManager();
            // init has to run before any hotline call below.
            hotline.init(ds);
            PortalManager portal = new PortalManager(ds);
            try
            {
                // The NullReferenceException is caught and its message printed, so the run carries
                // on.
                new PAPortalCoreEntityManager().hasEntity(ds.ENT_USERS);
            }
            catch (NullReferenceException e)
            {
                show("manager without data source", e.Message);
            }

            // This must come first. It inserts three departments, three users, two categories, two
            // requests, one number config and two preference pairs. The printed figure is the sum
            // of the 13 counts that addEntity returns.
            show("rows added", fill(portal));
            // Nickname is not among the USERS columns that fill uses. The line shows what
            // addEntity returns for such a column.
            show("addEntity, unknown column", portal.addEntity(ds.ENT_USERS, new[] { "Nickname" }, new object[] { "x" }));
            show("hasEntity DEPARTMENTS", portal.hasEntity(ds.ENT_DEPARTMENTS));
            show("hasEntity MISSING", portal.hasEntity("MISSING"));
            // This compares references, so it prints True only when the same cached model comes
            // back for two names that differ only in case.
            show("getEntityModel Departments, cached", portal.getEntityModel("Departments") == portal.getEntityModel("DEPARTMENTS"));
            // When Name is a text column, getSQLString doubles the quote, so O'Neil is printed as
            // N'O''Neil'.
            show("loadModelFromDB USERS, Name literal", portal.loadModelFromDB(ds.ENT_USERS).getSQLString("Name", "O'Neil"));
            show("countAllRecords USERS", portal.countAllRecords(ds.ENT_USERS));
            show("selectAllRecords USERS", portal.selectAllRecords(ds.ENT_USERS));
            // getIntList takes raw SQL. With fill's rows, this query selects 1, 2 and 3 in that
            // order.
            show("getIntList", portal.getIntList("SELECT ID FROM DEPARTMENTS ORDER BY ID"));
            show("getConnectionString", portal.getConnectionString());

            show("getEntityList DEPARTMENTS", hotline.getEntityList(ds.ENT_DEPARTMENTS));
            show("getEntityList REQUESTS, args", hotline.getEntityList(ds.ENT_REQUESTS, new object[0]));
            show("getEntityList UNKNOWN, args", hotline.getEntityList("UNKNOWN", new object[] { 1 }));
            // The args use the layout setupStoreGetListUsers documents, {filter name, department
            // id}.
            show("getListUsers byDept 2", ds.getListUsers(new object[] { HotlineEntityDataSource.FILTER_BY_DEPARTMENT, 2 }));
            show("getListDepartments", ds.getListDepartments(new object[0]));
            show("filter DEPARTMENTS byLevel 1", hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_LEVEL, new object[] { 1 }));
            show("filter DEPARTMENTS byUser 3", hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_USER, new object[] { 3 }));
            show("filter CATEGORIES 2", hotline.filter(ds.ENT_CATEGORIES, HotlineEntityDataSource.FILTER_BY_DEPARTMENT, new object[] { 2 }));
            // This pairs FILTER_BY_DEPARTMENT with DEPARTMENTS, a combination no other filter line
            // uses.
            show("filter DEPARTMENTS byDept", hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_DEPARTMENT, new object[] { 1 }));
            // The args follow the {department id, name} order that setupStoreAddEntity binds.
            show("addEntity CATEGORIES", hotline.addEntity(ds.ENT_CATEGORIES, new object[] { 2, "Power cut" }));
            show("addCategory 1 Litter", hotline.addCategory(1, "Litter"));
            show("listCategoryByDepartment 1", hotline.listCategoryByDepartment(1));
            show("deleteEntity CATEGORIES 4", hotline.deleteEntity(ds.ENT_CATEGORIES, new object[] { 4 }));
            show("disableCategory 1 1", hotline.disableCategory(1, 1));
            // setupStoreUpdateDepartmentUsage binds only args[0], so 3 is the sole value sent.
            show("updateEntity DEPARTMENTS disable 3", hotline.updateEntity(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.UPDATE_TASK_DISABLE, new object[] { 3 }));
            show("updateRequestStatus 1 DONE", hotline.updateRequestStatus("1", "DONE"));
            // This line asks for a status update on USERS, not on REQUESTS, to show what
            // updateEntity does with that pair.
            show("updateEntity USERS status", hotline.updateEntity(ds.ENT_USERS, HotlineEntityDataSource.UPDATE_TASK_STATUS, new object[] { 1, "DONE" }));
            show("getEntityByID REQUESTS 1", hotline.getEntityByID(ds.ENT_REQUESTS, "1"));
            show("countEntity CATEGORIES", hotline.countEntity(ds.ENT_CATEGORIES, null));
            show("getMaxInt CATEGORIES ID", hotline.getMaxInt(ds.ENT_CATEGORIES, "ID"));
            show("getNumberConfig MaxRequests", hotline.getNumberConfig("MaxRequests"));
            // fill puts only MaxRequests = 20 into Number_Configs, so there is no row for Missing.
            show("getNumberConfig Missing", hotline.getNumberConfig("Missing"));
            show("getStringPreference HOTLINE", hotline.getStringPreference("HOTLINE"));
            // fill put Phone = 1022 and Title into PREF_HOTLINE.
            show("getStringFromPref HOTLINE Phone", hotline.getStringFromPref("HOTLINE", "Phone"));
            show("listAllDepartments", hotline.listAllDepartments());
            show("listDepartmentByLevel 2", hotline.listDepartmentByLevel(2));
            show("listUserByDepartment 2", hotline.listUserByDepartment(2));
            show("NumberOfLevels", hotline.NumberOfLevels);
            // The delete result is turned into text by the string concatenation before show sees
            // it, and the count that follows shows how many USERS rows remain.
            show("deleteEntity USERS, null", hotline.deleteEntity(ds.ENT_USERS, null) + ", rows left " + hotline.countAllRecords(ds.ENT_USERS));
            show("deleteAllRecords REQUESTS", portal.deleteAllRecords(ds.ENT_REQUESTS));
            // This runs right after deleteAllRecords REQUESTS, so it prints getMaxInt's result for
            // a table with no rows.
            show("getMaxInt REQUESTS ID, empty", hotline.getMaxInt(ds.ENT_REQUESTS, "ID"));
        }

        /// <summary>
        /// Fills the hotline tables through addEntity(name, columns, values); returns the rows added.
        /// </summary>
        public static int fill(IEntityManager manager)
        {
            string[] departments = { "ID", "Name", "Level", "InUse" };
            string[] users = { "ID", "Name", "DepartmentID" };
            string[] categories = { "ID", "DepartmentID", "Name", "InUse" };
            string[] requests = { "ID", "CategoryID", "Content", "Status" };
            // Number_Configs and PREF_HOTLINE share this one name/value layout.
            string[] pairs = { "name", "value" };
            // The + chain evaluates left to right. Departments therefore go in before the users
            // and categories that carry their ids, and categories go in before the requests that
            // point at them.
            return manager.addEntity("DEPARTMENTS", departments, new object[] { 1, "Reception", 1, true })
                + manager.addEntity("DEPARTMENTS", departments, new object[] { 2, "Water", 2, true })
                + manager.addEntity("DEPARTMENTS", departments, new object[] { 3, "Power", 2, true })
                + manager.addEntity("USERS", users, new object[] { 1, "An", 1 })
                + manager.addEntity("USERS", users, new object[] { 2, "Binh", 2 })
                + manager.addEntity("USERS", users, new object[] { 3, "Chi", 3 })
                + manager.addEntity("CATEGORIES", categories, new object[] { 1, 1, "Noise", true })
                + manager.addEntity("CATEGORIES", categories, new object[] { 2, 2, "Leak", true })
                + manager.addEntity("REQUESTS", requests, new object[] { 1, 1, "Loud music at night", "NEW" })
                + manager.addEntity("REQUESTS", requests, new object[] { 2, 2, "Pipe burst on O'Connell St", "NEW" })
                + manager.addEntity("Number_Configs", pairs, new object[] { "MaxRequests", 20 })
                + manager.addEntity("PREF_HOTLINE", pairs, new object[] { "Phone", "1022" })
                + manager.addEntity("PREF_HOTLINE", pairs, new object[] { "Title", "City hotline" });
        }

        private static void show(string label, object value)
        {
            Console.WriteLine(label + ": " + format(value));
        }

        private static string format(object value)
        {
            // null prints as the word null. Strings are tested before IEnumerable because a string
            // is itself enumerable and would otherwise print as a bracketed list of characters.
            if (value == null || value is string)
            {
                return (string)value ?? "null";
            }
            // A DataTable goes through table2ListDict and prints as a list of rows, each shown as
            // {column=value, ...}.
            if (value is DataTable)
            {
                return format(SQLUtils.table2ListDict((DataTable)value));
            }
            // Dictionaries are tested before IEnumerable because they are enumerable too. Values
            // are formatted recursively, and a DBNull value reaches Convert.ToString, which gives
            // an empty string, so a NULL column shows nothing after '='.
            if (value is IDictionary)
            {
                IDictionary row = (IDictionary)value;
                return "{" + string.Join(", ", row.Keys.Cast<object>().Select(key => key + "=" + format(row[key]))) + "}";
            }
            if (value is IEnumerable)
            {
                return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(format)) + "]";
            }
            // Everything else uses the invariant culture, so true prints as True and 2.5 as 2.5
            // whatever the machine's culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
