// Stands in for the phone and its Xamarin.Forms platform: boots Xamarin.Forms on MainThread, hands
// the app its platform services, enables every page shown so its alerts reach the user side, and
// starts the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Toasts;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Fennorix.Host
{
    public class PhoneHost
    {
        public static PhoneHost Current { get; private set; }

        public MainThread Main { get; } = new MainThread();
        public UserSide User { get; }
        public FileServices Files { get; }
        public NativeHelper Native { get; }
        public AudioPlayer Audio { get; } = new AudioPlayer();
        public Utilities Utilities { get; } = new Utilities();
        public NfcHelper Nfc { get; } = new NfcHelper();
        public AppStore Store { get; } = new AppStore();
        public List<Uri> OpenedUris => platform.OpenedUris;
        public readonly List<Exception> Errors = new List<Exception>();
        public event Action<Page> PageShown;
        /// <summary>The start's fetch of the translations (App.InitializeTranslations).</summary>
        public Task Translating { get; private set; }

        readonly PlatformServices platform;
        Page shownPage;

        PhoneHost(string dataFolder)
        {
            User = new UserSide(this);
            Files = new FileServices(dataFolder);
            Native = new NativeHelper(Files);
            platform = new PlatformServices(Main);
            Main.Error += e => { lock (Errors) Errors.Add(e); };
            Main.AfterEach = Check;
        }

        /// <summary>Boots the phone once per process; later calls only change the data folder.</summary>
        public static PhoneHost Boot(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            if (Current != null)
            {
                Current.Files.Folder = dataFolder;
                App.DbPath = Path.Combine(dataFolder, "fennorix.db");
                return Current;
            }

            var host = Current = new PhoneHost(dataFolder);
            host.User.Run(() =>
            {
                Device.PlatformServices = host.platform;
                Device.Info = new PhoneInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlags(new string[0]);

                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                DependencyService.RegisterSingleton<IFileServices>(host.Files);
                DependencyService.RegisterSingleton<INativeHelper>(host.Native);
                DependencyService.RegisterSingleton<ITelephonyService>(host.Native);
                DependencyService.RegisterSingleton<IAudioPlayer>(host.Audio);
                DependencyService.RegisterSingleton<Services.IUtilitiesService>(host.Utilities);
                DependencyService.RegisterSingleton<INFCHelper>(host.Nfc);
                DependencyService.RegisterSingleton<IAppStoreService>(host.Store);
                DependencyService.RegisterSingleton<ICloudLogging>(new CloudLogging(host.Files));
                DependencyService.RegisterSingleton<IToastNotificator>(new Toasts(host.User));
                UserDialogs.Instance = host.User;
                Acr.DeviceInfo.DeviceInfo.App = host.Native;
                Acr.DeviceInfo.DeviceInfo.Hardware = host.Native;
                Acr.DeviceInfo.DeviceInfo.Connectivity = host.Native;

                // Alerts, action sheets and prompts reach UserSide as Dialog objects instead of
                // native dialogs. An alert with no Accept button resolves true whatever the
                // answer, and an action sheet answer that is not a string resolves to the Cancel
                // text.
                MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, args) =>
                    host.User.Ask(new Dialog(args.Accept == null ? "alert" : "confirm", args.Title, args.Message, args.Accept, args.Cancel),
                        x => args.SetResult(args.Accept == null || x as bool? == true)));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, args) =>
                    host.User.Ask(new Dialog("actionsheet", args.Title, null, args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).ToArray()),
                        x => args.SetResult((x as string) ?? args.Cancel)));
                MessagingCenter.Subscribe<Page, PromptArguments>(host, Page.PromptSignalName, (page, args) =>
                    host.User.Ask(new Dialog("prompt", args.Title, args.Message, args.Accept, args.Cancel), x => args.SetResult(x as string)));
            });
            App.DbPath = Path.Combine(dataFolder, "fennorix.db");
            return host;
        }

        /// <summary>
        /// Creates the app on the main thread and starts it, as the platform does: a new MainPage
        /// replaces the root page and the modals shown over the old one, and the translations are
        /// fetched (not awaited; Translating completes when they are in).
        /// </summary>
        public App StartApp() => User.Run(() =>
        {
            var app = new App();
            app.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    foreach (var modal in app.MainPage.Navigation.ModalStack.ToList())
                        app.MainPage.Navigation.PopModalAsync(false);
            };
            app.SendStart();
            Translating = app.InitializeTranslations();
            return app;
        });

        public Page TopPage()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return null;
            var modals = main.Navigation.ModalStack;
            return Descend(modals.Count > 0 ? modals[modals.Count - 1] : main);
        }

        static Page Descend(Page page)
        {
            if (page is NavigationPage navigation && navigation.CurrentPage != null)
                return Descend(navigation.CurrentPage);
            if (page is TabbedPage tabs && tabs.CurrentPage != null)
                return Descend(tabs.CurrentPage);
            return page;
        }

        /// <summary>
        /// Every page in the navigation and tab trees and in the modal stack is marked
        /// platform-enabled here, from Check after each main-thread work item, rather than when it
        /// gets a renderer.
        /// </summary>
        static void Enable(Page page)
        {
            if (!page.IsPlatformEnabled)
                page.IsPlatformEnabled = true;
            var children = page is NavigationPage navigation ? navigation.Navigation.NavigationStack
                : page is TabbedPage tabs ? tabs.Children : (IEnumerable<Page>)new Page[0];
            foreach (var child in children.ToList())
                Enable(child);
        }

        /// <summary>
        /// Appearing and Disappearing come from comparing the top page after each main-thread work
        /// item, not from navigation itself, so a page pushed and popped within one work item never
        /// appears.
        /// </summary>
        void Check()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return;
            Enable(main);
            foreach (var modal in main.Navigation.ModalStack.ToList())
                Enable(modal);

            var top = TopPage();
            if (top != shownPage)
            {
                // As the platform does, the page leaving the screen disappears and the one shown appears.
                ((IPageController)shownPage)?.SendDisappearing();
                shownPage = top;
                ((IPageController)top)?.SendAppearing();
                PageShown?.Invoke(top);
            }
        }
    }
}
