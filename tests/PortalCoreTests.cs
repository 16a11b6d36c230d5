/*
 * Integration tests for the portal library, run against a TDS server hosted inside the test
 * process. xUnit builds a new instance for each test, so every test gets its own server. The
 * constructor loads hotline.sql into that server and starts it, then builds one HotlineDataSource
 * from the server's port. That data source is shared by a HotlineManager (through init) and a
 * PortalManager, and Program.fill seeds it. Dispose stops the server, so no test sees another
 * test's writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Cutils.DB;
using log4net;
using log4net.Appender;
using log4net.Config;
using RENRENIA.Packages.PortalCore.Example;
using RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration;
using SqlServerStub;
using Xunit;

namespace RENRENIA.Tests
{
    /// <summary>
    /// Each test gets its own stand-in with sql/hotline.sql, filled by the example's fill, and the
    /// example's managers over the example's data source.
    /// </summary>
    public class PortalCoreTests : IDisposable
    {
        /// <summary>
        /// Constructed with 0, and the port is read through server.Port only after start.
        /// </summary>
        private TdsServer server = new TdsServer(0);
        private HotlineDataSource ds;
        private HotlineManager hotline = new HotlineManager();
        private PortalManager portal;

        public PortalCoreTests()
        {
            // The script has to run before start. It is read from the test output directory, so
            // hotline.sql must be copied next to the assembly.
            server.runScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hotline.sql")));
            server.start();
            // The connection string is built after start because it needs the server's port.
            ds = new HotlineDataSource("Server=127.0.0.1," + server.Port + ";User ID=sa;Password=stand-in");
            // HotlineManager is created with no data source, so init must come before any hotline
            // call.
            hotline.init(ds);
            portal = new PortalManager(ds);
            // This assertion sits in the constructor, so any change to what fill returns fails
            // every test.
            Assert.Equal(13, Program.fill(portal));
        }

        public void Dispose()
        {
            server.stop();
        }

        /// <summary>
        /// Casts each row's ID straight to int, so it throws if an entity's ID column is not an
        /// integer.
        /// </summary>
        private static int[] ids(List<Dictionary<string, object>> rows)
        {
            return rows.Select(row => (int)row["ID"]).ToArray();
        }

        [Fact]
        public void hasEntityTellsExistingTablesFromMissingOnes()
        {
            Assert.True(portal.hasEntity("DEPARTMENTS"));
            Assert.False(portal.hasEntity("MISSING"));
        }

        [Fact]
        public void entityModelIsLoadedOncePerLowerCasedName()
        {
            // The lookup key is lowercased: "Users" yields a model named "users".
            EntityModel model = portal.getEntityModel("Users");
            Assert.Equal("users", model.Name);
            server.runScript("DROP TABLE USERS");
            // The same instance comes back after the table is dropped, so getEntityModel serves
            // from its cache and does not query again.
            Assert.Same(model, portal.getEntityModel("USERS"));
            // loadModelFromDB skips the cache, so the dropped table surfaces as a SqlException.
            Assert.Throws<SqlException>(() => portal.loadModelFromDB("users"));
        }

        [Fact]
        public void addEntityInsertsOneRowOfTypedValues()
        {
            // The ID is passed as the string "9" and Name as null. One row is inserted, and the
            // null is read back as DBNull.
            Assert.Equal(1, portal.addEntity("CATEGORIES", new[] { "ID", "DepartmentID", "Name", "InUse" }, new object[] { "9", 2, null, false }));
            Dictionary<string, object> row = ds.getEntityByID("CATEGORIES", "9");
            Assert.Equal(DBNull.Value, row["Name"]);
            Assert.Equal(false, row["InUse"]);
        }

        [Fact]
        public void failedAddEntityReturnsZeroAndIsLogged()
        {
            MemoryAppender log = new MemoryAppender();
            // Attaches a MemoryAppender to the data source assembly's repository so the failures
            // can be counted.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(HotlineDataSource).Assembly), log);
            // An unknown column name makes the insert fail.
            Assert.Equal(0, portal.addEntity("USERS", new[] { "Nickname" }, new object[] { "x" }));
            // An ID that already exists makes the insert fail.
            Assert.Equal(0, portal.addEntity("USERS", new[] { "ID", "Name" }, new object[] { 1, "Twin of An" }));
            // Each failed insert logs exactly one event under the data source's logger, for 2 in
            // total.
            Assert.Equal(2, log.GetEvents().Count(e => e.LoggerName == typeof(HotlineDataSource).ToString()));
            // Still 3 users, so neither failure left a row behind.
            Assert.Equal(3, portal.countAllRecords("USERS"));
        }

        [Fact]
        public void countAndSelectAllRecordsReadTheWholeTable()
        {
            Assert.Equal(3, portal.countAllRecords("USERS"));
            DataTable users = portal.selectAllRecords("USERS");
            Assert.Equal(new[] { "An", "Binh", "Chi" }, users.Rows.Cast<DataRow>().Select(row => (string)row["Name"]));
        }

        [Fact]
        public void deleteAllRecordsEmptiesTheTableAndReturnsTheCountBefore()
        {
            // The return value is the count from before the delete: 2 requests, then 0.
            Assert.Equal(2, portal.deleteAllRecords("REQUESTS"));
            Assert.Equal(0, portal.countAllRecords("REQUESTS"));
        }

        [Fact]
        public void getIntListReadsTheFirstColumn()
        {
            // Only the first column is read; Name is ignored.
            Assert.Equal(new List<int> { 1, 2, 3 }, portal.getIntList("SELECT ID, Name FROM DEPARTMENTS ORDER BY ID"));
        }

        [Fact]
        public void managerForwardsToItsDataSourceOrThrowsNamingTheEntity()
        {
            Assert.Equal(ds.getConnectionString(), portal.getConnectionString());
            // Without a data source, the manager throws a NullReferenceException whose message
            // begins with the entity name.
            NullReferenceException e = Assert.Throws<NullReferenceException>(() => new PAPortalCoreEntityManager().selectAllRecords("USERS"));
            Assert.Equal("USERS data source is null", e.Message);
        }

        [Fact]
        public void getEntityListReturnsAllRowsOrTheListProcedureRows()
        {
            Assert.Equal(new[] { 1, 2, 3 }, ids(hotline.getEntityList(ds.ENT_DEPARTMENTS)));
            // An empty argument array still gives the plain list of both categories.
            Assert.Equal(new[] { 1, 2 }, ids(hotline.getEntityList(ds.ENT_CATEGORIES, new object[0])));
            // A filter constant followed by its value selects the filtered list procedure:
            // department 2 gives user 2.
            Assert.Equal(new[] { 2 }, ids(ds.getListUsers(new object[] { HotlineEntityDataSource.FILTER_BY_DEPARTMENT, 2 })));
            Assert.Equal(new[] { 1, 2, 3 }, ids(ds.getListDepartments(new object[0])));
        }

        [Fact]
        public void filterRunsTheProcedureOfThePair()
        {
            Assert.Equal(new[] { 1 }, ids(hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_LEVEL, new object[] { 1 })));
            Assert.Equal(new[] { 3 }, ids(hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_USER, new object[] { 3 })));
            // For categories, the task string is not matched. "any" still filters by the
            // department value 2.
            Assert.Equal(new[] { 2 }, ids(hotline.filter(ds.ENT_CATEGORIES, "any", new object[] { 2 })));
        }

        [Fact]
        public void addAndDeleteEntityRunTheirProcedures()
        {
            // The new category receives ID 3, after the existing 1 and 2.
            hotline.addEntity(ds.ENT_CATEGORIES, new object[] { 2, "Power cut" });
            Assert.Equal("Power cut", ds.getEntityByID(ds.ENT_CATEGORIES, "3")["Name"]);
            hotline.deleteEntity(ds.ENT_CATEGORIES, new object[] { 1 });
            Assert.Equal(new[] { 2, 3 }, ids(hotline.getEntityList(ds.ENT_CATEGORIES)));
            // Null arguments delete every user.
            hotline.deleteEntity(ds.ENT_USERS, null);
            Assert.Equal(0, hotline.countEntity(ds.ENT_USERS, null));
        }

        [Fact]
        public void updateEntityRunsTheProcedureOfEachSupportedPair()
        {
            // Each supported entity/task pair returns true and changes the row that the later
            // reads check.
            Assert.True(hotline.updateEntity(ds.ENT_CATEGORIES, HotlineEntityDataSource.UPDATE_TASK_USAGE, new object[] { 2, 2, false }));
            Assert.True(hotline.updateEntity(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.UPDATE_TASK_DISABLE, new object[] { 3 }));
            // The request ID is passed as a string.
            Assert.True(hotline.updateEntity(ds.ENT_REQUESTS, HotlineEntityDataSource.UPDATE_TASK_STATUS, new object[] { "2", "DONE" }));
            Assert.Equal(false, ds.getEntityByID(ds.ENT_CATEGORIES, "2")["InUse"]);
            Assert.Equal(false, ds.getEntityByID(ds.ENT_DEPARTMENTS, "3")["InUse"]);
            Assert.Equal("DONE", ds.getEntityByID(ds.ENT_REQUESTS, "2")["Status"]);
        }

        [Fact]
        public void countEntityAndGetMaxIntReadTheTable()
        {
            Assert.Equal(2, hotline.countEntity(ds.ENT_CATEGORIES, null));
            Assert.Equal(3, hotline.getMaxInt(ds.ENT_USERS, "ID"));
        }

        [Fact]
        public void configAndPreferencesAreReadByName()
        {
            Assert.Equal(20, portal.getNumberConfig("MaxRequests"));
            // Preferences come back as a name-to-value dictionary for the group.
            Assert.Equal(new Dictionary<string, string> { { "Phone", "1022" }, { "Title", "City hotline" } }, hotline.getStringPreference("HOTLINE"));
            Assert.Equal("City hotline", hotline.getStringFromPref("HOTLINE", "Title"));
        }

        [Fact]
        public void getEntityByIDReturnsTheOneRow()
        {
            Assert.Equal("Pipe burst on O'Connell St", hotline.getEntityByID(ds.ENT_REQUESTS, "2")["Content"]);
        }

        [Fact]
        public void managerHelpersPackTheirArguments()
        {
            Assert.Equal(new[] { 1, 2, 3 }, ids(hotline.listAllDepartments()));
            Assert.Equal(new[] { 2, 3 }, ids(hotline.listDepartmentByLevel(2)));
            Assert.Equal(new[] { 3 }, ids(hotline.listUserByDepartment(3)));
            hotline.addCategory(1, "Litter");
            Assert.True(hotline.disableCategory(1, 1));
            // Department 1 lists the disabled category 1 first, then the newly added one, which is
            // still in use.
            Assert.Equal(new object[] { false, true }, hotline.listCategoryByDepartment(1).Select(row => row["InUse"]));
            Assert.True(hotline.updateRequestStatus("1", "DONE"));
            Assert.Equal("DONE", ds.getEntityByID(ds.ENT_REQUESTS, "1")["Status"]);
            Assert.Equal(4, hotline.NumberOfLevels);
            Assert.Equal(20, hotline.getNumberConfig("MaxRequests"));
        }

        [Fact]
        public void unmatchedOrMissingGivesNullFalseOrZero()
        {
            // Unmatched entities, filters and update tasks give null or false.
            Assert.Null(hotline.getEntityList("UNKNOWN", new object[] { 1 }));
            Assert.Null(hotline.filter(ds.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_DEPARTMENT, new object[] { 1 }));
            // The category's InUse flag stays true, so the unsupported pair did nothing.
            Assert.False(hotline.updateEntity(ds.ENT_CATEGORIES, HotlineEntityDataSource.UPDATE_TASK_DISABLE, new object[] { 1, 1, false }));
            Assert.Equal(true, ds.getEntityByID(ds.ENT_CATEGORIES, "1")["InUse"]);
            // A missing config gives 0 and a missing preference gives null.
            Assert.Equal(0, hotline.getNumberConfig("Kids' park"));
            Assert.Null(hotline.getStringFromPref("HOTLINE", "Missing"));
            hotline.deleteEntity(ds.ENT_REQUESTS, null);
            // The maximum ID of an emptied table reads as 0.
            Assert.Equal(0, hotline.getMaxInt(ds.ENT_REQUESTS, "ID"));
        }
    }
}
