/*
 * Customizes offline sync push handling for Azure Mobile Apps. Table operations pass straight
 * through to the base handler. After a push, each error is logged even when log streaming is off.
 * Conflict and precondition-failed errors that come with a server copy are settled by taking that
 * copy; if that fails for an insert, the local item is discarded.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Fennorix
{
    public class SyncHandler : MobileServiceSyncHandler
    {
        public override async Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            try
            {
                var result = await base.ExecuteTableOperationAsync(operation);
                return result;
            }
            catch (MobileServiceConflictException)
            {
                // Conflicts are rethrown as they are.
                throw;
            }
        }

        public override async Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            if (result.Errors != null && result.Errors.Count > 0)
            {
                App.Logger.Verbose($"SYNC ERROR: {result.Errors.Count} error(s)", ignoreLoggingSetting: true);
            }
            var errorCount = 0;
            foreach (var error in result.Errors)
            {
                // errorCount starts at zero, so the first error is logged as error 0.
                App.Logger.Verbose($"SYNC ERROR: error {errorCount} ({error.TableName})", ignoreLoggingSetting: true);
                App.Logger.Verbose($"SYNC ERROR: {error.Item}", ignoreLoggingSetting: true);
                App.Logger.Verbose($"SYNC ERROR: Result: {error.Result}, Status: {error.Status}", ignoreLoggingSetting: true);

                var doFail = 0;

                try
                {
                    // CancelAndUpdateItemAsync replaces the local item with the server's copy in
                    // error.Result; doFail is set only if that call throws.
                    if (error.Result != null && (error.Status == HttpStatusCode.Conflict || error.Status == HttpStatusCode.PreconditionFailed))
                    {
                        await error.CancelAndUpdateItemAsync(error.Result);
                        error.Handled = true;
                    }
                }
                catch (Exception)
                {
                    doFail = 1;
                }

                // With a null Result nothing is tried, so doFail stays 0 and the error is left
                // unhandled.
                if (doFail == 1 && error.OperationKind == MobileServiceTableOperationKind.Insert)
                {
                    if(error.Status == HttpStatusCode.Conflict || error.Status == HttpStatusCode.PreconditionFailed)
                    {
                        await error.CancelAndDiscardItemAsync();
                        error.Handled = true;
                    }
                }
                errorCount ++;
            }
            

            await base.OnPushCompleteAsync(result);
        }
    }
}
