using System;
using Newtonsoft.Json;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// A control, notification or admin message from the back end, one row of the synced Message
    /// table.
    /// </summary>
    public class Message
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        public string Content { get; set; }
        public string Type { get; set; }
        public bool IsEnabled { get; set; }
        public bool Received { get; set; }
        public bool Viewed { get; set; }
        public DateTime CreatedDate { get; set; }
        public string TargetEvent { get; set; }
        public string TargetUser { get; set; }
        public string TargetClient { get; set; }
        public string TargetPlatform { get; set; }
        public string TargetSoftwareVersion { get; set; }
        public string TargetFennorixHardware { get; set; }
    }
}
