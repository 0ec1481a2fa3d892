/*
 * Awaits a task for the caller, sending any exception to App.LoggingServices.Log so none escapes
 * the async void method.
 */
using System.Threading.Tasks;
using System;

namespace Fennorix
{
    public static class TaskUtilities
    {
        public static async void FireAndForgetSafeAsync(this Task task, Logger handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                App.LoggingServices.Log(ex);
            }
        }
    }
}
