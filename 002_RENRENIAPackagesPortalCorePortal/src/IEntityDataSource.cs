/*
 * Declares the data-access contract shared by entity data sources and the managers that wrap them:
 * listing, filtering, adding, updating, deleting and counting rows of named entities, plus
 * preference and numeric configuration lookups. Rows come back as lists of dictionaries that map
 * column names to values.
 */
using Cutils.DB;
using System.Collections.Generic;
using System.Data;

namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary
{
    public interface IEntityDataSource
    {
        List<Dictionary<string, object>> getEntityList(string entityName, object[] args);
        List<Dictionary<string, object>> getEntityList(string entityName);
        List<Dictionary<string, object>> filter(string entityName, string filterName, object[] args);
        List<int> getIntList(string sql);
        EntityModel getEntityModel(string entityName);
        EntityModel loadModelFromDB(string tableName);
        int addEntity(string entityName, string[] columns, object[] values);
        int addEntity(string entityName, object[] args);
        int getNumberConfig(string id);
        int deleteEntity(string entityName, object[] args);
        bool updateEntity(string entityName, string updateTaskName, object[] args);
        int countEntity(string entityName, object[] args);
        int getMaxInt(string entityName, string columnName);
        Dictionary<string, string> getStringPreference(string prefName);
        string getStringFromPref(string prefName, string keyName);
        bool hasEntity(string entityName);
        string getConnectionString();
        int deleteAllRecords(string entityName);
        int countAllRecords(string entityName);
        DataTable selectAllRecords(string entityName);
        Dictionary<string, object> getEntityByID(string entName, string id);
    }

    /// <summary>
    /// A manager offers the same operations as a data source and also exposes the underlying
    /// source, so callers can use the manager or reach past it.
    /// </summary>
    public interface IEntityManager : IEntityDataSource
    {
        IEntityDataSource DataSource { get; }
    }
}
