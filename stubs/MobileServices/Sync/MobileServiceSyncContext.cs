// Stands in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncContext and the SDK's
// sync context (Azure Mobile Apps client SDK): the operation queue kept in the local store, push
// through the sync handler, pull watermarks and purge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// Keeps pending table operations as rows of the local store's __operations table, sends them
    /// through the sync handler on push, and applies pulled pages and purges. InitializeAsync must
    /// run first: it defines the queue and watermark tables, restores the highest stored seq so new
    /// operations sort after existing ones, and sets Store, which EnsureInitialized checks. Local
    /// writes collapse into one queued row per item and raise its opVersion. On a successful send,
    /// opVersion shows whether the item changed while the request was out, in which case its newer
    /// queued state is kept. After initialization, queueGate serialises queue access, pushGate
    /// allows one push at a time, and pending mirrors the queue's row count.
    /// </summary>
    public interface IMobileServiceSyncContext
    {
        IMobileServiceLocalStore Store { get; }

        /// <summary>Number of operations waiting in the queue.</summary>
        long PendingOperations { get; }

        /// <summary>Creates the store's tables plus the operation queue and pull watermark tables.</summary>
        Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler);

        /// <summary>Sends every queued operation, in order, through the sync handler.</summary>
        Task PushAsync();

        /// <summary>Recounts PendingOperations from the queue.</summary>
        Task RefreshPendingOperations();
    }

    /// <summary>One row of the operation queue.</summary>
    internal sealed class QueuedOperation
    {
        public string Id { get; set; }
        public MobileServiceTableOperationKind Kind { get; set; }
        public string TableName { get; set; }
        public string ItemId { get; set; }
        public JObject Item { get; set; }
        public long OpVersion { get; set; }
    }

    internal sealed class MobileServiceSyncContext : IMobileServiceSyncContext
    {
        private const string Operations = "__operations";
        private const string Watermarks = "__watermarks";

        private readonly SemaphoreSlim queueGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim pushGate = new SemaphoreSlim(1, 1);
        private IMobileServiceSyncHandler handler;
        private long pending;
        private long lastSeq;

        internal MobileServiceSyncContext(MobileServiceClient client)
        {
            Client = client;
        }

        internal MobileServiceClient Client { get; }

        public IMobileServiceLocalStore Store { get; private set; }

        public long PendingOperations => Interlocked.Read(ref pending);

        public async Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            store.DefineTable(Operations, new JObject
            {
                ["id"] = string.Empty, ["seq"] = 0L, ["kind"] = 0L, ["tableName"] = string.Empty,
                ["itemId"] = string.Empty, ["item"] = string.Empty, ["opVersion"] = 0L
            });
            store.DefineTable(Watermarks, new JObject
            {
                ["id"] = string.Empty, ["tableName"] = string.Empty, ["queryId"] = string.Empty, ["value"] = string.Empty
            });
            await store.InitializeAsync().ConfigureAwait(false);

            var rows = await store.ExecuteQueryAsync(Operations, "SELECT MAX(seq) AS seq FROM \"__operations\"", null).ConfigureAwait(false);
            var max = rows.FirstOrDefault()?["seq"];
            lastSeq = max == null || max.Type == JTokenType.Null ? 0 : max.Value<long>();

            this.handler = handler ?? new MobileServiceSyncHandler();
            Store = store;
            await RefreshPendingOperations().ConfigureAwait(false);
        }

        public async Task RefreshPendingOperations()
        {
            if (Store == null)
                return;
            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var rows = await Store.ExecuteQueryAsync(Operations, "SELECT COUNT(*) AS n FROM \"__operations\"", null).ConfigureAwait(false);
                Interlocked.Exchange(ref pending, rows[0]["n"].Value<long>());
            }
            finally { queueGate.Release(); }
        }

        internal void EnsureInitialized()
        {
            if (Store == null)
                throw new InvalidOperationException("The sync context has not been initialized.");
        }

        // ---- local writes and the queue ----

        /// <summary>
        /// Writes item to the local table and queues the operation, collapsing with the item's
        /// queued operation: insert then update stays an insert with the latest item; update then
        /// update is one update. An update keeps the local row's columns the item doesn't carry.
        /// </summary>
        internal async Task WriteAndQueueAsync(string tableName, JObject item, MobileServiceTableOperationKind kind)
        {
            EnsureInitialized();
            var id = JsonRows.ReadString(item, "id");
            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var queued = (await ReadOperationsAsync(tableName, id).ConfigureAwait(false)).FirstOrDefault();
                var local = await Store.LookupAsync(tableName, id).ConfigureAwait(false);
                if (kind == MobileServiceTableOperationKind.Insert && local != null)
                    throw new InvalidOperationException($"An item with id '{id}' already exists in table '{tableName}'.");
                if (queued != null && queued.Kind == MobileServiceTableOperationKind.Delete)
                    throw new InvalidOperationException($"The item with id '{id}' is queued for deletion.");

                if (local != null)
                {
                    foreach (var property in item.Properties())
                    {
                        var existing = local.Property(property.Name, StringComparison.OrdinalIgnoreCase);
                        if (existing != null)
                            existing.Value = property.Value.DeepClone();
                        else
                            local.Add(property.Name, property.Value.DeepClone());
                    }
                    item = local;
                }

                await Store.UpsertAsync(tableName, new[] { item }, true).ConfigureAwait(false);
                var row = await Store.LookupAsync(tableName, id).ConfigureAwait(false);
                var snapshot = JsonRows.ToWire(row).ToString(Formatting.None);

                if (queued == null)
                {
                    await Store.ExecuteQueryAsync(Operations,
                        "INSERT INTO \"__operations\" (id, seq, kind, tableName, itemId, item, opVersion) VALUES (@id, @seq, @kind, @table, @itemId, @item, 1)",
                        new Dictionary<string, object>
                        {
                            ["@id"] = Guid.NewGuid().ToString(), ["@seq"] = ++lastSeq, ["@kind"] = (long)kind,
                            ["@table"] = tableName, ["@itemId"] = id, ["@item"] = snapshot
                        }).ConfigureAwait(false);
                    Interlocked.Increment(ref pending);
                }
                else
                {
                    var newKind = queued.Kind == MobileServiceTableOperationKind.Insert ? MobileServiceTableOperationKind.Insert : kind;
                    await Store.ExecuteQueryAsync(Operations,
                        "UPDATE \"__operations\" SET kind = @kind, item = @item, opVersion = opVersion + 1 WHERE id = @id",
                        new Dictionary<string, object> { ["@kind"] = (long)newKind, ["@item"] = snapshot, ["@id"] = queued.Id }).ConfigureAwait(false);
                }
            }
            finally { queueGate.Release(); }
        }

        private async Task<List<QueuedOperation>> ReadOperationsAsync(string tableName = null, string itemId = null, string operationId = null)
        {
            var conditions = new List<string>();
            var parameters = new Dictionary<string, object>();
            if (tableName != null) { conditions.Add("tableName = @table"); parameters["@table"] = tableName; }
            if (itemId != null) { conditions.Add("itemId = @itemId"); parameters["@itemId"] = itemId; }
            if (operationId != null) { conditions.Add("id = @id"); parameters["@id"] = operationId; }
            var sql = "SELECT * FROM \"__operations\"" + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") + " ORDER BY seq";

            var rows = await Store.ExecuteQueryAsync(Operations, sql, parameters).ConfigureAwait(false);
            return rows.Select(r => new QueuedOperation
            {
                Id = r["id"].Value<string>(),
                Kind = (MobileServiceTableOperationKind)r["kind"].Value<long>(),
                TableName = r["tableName"].Value<string>(),
                ItemId = r["itemId"].Value<string>(),
                Item = JsonRows.Parse(r["item"].Value<string>()) as JObject ?? new JObject(),
                OpVersion = r["opVersion"].Value<long>(),
            }).ToList();
        }

        private async Task DeleteOperationAsync(string operationId)
        {
            await Store.ExecuteQueryAsync(Operations, "DELETE FROM \"__operations\" WHERE id = @id",
                new Dictionary<string, object> { ["@id"] = operationId }).ConfigureAwait(false);
            Interlocked.Decrement(ref pending);
        }

        // ---- push ----

        public async Task PushAsync()
        {
            EnsureInitialized();
            await pushGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var errors = new List<MobileServiceTableOperationError>();
                var status = MobileServicePushStatus.Complete;
                Exception stoppedBy = null;

                List<QueuedOperation> operations;
                await queueGate.WaitAsync().ConfigureAwait(false);
                try { operations = await ReadOperationsAsync().ConfigureAwait(false); }
                finally { queueGate.Release(); }

                foreach (var listed in operations)
                {
                    QueuedOperation operation;
                    await queueGate.WaitAsync().ConfigureAwait(false);
                    try { operation = (await ReadOperationsAsync(operationId: listed.Id).ConfigureAwait(false)).FirstOrDefault(); }
                    finally { queueGate.Release(); }
                    if (operation == null)
                        continue;

                    JObject result;
                    try
                    {
                        result = await handler.ExecuteTableOperationAsync(new MobileServiceTableOperation(Client, operation)).ConfigureAwait(false);
                    }
                    catch (MobileServiceInvalidOperationException e)
                    {
                        var code = e.Response?.StatusCode;
                        var serverRow = (e as MobileServiceConflictException)?.Value ?? (e as MobileServicePreconditionFailedException)?.Value;
                        errors.Add(new MobileServiceTableOperationError(this, operation, code, e.RawResult, serverRow));
                        if (code == HttpStatusCode.Conflict || code == HttpStatusCode.PreconditionFailed)
                            continue;
                        status = code == HttpStatusCode.Unauthorized
                            ? MobileServicePushStatus.CancelledByAuthenticationError
                            : MobileServicePushStatus.InternalError;
                        stoppedBy = e;
                        break;
                    }
                    catch (HttpRequestException e)
                    {
                        status = MobileServicePushStatus.CancelledByNetworkError;
                        stoppedBy = e;
                        break;
                    }
                    catch (TaskCanceledException e)
                    {
                        status = MobileServicePushStatus.CancelledByNetworkError;
                        stoppedBy = e;
                        break;
                    }
                    catch (Exception e)
                    {
                        status = MobileServicePushStatus.InternalError;
                        stoppedBy = e;
                        break;
                    }

                    await CompleteOperationAsync(operation, result).ConfigureAwait(false);
                }

                var pushResult = new MobileServicePushCompletionResult { Errors = errors, Status = status };
                await handler.OnPushCompleteAsync(pushResult).ConfigureAwait(false);

                if (status != MobileServicePushStatus.Complete || errors.Any(e => !e.Handled))
                    throw new MobileServicePushFailedException(pushResult, stoppedBy);
            }
            finally { pushGate.Release(); }
        }

        /// <summary>
        /// A sent operation succeeded: drop it and store the server's row. If the item changed
        /// while the request was out, keep the newer local state and queued operation, taking
        /// only the server's version and updatedAt (an insert becomes an update).
        /// </summary>
        private async Task CompleteOperationAsync(QueuedOperation sent, JObject result)
        {
            if (result != null && result.Property("id", StringComparison.OrdinalIgnoreCase) == null)
                result["id"] = sent.ItemId;

            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = (await ReadOperationsAsync(operationId: sent.Id).ConfigureAwait(false)).FirstOrDefault();
                if (current == null)
                    return;

                if (current.OpVersion == sent.OpVersion)
                {
                    await DeleteOperationAsync(current.Id).ConfigureAwait(false);
                    if (result != null && sent.Kind != MobileServiceTableOperationKind.Delete)
                        await Store.UpsertAsync(sent.TableName, new[] { result }, true).ConfigureAwait(false);
                    return;
                }

                var item = current.Item;
                if (result != null)
                {
                    var system = new JObject { ["id"] = sent.ItemId };
                    foreach (var name in new[] { "version", "updatedAt" })
                    {
                        var value = result.GetValue(name, StringComparison.OrdinalIgnoreCase);
                        if (value == null)
                            continue;
                        system[name] = value.DeepClone();
                        item[name] = value.DeepClone();
                    }
                    await Store.UpsertAsync(sent.TableName, new[] { system }, true).ConfigureAwait(false);
                }
                var kind = current.Kind == MobileServiceTableOperationKind.Insert && sent.Kind == MobileServiceTableOperationKind.Insert
                    ? MobileServiceTableOperationKind.Update
                    : current.Kind;
                await Store.ExecuteQueryAsync(Operations, "UPDATE \"__operations\" SET kind = @kind, item = @item WHERE id = @id",
                    new Dictionary<string, object>
                    {
                        ["@kind"] = (long)kind, ["@item"] = item.ToString(Formatting.None), ["@id"] = current.Id
                    }).ConfigureAwait(false);
            }
            finally { queueGate.Release(); }
        }

        /// <summary>Settles a push error: drops its operation, then writes item or deletes discardId locally.</summary>
        internal async Task CancelOperationAsync(string operationId, string tableName, JObject item, string discardId)
        {
            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if ((await ReadOperationsAsync(operationId: operationId).ConfigureAwait(false)).Any())
                    await DeleteOperationAsync(operationId).ConfigureAwait(false);
                if (item != null)
                    await Store.UpsertAsync(tableName, new[] { item }, true).ConfigureAwait(false);
                if (discardId != null)
                    await Store.DeleteAsync(tableName, new[] { discardId }).ConfigureAwait(false);
            }
            finally { queueGate.Release(); }
        }

        // ---- pull and purge ----

        /// <summary>
        /// Applies one pulled page: deleted rows leave the local table, rows the query selects are
        /// upserted; rows with a queued operation are left alone.
        /// </summary>
        internal async Task ApplyPulledAsync(string tableName, IList<JObject> rows, Func<JObject, bool> selects)
        {
            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var queuedIds = new HashSet<string>((await ReadOperationsAsync(tableName).ConfigureAwait(false)).Select(o => o.ItemId));
                var deletes = new List<string>();
                var upserts = new List<JObject>();
                foreach (var row in rows)
                {
                    var id = JsonRows.ReadString(row, "id");
                    if (string.IsNullOrEmpty(id) || queuedIds.Contains(id))
                        continue;
                    var deleted = JsonRows.ReadString(row, "deleted");
                    if (string.Equals(deleted, "true", StringComparison.OrdinalIgnoreCase) || deleted == "1")
                        deletes.Add(id);
                    else if (selects(row))
                        upserts.Add(row);
                }
                if (deletes.Count > 0)
                    await Store.DeleteAsync(tableName, deletes).ConfigureAwait(false);
                if (upserts.Count > 0)
                    await Store.UpsertAsync(tableName, upserts, true).ConfigureAwait(false);
            }
            finally { queueGate.Release(); }
        }

        internal async Task<string> GetWatermarkAsync(string tableName, string queryId)
        {
            var row = await Store.LookupAsync(Watermarks, tableName + "|" + queryId).ConfigureAwait(false);
            return row?["value"]?.Type == JTokenType.String ? row["value"].Value<string>() : null;
        }

        internal Task SetWatermarkAsync(string tableName, string queryId, string value)
        {
            return Store.UpsertAsync(Watermarks, new[]
            {
                new JObject { ["id"] = tableName + "|" + queryId, ["tableName"] = tableName, ["queryId"] = queryId, ["value"] = value }
            }, false);
        }

        /// <summary>
        /// Deletes the table's local rows and pull watermarks; with force also its queued
        /// operations, without force a table with queued operations is refused.
        /// </summary>
        internal async Task PurgeAsync(string tableName, bool force)
        {
            EnsureInitialized();
            await queueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var queued = await ReadOperationsAsync(tableName).ConfigureAwait(false);
                if (queued.Count > 0 && !force)
                    throw new InvalidOperationException($"Table '{tableName}' has pending operations; purge with force to discard them.");

                var parameters = new Dictionary<string, object> { ["@table"] = tableName };
                await Store.ExecuteQueryAsync(Operations, "DELETE FROM \"__operations\" WHERE tableName = @table", parameters).ConfigureAwait(false);
                await Store.ExecuteQueryAsync(Watermarks, "DELETE FROM \"__watermarks\" WHERE tableName = @table", parameters).ConfigureAwait(false);
                await Store.ExecuteQueryAsync(tableName, "DELETE FROM \"" + tableName.Replace("\"", "\"\"") + "\"", null).ConfigureAwait(false);

                var rows = await Store.ExecuteQueryAsync(Operations, "SELECT COUNT(*) AS n FROM \"__operations\"", null).ConfigureAwait(false);
                Interlocked.Exchange(ref pending, rows[0]["n"].Value<long>());
            }
            finally { queueGate.Release(); }
        }
    }
}
