namespace Fennorix
{
    /// <summary>
    /// This device as reported by the heartbeat and matched by message targets.
    /// </summary>
    public class FennorixDevice
    {
        public string Id { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string FennorixHardware { get; set; }
    }
}
