using System;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// One row of the append-only tally log: a "header", "added" or "removed" entry for a name.
    /// </summary>
    [DataTable("Tallies")]
    public class Tally
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public Guid EventId { get; set; }

        [JsonIgnore]
        public int Total { get; set; }
    }
}
