// Stands in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServiceSyncHandler,
// IMobileServiceSyncHandler, IMobileServiceTableOperation and MobileServiceTableOperationKind
// (Azure Mobile Apps client SDK): the hook a push runs each queued operation through.
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public enum MobileServiceTableOperationKind
    {
        Insert,
        Update,
        Delete
    }

    /// <summary>One queued operation handed to the sync handler during a push.</summary>
    public interface IMobileServiceTableOperation
    {
        /// <summary>Sends the operation to the server; returns the server's row (null when it sent none).</summary>
        Task<JObject> ExecuteAsync();
    }

    public interface IMobileServiceSyncHandler
    {
        Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation);

        Task OnPushCompleteAsync(MobileServicePushCompletionResult result);
    }

    public class MobileServiceSyncHandler : IMobileServiceSyncHandler
    {
        public virtual Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            return operation.ExecuteAsync();
        }

        public virtual Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>A queued operation: the HTTP call its kind stands for, on the item's snapshot.</summary>
    internal sealed class MobileServiceTableOperation : IMobileServiceTableOperation
    {
        private readonly MobileServiceClient client;

        internal MobileServiceTableOperation(MobileServiceClient client, QueuedOperation queued)
        {
            this.client = client;
            Queued = queued;
        }

        internal QueuedOperation Queued { get; }

        public async Task<JObject> ExecuteAsync()
        {
            var item = Queued.Item;
            var body = JsonRows.ToWire(item).ToString(Newtonsoft.Json.Formatting.None);
            var version = JsonRows.ReadString(item, "version");
            JToken result;
            switch (Queued.Kind)
            {
                case MobileServiceTableOperationKind.Insert:
                    result = await client.SendTableRequestAsync(HttpMethod.Post, Queued.TableName, null, null, body, null).ConfigureAwait(false);
                    break;
                case MobileServiceTableOperationKind.Update:
                    result = await client.SendTableRequestAsync(new HttpMethod("PATCH"), Queued.TableName, Queued.ItemId, null, body, version).ConfigureAwait(false);
                    break;
                default:
                    result = await client.SendTableRequestAsync(HttpMethod.Delete, Queued.TableName, Queued.ItemId, null, null, version).ConfigureAwait(false);
                    break;
            }
            return result as JObject;
        }
    }
}
