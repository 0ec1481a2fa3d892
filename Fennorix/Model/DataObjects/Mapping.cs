using Newtonsoft.Json;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// A barcode mapping: the sub-barcode of End characters starting at Start. Local table with
    /// the columns id, Label, Start, End.
    /// </summary>
    public class Mapping
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        public string Label { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
    }
}
