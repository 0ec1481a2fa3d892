/*
 * Settings screen that lists the stored, non-hidden settings by rank, saves each switch toggle to
 * App.Settings and shows a setting's description when its row is tapped. Toolbar items and buttons
 * open help, a developer console, tagging mode, a public Wi-Fi login browser, the app update
 * target and the event switcher, or sign the user out. Each appearance shows the signed-in user,
 * clears the firstTime flag that blocks setting writes, and hides the list while restrict_settings
 * is revoked.
 */
using System;
using System.Threading.Tasks;
using Acr.DeviceInfo;
using Acr.UserDialogs;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json.Linq;
using Fennorix.Pages.MenuPages;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Setting = Fennorix.Model.DataObjects.Setting;
using System.Linq;
using System.Collections.Generic;
using Fennorix.Controls;
using Xamarin.Forms;

namespace Fennorix.Pages
{
    public partial class More : IconContentPage, ITranslatable
    {
        /// <summary>
        /// Label table keyed by resource name, rebuilt on every Translate call; the constructor,
        /// alerts and AppearingAsync all read it, so Translate must run first.
        /// </summary>
        IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>();

            Tr.Add("Fennorix_More_AddTagOnScan", "Add tags when guests are scanned");
            Tr.Add("Fennorix_More_PublicWifi", "Public Wifi");
            Tr.Add("Fennorix_More_Info", "Info");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_General_Help", "Help");
            Tr.Add("Fennorix_More_Console", "Console");
            Tr.Add("Fennorix_General_Close", "Sign out");
            Tr.Add("Fennorix_More_SessionExpired", "Session expired(Sign back in)");
            Tr.Add("Fennorix_More_SettingsRestricted", "This device has been restricted from changing settings");
            Tr.Add("Fennorix_More_Restart", "Info");
            Tr.Add("Fennorix_More_EnterWifiPage", "Enter public WIFI login page");
            Tr.Add("Fennorix_More_LeaveAsText", "Leave as fennorix to attempt to auto find it");
            Tr.Add("Fennorix_More_Blocked", "Blocked");
            Tr.Add("Fennorix_More_PageIsBlocked", "This page is blocked");
            Tr.Add("Fennorix_More_ChangeEvents", "Switch event");
            Tr.Add("Fennorix_More_SwitchingEvents", "Switch events\nPlease wait");

            this.Translate(Tr, translations);
        }

