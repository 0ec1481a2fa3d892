/*
 * Declares a cloud logging contract, a scanner contract configured by license key and optional
 * user, and a static class of mutable settings. The back-end addresses are properties recomputed
 * on every read from Endpoint, so any later assignment to Endpoint reaches all of them at once.
 * Every other value is a plain public static field that callers may overwrite at any time.
 */
namespace Fennorix
{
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

    public interface IScannerService
    {
        void Scan();
        void Configure(string licenseKey, string user = "");
    }
}

namespace Fennorix
{
    /// <summary>
    /// App-wide settings. Every back-end address derives from Endpoint, which the Endpoint setting
    /// and the console's changeep replace.
    /// </summary>
    public static class Constants
    {
        public static string Endpoint = "https://fennorix-backend.example";

        public static string ServiceAddress => Endpoint.TrimEnd('/');
        public static string TokenAddress => ServiceAddress + "/api/token";
        public static string RegisterAddress => ServiceAddress + "/api/register";
        public static string EventAddress => ServiceAddress + "/api/eventtags";
        /// <summary>
        /// This is a field and is not derived from Endpoint, so changing Endpoint leaves it
        /// untouched.
        /// </summary>
        public static string IPLocationAddress = "https://iplocation.example/json";
        public static string SupportLink = "https://help.checkin-help.example";
        public static string APKPath = string.Empty;

        public static string EnterprisePrefix = string.Empty;
        public static string EnterprisePrefixFixed = "stock/";

        public static bool IsScanner = false;
        public static bool IsStockApp = true;

        public static int HeartbeatInterval = 60;
        public static int SyncInterval = 30;
        public static int MessageCheckInterval = 15;

        public static string LogToken = "fennorix";

        public static string AppStatusPath = "appstatus.txt";
        public static string EventDataPath = "event.json";
        public static string EventListDataPath = "eventlist.json";
        public static string TagListDataPath = "taglist.json";
        public static string UserDataPath = "settings.json";

        public static int MaxGuestListSize = 100;
        public static int StoreVersion = 1;
        public static int TotalDataIncrementToDownload = 50;
    }
}
