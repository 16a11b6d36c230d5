/*
 * Adds no members; all behaviour comes from BaseEntityManager's delegation to its data source.
 */
using System.Data.SqlClient;
using NORVOVAN.DRARINO.RENRENIA.WSDevKit;
namespace RENRENIA.Packages.PortalCore.PortalUserManagementLibrary.PublicAdministration
{
   public class PAPortalCoreEntityManager : BaseEntityManager
    {

    }
}
