/*
 * Shows the current event's guest list and reloads it when the search bar text changes, a status
 * button is tapped, the list is pulled down, the page reappears or the filter and add-guest pages
 * call back. Each reload goes through PopulateList. It takes its query either from a one-shot
 * override set by a status button or from the search bar, runs the query on a worker thread
 * through App.DataContext, then toggles the list, status image, prompt, status label and busy
 * indicator. Typing triggers a reload only after a 500 ms pause, and that reload runs back on the
 * UI context captured in the constructor. Tapping a row loads the full guest record and opens a
 * single reused detail page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.DeviceInfo;
using Acr.UserDialogs;
using MR.Gestures;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;

namespace Fennorix.Pages
{
    public partial class Guestlist : IconContentPage, ITranslatable
    {
        /// <summary>
        /// Builds the default English strings keyed by translation key and hands them, with the
        /// supplied translations, to TranslatableServices; every key later read through Tr must
        /// appear in this table or the lookup throws.
        /// </summary>
        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>
            {
                {"Fennorix_GuestList_FiltersApplied", "This list has filters applied" },
                {"Fennorix_GuestList_Search", "Search for guest" },
                {"Fennorix_GuestList_SearchAbove", "Search for guests above" },
                {"Fennorix_General_PleaseWait", "Please wait…" },
                {"Fennorix_GuestList_Tallies", "Tallies"},
                {"Fennorix_GuestList_AddGuest", "Add guest"},
                {"Fennorix_GuestList_Trial", "TRIAL"},
                {"Fennorix_General_OK", "OK"},
                {"Fennorix_GuestList_TrialText", "You're using a TRIAL account. You can only have {0} guests on this device. To upgrade visit https://billing.example/plans"},
                {"Fennorix_GuestList_Filter", "Filter"},
                {"Fennorix_General_Help", "Help"},
                {"Fennorix_General_Close", "Sign out"},
                {"Fennorix_GuestList_CheckNetwork", "Please check your network connection"},
                {"Fennorix_GuestList_Deleted", "Deleted"},
                {"Fennorix_GuestList_SearchToRefresh", "This guest has been deleted.\nPull down or search to refresh list."},
                {"Fennorix_GuestList_Min2Characters", "Enter at least 2 characters" },
                {"Fennorix_GuestList_SearchAboveMoreResults", "Search above for more results" },
                {"Fennorix_GuestList_AdjustFilters", "Adjust your filters for more results" },
                {"Fennorix_GuestList_EnterShortCode", "Enter short code" },
                {"Fennorix_GuestList_NoGuestFound", "No guests found matching ‘{0}’" },
                {"Fennorix_GuestList_NoGuestsGeneric", "No guests found" },
                {"Fennorix_GuestList_Arrived", "Checked-in" },
                {"Fennorix_GuestList_NotArrived", "Outstanding" },
                {"Fennorix_GuestList_All", "All" }
            };

            TranslatableServices.Translate(this, Tr, translations);
        }

        /// <summary>
        /// Looked up by key throughout the page for every label, dialog and toolbar title.
        /// </summary>
        IDictionary<string, string> Tr { get; set; }

        /// <summary>
        /// Query used by the most recent PopulateList run; it is either the search bar text or a
        /// consumed override such as "::in".
        /// </summary>
        private string currentSearchText = null;

        /// <summary>
        /// One-shot query set by the status buttons; PopulateList reads it once and resets it to
        /// empty, so the next reload falls back to the search bar.
        /// </summary>
        private string searchTextOverride = null;

        /// <summary>
        /// Created once in the constructor and reused on every visit, so their state carries over
        /// between pushes.
        /// </summary>
        private Filter filterPage;
        private GuestDetail guestDetail;

        /// <summary>
        /// Lets the first OnAppearing load the list unconditionally; later appearances reload only
        /// when the app flags it.
        /// </summary>
        private bool firstTime = true;

        /// <summary>
        /// Re-read from settings on every PopulateList, so a change in settings takes effect on the
        /// next reload.
        /// </summary>
        private bool showAllGuests = false;

        /// <summary>
        /// Set only by the pull-to-refresh command, so an overlapping pull is dropped instead of
        /// starting a second load.
        /// </summary>
        bool isBusy;

        public Guestlist()
        {
            InitializeComponent();

            Translate(App.Translations);

            // Anonymous object exposing BrandColorMapping for the XAML bindings of this page.
            BindingContext = new {
                // ReSharper disable once RedundantNameQualifier
                BrandColorMapping = App.BrandColorMapping
            };

            // Both pages get PopulateList as a callback, so applying filters or adding a guest can
            // reload this list.
            filterPage = new Filter(PopulateList);
            guestDetail = new GuestDetail();

            if (Device.Idiom == TargetIdiom.Desktop)
            {
                listGuestList.RowHeight = 60;
            }

            // Read here so the field has a value before the first PopulateList, which reads it
            // again anyway.
            showAllGuests = App.Settings.IsEnabled("ShowAllGuests");

            ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_GuestList_Tallies"], "", async () =>
            {
                // The tallies are fetched by blocking on the async call, then passed to the pushed
                // Tallies page.
                var tallies = AsyncHelpers.RunSync(() => App.DataContext.GetTallies());
                await Navigation.PushAsync(new Tallies(tallies));
            }));

            ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_GuestList_AddGuest"], "", async () =>
            {
                // The limit check is skipped for non-trial accounts; for trial accounts trial ends
                // up true only when ReachedLimit reports the cap is reached.
                var trial = App.IsTrial;
                if (trial) { 
                    trial = await App.DataContext.ReachedLimit();
                }
                // A demo session at the limit skips the alert and goes on to the permission check.
                // If "restrict_addguest" is revoked, nothing is shown or opened.
                if (trial && !App.IsDemo) {
                    await UserDialogs.Instance.AlertAsync(new AlertConfig
                    {
                        Title = Tr["Fennorix_GuestList_Trial"],
                        OkText = Tr["Fennorix_General_OK"],
                        Message = String.Format(Tr["Fennorix_GuestList_TrialText"], App.TrialLimit)
                    });
                }
                else
                {
                    var isRevoked = await App.PermissionsManager.IsRevoked("restrict_addguest");
                    if (!isRevoked)
                    {
                        await Navigation.PushAsync(new AddGuest(PopulateList));    
                    }
                }
            }));

            ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_GuestList_Filter"], "", async () =>
            {
                // Pushes the filter page only while this page is alone on the stack, so a tap
                // while another page is open does nothing.
                if (Navigation.NavigationStack.Count == 1)
                {
                    await Navigation.PushAsync(filterPage);
                }
            }));

            // Pull-to-refresh handler. Every exit clears IsRefreshing and isBusy, through the
            // offline early return or the finally block, so the spinner stops and later pulls
            // work.
            listGuestList.RefreshCommand = new Command<object>(async (o) =>
            {
                App.Logger.Verbose("Pull to refresh started");
                if (isBusy)
                {
                    return;
                }
                isBusy = true;

                // Offline pulls stop here with an alert and never call PopulateList.
                if (!DeviceInfo.Connectivity.IsInternetAvailable)
                {
                    await UserDialogs.Instance.AlertAsync(new AlertConfig{Title = Tr["Fennorix_GuestList_CheckNetwork"], OkText = Tr["Fennorix_General_OK"]});
                    listGuestList.IsRefreshing = false;
                    isBusy = false;
                    return;
                }

                try {
                    await PopulateList();
                }
                catch(Exception ex) {
                    // A failed load is only logged; the list keeps whatever was shown before.
                    App.Logger.Verbose("Pull to refresh failed");
                    App.Logger.Error(ex);
                }
                finally {
                    listGuestList.IsRefreshing = false;
                    isBusy = false;
                }
            });

            // Turns search bar TextChanged events into an observable. Throttle passes on only the
            // last change after 500 ms without typing, so typing "smith" quickly gives one reload,
            // not five.
            Observable
                .FromEventPattern<EventHandler<TextChangedEventArgs>, TextChangedEventArgs>(
                    h => searchBar.TextChanged += h,
                    h => searchBar.TextChanged -= h)
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Scan(new { cts = new CancellationTokenSource(), val = default(System.Reactive.EventPattern<TextChangedEventArgs>) },
                    (previous, newObj) =>
                    {
                        // Each throttled change cancels the token source carried from the previous
                        // change and carries a fresh one forward.
                        previous.cts.Cancel();
                        return new { cts = new CancellationTokenSource(), val = newObj };
                    })
                .ObserveOn(SynchronizationContext.Current)
                .Subscribe(s =>
                {
                    // ObserveOn above routes this call to the UI context captured when the
                    // constructor ran. Throttle emits on a timer thread, and PopulateList sets
                    // control properties.
                    TaskUtilities.FireAndForgetSafeAsync(PopulateList());
                });
        }



        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs without awaiting so OnAppearing stays synchronous; failures go to TaskUtilities
            // rather than out of this method.
            TaskUtilities.FireAndForgetSafeAsync(AppearingAsync());
        }

        void ArrivedClicked(object sender, EventArgs e)
        {
            // A "::" short code; PopulateList reads it instead of the search bar text on the next
            // run only.
            searchTextOverride = "::in";

            TaskUtilities.FireAndForgetSafeAsync(PopulateList());
        }

        void NotArrivedClicked(object sender, EventArgs e)
        {
            searchTextOverride = "::out";
            TaskUtilities.FireAndForgetSafeAsync(PopulateList());
        }

        void AllClicked(object sender, EventArgs e)
        {
            // An empty override counts as none, so PopulateList reverts to the search bar text and
            // highlights the All button.
            searchTextOverride = "";

            TaskUtilities.FireAndForgetSafeAsync(PopulateList());
        }

        /// <summary>
        /// Always loads on first appearance. Afterwards it reloads only when
        /// App.GuestListShouldUpdate is set, and clears the flag first so one request gives one
        /// reload.
        /// </summary>
        async Task AppearingAsync()
        {
            if (firstTime)
            {
                firstTime = false;
                await PopulateList();
            }
            else
            {
                if (!App.GuestListShouldUpdate)
                {
                    return;
                }
                App.GuestListShouldUpdate = false;
                await PopulateList();
            }
        }

        public void HandleItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(AttendeeSelected(e));
        }

        async Task AttendeeSelected(SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null below raises ItemSelected again with a null item; this
            // return ignores that second event.
            if (e.SelectedItem == null)
            {
                return;
            }

            var selectedAttendee = (Attendee) e.SelectedItem;

            // The list row may be a partial record, so the full attendee is fetched by id. A null
            // result means the guest no longer exists, and the stale row is deselected.
            var fullAttendee = await App.DataContext.GetAttendeeById(selectedAttendee.Id);

            if(fullAttendee == null)
            {
                listGuestList.SelectedItem = null;
                await DisplayAlert(Tr["Fennorix_GuestList_Deleted"], Tr["Fennorix_GuestList_SearchToRefresh"], Tr["Fennorix_General_OK"]);
                return;
            }

            // Copies the full record onto the row object itself, so the list item and the detail
            // page share one updated attendee.
            selectedAttendee.AdditionalInfo = fullAttendee.AdditionalInfo;
            selectedAttendee.Admitted = fullAttendee.Admitted;
            selectedAttendee.AdmittedPlusOnes = fullAttendee.AdmittedPlusOnes;
            selectedAttendee.Barcode = fullAttendee.Barcode;
            selectedAttendee.BlockedDate = fullAttendee.BlockedDate;
            selectedAttendee.BlockedReason = fullAttendee.BlockedReason;
            selectedAttendee.Discharged = fullAttendee.Discharged;
            selectedAttendee.CreatedBy = fullAttendee.CreatedBy;
            selectedAttendee.Email = fullAttendee.Email;
            selectedAttendee.DateOfBirth = fullAttendee.DateOfBirth;
            selectedAttendee.EventId = fullAttendee.EventId;
            selectedAttendee.FirstAdmitted = fullAttendee.FirstAdmitted;
            selectedAttendee.FirstName = fullAttendee.FirstName;
            selectedAttendee.History = fullAttendee.History;
            selectedAttendee.Id = fullAttendee.Id;
            selectedAttendee.LastName = fullAttendee.LastName;
            selectedAttendee.Notifications = fullAttendee.Notifications;
            selectedAttendee.OtherNames = fullAttendee.OtherNames;
            selectedAttendee.PlusOnes = fullAttendee.PlusOnes;
            selectedAttendee.Tags = fullAttendee.Tags;
            selectedAttendee.ValidTo = fullAttendee.ValidTo;
            selectedAttendee.ValidFrom = fullAttendee.ValidFrom;
            selectedAttendee.IsGroup = fullAttendee.IsGroup;

            // The reused detail page is filled before it is pushed, and the row is deselected so
            // tapping it again raises ItemSelected.
            guestDetail.Initialize(selectedAttendee);
            listGuestList.SelectedItem = null;
            try
            {
                await Navigation.PushAsync(guestDetail, false);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Shows either a prompt, a status message or the result list. The query comes from the
        /// override when one is set, otherwise from the search bar; the visibility flags at the end
        /// of each path decide which view shows.
        /// </summary>
        public async Task PopulateList()
        {
            // With no override the All button is highlighted and the other two take the brand
            // colour. The button holding the fixed colour marks the active mode throughout this
            // method.
            if (string.IsNullOrWhiteSpace(searchTextOverride))
            {
                this.btnAll.BackgroundColor = Color.FromHex("#96151a");
                this.btnArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                this.btnNotArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                this.currentSearchText = searchBar.Text;
            }
            else
            {
                this.currentSearchText = this.searchTextOverride;
                // Consumes the override, so a later typing-triggered reload uses the search bar
                // again.
                this.searchTextOverride = String.Empty;
            }

            App.Logger.Verbose($"Populating guest list - {currentSearchText}");

            this.labelStatus.Text = "";

            // The busy indicator shows until one of the paths below finishes.
            labelStatus.IsVisible = false;
            busyIndicator.IsVisible = true;
            imageStatus.IsVisible = false;
            listGuestList.IsVisible = false;


            showAllGuests = App.Settings.IsEnabled("ShowAllGuests");
            // Without ShowAllGuests nothing loads until the query has at least two non-blank
            // characters. Empty text shows only the prompt; " a " trims to one character and shows
            // the minimum-length message.
            if (!showAllGuests)
            {
                this.listGuestList.IsVisible = false;
                this.statusView.IsVisible = true;
                if (string.IsNullOrWhiteSpace(currentSearchText))
                {
                    imageStatus.IsVisible = true;
                    this.labelStatus.Text = "";
                    this.labelPrompt.IsVisible = true;
                    this.labelStatus.IsVisible = false;
                    this.busyIndicator.IsVisible = false;
                    return;
                }
                if (currentSearchText.Trim().Length < 2)
                {
                    imageStatus.IsVisible = true;
                    this.labelStatus.Text = this.Tr["Fennorix_GuestList_Min2Characters"];
                    this.listGuestList.IsVisible = false;
                    this.labelPrompt.IsVisible = true;
                    this.labelStatus.IsVisible = true;
                    this.busyIndicator.IsVisible = false;
                    return;
                }
            }


            List<Attendee> attendees;

            // TagsList is read by every search and counted further down, so a missing list is
            // replaced by an empty one before it is read.
            if (App.DataContext.CurrentEvent.TagsList == null)
            {
                App.DataContext.CurrentEvent.TagsList = new List<Tag>();
            }

            // With ShowAllGuests on and an empty query, the whole list loads and the method
            // returns early. A non-empty query falls through to the normal search below.
            if (showAllGuests)
            {
                if (string.IsNullOrWhiteSpace(currentSearchText) || currentSearchText.Trim().Length < 1)
                {
                    attendees = new List<Attendee>();
                    attendees = await Task.Run(() => App.DataContext.GetAttendees(SearchFlags.All));
                    // A result of exactly MaxGuestListSize is taken to mean more guests exist, so
                    // a placeholder row whose first name holds the "search above" hint is
                    // appended.
                    if (attendees.Count == Constants.MaxGuestListSize)
                    {
                        attendees.Add(new Attendee { FirstName = Tr["Fennorix_GuestList_SearchAboveMoreResults"] });
                    }
                    if (attendees != null && attendees.Count > 0)
                    {
                        // http://stackoverflow.com/questions/13157244/using-the-listview-setting-itemssource-to-empty-arraylist-does-not-empty-the-lis
                        this.listGuestList.ItemsSource = null;
                        this.listGuestList.ItemsSource = attendees;
                        this.listGuestList.ScrollTo(attendees.FirstOrDefault(), ScrollToPosition.Start, false);
                    }
                    else
                    {
                        this.listGuestList.ItemsSource = null;
                    }
                    this.statusView.IsVisible = false;
                    this.listGuestList.IsVisible = true;
                    this.busyIndicator.IsVisible = false;

                    // Filters count as applied when fewer tags are selected than the event has.
                    // With no results the label suggests adjusting filters; otherwise it notes
                    // filters are active.
                    var tagsCount = App.DataContext.CurrentEvent.TagsList.Count(x => x.IsSelected);
                    if (tagsCount < App.DataContext.CurrentEvent.TagsList.Count)
                    {
                        lblFilterMessage.Text = attendees.Count == 0 ? Tr["Fennorix_GuestList_AdjustFilters"] : Tr["Fennorix_GuestList_FiltersApplied"];
                        lblFilterMessage.IsVisible = true;
                    } else
                    {
                        lblFilterMessage.IsVisible = false;
                    }
                    return;
                }
            }

            attendees = new List<Attendee>();
            // Queries starting "::" are short codes that pick a status search. "::in" gives
            // admitted guests, "::out" outstanding ones and "::exit" guests who left. Any other
            // code, including bare "::", matches no case and leaves the list empty.
            if (currentSearchText.StartsWith("::", StringComparison.Ordinal))
            {
                switch (currentSearchText.Substring(2))
                {
                    case "in":
                        attendees = await Task.Run(() => App.DataContext.GetAttendees(SearchFlags.Admitted));
                        this.btnArrived.BackgroundColor = Color.FromHex("#96151a");
                        this.btnNotArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                        this.btnAll.BackgroundColor = Color.FromHex(App.BrandColor);
                        break;
                    // Only this code leaves the button colours as set before the search.
                    case "exit":
                        attendees = await Task.Run(() => App.DataContext.GetAttendees(SearchFlags.Left));
                        break;
                    case "out":
                        attendees = await Task.Run(() => App.DataContext.GetAttendees(SearchFlags.Outstanding));
                        this.btnArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                        this.btnNotArrived.BackgroundColor = Color.FromHex("#96151a");
                        this.btnAll.BackgroundColor = Color.FromHex(App.BrandColor);
                        break;
                }
            }
            else
            {
                // A free-text search highlights All, the same as an empty override.
                this.btnAll.BackgroundColor = Color.FromHex("#96151a");
                this.btnArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                this.btnNotArrived.BackgroundColor = Color.FromHex(App.BrandColor);
                attendees = await Task.Run(() => App.DataContext.SearchGuestlist(currentSearchText));

                if (attendees.Count == Constants.MaxGuestListSize)
                {
                    attendees.Add(new Attendee { FirstName = Tr["Fennorix_GuestList_SearchAboveMoreResults"] });
                }

                // Optional searches of additional info and email append their matches to the name
                // results.
                if (App.Settings.IsEnabled("AdditionalInfoSearch"))
                {
                    var additionalInfo = await Task.Run(() => App.DataContext.SearchAdditionalInfo(currentSearchText));
                    attendees.AddRange(additionalInfo);
                }

                if (App.Settings.IsEnabled("EmailSearch"))
                {
                    var emails = await Task.Run(() => App.DataContext.SearchEmail(currentSearchText));
                    attendees.AddRange(emails);
                }

                // Removes guests matched by more than one search, using AttendeeEqualityComparer
                // to decide sameness.
                attendees = attendees.Distinct(new AttendeeEqualityComparer()).ToList();
            }

            // Same filter label rule as the show-all path, applied to the search results.
            var selectedTagsCount = App.DataContext.CurrentEvent.TagsList.Count(x => x.IsSelected);
            if (selectedTagsCount < App.DataContext.CurrentEvent.TagsList.Count)
            {
                lblFilterMessage.Text = attendees.Count == 0 ? Tr["Fennorix_GuestList_AdjustFilters"] : Tr["Fennorix_GuestList_FiltersApplied"];
                lblFilterMessage.IsVisible = true;
            }
            else
            {
                lblFilterMessage.IsVisible = false;
            }

            if (attendees.Count == 0)
            {
                statusView.IsVisible = true;
                imageStatus.IsVisible = true;
                labelPrompt.IsVisible = true;
                labelStatus.IsVisible = true;                    

                // With no results, the message depends on the query. Bare "::" asks for a short
                // code, "::in" and "::out" get the generic message, and anything else names the
                // query, for example "No guests found matching ‘xyz’".
                if (currentSearchText == "::")
                {
                    this.labelStatus.Text = Tr["Fennorix_GuestList_EnterShortCode"];
                }
                else if (currentSearchText == "::in" || currentSearchText == "::out")
                {
                    this.labelStatus.Text = String.Format(Tr["Fennorix_GuestList_NoGuestsGeneric"], currentSearchText);
                }
                else
                {
                    this.labelStatus.Text = String.Format(Tr["Fennorix_GuestList_NoGuestFound"], currentSearchText);
                }


                this.listGuestList.IsVisible = false;
            }
            else
            {
                this.statusView.IsVisible = false;
                this.listGuestList.ItemsSource = null;
                // Binds a copy of the results, so later changes to attendees do not reach the
                // list's source.
                this.listGuestList.ItemsSource = new List<Attendee>(attendees);
                this.listGuestList.IsVisible = true;
                this.labelStatus.IsVisible = false;
                this.labelPrompt.IsVisible = false;
                // Scrolls back to the first row so a new result set does not open at the previous
                // scroll position.
                this.listGuestList.ScrollTo(attendees.FirstOrDefault(), ScrollToPosition.Start, false);
            }

            this.busyIndicator.IsVisible = false;
        }

        private void Handle_LongPressed(object sender, LongPressEventArgs e)
        {

        }
    }
}
