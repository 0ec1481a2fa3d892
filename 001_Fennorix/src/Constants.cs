namespace Fennorix
{
    /// <summary>
    /// Each platform supplies the cloud logger; Init with a token is expected before logging.
    /// </summary>
    public interface ICloudLogging
    {
        void Init(string tokenKey);
        void Stop();
        void Log(System.Exception e, string username = "");
        void Send(string str, params object[] obj);
        void Send(string str);
        void Send(object obj);
        void AttachLoggerWithId(string username);
    }

    /// <summary>
    /// Platform scanner; Configure takes a license key before Scan.
    /// </summary>
    public interface IScannerService
    {
        void Scan();
        void Configure(string licenseKey, string user = "");
    }
}
