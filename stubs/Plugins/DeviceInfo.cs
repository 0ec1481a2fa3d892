// Stands in for Acr.DeviceInfo: facts about the device, set by the host.
namespace Acr.DeviceInfo
{
    public static class DeviceInfo
    {
        public static IConnectivity Connectivity { get; set; }
        public static IAppInfo App { get; set; }
        public static IHardwareInfo Hardware { get; set; }
    }

    public interface IConnectivity
    {
        bool IsInternetAvailable { get; }
    }

    public interface IAppInfo
    {
        string Version { get; }
    }

    public interface IHardwareInfo
    {
        string DeviceId { get; }
    }
}
