// Stands in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncTable<T> and
// Microsoft.WindowsAzure.MobileServices.IMobileServiceTableQuery<T> (Azure Mobile Apps client SDK):
// typed access to one local table, its queued writes, and incremental pulls from the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>A query over a sync table's local rows (also the selection a pull keeps).</summary>
    public interface IMobileServiceTableQuery<T>
    {
        /// <summary>
        /// Only Take and ToListAsync can be chained on a query here, while the SDK's
        /// IMobileServiceTableQuery also offers Where, OrderBy, Skip, Select and more.
        /// </summary>
        IMobileServiceTableQuery<T> Take(int count);

        Task<List<T>> ToListAsync();
    }

    internal sealed class MobileServiceTableQuery<T> : IMobileServiceTableQuery<T>
    {
        private readonly MobileServiceSyncTable<T> table;
        private readonly IReadOnlyList<Func<T, bool>> predicates;
        private readonly Func<IEnumerable<T>, IEnumerable<T>> order;
        private readonly int? take;

        internal MobileServiceTableQuery(MobileServiceSyncTable<T> table, IReadOnlyList<Func<T, bool>> predicates = null,
            Func<IEnumerable<T>, IEnumerable<T>> order = null, int? take = null)
        {
            this.table = table;
            this.predicates = predicates ?? new Func<T, bool>[0];
            this.order = order;
            this.take = take;
        }

        internal MobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));
            return new MobileServiceTableQuery<T>(table, predicates.Concat(new[] { predicate.Compile() }).ToList(), order, take);
        }

        internal MobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));
            var key = keySelector.Compile();
            return new MobileServiceTableQuery<T>(table, predicates, items => items.OrderByDescending(key), take);
        }

        public IMobileServiceTableQuery<T> Take(int count)
        {
            return new MobileServiceTableQuery<T>(table, predicates, order, Math.Max(0, count));
        }

        public async Task<List<T>> ToListAsync()
        {
            IEnumerable<T> items = (await table.ReadAllAsync().ConfigureAwait(false)).Where(Matches);
            if (order != null)
                items = order(items);
            if (take != null)
                items = items.Take(take.Value);
            return items.ToList();
        }

        /// <summary>True when every predicate holds; a predicate that throws counts as false.</summary>
        internal bool Matches(T item)
        {
            foreach (var predicate in predicates)
            {
                try
                {
                    if (!predicate(item))
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether a server row passes the query's predicates.</summary>
        internal bool Selects(JObject row)
        {
            T item;
            try { item = JsonRows.ToItem<T>(row); }
            catch (Exception) { return false; }
            return Matches(item);
        }
    }
}

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public interface IMobileServiceSyncTable<T>
    {
        /// <summary>Stores the new item locally and queues its insert (an id is generated when missing).</summary>
        Task InsertAsync(T instance);

        /// <summary>Stores the item locally (keeping the row's system columns) and queues its update.</summary>
        Task UpdateAsync(T instance);

        Task<List<T>> ToListAsync();

        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);

        IMobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

        /// <summary>
        /// Pushes first when operations are pending, then fetches the server rows changed since
        /// queryId's watermark, page by page: deleted rows are removed locally, rows the query's
        /// predicates select are stored.
        /// </summary>
        Task PullAsync<U>(string queryId, IMobileServiceTableQuery<U> query);

        /// <summary>Deletes the local rows and pull watermarks; force also discards queued operations.</summary>
        Task PurgeAsync(bool force);

        /// <summary>Stops a pull under way before its next page (the pull throws OperationCanceledException).</summary>
        Task CancelPullAsync();
    }

    internal sealed class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        private const int PageSize = 50;

        private readonly MobileServiceSyncContext context;
        private readonly string tableName;
        private readonly SemaphoreSlim pullGate = new SemaphoreSlim(1, 1);
        private CancellationTokenSource currentPull;

        internal MobileServiceSyncTable(MobileServiceSyncContext context, string tableName)
        {
            this.context = context;
            this.tableName = tableName;
        }

        public Task InsertAsync(T instance) => WriteAsync(instance, MobileServiceTableOperationKind.Insert);

        public Task UpdateAsync(T instance) => WriteAsync(instance, MobileServiceTableOperationKind.Update);

        private async Task WriteAsync(T instance, MobileServiceTableOperationKind kind)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            var item = JsonRows.FromItem(instance);
            if (string.IsNullOrEmpty(JsonRows.ReadString(item, "id")))
            {
                var idProperty = (JsonRows.Serializer.ContractResolver.ResolveContract(typeof(T)) as JsonObjectContract)?.Properties.GetClosestMatchProperty("id");
                if (kind != MobileServiceTableOperationKind.Insert || idProperty == null || !idProperty.Writable || idProperty.PropertyType != typeof(string))
                    throw new ArgumentException($"The item for table '{tableName}' has no id.", nameof(instance));
                var id = Guid.NewGuid().ToString();
                idProperty.ValueProvider.SetValue(instance, id);
                item[idProperty.PropertyName] = id;
            }
            await context.WriteAndQueueAsync(tableName, item, kind).ConfigureAwait(false);
        }

        public Task<List<T>> ToListAsync() => new MobileServiceTableQuery<T>(this).ToListAsync();

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate) => new MobileServiceTableQuery<T>(this).Where(predicate);

        public IMobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) =>
            new MobileServiceTableQuery<T>(this).OrderByDescending(keySelector);

        internal async Task<List<T>> ReadAllAsync()
        {
            context.EnsureInitialized();
            var rows = await context.Store.ExecuteQueryAsync(tableName, "SELECT * FROM \"" + tableName.Replace("\"", "\"\"") + "\"", null).ConfigureAwait(false);
            return rows.Select(JsonRows.ToItem<T>).ToList();
        }

        public async Task PullAsync<U>(string queryId, IMobileServiceTableQuery<U> query)
        {
            if (!(query is MobileServiceTableQuery<U> selection))
                throw new ArgumentException("The query must come from a sync table's Where or OrderByDescending.", nameof(query));
            context.EnsureInitialized();

            await pullGate.WaitAsync().ConfigureAwait(false);
            var cancel = new CancellationTokenSource();
            Volatile.Write(ref currentPull, cancel);
            try
            {
                if (context.PendingOperations > 0)
                    await context.PushAsync().ConfigureAwait(false);

                // An ordered query is accepted here even for an incremental pull, and its order
                // plays no part in what is fetched, whereas the SDK throws ArgumentException when
                // an incremental pull query has an orderby clause.
                var incremental = !string.IsNullOrEmpty(queryId);
                var since = incremental ? await context.GetWatermarkAsync(tableName, queryId).ConfigureAwait(false) : null;
                DateTime? newest = null;

                for (int skip = 0; ;)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    // The SDK sends the query's filter to the server as OData $filter, with an
                    // updatedAt condition for an incremental pull. This request carries only
                    // since, skip and top, and the query's predicates are applied locally through
                    // Selects.
                    var parameters = (since != null ? "since=" + Uri.EscapeDataString(since) + "&" : "") + $"skip={skip}&top={PageSize}";
                    var page = await context.Client.SendTableRequestAsync(HttpMethod.Get, tableName, null, parameters, null, null).ConfigureAwait(false);
                    cancel.Token.ThrowIfCancellationRequested();

                    var rows = (page as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                    await context.ApplyPulledAsync(tableName, rows, selection.Selects).ConfigureAwait(false);

                    foreach (var row in rows)
                    {
                        var text = JsonRows.ReadString(row, "updatedAt");
                        if (text == null || !JsonRows.TryParseDate(text, out var updatedAt))
                            continue;
                        updatedAt = updatedAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc) : updatedAt.ToUniversalTime();
                        if (newest == null || updatedAt > newest.Value)
                            newest = updatedAt;
                    }

                    skip += rows.Count;
                    if (rows.Count != PageSize)
                        break;
                }

                if (incremental && newest != null)
                    await context.SetWatermarkAsync(tableName, queryId, JsonRows.DateText(newest.Value)).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.CompareExchange(ref currentPull, null, cancel);
                cancel.Dispose();
                pullGate.Release();
            }
        }

        public Task PurgeAsync(bool force) => context.PurgeAsync(tableName, force);

        public Task CancelPullAsync()
        {
            try { Volatile.Read(ref currentPull)?.Cancel(); }
            catch (ObjectDisposedException) { /* the pull just ended */ }
            return Task.CompletedTask;
        }
    }
}
