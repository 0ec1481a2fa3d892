/*
 * Signs in with the given credentials, fetches the account's events and starts syncing the first
 * one. The main page is then replaced with a Menu once EventRaiser.DownloadCompleted fires.
 * StartDemo runs the sign-in and the event fetch off the UI thread. It alerts and pops the page
 * when sign-in fails or no events are found. DownloadEvent checks connectivity and then, on a
 * background thread, prepares the data context, sets the event and syncs. App.DownloadComplete and
 * App.IsSignedOut are state shared with the completion handler, which reads IsSignedOut to decide
 * whether to act.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.DeviceInfo;
using Acr.UserDialogs;
using Microsoft.WindowsAzure.MobileServices;
using Fennorix.Model.DataObjects;

namespace Fennorix.Pages.Slides
{
    public partial class Downloading : ContentPage
    {
        string password;
        string username;
        /// <summary>
        /// Handed to Menu when the download completes.
        /// </summary>
        bool guestList;

        public Downloading(string email, string password, bool guestList = false)
        {
            SetValue(NavigationPage.HasNavigationBarProperty, false);
            InitializeComponent ();

            username = email;
            this.password = password;
            this.guestList = guestList;

            // As Signin does, hands the app the event list that Switch event shows; a picked event is downloaded here.
            App.EventListPage = new EventListing(() => TaskUtilities.FireAndForgetSafeAsync(DownloadEvent(App.DataContext.CurrentEvent)));

            TaskUtilities.FireAndForgetSafeAsync(StartDemo());
        }

        private async Task StartDemo()
        {
            // Removing before adding keeps a single subscription even if StartDemo runs again on
            // this page.
            EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
            EventRaiser.DownloadCompleted += AppDataContextDownloadCompleted;
            // Reset here and set to true again only by the completion handler.
            App.DownloadComplete = false;
            // Captured by the background lambda and checked again afterwards, because returning
            // inside the lambda does not end StartDemo.
            bool signinSuccess = true;
            List <Event> events = new List <Event>();
            await Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000);
                    await App.UserManager.Signin (username, password);
                }
                catch (Exception ex)
                {
                    signinSuccess = false;
                    // The catch runs inside Task.Run, off the UI thread, so the alert and the pop
                    // are sent to the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Oops", ex.Message, "OK");
                        if (this.Navigation.NavigationStack.Count > 0)
                        {
                            await App.NavPage.PopAsync();
                        }
                    });
                }

                if (!signinSuccess)
                {
                    return;
                }

                events = await App.DataContext.DownloadEvents ();
            });

            if (!signinSuccess)
            {
                return;
            }

            // Runs only after a successful sign-in, so the logger is tagged with the signed-in
            // user.
            App.LoggingServices.AttachLoggerWithId (App.UserManager.Username);

            // An account with no events is told so and goes back.
            if (events.Count == 0)
            {
                await DisplayAlert("Oops", "No events found", "OK");
                if (this.Navigation.NavigationStack.Count > 0)
                {
                    await App.NavPage.PopAsync();
                }
                return;
            }
            // Only the first event is downloaded automatically; others are reached through the
            // event list set up in the constructor.
            await DownloadEvent (events.First());

        }

        private async Task DownloadEvent(Event evnt)
        {
            // Clears the stored "Location" setting before every event download, including ones
            // picked from the event list.
            App.Settings.SetValue("Location", null);
            if (!DeviceInfo.Connectivity.IsInternetAvailable)
            {
                await DisplayAlert("Network", "Please check your connection", "OK");
                if (this.Navigation.NavigationStack.Count > 0)
                {
                    await App.NavPage.PopAsync();
                }
                return;
            }
            App.Logger.Verbose ("Downloading event " + evnt.Title, "DownloadEvent");

            // Everything from setup through syncing runs off the UI thread.
            await Task.Run (async () =>
            {
                App.MobileServices.Init(false);

                App.DataContext.Login();

                await App.DataContext.SetCurrentEvent(evnt);
                try
                {
                    // Cleared before syncing so that the completion handler does not ignore this
                    // download.
                    App.IsSignedOut = false;
                    // Errors from SyncData are caught and not passed on; the page moves on only
                    // when DownloadCompleted fires.
                    await App.DataContext.SyncData();
                }
                catch (Exception)
                {
                }

            });
        }

        /// <summary>
        /// Records completion even when signed out. Only a still-signed-in session unsubscribes and
        /// switches the main page.
        /// </summary>
        private void AppDataContextDownloadCompleted(object sender, EventArgs e)
        {
            App.DownloadComplete = true;
            App.Logger.Verbose ("Finished download", "AppDataContextDownloadCompleted");

            if (App.IsSignedOut)
            {
                App.Logger.Verbose ("Ignoring finished download event, already signed out", "AppDataContextDownloadCompleted");
                return;
            }

            // Unsubscribes so that later download completions do not rebuild the main page from
            // this handler.
            EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;

            App.Logger.Verbose ("Download complete", "AppDataContextDownloadCompleted");

            Device.BeginInvokeOnMainThread (async () => {
                // Replacing MainPage with a new navigation page drops the sign-in slides from the
                // stack, so they cannot be navigated back to.
                UnanimatedNavigationPage navPage = new UnanimatedNavigationPage ();
                await navPage.PushAsync (new Menu(guestList));

                App.Logger.Verbose ("Setting main page", "AppDataContextDownloadCompleted");
                Application.Current.MainPage = navPage;
                App.IsActiveSession = true;
                await App.UpdateStatusBar();
            });
        }
    }
}
