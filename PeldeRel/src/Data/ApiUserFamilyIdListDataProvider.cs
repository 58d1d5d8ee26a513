/*
 * Fetches the user's family id entries as FamilyIdInfo through the base class's authenticated GET.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PeldeRel.Models;

namespace PeldeRel.Data
{
    public class ApiUserFamilyIdListDataProvider : ApiDataProviderBase
    {
        public async Task<List<FamilyIdInfo>> ListFamilyIds()
        {
            return await GetAuthenticated<List<FamilyIdInfo>>(App.UrlUserFamilyIdList());
        }
    }
}
