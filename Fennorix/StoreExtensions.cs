using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;

namespace Fennorix
{
    /// <summary>
    /// Raw SQL on the local sync store.
    /// </summary>
    public static class StoreExtensions
    {
        /// <summary>
        /// Runs the SQL and maps each row to T, whose table gives the columns' types.
        /// </summary>
        public static async Task<List<T>> ExecuteSql<T>(this IMobileServiceLocalStore store, string sql)
        {
            var rows = await store.ExecuteQueryAsync(typeof(T).Name, sql, null);
            return rows.Select(x => x.ToObject<T>()).ToList();
        }

        /// <summary>
        /// The "count" column of the SQL's first row; a NULL sum counts as 0.
        /// </summary>
        public static async Task<int> Count(this IMobileServiceLocalStore store, string sql, string tableName)
        {
            var rows = await store.ExecuteQueryAsync(tableName, sql, null);
            var count = rows.FirstOrDefault()?["count"];
            return count == null || count.Type == JTokenType.Null ? 0 : count.Value<int>();
        }
    }
}
