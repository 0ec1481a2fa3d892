/*
 * Lets the user pick an event from App.Events and start its download. Switching away from the
 * current event needs confirmation, and a second warning appears when syncs are pending.
 * DownloadConfirm makes the chosen event current, subscribes this page to progress and completion
 * notifications, shows the progress controls, and then invokes the constructor's callback.
 * AppProgressUpdated turns the stored attendee count into a fraction of the event's TotalData.
 * AppDataContextDownloadCompleted unsubscribes, resets the controls on the main thread and closes
 * the modal page. CancelClicked cancels the download and restores the event that was current
 * before the selection.
 */
using System;
using System.Collections.Generic;
using Acr.DeviceInfo;
using Microsoft.WindowsAzure.MobileServices;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages {

    public partial class EventListing : ContentPage, ITranslatable {

        private IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations) {
            Tr = new Dictionary<string, string>();
            Tr.Add("Fennorix_EventListing_SwitchEventWarning", "You have {0} syncs pending.\nAre you sure you want to switch events?");
            Tr.Add("Fennorix_EventListing_SwitchEventMessage", "Are you sure you want to switch events?");
            Tr.Add("Fennorix_General_Confirm", "Confirm");
            Tr.Add("Fennorix_General_Continue", "Continue");
            Tr.Add("Fennorix_General_Info", "Info");
            Tr.Add("Fennorix_General_Cancel", "Cancel");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_EventListing_SameEvent", "You are already signed into this event");
            Tr.Add("Fennorix_Signin_DownloadComplete", "Download Complete. Initializing. Please wait...");
            Tr.Add("Fennorix_Signin_DownloadingXofX", "Downloading ({0}/{1}) {2}%");
            Tr.Add("Fennorix_Signin_PreparingDownload", "Preparing to download event, please wait...");
            Tr.Add("Fennorix_Signin_Network", "Network");
            Tr.Add("Fennorix_Signin_CheckConnection", "Either your session has expired or you're having network issues, please check your connection");

            TranslatableServices.Translate(this, Tr, translations);
        }

        private Action callback;

        private double CurrentProgress;
        public EventListing(Action callback) {

            InitializeComponent();

            if (App.IsiPhoneX) {
                eventListHeader.Padding = new Thickness(20, 50, 20, 20);
            }

            Translate(App.Translations);
            this.callback = callback;
        }

        public void Initialize() {
            // The app counts as signed out while this listing is shown. Handle_Clicked and the
            // completion handler set the flag back to false.
            App.IsSignedOut = true;

            // When App.Events is null or empty, the list keeps its previous ItemsSource.
            if (App.Events != null && App.Events.Count > 0) {
                eventsList.ItemsSource = App.Events;
            }
        }

        async void Handle_Clicked(object sender, EventArgs e) {
            App.IsSignedOut = false;

            // The page is popped only when it is shown modally.
            if (Navigation.ModalStack.Count > 0) {
                await Navigation.PopModalAsync();
            }
        }

        public bool FirstTime { get; set; }

        /// <summary>
        /// Holds the event that was current when the latest row was tapped, so CancelClicked can
        /// put it back. It is null if no event was current.
        /// </summary>
        public Event previousEvent { get; set; }

        async void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e) {

            previousEvent = App.DataContext.CurrentEvent;
            //if this is the first login we skip confirmation request
            // and go straight to download.
            Event selectedEvent = (eventsList.SelectedItem as Event);

            if (selectedEvent == null) {
                return;
            }
            // Clearing the selection raises ItemSelected again with null, which the check above
            // returns on. It also allows the same row to be picked again.
            eventsList.SelectedItem = null;

            // On first login, or after its download was cancelled, there is no current event to
            // compare with, so the switch prompts are skipped.
            if (FirstTime || App.DataContext.CurrentEvent == null) {
                await DownloadConfirm(selectedEvent);
                // FirstTime is cleared even when DownloadConfirm returned early at its
                // connectivity check.
                FirstTime = false;
            } else {
                // check if its the same event as the one already selected
                if (selectedEvent.Id == App.DataContext.CurrentEvent.Id) {
                    await DisplayAlert(Tr["Fennorix_General_Info"], Tr["Fennorix_EventListing_SameEvent"], Tr["Fennorix_General_OK"]);
                    eventsList.SelectedItem = null;
                    return;
                }

                // Ask if you want to change event
                if (await DisplayAlert(Tr["Fennorix_General_Confirm"], Tr["Fennorix_EventListing_SwitchEventMessage"], Tr["Fennorix_General_Continue"], Tr["Fennorix_General_Cancel"])) {

                    // check to see if you have any pending syncs
                    var pending = App.DataContext.GetSyncsPending();
                    // With 3 pending syncs, for example, the second prompt reads "You have 3 syncs
                    // pending." Declining either prompt leaves the current event unchanged.
                    if (pending > 0) {

                        // Confirm pending syncs being lost
                        if (await DisplayAlert(Tr["Fennorix_General_Confirm"], string.Format(Tr["Fennorix_EventListing_SwitchEventWarning"], pending), Tr["Fennorix_General_Continue"], Tr["Fennorix_General_Cancel"])) {
                            await DownloadConfirm(selectedEvent);
                        }

                    } else {

                        await DownloadConfirm(selectedEvent);
                    }
                }
            }
        }

        // Download event.
        async System.Threading.Tasks.Task DownloadConfirm(Event e) {
            // A download needs both connectivity and a signed-in username. Without them only the
            // alert is shown, and CurrentEvent and the list stay as they were.
            if (!DeviceInfo.Connectivity.IsInternetAvailable || string.IsNullOrWhiteSpace(App.UserManager.Username)) {
                await DisplayAlert(Tr["Fennorix_Signin_Network"], Tr["Fennorix_Signin_CheckConnection"], Tr["Fennorix_General_OK"]);
                return;
            }

            // The event becomes current before the download starts, so AppProgressUpdated reads
            // this event's TotalData.
            App.DataContext.CurrentEvent = e;

            eventsList.IsEnabled = false;

            QueryExtensionHandler.SubscribeToProgressUpdate(this);

            // Removing before adding keeps exactly one subscription when DownloadConfirm runs more
            // than once, so the completion handler cannot fire twice.
            EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
            EventRaiser.DownloadCompleted += AppDataContextDownloadCompleted;
            progressBar.IsVisible = true;
            busyIndicator.IsVisible = true;
            btnCancel.IsVisible = true;
            eventsList.Opacity = .40;
            progressBar.Progress = 0;

            // The progress is reset so that a value left over from an earlier download is not
            // shown.
            CurrentProgress = 0;

            // The callback runs last, after the page is already showing its downloading state.
            callback();
        }


        void AppDataContextDownloadCompleted(object sender, EventArgs e) {

            App.IsSignedOut = false;
            App.DownloadComplete = true;
            App.Logger.Verbose("Finished download", "AppDataContextDownloadCompleted");
            if (App.IsSignedOut) {
                App.Logger.Verbose("Ignoring finished download event, already signed out", "AppDataContextDownloadCompleted");
                return;
            }

            // The handler detaches itself here. A later download reaches it only after
            // DownloadConfirm subscribes again.
            EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;

            QueryExtensionHandler.UnsubscribeToProgressUpdate();
            App.Logger.Verbose("Download complete", "AppDataContextDownloadCompleted");

            // here we hide it. 
            Device.BeginInvokeOnMainThread(async () => {
                // Control changes are made inside BeginInvokeOnMainThread, so they run on the UI
                // thread whatever thread raised the completion.
                busyIndicator.IsVisible = false;
                progressBar.IsVisible = false;
                btnCancel.IsVisible = false;
                // The busy text is put back to the preparing message, so the next download starts
                // with it.
                busyIndicator.BusyText = Tr["Fennorix_Signin_PreparingDownload"];
                App.GuestListShouldUpdate = true;
                eventsList.IsEnabled = true;
                eventsList.Opacity = 1;
                App.UpdateStatusBar();

                // Only a modally shown listing is closed and followed by the menu reset.
                if (Navigation.ModalStack.Count > 0) {
                    await Navigation.PopModalAsync();

                    // this resets the menu not the eventlisting popup
                    App.Menu.CurrentPage = App.Menu.Children[0];
                }
            });
        }

        public void AppProgressUpdated(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(async () => {
                // Nothing is updated when there is no current event, as after a cancel that
                // restored a null previous event.
                if (App.DataContext.CurrentEvent == null) {
                    return;
                }

                // The attendee count stored so far serves as the download count, so progress
                // follows rows saved rather than bytes received.
                App.Downloaded = await App.DataContext.GetAttendeesCountAsync();
                var downloaded = App.Downloaded;
                var total = Convert.ToDouble(App.DataContext.CurrentEvent.TotalData);
                // With 250 of 1000 attendees, progress is 0.25, the text shows 25 and the bar is
                // set to 0.25. If TotalData is 0, the double division gives Infinity, or NaN when
                // nothing is stored yet.
                var progress = downloaded / total;
                var progressToDisplay = Math.Round(progress * 100, 0);
                // The completion text follows the fetched attendee count.
                if (downloaded >= App.DataContext.CurrentEvent.TotalData) {
                    busyIndicator.BusyText = string.Format(Tr["Fennorix_Signin_DownloadComplete"]);
                } else {
                    busyIndicator.BusyText = string.Format(Tr["Fennorix_Signin_DownloadingXofX"], downloaded, total, progressToDisplay);
                }
                App.Logger.Verbose("Downloading " + downloaded.ToString(), "AppProgressUpdated");
                CurrentProgress = progress;
                progressBar.Progress = CurrentProgress;
            });
        }

        /// <summary>
        /// Cancels the running download, then restores and saves the event captured in
        /// Handle_ItemSelected. That event may be null.
        /// </summary>
        void CancelClicked(object sender, EventArgs e) {
            App.DataContext.CancelDownload();
            App.DataContext.CurrentEvent = previousEvent;
            App.DataContext.SaveEvent(previousEvent);
        }
    }
}
