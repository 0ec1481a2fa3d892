// Stands in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceLocalStore (Azure Mobile
// Apps client SDK): the local store the sync context keeps its tables, queue and watermarks in.
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public interface IMobileServiceLocalStore
    {
        /// <summary>A table whose columns are exactly the item's properties, typed by their values.</summary>
        void DefineTable(string tableName, JObject item);

        /// <summary>Creates the defined tables (and adds columns missing from existing ones).</summary>
        Task InitializeAsync();

        /// <summary>
        /// Runs any SQL (several statements allowed) and returns every row produced, with values
        /// converted back to the column types of tableName where it is a defined table.
        /// </summary>
        Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters);

        /// <summary>The row with this id, or null.</summary>
        Task<JObject> LookupAsync(string tableName, string id);

        /// <summary>Inserts or updates rows by id, writing only the columns each item carries.</summary>
        Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns);

        Task DeleteAsync(string tableName, IEnumerable<string> ids);
    }
}
