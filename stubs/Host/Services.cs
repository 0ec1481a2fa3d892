// Stands in for the phone's platform services that the app takes from DependencyService: files
// in the host's data folder, device facts, sounds, flashlight, NFC, phone, app store, cloud
// logging and toasts. What a device would do is recorded for the user side to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Fennorix.Model;
using Fennorix.Services;
using Newtonsoft.Json;
using Plugin.Toasts;

namespace Fennorix.Host
{
    public class FileServices : IFileServices
    {
        public string Folder;

        public FileServices(string folder)
        {
            Folder = folder;
        }

        string PathOf(string filename) => Path.Combine(Folder, filename);

        public void SaveText(string filename, string text) => File.WriteAllText(PathOf(filename), text ?? "");
        public string LoadText(string filename) => File.ReadAllText(PathOf(filename));
        public bool FileExists(string filename) => File.Exists(PathOf(filename));
        public void DeleteFile(string filename) => File.Delete(PathOf(filename));
    }

    /// <summary>An Android 10 phone running the app assembly's version, with no phone number.</summary>
    public class NativeHelper : INativeHelper, ITelephonyService, Acr.DeviceInfo.IAppInfo, Acr.DeviceInfo.IHardwareInfo, Acr.DeviceInfo.IConnectivity
    {
        readonly FileServices files;
        public bool Closed;
        public bool IsInternetAvailable { get; set; } = true;

        public NativeHelper(FileServices files)
        {
            this.files = files;
        }

        public string GetAppVersion() => typeof(App).Assembly.GetName().Version.ToString();
        public string GetOsVersion() => "10.0";

        public string GetDeviceId()
        {
            if (!files.FileExists("deviceid"))
                files.SaveText("deviceid", Guid.NewGuid().ToString());
            return files.LoadText("deviceid");
        }

        public void CloseApp() => Closed = true;
        public string GetMyPhoneNumber() => null;
        public string Version => GetAppVersion();
        public string DeviceId => GetDeviceId();
    }

    /// <summary>Records each sound; none plays while the DisableSounds setting is on.</summary>
    public class AudioPlayer : IAudioPlayer
    {
        public readonly List<string> Played = new List<string>();

        void Play(string sound)
        {
            if (App.Settings != null && App.Settings.IsEnabled("DisableSounds"))
                return;
            lock (Played)
                Played.Add(sound);
        }

        public void PlaySuccess() => Play("success");
        public void PlayError() => Play("error");
        public void PlayBeep() => Play("beep");
    }

    public class Utilities : IUtilitiesService
    {
        public bool FlashlightOn;

        public void ToggleFlashLight() => FlashlightOn = !FlashlightOn;
    }

    /// <summary>
    /// The NFC reader. The user side presents a card; WriteTag writes the message to it, so a later
    /// read returns it. Writing with no card present fails.
    /// </summary>
    public class NfcHelper : INFCHelper
    {
        public NdefRecordModel Card;
        public string Message { get; set; }
        public string TagId { get; set; }

        public void Scan()
        {
        }

        public string FormatTag() => throw new NotSupportedException();

        public void WriteTag(string message)
        {
            if (Card == null)
                throw new InvalidOperationException("No card present");
            Card.Payload = Encoding.UTF8.GetBytes(message);
            Card.TagContents = message;
        }
    }

    public class AppStore : IAppStoreService
    {
        public int Opened;

        public void Open() => Opened++;
    }

    /// <summary>Cloud logging written to cloud.log in the data folder.</summary>
    public class CloudLogging : ICloudLogging
    {
        readonly FileServices files;
        string token, user;

        public CloudLogging(FileServices files)
        {
            this.files = files;
        }

        void Write(string line)
        {
            lock (this)
                File.AppendAllText(Path.Combine(files.Folder, "cloud.log"), $"{DateTime.UtcNow:o} [{token}] {user} {line}\n");
        }

        public void Init(string tokenKey) => token = tokenKey;
        public void Stop() => token = null;
        public void Log(Exception e, string username = "") => Write($"{username} {e}");
        public void Send(string str, params object[] obj) => Write(string.Format(str, obj));
        public void Send(string str) => Write(str);
        public void Send(object obj) => Write(JsonConvert.SerializeObject(obj));
        public void AttachLoggerWithId(string username) => user = username;
    }

    public class Toasts : IToastNotificator
    {
        readonly UserSide user;

        public Toasts(UserSide user)
        {
            this.user = user;
        }

        public Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration)
        {
            user.Show(new Dialog("toast", title, description));
            return Task.FromResult(true);
        }
    }
}
