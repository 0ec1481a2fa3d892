/*
 * Mutable holder for two attendee counts and a long pending-operation count.
 */
namespace Fennorix
{
    public class SyncEventArgs
    {
        public int TotalAttendees { get; set; }
        public int AdmittedAttendees { get; set; }
        public long PendingOperations { get; set; }
    }
}
