/*
 * Forwards every IEntityDataSource call unchanged to the data source held in mEDS, which derived
 * managers assign through the protected field. Most methods first check that the source is set and
 * throw a NullReferenceException whose message begins with the entity or preference name.
 * countAllRecords, countEntity, getMaxInt, getNumberConfig and getIntList skip that check, so with
 * no source they fail with a plain NullReferenceException. Results and exceptions from the source
 * pass through as they are.
 */
using Cutils;
using Cutils.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NORVOVAN.DRARINO.RENRENIA.WSDevKit;

namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary
{

    public class BaseEntityManager : IEntityManager
    {
        /// <summary>
        /// Backing field for DataSource; it is protected so derived managers can set it, and no
        /// member of this class assigns it.
        /// </summary>
        protected IEntityDataSource mEDS;
        public IEntityDataSource DataSource
        {
            get { return mEDS; }
        }

        public int deleteAllRecords(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.deleteAllRecords(entityName);
        }

    public List<Dictionary<string, object>> filter(string entityName, string filterName, object[] args)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.filter(entityName, filterName, args);
        }

        public List<Dictionary<string, object>> getEntityList(string entityName, object[] args)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.getEntityList(entityName, args);
        }

        public List<Dictionary<string, object>> getEntityList(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            // Passes an explicit null argument array, which HotlineEntityDataSource treats as a
            // request for every row through a plain SELECT *.
            return DataSource.getEntityList(entityName, null);
        }

        public int addEntity(string entityName, object[] args)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.addEntity(entityName, args);
        }

        public int deleteEntity(string entityName, object[] args)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.deleteEntity(entityName, args);
        }

        public bool updateEntity(string entityName, string updateTaskName, object[] args)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.updateEntity(entityName, updateTaskName, args);
        }

        /// <summary>
        /// The call goes through the interface, so a HotlineEntityDataSource is counted by
        /// BaseEntityDataSource.countAllRecords, not by its own same-named, non-overriding method.
        /// </summary>
        public int countAllRecords(string entityName)
        {
            return DataSource.countAllRecords(entityName);
        }

        public int countEntity(string entityName, object[] args)
        {
            return DataSource.countEntity(entityName, args);
        }

        public int getMaxInt(string entityName, string columnName)
        {
            return DataSource.getMaxInt(entityName, columnName);
        }

        public int getNumberConfig(string id)
        {
            // Reads mEDS directly rather than through the DataSource property; both refer to the
            // same field.
            return this.mEDS.getNumberConfig(id);
        }

        public Dictionary<string, string> getStringPreference(string prefName)
        {
            if (DataSource == null) throw new NullReferenceException(prefName + " data source is null");
            return DataSource.getStringPreference(prefName);
        }

        public string getStringFromPref(string prefName, string keyName)
        {
            if (DataSource == null) throw new NullReferenceException(prefName + " data source is null");
            return DataSource.getStringFromPref(prefName, keyName);
        }

        public bool hasEntity(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.hasEntity(entityName);
        }

        public string getConnectionString()
        {
            if (DataSource == null) throw new NullReferenceException("data source is null");
            return DataSource.getConnectionString();
        }

        public DataTable selectAllRecords(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.selectAllRecords(entityName);
        }

        public Dictionary<string, object> getEntityByID(string entityName, string id)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.getEntityByID(entityName, id);
        }

        /// <summary>
        /// Model lookups are cached by lower-cased name in BaseEntityDataSource, whereas
        /// loadModelFromDB below queries the database again on every call.
        /// </summary>
        public EntityModel getEntityModel(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.getEntityModel(entityName);
        }

        public EntityModel loadModelFromDB(string entityName)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.loadModelFromDB(entityName);
        }

        /// <summary>
        /// In BaseEntityDataSource this overload builds an INSERT and returns 0 after a logged
        /// failure instead of throwing.
        /// </summary>
        public int addEntity(string entityName, string[] columns, object[] values)
        {
            if (DataSource == null) throw new NullReferenceException(entityName + " data source is null");
            return DataSource.addEntity(entityName, columns, values);
        }

        /// <summary>
        /// BaseEntityDataSource returns whatever ints it read before an error, so a short list does
        /// not prove that the query finished.
        /// </summary>
        public List<int> getIntList(string sql)
        {
             return DataSource.getIntList(sql);
        }
    }
}