        void TagModeClicked(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new TaggingMode());
        }
        /// <summary>
        /// Stays true until the page first appears; until then SettingOn drops every Toggled event,
        /// so no setting is written.
        /// </summary>
        bool firstTime = true;
        public More()
        {
            InitializeComponent();

            // Must run before the toolbar items below, which read their labels from Tr.
            Translate(App.Translations);

            // Deferred query: hidden settings are dropped and the rest ordered by Rank, evaluated
            // whenever the list enumerates it.
            var items = from n in App.Settings.Current.Store
                        where !n.IsHidden
                        orderby n.Rank
                        select n;

            listSettings.ItemsSource = items;
            listSettings.ItemSelected += (sender, e) =>
            {
                // Resetting SelectedItem below raises this handler again with null, and this check
                // ends that second call; the reset lets the same row be tapped again.
                if (e.SelectedItem == null)
                    return;
                ((ListView)sender).SelectedItem = null;
                var setting = (e.SelectedItem as Setting);
                DisplayAlert(Tr["Fennorix_More_Info"], setting.Description, Tr["Fennorix_General_OK"]);
            };

            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () =>
            { //help
                App.LaunchHelp();
            }));
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_More_Console"], "", () =>
            { //Console
                this.Navigation.PushAsync(new DeveloperConsole());
            }));
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Close"], "", () =>
            {
                TaskUtilities.FireAndForgetSafeAsync(App.Signout(false));
            }));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            TaskUtilities.FireAndForgetSafeAsync(AppearingAsync());
        }

        private async Task AppearingAsync()
        {
            // Falls back to the session-expired label when the username is null, empty or
            // whitespace.
            whoAmI.Text = string.IsNullOrWhiteSpace(App.UserManager.Username) ? Tr["Fennorix_More_SessionExpired"] : App.UserManager.Username;

            // Cleared on appearance so later toggles reach App.Settings.
            firstTime = false;
            // A revoked restrict_settings hides the list; otherwise it is shown again, so a
            // restored permission takes effect on the next appearance.
            if (await App.PermissionsManager.IsRevoked("restrict_settings", true, Tr["Fennorix_More_SettingsRestricted"]))
            {
                listSettings.IsVisible = false;
                return;
            }
            else
            {
                listSettings.IsVisible = true;
            }
        }

        void SettingOnChanged(object sender, ToggledEventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(SettingOn(sender, e));
        }

        async Task SettingOn(object sender, ToggledEventArgs e)
        {
            if (firstTime) // someone clicked me before I had fully loaded
                return;

            // The switch's BindingContext is its Setting row; the new value is stored under that
            // setting's Name.
            var setting = (sender as Xamarin.Forms.Switch).BindingContext as Setting;
            App.Settings.Update(setting.Name, e.Value);
            // Settings flagged UpdateGuestList mark the guest list for refresh through the shared
            // App flag.
            if (setting.UpdateGuestList)
                App.GuestListShouldUpdate = true;

            if (!string.IsNullOrWhiteSpace(setting.MessageOnChanged))
            {
                await UserDialogs.Instance.AlertAsync(new AlertConfig()
                {
                    Title = Tr["Fennorix_More_Restart"],
                    OkText = Tr["Fennorix_General_OK"],
                    Message = setting.MessageOnChanged
                });
            }
        }


        void PublicWifiLogin_Clicked(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(PublicWifi());
        }

        async Task PublicWifi()
        {
            // Matching is a case-insensitive substring test on the entered text, so any URL
            // containing one of these words, in any position, is refused.
            string[] blockList = new string[] { "google", "facebook", "twitter", "instagram", "pinterest" };

            var retVal = await UserDialogs.Instance.PromptAsync(new PromptConfig() { Title = Tr["Fennorix_More_EnterWifiPage"], Text = "http://www.wifi-portal.example", Message = Tr["Fennorix_More_LeaveAsText"], IsCancellable = true });
            
            // Cancelling the prompt does nothing; otherwise the text is checked against the block
            // list and, if no word matches, loaded as typed into a WebView on a newly pushed page.
            if (retVal.Ok)
            {
                foreach(string blockedWord in blockList)
                {
                    if (retVal.Text.ToLower().Contains(blockedWord))
                    {
                        await DisplayAlert(Tr["Fennorix_More_Blocked"], Tr["Fennorix_More_PageIsBlocked"], Tr["Fennorix_General_OK"]);
                        return;
                    }
                }
                var webView = new WebView()
                {
                    Source = retVal.Text
                };
                await this.Navigation.PushAsync(
                    new ContentPage()
                    {
                        Content = webView
                    }
                );
            }
        }

        public void UpdateApp_Clicked(object sender, EventArgs e)
        {
            // With no APKPath set the app store service is opened; otherwise the device opens the
            // APK URL.
            if(string.IsNullOrWhiteSpace(Constants.APKPath))
            {
                App.AppStoreService.Open();
            }
            else
            {
                Device.OpenUri(new Uri(Constants.APKPath));
            }
        }

        async void ChangeEvents(object sender, EventArgs e)
        {
            // Returns without navigating while restrict_switchevents is revoked; no message text
            // is supplied.
            if (await App.PermissionsManager.IsRevoked("restrict_switchevents", true, ""))
                return;

            // The shared event list page is reinitialised before each modal push because the same
            // instance is reused.
            App.EventListPage.Initialize();
            await this.Navigation.PushModalAsync(App.EventListPage);
        }

    }
}
