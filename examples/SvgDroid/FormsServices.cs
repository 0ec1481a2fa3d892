// Stands in for the Android platform's Xamarin.Forms services, headless: the calling thread is the
// main thread, there is no screen, timer loop or network.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

/// <summary>
/// One class backs both Device.PlatformServices and the ISystemResourcesProvider lookup.
/// </summary>
class FormsServices : IPlatformServices, ISystemResourcesProvider
{
  /// <summary>
  /// Program calls this before Forms.Init. It sets empty feature flags, installs an instance as the
  /// platform services and registers the type for resource lookups.
  /// </summary>
  public static void Init()
  {
    Device.SetFlags(new string[0]);
    Device.PlatformServices = new FormsServices();
    DependencyService.Register<ISystemResourcesProvider, FormsServices>();
  }

  /// <summary>
  /// Reporting false tells callers to run UI work directly. BeginInvokeOnMainThread also runs the
  /// action inline, before it returns.
  /// </summary>
  public bool IsInvokeRequired => false;
  public string RuntimePlatform => Device.Android;
  public OSAppTheme RequestedTheme => OSAppTheme.Light;
  public void BeginInvokeOnMainThread(Action action) => action();
  public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
  public string GetHash(string input) => GetMD5Hash(input);
  /// <summary>
  /// The result is the uppercase hex of the MD5 of the input's UTF-8 bytes; GetHash returns the
  /// same value.
  /// </summary>
  public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
  /// <summary>
  /// Every named size is 14 and every native size is zero, so layout gets no measured sizes.
  /// </summary>
  public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
  public Color GetNamedColor(string name) => Color.Default;
  public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
  public IResourceDictionary GetSystemResources() => new ResourceDictionary();
  /// <summary>
  /// Anything that needs a ticker, network, storage, browser or timer throws NotSupportedException
  /// when called. QuitApplication does nothing.
  /// </summary>
  public Ticker CreateTicker() => throw new NotSupportedException("no animations headless");
  public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("no network");
  public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no app store");
  public void OpenUriAction(Uri uri) => throw new NotSupportedException("no browser");
  public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException("no timer loop");
  public void QuitApplication() { }
}
