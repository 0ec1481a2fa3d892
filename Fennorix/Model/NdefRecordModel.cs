namespace Fennorix.Model
{
    /// <summary>
    /// A card read by the platform's NFC reader: the tag's ID, its first record's payload (UTF-8)
    /// and the record's text contents.
    /// </summary>
    public class NdefRecordModel
    {
        public string Id { get; set; }
        public byte[] Payload { get; set; }
        public string TagContents { get; set; }
    }
}
