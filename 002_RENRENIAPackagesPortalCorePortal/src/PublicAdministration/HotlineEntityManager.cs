/*
 * Wraps a HotlineEntityDataSource with typed helpers that pack arguments into the object arrays,
 * entity names, filter names and task names the data source expects. init must run first to store
 * the source in the inherited mEDS field; until then HotlineDS is null and the list, add and
 * update helpers throw a NullReferenceException.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using NORVOVAN.DRARINO.RENRENIA.WSDevKit;
namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration
{
    public abstract class HotlineEntityManager : BaseEntityManager
    {
        public int NumberOfLevels { get { return this.mNumberOfProcessingLevels; } }
        /// <summary>
        /// Casts the inherited field back to the hotline type; init accepts only that type, so the
        /// cast holds once init has run.
        /// </summary>
        public HotlineEntityDataSource HotlineDS { get { return (HotlineEntityDataSource) this.mEDS; } }
        /// <summary>
        /// Processing-level count exposed through NumberOfLevels; it stays at 4 because nothing
        /// here assigns it.
        /// </summary>
        private int mNumberOfProcessingLevels = 4;

        public HotlineEntityManager() {

        }

        public void init(HotlineEntityDataSource ds)
        {
            this.mEDS = ds;
        }

        public int getNumberConfig(string id)
        {
            return this.mEDS.getNumberConfig(id);
        }

        /// <summary>
        /// Packs the filter as {"byDept", departmentID}; because args is non-null, getEntityList
        /// routes to the users procedure rather than to SELECT *.
        /// </summary>
        public List<Dictionary<string, object>> listUserByDepartment(int departmentID)
        {
            return HotlineDS.getEntityList(HotlineDS.ENT_USERS, new object[] {HotlineEntityDataSource.FILTER_BY_DEPARTMENT, departmentID});
        }

        public List<Dictionary<string, object>> listCategoryByDepartment(int departmentID)
        {
            return HotlineDS.filter(HotlineDS.ENT_CATEGORIES, HotlineEntityDataSource.FILTER_BY_DEPARTMENT, new object[] { departmentID });
        }

        public int addCategory(int departmentID, string categoryName)
        {
            return HotlineDS.addEntity(HotlineDS.ENT_CATEGORIES, new object[] { departmentID, categoryName });
        }

        /// <summary>
        /// The trailing false is the usage flag sent to the category usage procedure along with the
        /// department and category IDs.
        /// </summary>
        public bool disableCategory(int departmentID, int categoryID)
        {
            return HotlineDS.updateEntity(HotlineDS.ENT_CATEGORIES, HotlineEntityDataSource.UPDATE_TASK_USAGE, new object[] { departmentID, categoryID, false });
        }

       public List<Dictionary<string, object>> listAllDepartments()
        {
            return HotlineDS.getEntityList(HotlineDS.ENT_DEPARTMENTS);
        }

       public List<Dictionary<string, object>> listDepartmentByLevel(int levelNumber)
        {
            return HotlineDS.filter(HotlineDS.ENT_DEPARTMENTS, HotlineEntityDataSource.FILTER_BY_LEVEL, new object[] { levelNumber });
        }

       public bool updateRequestStatus(string requestID, string statusCode)
        {
            return HotlineDS.updateEntity(HotlineDS.ENT_REQUESTS, HotlineEntityDataSource.UPDATE_TASK_STATUS, new object[] { requestID, statusCode});
        }


    }
}
