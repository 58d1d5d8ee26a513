/*
 * Fetches the user's directories as a list of Directory through the base class's authenticated
 * GET.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PeldeRel.Models;

namespace PeldeRel.Data
{
    public class ApiUserDirectoryListDataProvider : ApiDataProviderBase
    {
        public async Task<List<Directory>> ListDirectories()
        {
            return await GetAuthenticated<List<Directory>>(App.UrlListDirectories());
        }
    }
}
