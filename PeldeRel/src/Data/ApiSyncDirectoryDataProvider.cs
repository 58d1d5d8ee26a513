/*
 * Fetches the changes to the directories since a given UTC time through the base class's
 * authenticated GET. It can also empty the local tables of every directory-content provider.
 */
using System;
using System.Threading.Tasks;
using PeldeRel.Models;

namespace PeldeRel.Data
{
    public class ApiSyncDirectoryDataProvider : ApiDataProviderBase
    {
        public async Task<DirectorySyncChanges> GetDirectorySyncChanges(DateTime syncStatusLastUpdatedUtc)
        {
            return await GetAuthenticated<DirectorySyncChanges>(App.UrlGetDirectory(syncStatusLastUpdatedUtc));
        }

        /// <summary>
        /// Empties the local copy of every directory: each table's provider drops and makes its tables again.
        /// </summary>
        public void DropAndCreateTables()
        {
            // Each Instance getter throws if that provider was never initialized. A throw partway
            // through leaves the earlier tables already dropped and recreated.
            CoverDataProvider.Instance.DropAndCreateTable();
            StaffMemberDataProvider.Instance.DropAndCreateTable();
            FamilyDataProvider.Instance.DropAndCreateTable();
            PersonDataProvider.Instance.DropAndCreateTable();
            GroupDataProvider.Instance.DropAndCreateTable();
            ImageDataProvider.Instance.DropAndCreateTable();
            PastorLetterDataProvider.Instance.DropAndCreateTable();
            ActivityPageDataProvider.Instance.DropAndCreateTable();
        }
    }
}
