// Stands in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServicePushCompletionResult,
// MobileServicePushStatus, MobileServiceTableOperationError and MobileServicePushFailedException
// (Azure Mobile Apps client SDK): what a push reports and how its failed operations are settled.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public enum MobileServicePushStatus
    {
        Complete,
        CancelledByNetworkError,
        CancelledByAuthenticationError,
        InternalError
    }

    public class MobileServicePushCompletionResult
    {
        public IReadOnlyCollection<MobileServiceTableOperationError> Errors { get; set; } = new List<MobileServiceTableOperationError>();

        public MobileServicePushStatus Status { get; set; }
    }

    /// <summary>A queued operation the server refused during a push.</summary>
    public class MobileServiceTableOperationError
    {
        private readonly MobileServiceSyncContext context;
        private readonly string operationId;

        internal MobileServiceTableOperationError(MobileServiceSyncContext context, QueuedOperation operation,
            HttpStatusCode? status, string rawResult, JObject result)
        {
            this.context = context;
            operationId = operation.Id;
            TableName = operation.TableName;
            OperationKind = operation.Kind;
            Item = operation.Item;
            Status = status;
            RawResult = rawResult;
            Result = result;
        }

        public HttpStatusCode? Status { get; }

        /// <summary>The server's copy of the row (409/412), or null.</summary>
        public JObject Result { get; }

        /// <summary>The local item the operation sent.</summary>
        public JObject Item { get; }

        public string TableName { get; }

        public MobileServiceTableOperationKind OperationKind { get; }

        /// <summary>The server's response text.</summary>
        public string RawResult { get; }

        public bool Handled { get; set; }

        /// <summary>Drops the operation from the queue and writes item into the local table.</summary>
        public Task CancelAndUpdateItemAsync(JObject item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            return context.CancelOperationAsync(operationId, TableName, item, null);
        }

        /// <summary>Drops the operation from the queue and deletes the item from the local table.</summary>
        public Task CancelAndDiscardItemAsync()
        {
            return context.CancelOperationAsync(operationId, TableName, null, JsonRows.ReadString(Item, "id"));
        }
    }

    public class MobileServicePushFailedException : Exception
    {
        internal MobileServicePushFailedException(MobileServicePushCompletionResult pushResult, Exception innerException)
            : base("Push operation has failed. See the PushResult for details.", innerException)
        {
            PushResult = pushResult;
        }

        public MobileServicePushCompletionResult PushResult { get; }
    }
}
