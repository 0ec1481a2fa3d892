/*
 * Contract for reading the app version, OS version and device id as strings, and closing the app.
 */
namespace Fennorix
{
    public interface INativeHelper
    {
        string GetAppVersion();
        string GetOsVersion();
        string GetDeviceId();
        
        void CloseApp();
    }
}
