using System;

namespace Fennorix
{
    /// <summary>
    /// App-wide events that pages subscribe to.
    /// </summary>
    public static class EventRaiser
    {
        /// <summary>
        /// Raised when a sync has pulled the current event's data.
        /// </summary>
        public static event EventHandler DownloadCompleted;

        public static void RaiseDownloadCompleted()
        {
            DownloadCompleted?.Invoke(null, EventArgs.Empty);
        }
    }
}
