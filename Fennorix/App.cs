/*
 * Holds the app's global state as static members: managers, platform services, cached pages, theme
 * colours and session flags. The constructor resolves services, applies the brand theme, picks the
 * start page and starts three background loops that run for the life of the process: sync,
 * heartbeat and message check. Each loop skips its work while Sleeping is true, and the lifecycle
 * overrides set that flag. Polled server messages become commands that block the app, toggle tag
 * filters, sign out, change settings or switch to scan-only mode. SyncUpdated and BarcodeScanned
 * reach views that register through the Subscribe methods, and sign-out detaches those handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using System.Reactive.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

using XamSvg;
using XamSvg.Shared;
using XamSvg.XamForms;

using Acr.UserDialogs;
using Plugin;
using System.Runtime.CompilerServices;
using Plugin.Toasts;

using Newtonsoft.Json;

using static Fennorix.Views.StatusBar;

using Fennorix.Model;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.MenuPages;
using Fennorix.Pages.Slides;
using Fennorix.Services;
using Fennorix.Styles;
using Fennorix.Views;

namespace Fennorix
{
	public partial class App : Application
	{
        #region variables

        public static string Id { get; set; }
        public static string NFCMessage { get; set; }
        public static IList<Page> Pages { get; set; }

        /// <summary>
        /// A TrialLimit of -1 or lower makes IsTrial false, and 0 or more makes it true. TrialLimit
        /// reads Settings.Current, not the static Settings field declared below.
        /// </summary>
        public static bool IsTrial { get { return TrialLimit > -1; } }
        public static int TrialLimit { get { return Settings.Current.TrialLimit; } }

        public static bool IsActiveSession { get; set; }
        public static bool IsSignedOut { get; set; }

        public static bool HasIntegratedScanner { get; set; }

        /// <summary>
        /// The constructor creates these managers. Every static method below dereferences them
        /// without a null check, so it must not run before an App instance exists.
        /// </summary>
        public static DataContext DataContext;
        public static UserManager UserManager;
        public static PermissionsManager PermissionsManager;
        public static Logger Logger;

        public static bool GuestListShouldUpdate = false;

        public static bool IsSimulationRunning { get; set; }

        public static bool cancelledSync = false;

        public static bool DownloadComplete = false;
        public static bool IsTrialDownloadOccurred = false;
        public static bool DbBusy = false;

        public static string DbPath { get; set; }

        public static string BrandColor { get; set; }
        public static string BrandColorMapping { get; set; }

        public static Attendee CurrentAttendee;

        public static Pages.Slides.Signup SignupPage;
        public static Pages.Slides.Scanning ScanningPage;
        public static Pages.Slides.GuestLists GuestListsPage;
        public static Pages.Slides.TeamMembers TeamMembersPage;
        public static Pages.Slides.WelcomeToFennorix WelcomeToFennorixPage;
        public static Pages.Slides.Statistics Statistics;

        public static TabbedPage Menu;

        public static UnanimatedNavigationPage NavPage;

        /// <summary>
        /// The constructor fills these from DependencyService. NFCHelper is resolved inside a try,
        /// so it can stay null.
        /// </summary>
        public static IMobileServices MobileServices;
        public static ICloudLogging LoggingServices;
        public static IFileServices FileServices;
        public static IAudioPlayer AudioPlayer;
        public static IUtilitiesService UtilitiesService;
        public static IAppStoreService AppStoreService;
        public static INFCHelper NFCHelper;
        public static INativeHelper NativeHelper;
        public static ITelephonyService PhoneService;

        public static string Location { get; set; }
        public static string Theme_BackgroundColor { get; set; }
        public static string Theme_TextColor { get; set; }
        public static string Theme_AltTextColor { get; set; }
        public static string Theme_HeadingColor { get; set; }
        public static string Theme_CheckedInColor { get; set; }
        public static string Theme_EntryColor { get; set; }
        public static string Theme_AltBackgroundColor { get; set; }
        public static string Theme_PlaceholderColor { get; set; }
        public static string Theme_SwitchColor { get; set; }
        public static string Theme_GraphColor { get; set; }
        public static string Theme_TagColor { get; set; }
        public static int Syncs { get; set; }

        public static bool IsiPhoneX { get; set; }

        public static List<Event> Events { get; set; }

        public static AppNotification AppNotification;

        public static Settings Settings;

        /// <summary>
        /// These lists record the subscribers to SyncUpdated and BarcodeScanned, so that sign-out
        /// can detach their handlers. CleanupSubscriptionLists replaces both lists.
        /// </summary>
        private static List<ContentView> subscribedContentViews = new List<ContentView>();
        private static List<Page> subscribedPages = new List<Page>();

        /// <summary>
        /// Records whether restrict_scanneronly is in effect. Messages repeat on every poll, so
        /// this flag makes a repeated enabled or disabled message do nothing.
        /// </summary>
        private static bool scannerOnlyMode = false;

        public static FennorixDevice FennorixDevice;
        /// <summary>
        /// UI strings for the dialogs shown by the static methods. Translate fills it, and the
        /// constructor calls Translate, so every key indexed below exists once an App has been
        /// built.
        /// </summary>
        private static IDictionary<string, string> Tr { get; set; }

        public static IDictionary<string, string> Translations;

        public static bool ShowSoftScanButton { get; set; }

        public static Pages.EventListing EventListPage { get; set; }

        public static Pages.MenuPages.SelfService.Main SelfCheckinPage { get; set; }
        public static Pages.MenuPages.SelfService.Proceed ProceedPage { get; set; }
        public static Pages.MenuPages.SelfService.EnterCode EnterCodePage { get; set; }

        /// <summary>
        /// OnSleep sets this flag, and OnStart and OnResume clear it. The loops keep waiting out
        /// their intervals but skip their work while it is true.
        /// </summary>
        public static bool Sleeping = false;

        public static int Downloaded { get; internal set; }

        public static bool IsRegistering = false;

        public static bool IsDemo { get; set; }
        #endregion

        #region get/set


        /// <summary>
        /// Rebuilds Tr with English defaults, then replaces each default whose key has a non-blank
        /// entry in translations. Keys in translations that have no default are ignored. For
        /// example, if translations maps Fennorix_General_OK to a non-blank text, that text
        /// replaces "OK". A missing or whitespace-only entry keeps "OK".
        /// </summary>
        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>();

            Tr.Add("Fennorix_App_AppDisabled", "The app has been disabled on this device.\nPlease contact support");
            Tr.Add("Fennorix_General_Confirm", "Confirm");
            Tr.Add("Fennorix_General_Continue", "Continue");
            Tr.Add("Fennorix_General_Cancel", "Cancel");
            Tr.Add("Fennorix_App_SignoutPassword", "The administrator has set a password to sign out. Please enter it and continue.");
            Tr.Add("Fennorix_App_Incorrect", "Incorrect");
            Tr.Add("Fennorix_App_NoBrowserError", "No browser installed to open Fennorix help.");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_App_AdminPasswordNoMatch", "The password entered does not match the password set by the administrator");
            Tr.Add("Fennorix_App_Disabled", "Disabled");
            Tr.Add("Fennorix_App_NoSignout", "You cannot sign out from this event. Please contact your administrator");
            Tr.Add("Fennorix_App_TypeYes", "Type in YES and press Continue to sign out");
            Tr.Add("Fennorix_App_OutstandingChanges", "Outstanding changes!");
            Tr.Add("Fennorix_App_GoBack", "Go back");
            Tr.Add("Fennorix_App_Signout", "Sign out");
            Tr.Add("Fennorix_App_LoseChanges", "You will lose {0} change(s) if you sign out without syncing first");
            Tr.Add("Fennorix_App_ScannerHelp", "For assistance please contact your team leader, engage with live chat on your web dashboard or alternatively email support@checkin-help.example");

            // The keys are copied into a separate list because assigning Tr[key] while enumerating
            // Tr.Keys would invalidate the enumerator.
            List<string> keys = new List<string>();
            keys.AddRange(Tr.Keys);

            foreach (string key in keys)
            {
                // When the key is absent, FirstOrDefault on the key/value pairs returns a default
                // pair whose Value is null. The whitespace check therefore covers both a missing
                // entry and a blank one.
                var translation = translations.FirstOrDefault(x => x.Key == key);
                if (!string.IsNullOrWhiteSpace(translation.Value))
                    Tr[key] = translation.Value;
            }
        }

        /// <summary>
        /// Opens the support link in the device browser. The only exception caught is one whose
        /// message starts with the no-activity text, raised when no app can open the link. Any
        /// other exception propagates to the caller. The alert is shown after the try block, once
        /// code has been set to 1.
        /// </summary>
        public static async Task ShowHelp()
        {
            int code = 0;

            try
            {
                Device.OpenUri(new System.Uri(Constants.SupportLink));
            }
            catch (Exception ex) when (ex.Message.StartsWith("No Activity found to handle Intent"))
            {
                code = 1;
            }

            if (code == 1)
                await UserDialogs.Instance.AlertAsync(new AlertConfig
                {
                    Title = Tr["Fennorix_General_Confirm"],
                    OkText = Tr["Fennorix_General_OK"],
                    Message = Tr["Fennorix_App_NoBrowserError"]
                });
        }

        /// <summary>
        /// Scanner builds show the help text in an alert and do not open a browser. That alert is
        /// not awaited, so the method returns immediately.
        /// </summary>
        public static void LaunchHelp()
        {
            if (Constants.IsScanner)
            {
                UserDialogs.Instance.AlertAsync(new AlertConfig
                {
                    Title = Tr["Fennorix_General_Confirm"],
                    OkText = Tr["Fennorix_General_OK"],
                    Message = Tr["Fennorix_App_ScannerHelp"]
                });
                return;
            }
            // Other builds start ShowHelp through TaskUtilities without awaiting it, so callers
            // stay synchronous.
            TaskUtilities.FireAndForgetSafeAsync(ShowHelp());
        }

        #endregion

        #region Events

        public static event EventHandler<SyncEventArgs> SyncUpdated;

        /// <summary>
        /// The view is cast to StatusBar, so any other ContentView throws InvalidCastException. The
        /// handler is added without removing it first, so subscribing the same view twice attaches
        /// the handler twice.
        /// </summary>
        public static void SubscribeToSyncUpdate(ContentView view)
        {
            var vw = (StatusBar)view;
            SyncUpdated += vw.App_SyncUpdated;

            subscribedContentViews.Add(vw);
        }

        /// <summary>
        /// Detaches the handlers but leaves the list in place. Signout calls
        /// CleanupSubscriptionLists afterwards to empty it.
        /// </summary>
        public static void UnsubscribeToSyncUpdate()
        {
            foreach (StatusBar vw in subscribedContentViews.OfType<StatusBar>())
            {
                SyncUpdated -= vw.App_SyncUpdated;
            }
        }

        public static void CleanupSubscriptionLists()
        {
            subscribedContentViews = new List<ContentView>();
            subscribedPages = new List<Page>();
        }

        public static event EventHandler<Fennorix.Model.NdefRecordModel> NFCScanned;

        public static event EventHandler<string> BarcodeScanned;

        /// <summary>
        /// The page must be a Scan. Removing the handler before adding it keeps each page
        /// subscribed at most once, even though the page is added to subscribedPages again on every
        /// call.
        /// </summary>
        public static void SubscribeToBarcodeScanned(Page page)
        {
            var pg = (Scan)page;
            BarcodeScanned -= pg.BarcodeScanCallback;
            BarcodeScanned += pg.BarcodeScanCallback;

            subscribedPages.Add(pg);
        }

        /// <summary>
        /// If a page appears in the list more than once, removing its handler again has no effect.
        /// </summary>
        public static void UnsubscribeToBarcodeScanned()
        {
            foreach (Scan pg in subscribedPages)
            {
                BarcodeScanned -= pg.BarcodeScanCallback;
            }
        }

        /// <summary>
        /// Scanned sets this when it is given a listener. It then stays set for later scans until
        /// another listener replaces it.
        /// </summary>
        public static System.Action<Attendee> ScanListener;


        #region Hearbeat & Sync
        /// <summary>
        /// Runs until the process ends: a heartbeat, then an events download, then a wait of
        /// HeartbeatInterval seconds. Download failures are swallowed. An exception from Heartbeat
        /// ends the loop, because nothing catches it here.
        /// </summary>
        public static async Task HeartbeatLoop()
        {
            while (true)
            {
                if (Sleeping == false)
                {
                    await UserManager.Heartbeat();

                    try
                    {
                        await DataContext.DownloadEvents();
                    }
                    catch { }
                }

                await Task.Delay(TimeSpan.FromSeconds(Constants.HeartbeatInterval));
            }
        }

        /// <summary>
        /// The wait comes first, so the first sync happens one SyncInterval after launch. Syncing
        /// runs only while awake, in an active session, with OfflineMode disabled. Each sync is
        /// followed by a status bar refresh.
        /// </summary>
        public static async Task SyncLoop()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(Constants.SyncInterval));

                App.Logger.Verbose("Sleeping: " + Sleeping.ToString() + ", IsActiveSession: " + IsActiveSession.ToString() + ", OfflineMode: " + Settings.IsEnabled("OfflineMode").ToString(), "SyncLoop");

                if (!Sleeping && IsActiveSession == true && !Settings.IsEnabled("OfflineMode"))
                {
                    await DataContext.SyncData();

                    await UpdateStatusBar();
                }
            }
        }

        /// <summary>
        /// Checks first and waits afterwards, so messages are polled right after launch. It uses
        /// the same awake, session and offline conditions as SyncLoop. Errors are logged and the
        /// loop continues.
        /// </summary>
        public static async Task MessageCheckLoop()
        {
            while (true)
            {
                if (!Sleeping && IsActiveSession == true && !Settings.IsEnabled("OfflineMode"))
                {
                    try
                    {
                        await ProcessMessages();
                    } catch (Exception ex)
                    {
                        App.Logger.Error(ex, "MessageCheckLoop");
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(Constants.MessageCheckInterval));
            }
        }

        /// <summary>
        /// Makes three passes over one fetched list. The first pass applies every command on each
        /// poll. The second pass shows notifications for unreceived messages and marks them
        /// received. The third pass marks unviewed control messages as viewed.
        /// </summary>
        public static async Task ProcessMessages()
        {
            App.Logger.Verbose("Processing messages", "ProcessMessages");
            var messages = await DataContext.GetMessages();

            //Process control messages first
            foreach (Message msg in messages)
            {
                App.Logger.Verbose("Processing: " + msg.Content, "ProcessMessages");

                string command = string.Empty;
                string param = string.Empty;

                // The command is the text before the first space. The param is the content with
                // every occurrence of the command removed, then trimmed. For example,
                // "control_filter VIP" gives command "control_filter" and param "VIP". Content
                // without a space becomes the whole command with an empty param.
                if (msg.Content.Contains(" "))
                {
                    command = msg.Content.Substring(0, msg.Content.IndexOf(' '));
                    param = msg.Content.Replace(command, "").Trim();
                } else
                {
                    command = msg.Content;
                }

                switch (command)
                {
                    case "control_block": //Blocks the app from use, text should be the content
                        // Navigation has to happen on the UI thread. On iOS the Blocked page is
                        // pushed onto NavPage, and on other platforms it replaces MainPage. An
                        // empty param falls back to the translated "disabled" text.
                        Device.BeginInvokeOnMainThread(async () => {
                            // Every poll returns the same message again, so a Blocked page already
                            // shown stays as it is.
                            if (msg.IsEnabled && !(Current.MainPage is Blocked) && !(NavPage?.Navigation.NavigationStack.LastOrDefault() is Blocked))
                            {
                                if (string.IsNullOrWhiteSpace(param))
                                    param = Tr["Fennorix_App_AppDisabled"];

                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    await NavPage.PushAsync(new Blocked(param), false);
                                }
                                else {
                                    Current.MainPage = new Blocked(param);
                                }
                            }
                        });
                        break;
                    case "control_filter":
                        // Tags are matched by exact name, and DataContext.CurrentEvent must be
                        // non-null. When no tag matches, continue skips straight to the next
                        // message.
                        var tag = DataContext.CurrentEvent.TagsList.FirstOrDefault(x => x.Name == param);

                        if (tag == null)
                            continue;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The enabled flag of the message becomes the tag's selection state,
                            // so a disabled message deselects the tag.
                            tag.IsSelected = msg.IsEnabled;
                        }
                        );
                        break;
                    case "control_signout":
                        // Passes true to Signout, which skips the pending-sync warning, the
                        // permission check and all prompts.
                        Device.BeginInvokeOnMainThread(async() =>
                        {
                            if (msg.IsEnabled)
                                await Signout(true);
                        });
                        break;
                    case "control_setting":
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The param is the setting name and the enabled flag is its new value.
                            Settings.Update(param, msg.IsEnabled);
                        });
                        break;
                    // Content that is an empty string yields an empty command and is handled the
                    // same way as restrict_scanneronly.
                    case "":
                    case "restrict_scanneronly":

                        Device.BeginInvokeOnMainThread(async () => {

                            if (msg.IsEnabled)
                            {
                                if (scannerOnlyMode) return;

                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    // On iOS, Scan is pushed on top of the existing stack, and
                                    // disabling scan-only mode later pops it off again.
                                    await NavPage.PushAsync(new Scan(), false);
                                }
                                else {
                                    // On other platforms, a new navigation page with Scan as its
                                    // root replaces MainPage, so there is no earlier page to go
                                    // back to.
                                    UnanimatedNavigationPage navPage = new UnanimatedNavigationPage();
                                    await navPage.PushAsync(new Scan());
                                    Application.Current.MainPage = navPage;

                                }

                                scannerOnlyMode = true;
                            } else
                            {
                                if (!scannerOnlyMode) return;

                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    if (NavPage.Navigation.NavigationStack.Count > 0)
                                        await NavPage.PopAsync(false);
                                }
                                else {
                                    // Leaving scan-only mode on these platforms rebuilds the menu
                                    // as the root of a new navigation page. The status bar is then
                                    // refreshed because the new page has its own bar.
                                    UnanimatedNavigationPage navPage = new UnanimatedNavigationPage();
                                    await navPage.PushAsync(new Pages.Menu(false));
                                    Application.Current.MainPage = navPage;
                                }

                                scannerOnlyMode = false;
                                await UpdateStatusBar();
                            }
                        });
                        break;
                }
            }

            //Process notification messages
            foreach (Message msg in messages.Where(x => !x.Received))
            {
                msg.Received = true;

                if (msg.Type == "notification")
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The toast stays up for 60 seconds, and one beep plays for each
                        // notification message.
                        await DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Info, "Tap to close", msg.Content, TimeSpan.FromSeconds(60));
                    });
                    AudioPlayer.PlayBeep();
                }

                try
                {
                    DataContext.UpdateMessage(msg);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ProcessMessages");
                }
            }

            //Process admin messages
            foreach (Message msg in messages.OrderByDescending(x => x.Viewed))
            {
                switch (msg.Type)
                {
                    case "control":
                        if (!msg.Viewed)
                            ProcessControlMessage(msg);
                        break;
                    case "admin":
                        break;
                }
            }
        }

        /// <summary>
        /// Only marks the message Viewed and saves it with logging. The command itself was already
        /// applied in the first pass of ProcessMessages. Failures are logged and swallowed.
        /// </summary>
        public static void ProcessControlMessage(Message msg)
        {
            try {
                msg.Viewed = true;
                Logger.Verbose("Control message " + msg.Content + " received " + msg.Received.ToString(), "ProcessControlMessage");
                Logger.Verbose("Processing control message " + msg.Content, "ProcessControlMessage");
                DataContext.UpdateMessage(msg);
            } catch (Exception ex)
            {
                Logger.Error(ex, "ProcessControlMessage");
            }
        }

        #endregion

        /// <summary>
        /// Converts Branding to a hex colour and builds an SVG colour mapping that turns black into
        /// the brand colour at full alpha. For example, "#1A2B3C" becomes "000000=FF1A2B3C". The
        /// NightMode flag read from file then selects the dark or light theme.
        /// </summary>
        public void SetTheming()
        {
            var color = Helpers.HexConverter(Branding);

            BrandColor = color;
            BrandColorMapping = $"000000=FF{color.Replace("#", "")}";

            // A new setter is added to ColorMappingProperty each time this runs.
            ColorMappingProperty.Setters.Add(new Setter() { Value = BrandColorMapping, Property = SvgImage.ColorMappingProperty });

            var isLight = !Settings.IsEnabledFromFile("NightMode");

            SetTheme(isLight);
        }

        /// <summary>
        /// Creates the theme with reflection and copies each of its resources into the application
        /// resources. An existing key is removed first because Add throws on a duplicate key. The
        /// theme type needs a public parameterless constructor and must derive from VisualElement,
        /// because the cast result is dereferenced without a check.
        /// </summary>
        public void SetTheme(bool isLight = true)
        {
            Type type = null;

            if (isLight)
                type = typeof(LightTheme);
            else
                type = typeof(DarkTheme);

            var theme = Activator.CreateInstance(type) as VisualElement;
            foreach (var kvp in theme.Resources)
            {
                if (App.Current.Resources.ContainsKey(kvp.Key))
                    App.Current.Resources.Remove(kvp.Key);
                App.Current.Resources.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Raises BarcodeScanned with a null sender. With no subscribers, nothing happens apart
        /// from storing the listener and logging.
        /// </summary>
        public static void Scanned(string barcode, Action<Attendee> listener = null)
        {
            if (listener != null)
                ScanListener = listener;

            Logger.Verbose("Barcode scanned (" + barcode + ")", "Scanned");
            if (BarcodeScanned != null)
                BarcodeScanned(null, barcode);
        }

        public static void NFCDetected(NdefRecordModel tag)
        {
            if (NFCScanned != null)
                NFCScanned(null, tag);
        }

        /// <summary>
        /// Stats are queried only when something is subscribed. The subscriber check runs again on
        /// the UI thread because sign-out may detach the handlers in between. A negative pending
        /// count is reported as 0. For example, -1 gives 0 and 3 gives 3.
        /// </summary>
        public static async Task UpdateStatusBar()
        {
            Logger.Verbose("Updating status bar", "UpdateStatusBar");

            if (SyncUpdated != null)
            {
                var stats = await DataContext.GetStats("", true);

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (SyncUpdated != null)
                    {
                        SyncUpdated(null, new SyncEventArgs
                        {
                            AdmittedAttendees = stats.TotalAdmitted,
                            TotalAttendees = stats.Total,
                            PendingOperations = DataContext.GetSyncsPending() > 0 ? DataContext.GetSyncsPending() : 0
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Runs until IsSimulationRunning is cleared. Every checkinInterval milliseconds it fetches
        /// a target attendee and processes it through one shared Scan page on the UI thread. The
        /// loop does not await that processing, so iterations can overlap.
        /// </summary>
        public static async Task Simulation(int checkinInterval)
        {
            IsSimulationRunning = true;

            Scan scan = new Scan();

            while (IsSimulationRunning)
            {
                await Task.Delay(checkinInterval);
                var attendee = await DataContext.GetSimulationAttendeeTarget();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await scan.ProcessAttendee(attendee);
                });
            }
        }

        /// <summary>
        /// Without override, the steps run in this order. First comes the pending-sync warning.
        /// Then the restrict_signout revocation is checked. A revocation with a Param demands that
        /// password, and one without a Param blocks sign-out. When nothing is revoked, the user
        /// must type yes. With override set, all of these steps are skipped.
        /// </summary>
        public static async Task Signout(bool overide = false)
        {
            if (DataContext.GetSyncsPending() > 0 && overide == false)
            {
                if (await IgnoreSyncWarning() == false)
                    return;
            }

            if (!overide)
            {
                if (await PermissionsManager.IsRevoked("restrict_signout", false, ""))
                {
                    var revocation = await PermissionsManager.GetRevocation("restrict_signout");

                    if (revocation != null)
                    {
                        if (!string.IsNullOrWhiteSpace(revocation.Param))
                        {
                            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
                            {
                                Title = Tr["Fennorix_General_Confirm"],
                                CancelText = Tr["Fennorix_General_Cancel"],
                                OkText = Tr["Fennorix_General_Continue"],
                                Message = Tr["Fennorix_App_SignoutPassword"]
                            });

                            if (!result.Ok)
                                return;

                            // The comparison is exact and case-sensitive, unlike the yes check
                            // below.
                            if (result.Text != revocation.Param)
                            {
                                await UserDialogs.Instance.AlertAsync(new AlertConfig
                                {
                                    Title = Tr["Fennorix_App_Incorrect"],
                                    OkText = Tr["Fennorix_General_OK"],
                                    Message = Tr["Fennorix_App_AdminPasswordNoMatch"]
                                });
                                return;
                            }

                            Logger.Verbose("User typed the sign-out password and signed out", "Signout");
                        } else
                        {
                            await UserDialogs.Instance.AlertAsync(new AlertConfig
                            {
                                Title = Tr["Fennorix_App_Disabled"],
                                OkText = Tr["Fennorix_General_OK"],
                                Message = Tr["Fennorix_App_NoSignout"]
                            });

                            Logger.Verbose("User tried to sign out but was blocked", "Signout");

                            return;
                        }
                    }

                }
                else
                {
                    var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
                    {
                        Title = Tr["Fennorix_General_Confirm"],
                        CancelText = Tr["Fennorix_General_Cancel"],
                        OkText = Tr["Fennorix_General_Continue"],
                        Message = Tr["Fennorix_App_TypeYes"]
                    });

                    // The input is lowercased before comparing, so "YES" and "Yes" are both
                    // accepted.
                    if (!result.Ok || result.Text.ToLower() != "yes")
                        return;

                    Logger.Verbose("User typed 'yes' and signed out", "Signout");

                }


            }

            // The handlers are detached before the lists are emptied. Emptying the lists first
            // would leave handlers attached with no record of them. Clearing IsActiveSession makes
            // the sync and message loops idle from their next pass.
            IsSignedOut = true;

            QueryExtensionHandler.UnsubscribeToProgressUpdate();
            UnsubscribeToSyncUpdate();
            UnsubscribeToBarcodeScanned();
            CleanupSubscriptionLists();

            IsActiveSession = false;
            DataContext.IsSyncing = false;

            Logger.Verbose("Signed out", "Signout");

            // The cached event data files are deleted so that the next user does not load them.
            FileServices.DeleteFile(Constants.EventDataPath);
            FileServices.DeleteFile(Constants.EventListDataPath);

            MobileServices.Signout();

            // The Signin page is set on the UI thread because Signout can be called from a
            // background loop.
            Device.BeginInvokeOnMainThread(() => {
                Application.Current.MainPage = new Signin();
            });
        }

        /// <summary>
        /// Returns true only when the user presses Sign out. The message includes the pending
        /// count, so 3 gives "You will lose 3 change(s)...". Both the warning and the decision are
        /// logged.
        /// </summary>
        public static async Task<bool> IgnoreSyncWarning()
        {
            int syncs = DataContext.GetSyncsPending();
            var result = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig
            {
                Title = Tr["Fennorix_App_OutstandingChanges"],
                CancelText = Tr["Fennorix_App_GoBack"],
                OkText = Tr["Fennorix_App_Signout"],
                Message = String.Format(Tr["Fennorix_App_LoseChanges"], syncs),
            });

            Logger.Verbose($"User notified of {syncs} outstanding change(s)", "IgnoreSyncWarning", true);

            if (!result)
                return false;

            Logger.Verbose($"User disregarded warning of {syncs} outstanding change(s)", "IgnoreSyncWarning", true);

            return true;
        }

        #endregion

        /// <summary>
        /// The steps must stay in this order. The SVG resource assembly is set before
        /// InitializeComponent. Translate runs with an empty dictionary, which leaves the English
        /// defaults. Services are resolved before LoggingServices.Init uses one of them. Settings
        /// exists before SetTheming reads from it.
        /// </summary>
        public App()
        {
            Config.ResourceAssembly = typeof(App).GetTypeInfo().Assembly;

            InitializeComponent();

            Translations = new Dictionary<string, string>();
            Translate(Translations);

            AppNotification = new AppNotification();

            DataContext = new DataContext();
            UserManager = new UserManager();
            PermissionsManager = new PermissionsManager();
            Logger = new Logger();
            AudioPlayer = DependencyService.Get<IAudioPlayer>();
            UtilitiesService = DependencyService.Get<IUtilitiesService>();
            FileServices = DependencyService.Get<IFileServices>();
            LoggingServices = DependencyService.Get<ICloudLogging>();
            MobileServices = DependencyService.Get<IMobileServices>();
            AppStoreService = DependencyService.Get<IAppStoreService>();
            NativeHelper = DependencyService.Get<INativeHelper>();
            PhoneService = DependencyService.Get<ITelephonyService>();
            try
            {
                NFCHelper = DependencyService.Get<INFCHelper>();
            } catch { }

            LoggingServices.Init(Constants.LogToken);

            Settings = new Settings();

            //Apply branding
            SetTheming();

            // Records in a status file that the app has launched.
            FileServices.SaveText(Constants.AppStatusPath, "IsLaunched");

            //Object init
            ScanningPage = new Pages.Slides.Scanning();
            GuestListsPage = new Pages.Slides.GuestLists();
            TeamMembersPage = new Pages.Slides.TeamMembers();
            WelcomeToFennorixPage = new Pages.Slides.WelcomeToFennorix();
            Statistics = new Pages.Slides.Statistics();

            SignupPage = new Pages.Slides.Signup();

            // NavPage is made the main page first, so the start screen can be pushed onto it. The
            // Signin paths replace it.
            NavPage = new UnanimatedNavigationPage();

            //Start app
            MainPage = NavPage;

            Settings.Load();

            var version = string.Empty;

            // Non-stock builds go straight to Signin. Stock builds on Android take the major OS
            // version: "6.0.1" becomes 6, which is below 7, so Signin is shown. "8.1" becomes 8,
            // which shows the signup slide unless DontShowStartScreen is set. Other platforms
            // leave version empty and follow the same start-screen rule. A failure to parse the
            // version falls into the catch, which applies that rule as well.
            if (Constants.IsStockApp == false)
            {
                MainPage = new Signin();
            }
            else
            {
                try
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        version = NativeHelper.GetOsVersion();
                    }

                    if (version != string.Empty)
                    {
                        if (version.Contains("."))
                        {
                            version = version.Substring(0, version.IndexOf("."));
                        }

                        if (Convert.ToDouble(version) < 7)
                        {
                            MainPage = new Signin();
                        }
                        else
                        {
                            //Should go to signup now
                            if (Settings.IsEnabled("DontShowStartScreen") == false)
                            {
                                // PushAsync is not awaited, because a constructor cannot await.
                                NavPage.PushAsync(SignupPage);
                            }
                            else
                            {
                                MainPage = new Signin();
                            }
                        }
                    }
                    else
                    {
                        //Should go to signup now
                        if (Settings.IsEnabled("DontShowStartScreen") == false)
                        {
                            NavPage.PushAsync(SignupPage);
                        }
                        else
                        {
                            MainPage = new Signin();
                        }
                    }
                }
                catch (Exception)
                {
                    //Should go to signup now
                    if (Settings.IsEnabled("DontShowStartScreen") == false)
                    {
                        NavPage.PushAsync(SignupPage);
                    }
                    else
                    {
                        MainPage = new Signin();
                    }
                }
            }

            // Each loop runs on the thread pool and is never awaited, so it lives as long as the
            // process.
            Task.Run(async () => {
                Logger.Verbose("Initializing sync loop", ".ctor");
                await SyncLoop();
            });

            Task.Run(async () =>
            {
                Logger.Verbose("Initializing heartbeat loop", ".ctor");
                await HeartbeatLoop();
            });

            Task.Run(async () =>
            {
                Logger.Verbose("Initializing message check loop", ".ctor");
                await MessageCheckLoop();
            });
        }

        /// <summary>
        /// Fetches the location data and takes the name of its first language, falling back to
        /// English on any failure. It then downloads that locale, using the enterprise prefix with
        /// its slashes removed as the pin. Each translation is unescaped, so a backslash-n sequence
        /// becomes a newline. A failed request or duplicate keys leave an empty dictionary. Tr is
        /// only updated when a caller later passes Translations to Translate.
        /// </summary>
        public async Task InitializeTranslations()
        {
            var responseString = String.Empty;

            try {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    responseString = await client.GetStringAsync(Constants.IPLocationAddress);
                }
            } catch (Exception ex) {
                // After a failed request, responseString stays empty. Deserializing it yields no
                // object, so the language lookup below throws and falls back to English.
                Translations = new Dictionary<string, string>();
            }

            var language = "English";

            try {
                language = JsonConvert.DeserializeObject<IPData>(responseString).Languages[0].Name;
            } catch (Exception ex) {
                language = "English";
            }

            try {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    string url = $"{Constants.ServiceAddress}/api/locale/{language}?pin={Constants.EnterprisePrefixFixed.Replace("/", "")}";
                    responseString = await client.GetStringAsync(url);
                }

                Translations = JsonConvert.DeserializeObject<List<Localization>>(responseString)
                                    .ToDictionary(x => x.Key, x => Regex.Unescape(x.Translation));
            } catch (Exception ex) {
                Translations = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// OnStart, OnSleep and OnResume only toggle Sleeping, which every background loop reads.
        /// </summary>
        protected override void OnStart()
        {
            Logger.Verbose("[Starting]", "OnStart");
            Sleeping = false;
        }

        protected override void OnSleep()
        {
            Logger.Verbose("[Sleeping]", "OnSleep");
            Sleeping = true;
        }

        protected override void OnResume()
        {
            Logger.Verbose("[Resuming]", "OnResume");
            Sleeping = false;
        }
    }
}
