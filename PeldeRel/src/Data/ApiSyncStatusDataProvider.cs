/*
 * Reads the server's sync status as a SyncStatus through the base class's authenticated GET.
 */
using System.Threading.Tasks;
using PeldeRel.Models;

namespace PeldeRel.Data
{
    public class ApiSyncStatusDataProvider : ApiDataProviderBase
    {
        public async Task<SyncStatus> GetSyncStatus()
        {
            return await GetAuthenticated<SyncStatus>(App.UrlSyncStatus());
        }
    }
}
