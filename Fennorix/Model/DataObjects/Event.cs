using System;
using System.Collections.Generic;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// An event of the signed-in account. PotentialTags is the event's tag names joined by ", ".
    /// </summary>
    public class Event
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool Active { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int TotalData { get; set; }
        public string PotentialTags { get; set; }
        public List<Tag> TagsList { get; set; }
        public List<Tag> AddTagOnScanList { get; set; }
    }
}
