/*
 * Turns ticket scans into attendee check-ins, check-outs or new attendees, and shows each result
 * on this page. Codes come from the camera page, the App barcode callback, NFC tags, and the
 * manual barcode and name searches. All of them end in ProcessAttendee and CheckinGuest, except in
 * ManifestMode, where DoManifestMode builds a new attendee from JSON. The fields foundBarcode and
 * lastScannedAttendee carry the latest code and attendee between these steps and the tap handlers.
 * OnAppearing attaches the NFC handler and OnDisappearing removes it. Translate must fill Tr
 * before any label lookup.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using Fennorix.Model.DataObjects;
using Fennorix.Pages.MenuPages;
using Fennorix.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages
{

    public partial class Scan : IconContentPage, Controls.ITranslatable
    {
        /// <summary>
        /// SVG resource names assigned to imageStatus.Svg for each outcome. _default is put back
        /// once the page is ready for the next scan.
        /// </summary>
        string success = "res:images.tick";
        string fail = "res:images.fail";
        string question = "res:images.questionmark";
        string _default = "res:images.barcode";
        string warning = "res:images.warning";
        /// <summary>
        /// Hex colours for scanBackColor. The success colour is used on check-in, and the fail
        /// colour on rejections and misses.
        /// </summary>
        string successColor = "#0054925b";
        string failColor = "#00d04444";
        /// <summary>
        /// Set at the start of CheckinGuest, before any check, so it also holds attendees whose
        /// scan was rejected. It stays null until the first attendee is found, and until then
        /// tapping the scan window does nothing.
        /// </summary>
        Attendee lastScannedAttendee;
        /// <summary>
        /// The code most recently looked up. ProcessAttendee uses it for the test-code check and
        /// for the "no match" message. FindBarcodeIfList and FindAttendeeWithBarcode set it. The
        /// id-based path in FindAttendeeWithoutBarcode leaves it unchanged, so a name search keeps
        /// the earlier value.
        /// </summary>
        string foundBarcode = string.Empty;
        /// <summary>
        /// One detail page is created with this page and reused. It is re-initialized with the
        /// current attendee on each tap, not rebuilt.
        /// </summary>
        GuestDetail guestDetail = new GuestDetail();
        string lastCode = string.Empty;

        /// <summary>
        /// Resource key to display text. It holds the English defaults below and is then passed to
        /// TranslatableServices together with the app's translations.
        /// </summary>
        System.Collections.Generic.IDictionary<string, string> Tr { get; set; }

        public void Translate(System.Collections.Generic.IDictionary<string, string> translations)
        {
            // A new dictionary on each call, so nothing from an earlier Translate call remains.
            // Every key later read through Tr[...] is added here. The {n} placeholders in each
            // text must match the number of arguments passed at its string.Format call.
            Tr = new System.Collections.Generic.Dictionary<string, string>();
            Tr.Add("Fennorix_Scan_UseCamera", "Scan with camera");
            Tr.Add("Fennorix_Scan_ReadyToScan", "Ready to scan");
            Tr.Add("Fennorix_Scan_TapToScan", "Tap to scan");
            Tr.Add("Fennorix_Scan_CantScan", "Can’t scan ticket?");
            Tr.Add("Fennorix_Scan_SelectOption", "Select an option");
            Tr.Add("Fennorix_General_Cancel", "Cancel");
            Tr.Add("Fennorix_Scan_SearchBarcode", "Search by barcode number");
            Tr.Add("Fennorix_Scan_EnterBarcode", "Enter barcode");
            Tr.Add("Fennorix_Scan_SearchCustomer", "Search by customer name");
            Tr.Add("Fennorix_Scan_EnterNameInitials", "Enter name or initials");
            Tr.Add("Fennorix_General_Help", "Help");
            Tr.Add("Fennorix_General_Close", "Sign out");
            Tr.Add("Fennorix_Scan_FilterMode", "Filter mode");
            Tr.Add("Fennorix_Scan_FilterText", "If filters are enabled, they'll be applied to each scan");
            Tr.Add("Fennorix_Scan_RegisterMode", "Register mode");
            Tr.Add("Fennorix_Scan_RegisterText", "This device is in Registration mode");
            Tr.Add("Fennorix_Scan_CheckoutMode", "Checkout mode");
            Tr.Add("Fennorix_Scan_CheckoutText", "This device is in Checkout mode. Each scan will checkout a guest");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_Scan_ListBuilderMode", "List Builder mode");
            Tr.Add("Fennorix_Scan_ListBuilderText", "Each time a guest is scanned, they are added to this event. The correct data format is required");
            Tr.Add("Fennorix_Scan_TaggingMode", "Tagging Mode");
            Tr.Add("Fennorix_Scan_TaggingText", "Any guests scanned have tags added to their profile");
            Tr.Add("Fennorix_General_PleaseWait", "Please wait…");
            Tr.Add("Fennorix_Scan_Results", "Results");
            Tr.Add("Fennorix_Scan_NoMatch", "No match found {0}");
            Tr.Add("Fennorix_General_Error", "Error");
            Tr.Add("Fennorix_Scan_GuestNotAdded", "The guest could not be added - please RE-SCAN media (2)");
            Tr.Add("Fennorix_Scan_TestBarcode", "Test barcode scanned successfully");
            Tr.Add("Fennorix_Scan_OverrideCheckin", "Override and check-in?");
            Tr.Add("Fennorix_Scan_AttendeeNotValid", "Attendee not valid (only valid between {0} and {1})");
            Tr.Add("Fennorix_Scan_Override", "Override");
            Tr.Add("Fennorix_Scan_OverrideText", "Overriding and checking in guest");
            Tr.Add("Fennorix_Scan_BarcodeAlreadyIn", "Barcode {0} already checked in at {1}");
            Tr.Add("Fennorix_Scan_BarcodeAlreadyOut", "Barcode {0} already checked out at {1}");
            Tr.Add("Fennorix_Scan_BarcodeNotCheckedIn", "Barcode {0} hasn't checked in yet");
            // Arguments at its call site: {0} block info, {1} and {2} first and last name, {3}
            // block reason.
            Tr.Add("Fennorix_Scan_Blocked", "BLOCKED on {0}\n{1} {2}\n{3}");
            Tr.Add("Fennorix_Scan_CheckoutGuest", "Check-out guest?");
            Tr.Add("Fennorix_General_No", "No");
            // {4} is the group size, passed as PlusOnes + 1 so the lead guest is counted. For
            // example, 3 plus-ones shows "group of 4".
            Tr.Add("Fennorix_Scan_CheckedOutGroup", "{0} {1}\nChecked out group of {4} at {2}\n{3}");
            Tr.Add("Fennorix_Scan_CheckedOutAt", "{0} {1}\nChecked out at {2}\n{3}");
            Tr.Add("Fennorix_Scan_CheckInGuest", "Check-in guest?");
            Tr.Add("Fennorix_Scan_AttendeeCheckedIn", "Attendee checked in (scan)");
            Tr.Add("Fennorix_Scan_CheckedInGroup", "{0} {1}\nChecked in group of {4} at {2}\n{3}");
            Tr.Add("Fennorix_Scan_CheckedInAt", "{0} {1}\nChecked in at {2}\n{3}");
            Tr.Add("Fennorix_Scan_GuestAdded", "Guest added!");
            Tr.Add("Fennorix_Scan_UnknownNFC", "Unknown NFC media or incorrect format");
            Tr.Add("Fennorix_Scan_NFCNotAdded1", "The guest could not be added - please RE-SCAN media (1)");
            Tr.Add("Fennorix_Scan_NFCNotAdded2", "The guest could not be added - please RE-SCAN media (2)");
            Tr.Add("Fennorix_Scan_NFCBlank", "NFC media is blank");
            Tr.Add("Fennorix_Scan_CompatModeError", "There is an error using compatiblility mode");
            Services.TranslatableServices.Translate(this, Tr, translations);
        }

        public Scan()
        {
            InitializeComponent();
            // Must run before the toolbar and alert code below, which all index Tr. While Tr is
            // still null, those lookups would throw.
            Translate(App.Translations);

            // The toolbar item opens an action sheet with two manual lookups, for people whose
            // ticket cannot be read.
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_Scan_CantScan"], "", () =>
            {
                var actionSheetConfig = new ActionSheetConfig()
                    .SetTitle(Tr["Fennorix_Scan_SelectOption"])
                    .SetCancel(Tr["Fennorix_General_Cancel"]);

                // A cancelled or blank prompt is ignored. Typed text goes through FindBarcode into
                // FindBarcodeIfList. This is the same lookup as a scan, but without trimming '*'
                // and spaces and without the ManifestMode branch.
                actionSheetConfig.Add(Tr["Fennorix_Scan_SearchBarcode"], async () =>
                {
                    var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
                    {
                        Title = Tr["Fennorix_Scan_EnterBarcode"],
                        Text = "",
                        IsCancellable = true
                    });

                    if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        await FindBarcode(result.Text);
                    }
                });

                // A name or initials search goes to Search, which always ends in a picker or a "no
                // match" alert.
                actionSheetConfig.Add(Tr["Fennorix_Scan_SearchCustomer"], async () =>
                {
                    var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
                    {
                        Title = Tr["Fennorix_Scan_EnterNameInitials"],
                        Text = "",
                        IsCancellable = true
                    });

                    if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        await Search(result.Text);
                    }
                });
                UserDialogs.Instance.ActionSheet(actionSheetConfig);
            }, ToolbarItemOrder.Default, 0));

            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () =>
            {
                App.LaunchHelp();
            }, ToolbarItemOrder.Default, 0));

            // With an integrated scanner, the main button becomes the way to open the camera
            // instead.
            if (App.HasIntegratedScanner)
            {
                btnScan.Text = Tr["Fennorix_Scan_UseCamera"];
            }

            // One tap on the status area opens the full details of the last attendee this page
            // processed.
            scanWindow.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    if (lastScannedAttendee != null)
                    {
                        guestDetail.Initialize(lastScannedAttendee);
                        await Navigation.PushAsync(guestDetail);
                    }
                }),
                NumberOfTapsRequired = 1
            });

            // The mode indicators only explain the active mode when tapped. OnAppearing decides
            // which of them are visible.
            btnRegister.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await DisplayAlert(Tr["Fennorix_Scan_RegisterMode"], Tr["Fennorix_Scan_RegisterText"], Tr["Fennorix_General_OK"]);
                }),
                NumberOfTapsRequired = 1
            });

            btnCheckout.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await DisplayAlert(Tr["Fennorix_Scan_CheckoutMode"], Tr["Fennorix_Scan_CheckoutText"], Tr["Fennorix_General_OK"]);
                }),
                NumberOfTapsRequired = 1
            });

            btnManifest.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await DisplayAlert(Tr["Fennorix_Scan_ListBuilderMode"], Tr["Fennorix_Scan_ListBuilderText"], Tr["Fennorix_General_OK"]);
                }),
                NumberOfTapsRequired = 1
            });

            btnTaggingMode.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await DisplayAlert(Tr["Fennorix_Scan_TaggingMode"], Tr["Fennorix_Scan_TaggingText"], Tr["Fennorix_General_OK"]);
                }),
                NumberOfTapsRequired = 1
            });

            // Registers this page with App for scanned barcodes. This happens once, at
            // construction, while the NFC handler is attached again on every appearance.
            App.SubscribeToBarcodeScanned(this);
        }

        protected override void OnAppearing()
        {
            // Every indicator is hidden first, and each one is shown again only if its setting is
            // on now. A mode turned off while the page was hidden disappears on return. btnFilter
            // is only ever hidden here.
            btnManifest.IsVisible = false;
            btnRegister.IsVisible = false;
            btnFilter.IsVisible = false;
            btnCheckout.IsVisible = false;
            btnTaggingMode.IsVisible = false;

            if (App.Settings.IsEnabled("ManifestMode"))
            {
                btnManifest.IsVisible = true;
            }

            if (App.Settings.IsEnabled("RegistrationMode"))
            {
                btnRegister.IsVisible = true;
            }

            if (App.Settings.IsEnabled("CheckoutMode"))
            {
                btnCheckout.IsVisible = true;
            }

            // The tagging indicator shows only when the event has at least one tag flagged for
            // tagging mode. A null TagsList is skipped to avoid a NullReferenceException.
            if (App.DataContext.CurrentEvent.TagsList != null)
            {
                if (App.DataContext.CurrentEvent.TagsList.Any(x => x.IsUsedInTaggingMode == true))
                {
                    btnTaggingMode.IsVisible = true;
                }
            }


            // Removing before adding keeps exactly one subscription, even if OnAppearing runs
            // twice without OnDisappearing. Removing a handler that is not attached has no effect
            // on a .NET event.
            App.NFCScanned -= HandleNewTag;
            App.NFCScanned += HandleNewTag;

            ToggleScanStatusVisible();

            base.OnAppearing();
        }

        /// <summary>
        /// NFC mode and image mode use different status visuals. CheckinGuest forces imageStatus
        /// visible on success, so this method runs again at its end to restore the right one.
        /// </summary>
        private void ToggleScanStatusVisible()
        {
            if(App.Settings.IsEnabled("NFCScanMode"))
            {
                imageStatus.IsVisible = false;
                nfcStatus.IsVisible = true;
            }
            else
            {
                imageStatus.IsVisible = true;
                nfcStatus.IsVisible = false;
            }
        }

        protected override void OnDisappearing()
        {
            // Without this, tags read while another page is on top would still be processed here.
            App.NFCScanned -= HandleNewTag;
            base.OnDisappearing();
        }

        void ScanButton_Clicked(object sender, EventArgs e)
        {
            // Event handlers return void, so the async work is passed to TaskUtilities instead of
            // being awaited.
            TaskUtilities.FireAndForgetSafeAsync(ScanClicked());
        }

        async Task ScanClicked()
        {
            // Without NFC mode the camera page opens. In NFC mode only iOS starts a read from this
            // button; on other platforms the click does nothing.
            if (!App.Settings.IsEnabled("NFCScanMode"))
            {
                await Navigation.PushAsync(new Vision(false));
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                if (App.Settings.IsEnabled("NFCScanMode"))
                {
                    App.NFCHelper.Scan();
                }
            }
        }

        void App_ScannerService_ScanComplete(object sender, ScanResult e)
        {
            // Only successful results are looked up, and only by exact barcode through
            // GetAttendeeByBarcode. The SearchForBarcode multi-match step is skipped. Failed scans
            // are dropped without any message.
            if (e.Success)
            {
                TaskUtilities.FireAndForgetSafeAsync(FindAttendeeWithBarcode(e.Code));
            }
        }

        async Task FindBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            await FindBarcodeIfList(barcode);
        }

        /// <summary>
        /// Resets the status to ready and then looks the code up. Zero matches are tried again through
        /// the barcode mappings; still none shows "no match". One match is processed directly. Several
        /// matches open a picker that looks the chosen attendee up again by id.
        /// </summary>
        async Task FindBarcodeIfList(string barcode)
        {
            // The status is reset before the lookup, so an earlier result does not stay on screen
            // while the search awaits.
            foundBarcode = barcode;

            imageStatus.Svg = _default;
            labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];

            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            // A code containing "fennorix_c" is treated as a JSON attendee, and its Barcode field
            // replaces the raw text for the search. Invalid JSON here throws from
            // DeserializeObject.
            if (barcode.Contains("fennorix_c"))
            {
                Attendee attendee = JsonConvert.DeserializeObject<Attendee>(barcode);
                if (attendee != null)
                {
                    // The JSON Barcode replaces both the search text and foundBarcode, so a later
                    // "no match" message shows the inner barcode, not the JSON. If the JSON parses
                    // to null, the raw text is searched.
                    barcode = foundBarcode = attendee.Barcode;
                }
            }

            // SearchForBarcode can return any number of attendees, and the branches below handle
            // zero, one and several.
            var attendees = await App.DataContext.SearchForBarcode(barcode);

            if (attendees.Count == 0)
            {
                // On zero results a second lookup runs through GetAttendeeByBarcode. If that
                // returns null, ProcessAttendee shows "no match" with foundBarcode.
                await FindAttendeeWithBarcode(barcode);
            }
            else if (attendees.Count == 1)
            {
                await ProcessAttendee(attendees.FirstOrDefault());
            }
            else
            {
                // For several results the picker passes back the chosen attendee. It is loaded
                // again by Id, so the check-in works on the stored record.
                await Navigation.PushAsync(new CantScanSelect(attendees, async (a) =>
                {
                    await FindAttendeeWithoutBarcode(a.Id);
                }));
            }
        }

        async Task Search(string criteria)
        {
            // Blank criteria are ignored without a message.
            if (string.IsNullOrWhiteSpace(criteria))
            {
                return;
            }
            
            var attendees = await App.DataContext.SearchForBarcodeByName(criteria);

            // No result gives an alert naming the criteria. Any result, even a single one, goes
            // through the picker, so a name search never checks a guest in without a choice.
            if (attendees.Count == 0)
            {
                await DisplayAlert(Tr["Fennorix_Scan_Results"], string.Format(Tr["Fennorix_Scan_NoMatch"], criteria), Tr["Fennorix_General_OK"]);
            }
            else
            {
                await Navigation.PushAsync(new CantScanSelect(attendees, async (a) =>
                {
                    // The picker is on top of this page. It is popped before processing, so the
                    // result is shown on this page rather than behind the picker.
                    if(Navigation.NavigationStack.Count > 0)
                    {
                        await Navigation.PopAsync();
                    }
                    await FindAttendeeWithoutBarcode(a.Id);
                }));
            }
        }

        /// <summary>
        /// The callback is not guaranteed to run on the UI thread, and ProcessScanAsync changes
        /// controls, so the work is queued with BeginInvokeOnMainThread.
        /// </summary>
        public void BarcodeScanCallback(object sender, string barcode)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProcessScanCallback(barcode);
            });
        }
        void ProcessScanCallback(string barcode)
        {
            TaskUtilities.FireAndForgetSafeAsync(ProcessScanAsync(barcode));
        }

        async Task ProcessScanAsync(string barcode)
        {
                // A blank scan resets the icon and background and shows the "no match" text with
                // an empty code.
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    imageStatus.Svg = _default;
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_NoMatch"], "");
                    scanBackColor.BackgroundColor = Color.Transparent;
                    return;
                }

                // Leading and trailing asterisks and spaces are removed from both ends. For
                // example, "* 12345*" becomes "12345". Characters in the middle are kept.
                barcode = barcode.TrimStart(new char[] { '*', ' ' });
                barcode = barcode.TrimEnd(new char[] { '*', ' ' });

                // In ManifestMode a scan creates a new attendee from JSON instead of looking one
                // up. Any exception, including invalid JSON, ends in the "could not be added"
                // alert.
                if (App.Settings.IsEnabled("ManifestMode"))
                {
                    try
                    {
                        await DoManifestMode(barcode);
                    }
                    catch (Exception)
                    {
                        await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_GuestNotAdded"], Tr["Fennorix_General_OK"]); 
                    }
                }
                else
                {
                    await FindBarcodeIfList(barcode);
                }
        }

        public async Task FindAttendeeWithoutBarcode(string id)
        {
            // Used by both pickers. The attendee comes from its Id, and foundBarcode keeps
            // whatever value it had.
            var attendee = await App.DataContext.GetAttendeeById(id);

            await ProcessAttendee(attendee);
        }

        public async Task FindAttendeeWithBarcode(string barcode)
        {
            // Set before the lookup, so a null result names the code that was tried.
            foundBarcode = barcode;
            var attendee = await App.DataContext.GetAttendeeByBarcode(barcode);

            await ProcessAttendee(attendee);
        }

        public async Task ProcessAttendee(Attendee attendee)
        {
            // Switches the menu to its first child, so the result appears even when the lookup
            // started from elsewhere.
            App.Menu.CurrentPage = App.Menu.Children[0];

            // The last-scan label is hidden at the start. Only some rejection paths in
            // CheckinGuest show it again.
            labelLastScan.Text = string.Empty;
            labelLastScan.IsVisible = false;

            // A null lookup for the fixed test code counts as a successful test, not a miss. After
            // 2000 ms only the icon goes back to default; the text and background stay.
            if (attendee == null && foundBarcode == "http://fennorix-test-barcode.uri")
            {
                imageStatus.Svg = success;
                imageStatus.ColorMapping = "000000=FF54925b";
                App.AudioPlayer.PlaySuccess();
                labelStatus.Text = Tr["Fennorix_Scan_TestBarcode"];
                scanBackColor.BackgroundColor = Color.FromHex(successColor);
                await Task.Delay(2000);
                imageStatus.Svg = _default;
                return;
            }
            else if (attendee == null)
            {
                // Unknown codes show the question icon, the fail colour and an error sound.
                // Nothing is saved, because there is no attendee.
                App.Logger.Verbose("Attendee not found", "ProcessAttendee");
                imageStatus.Svg = question;
                imageStatus.ColorMapping = "000000=FFFFA500";

                scanBackColor.BackgroundColor = Color.FromHex(failColor);

                // App.ScanListener is an optional listener that is told about each scan result. It
                // receives null when there is no match.
                if (App.ScanListener != null)
                {
                    App.ScanListener(null);
                }
                App.AudioPlayer.PlayError();
                labelStatus.Text = string.Format(Tr["Fennorix_Scan_NoMatch"], foundBarcode);
            }
            else
            {
                // Attendees with an image go through the ValidateImage modal first. Check-in then
                // runs only when that page invokes onComplete.
                if (!string.IsNullOrWhiteSpace(attendee.Image))
                {
                    // An async lambda assigned to Action runs as async void. ValidateImage cannot
                    // await it, and it cannot see exceptions thrown from CheckinGuest.
                    Action onComplete = async () =>
                    {
                        await CheckinGuest(attendee);
                    };
                    await Navigation.PushModalAsync(new ValidateImage(attendee, onComplete));
                }
                else
                {
                    await CheckinGuest(attendee);
                }
            }
        }

        private async Task CheckinGuest(Attendee attendee)
        {
            // Recorded before any check, so the tap handler can open rejected attendees too.
            lastScannedAttendee = attendee;

            // Checks run in a fixed order: validity window, then mode-specific state checks, then
            // the block, then check-out or check-in. Rejections add history and are saved after
            // 500 ms. The ScanPrompt declines return without saving.
            if (attendee.ValidFrom != null && attendee.ValidTo != null)
            {
                // The window is checked only when both bounds are set, against local DateTime.Now.
                // For example, with ValidFrom 18:00 and ValidTo 23:00, a scan at 17:30 is outside
                // and asks for an override. The "t" format prints the time only, so a different
                // day shows just the times.
                if (DateTime.Now < attendee.ValidFrom || DateTime.Now > attendee.ValidTo)
                {
                    attendee.AddHistory(string.Format("Ticket date/time not valid (only valid between {0} and {1})", ((DateTime)attendee.ValidFrom).ToString("t"), ((DateTime)attendee.ValidTo).ToString("t")));
                    App.Logger.Verbose(string.Format("Only valid between {0} and {1}", ((DateTime)attendee.ValidFrom).ToString("t"), ((DateTime)attendee.ValidTo).ToString("t")), "CheckinGuest");

                    var confirmOverride = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig()
                    {
                        Title = Tr["Fennorix_Scan_OverrideCheckin"],
                        Message = string.Format(Tr["Fennorix_Scan_AttendeeNotValid"], ((DateTime)attendee.ValidFrom).ToString("t"), ((DateTime)attendee.ValidTo).ToString("t")),
                        CancelText = Tr["Fennorix_General_Cancel"],
                        OkText = Tr["Fennorix_Scan_Override"]
                    });

                    // A declined override plays the error sound, shows the ready state, and saves
                    // the attendee with the "not valid" history entry. Nothing is admitted.
                    if (!confirmOverride)
                    {
                        App.AudioPlayer.PlayError();
                        imageStatus.Svg = _default;
                        imageStatus.ColorMapping = "000000=FF" + App.BrandColor.Replace("#", "");
                        labelLastScan.IsVisible = true; 
                        labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];
                        await Task.Delay(500);

                        // This is the last statement, so continuing off the UI thread after
                        // ConfigureAwait(false) touches no controls.
                        await UpdateAttendee(attendee).ConfigureAwait(false);
                        return;
                    }

                    attendee.AddHistory("Overriding and checking in guest");
                }
            }

            attendee.AddHistory("Attendee scanned");

            // Three cases. Normal mode, with neither CheckoutMode nor RepeatScan, rejects anyone
            // already admitted. CheckoutMode without RepeatScan goes to the else-if below. With
            // RepeatScan on, both state checks are skipped.
            if (!App.Settings.IsEnabled("CheckoutMode") && !App.Settings.IsEnabled("RepeatScan"))
            {
                if (attendee.Admitted != null)
                {
                    scanBackColor.BackgroundColor = Color.FromHex(failColor);

                    attendee.AddHistory("Attendee already checked in at " + attendee.AdmittedInfo);
                    App.Logger.Verbose("Attendee (" + attendee.Barcode + ") already checked in at " + attendee.AdmittedInfo, "CheckinGuest");

                    imageStatus.Svg = fail;
                    imageStatus.ColorMapping = "000000=FFd04444";
                    App.AudioPlayer.PlayError();
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_BarcodeAlreadyIn"], attendee.Barcode, attendee.AdmittedInfo);

                    if (App.ScanListener != null)
                    {
                        App.ScanListener(attendee);
                    }

                    await Task.Delay(500);

                    await UpdateAttendee(attendee).ConfigureAwait(false);
                    return;
                }
            }
            else if (!App.Settings.IsEnabled("RepeatScan"))
            {
                // Reached only in CheckoutMode without RepeatScan. It rejects a guest who is
                // already checked out, and then one who never checked in.
                if (attendee.Discharged != null)
                {
                    scanBackColor.BackgroundColor = Color.FromHex(failColor);

                    attendee.AddHistory("Attendee already checked out at " + attendee.DischargedInfo);
                    App.Logger.Verbose("Attendee (" + attendee.Barcode + ") already checked out at " + attendee.DischargedInfo, "CheckinGuest");

                    imageStatus.Svg = fail;
                    imageStatus.ColorMapping = "000000=FFd04444";
                    App.AudioPlayer.PlayError();

                    if (App.ScanListener != null)
                    {
                        App.ScanListener(attendee);
                    }

                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_BarcodeAlreadyOut"], attendee.Barcode, attendee.DischargedInfo);
                    await Task.Delay(500);

                    await UpdateAttendee(attendee).ConfigureAwait(false);

                    return;
                }

                // Check-out requires an earlier check-in, so a null Admitted is rejected here.
                if (attendee.Admitted == null)
                {
                    scanBackColor.BackgroundColor = Color.FromHex(failColor);

                    attendee.AddHistory("Attendee hasn't checked in yet " + attendee.DischargedInfo);
                    App.Logger.Verbose("Attendee (" + attendee.Barcode + ") hasn't checked in " + attendee.DischargedInfo, "CheckinGuest");

                    imageStatus.Svg = fail;
                    imageStatus.ColorMapping = "000000=FFd04444";
                    App.AudioPlayer.PlayError();

                    if (App.ScanListener != null)
                    {
                        App.ScanListener(attendee);
                    }

                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_BarcodeNotCheckedIn"], attendee.Barcode, attendee.DischargedInfo);
                    await Task.Delay(500);

                    await UpdateAttendee(attendee).ConfigureAwait(false);
                    return;
                }
            }

            // The block check comes after the state checks. A blocked guest who is already
            // admitted reports "already checked in" instead of the block.
            if (attendee.BlockedDate != null)
            {
                scanBackColor.BackgroundColor = Color.FromHex(failColor);

                attendee.AddHistory("Attendee blocked " + attendee.BlockedReason);
                App.Logger.Verbose("Attendee (" + attendee.Barcode + ") blocked " + attendee.BlockedReason, "CheckinGuest");

                imageStatus.Svg = warning;
                imageStatus.ColorMapping = "000000=FFFFA500";
                App.AudioPlayer.PlayError();

                if (App.ScanListener != null)
                {
                    App.ScanListener(attendee);
                }

                labelStatus.Text = string.Format(Tr["Fennorix_Scan_Blocked"], attendee.BlockedInfo, attendee.FirstName, attendee.LastName, attendee.BlockedReason);
                await Task.Delay(500);

                await UpdateAttendee(attendee).ConfigureAwait(false);
                return;
            }

            if (attendee.Admitted != null)
            {
                if (App.Settings.IsEnabled("CheckoutMode") || App.Settings.IsEnabled("RepeatScan"))
                {
                    // We skip this bit of code
                }
                else
                {
                    attendee.AddHistory("Attendee double scanned - ignored");

                    imageStatus.Svg = success;
                    imageStatus.ColorMapping = "000000=FF54925b";
                    App.AudioPlayer.PlaySuccess();
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_CheckedInAt"], attendee.FirstName, attendee.LastName, attendee.AdmittedInfo);

                    imageStatus.Svg = _default;
                    return;
                }
            }

            // CheckoutMode turns every scan that passes the checks into a check-out. Without it
            // the same path checks in.
            if (App.Settings.IsEnabled("CheckoutMode"))
            {
                // The prompt appears only when ScanPrompt is on and the attendee has
                // AdditionalInfo, which is the dialog's message. Answering No resets the display
                // and returns without calling UpdateAttendee.
                if(App.Settings.IsEnabled("ScanPrompt") && !string.IsNullOrWhiteSpace(attendee.AdditionalInfo))
                {
                    bool prompt = await UserDialogs.Instance.ConfirmAsync(
                        new ConfirmConfig()
                        {
                            Title = Tr["Fennorix_Scan_CheckoutGuest"],
                            Message = attendee.AdditionalInfo,
                            CancelText = Tr["Fennorix_General_No"]
                        }
                    );

                    if(!prompt)
                    {
                        App.AudioPlayer.PlayError();
                        imageStatus.Svg = _default;
                        imageStatus.ColorMapping = "000000=FF" + App.BrandColor.Replace("#", "");
                        labelLastScan.IsVisible = true;
                        scanBackColor.BackgroundColor = Color.Transparent;
                        labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];
                        return;
                    }

                }

                attendee.AddHistory("Attendee checked out (scan)");

                // A non-blank Location setting is added as a tag on every check-out.
                if (!string.IsNullOrWhiteSpace(App.Settings.GetValue("Location")))
                {
                    attendee.AddTag(App.Settings.GetValue("Location"));
                }

                if (App.DataContext.CurrentEvent.TagsList != null)
                {
                    if (App.DataContext.CurrentEvent.TagsList.Any(x => x.IsUsedInTaggingMode == true))
                    {
                        // Each tag flagged for tagging mode is added once, using its trimmed name.
                        // For example, an event tag " VIP " is not added again when StringTagsList
                        // already contains "VIP".
                        foreach (Fennorix.Model.DataObjects.Tag tag in App.DataContext.CurrentEvent.TagsList.Where(x => x.IsUsedInTaggingMode == true))
                        {
                            if (!attendee.StringTagsList.Any(x => x == tag.Name.Trim()))
                            {
                                attendee.AddTag(tag.Name.Trim());
                            }
                        }
                    }
                }

                if (attendee.IsGroup)
                {
                    App.Logger.Verbose("Scan is for group barcode. Also checking out " + attendee.PlusOnes, "CheckinGuest");
                    // A group check-out resets the admitted plus-ones to 0.
                    attendee.AdmittedPlusOnes = 0;
                }

                App.Logger.Verbose("Checking out " + attendee.FullName + " (" + attendee.Id + ")\n", "CheckinGuest");

                imageStatus.Svg = success;
                imageStatus.ColorMapping = "000000=FF54925b";
                App.AudioPlayer.PlaySuccess();

                // The listener is called before Discharged is set, so it sees the previous
                // check-out time.
                if (App.ScanListener != null)
                {
                    App.ScanListener(attendee);
                }

                attendee.Discharged = DateTime.Now;

                string guestDetail = attendee.GuestDetail;

                if (attendee.IsGroup)
                {
                    // The group count is PlusOnes + 1. DischargedInfo is read after Discharged was
                    // just set.
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_CheckedOutGroup"], attendee.FirstName, attendee.LastName, attendee.DischargedInfo, guestDetail, attendee.PlusOnes + 1);
                }
                else
                {
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_CheckedOutAt"], attendee.FirstName, attendee.LastName, attendee.DischargedInfo, guestDetail);
                }
            }
            else
            {
                // Same confirmation as for check-out, with the check-in title. Declining leaves
                // Admitted unchanged and saves nothing.
                if (App.Settings.IsEnabled("ScanPrompt") && !string.IsNullOrWhiteSpace(attendee.AdditionalInfo))
                {
                    bool prompt = await UserDialogs.Instance.ConfirmAsync(
                        new ConfirmConfig()
                        {
                            Title = Tr["Fennorix_Scan_CheckInGuest"],
                            Message = attendee.AdditionalInfo,
                            CancelText = Tr["Fennorix_General_No"]
                        }
                    );

                    if (!prompt)
                    {
                        App.AudioPlayer.PlayError();
                        imageStatus.Svg = _default;
                        imageStatus.ColorMapping = "000000=FF" + App.BrandColor.Replace("#", "");
                        labelLastScan.IsVisible = true;
                        scanBackColor.BackgroundColor = Color.Transparent;
                        labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];
                        return;
                    }

                }

                imageStatus.Svg = success;
                imageStatus.IsVisible = true;
                imageStatus.ColorMapping = "000000=FF54925b";
                scanBackColor.BackgroundColor = Color.FromHex(successColor);

                // The listener is called before Admitted is set, so it gets the attendee as it was
                // before this check-in.
                if (App.ScanListener != null)
                {
                    App.ScanListener(attendee);
                }

                // Admitted is set to now on every check-in; FirstAdmitted keeps the first one when
                // repeat scanning allows a re-admit.
                attendee.Admitted = DateTime.Now;
                attendee.FirstAdmitted = attendee.FirstAdmitted ?? DateTime.Now;
                
                attendee.AddHistory("Attendee checked in (scan)");

                if (!string.IsNullOrWhiteSpace(App.Settings.GetValue("Location")))
                {
                    attendee.AddTag(App.Settings.GetValue("Location"));
                }

                if (App.DataContext.CurrentEvent.TagsList != null)
                {
                    if (App.DataContext.CurrentEvent.TagsList.Any(x => x.IsUsedInTaggingMode == true))
                    {
                        foreach (Fennorix.Model.DataObjects.Tag tag in App.DataContext.CurrentEvent.TagsList.Where(x => x.IsUsedInTaggingMode == true))
                        {
                            if (!attendee.StringTagsList.Any(x => x == tag.Name.Trim()))
                            {
                                attendee.AddTag(tag.Name.Trim());
                            }
                        }
                    }
                }

                // webook implementation
                try
                {
                    // Runs only when LocalWebhook is set. It posts after Admitted and the tags are
                    // set and before the save, so a slow endpoint delays the save. The response is
                    // not read. Any exception, such as a bad URL or a network failure, shows an
                    // alert and the check-in goes on.
                    if (!string.IsNullOrWhiteSpace(App.Settings.GetValue("LocalWebhook")))
                    {
                        string webhookUrl = App.Settings.GetValue("LocalWebhook");

                        // With Newtonsoft defaults the anonymous property names become the JSON
                        // keys exactly as written. dateTimeAdmitted is the Admitted time set just
                        // above.
                        var dataObject = new
                        {
                            attendeeId = attendee.Id,
                            attendeeTags = attendee.Tags,
                            attendeeEmail = attendee.Email,
                            attendeeBarcode = attendee.Barcode,
                            firstName = attendee.FirstName,
                            lastName = attendee.LastName,
                            otherNames = attendee.OtherNames,
                            dateTimeAdmitted = attendee.Admitted,
                            additionalInfo = attendee.AdditionalInfo
                        };

                        var json = JsonConvert.SerializeObject(dataObject);

                        using (var client = new System.Net.Http.HttpClient())
                        {
                            var response = await client.PostAsync(webhookUrl, new System.Net.Http.StringContent(json));
                        }
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", ex.Message, "OK");
                }

                if (attendee.IsGroup)
                {
                    App.Logger.Verbose("Scan is for group barcode. Also checking in " + attendee.PlusOnes, "CheckinGuest");
                    // A group check-in counts every plus-one as admitted at once.
                    attendee.AdmittedPlusOnes = attendee.PlusOnes;
                }
                App.Logger.Verbose("Checking in " + attendee.FullName + " (" + attendee.Id + ")\n", "CheckinGuest");

                imageStatus.Svg = success;
                imageStatus.IsVisible = true;
                imageStatus.ColorMapping = "000000=FF54925b";
                App.AudioPlayer.PlaySuccess();

                string guestDetail = attendee.GuestDetail;

                if (attendee.IsGroup)
                {
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_CheckedInGroup"], attendee.FirstName, attendee.LastName, attendee.AdmittedInfo, guestDetail, attendee.PlusOnes + 1);
                }
                else
                {
                    labelStatus.Text = string.Format(Tr["Fennorix_Scan_CheckedInAt"], attendee.FirstName, attendee.LastName, attendee.AdmittedInfo, guestDetail);
                }
            }

            // The success path forced imageStatus visible, so the status view that matches
            // NFCScanMode is restored here.
            ToggleScanStatusVisible();

            // The result stays on screen for 500 ms before the save starts.
            await Task.Delay(500);

            await UpdateAttendee(attendee).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the save and then the status bar refresh on the thread pool. Exceptions from either
        /// reach the caller's await, because Task.Run unwraps the async lambda.
        /// </summary>
        async Task UpdateAttendee(Attendee attendee)
        {
            await Task.Run(async () =>
            {
                await App.DataContext.UpdateAttendee(attendee);
                await App.UpdateStatusBar();
            }).ConfigureAwait(false);
        }

        void HandleNewTag(object sender, Model.NdefRecordModel e)
        {
            // The NFC event handler returns void, so the async work is passed to TaskUtilities.
            TaskUtilities.FireAndForgetSafeAsync(HandleNewTagAsync(e));
        }

        /// <summary>
        /// Tags are ignored while the app is registering. The text is taken, in this order, from
        /// the UTF-8 payload, then from TagContents when the payload has no "fennorix_c" marker,
        /// then from the tag Id. A tag with none of these is reported as blank.
        /// </summary>
        async Task HandleNewTagAsync(Model.NdefRecordModel e)
        {
            if (App.IsRegistering)
            {
                App.Logger.Verbose("Skipping tag scan (in register mode)", "HandleNewTagAsync");
                return;
            }

            // The outer catch turns any exception not handled below into the "unknown NFC media"
            // alert.
            try
            {
                string data = string.Empty;

                if (e.Payload != null)
                {
                    // The raw payload bytes are read as UTF-8 text.
                    data = System.Text.Encoding.UTF8.GetString(e.Payload, 0, e.Payload.Length);
                }

                // A payload containing the marker is kept. Otherwise a non-blank TagContents
                // replaces the payload text, even when the payload had text.
                if (!data.Contains("fennorix_c") && !string.IsNullOrWhiteSpace(e.TagContents))
                {
                    data = e.TagContents;
                }

                if (string.IsNullOrWhiteSpace(data) && !string.IsNullOrWhiteSpace(e.Id))
                {
                    data = e.Id;
                }

                if (string.IsNullOrWhiteSpace(data))
                {
                    // This handler may run off the UI thread, so each alert is queued with
                    // BeginInvokeOnMainThread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_NFCBlank"], Tr["Fennorix_General_OK"]);
                    });
                    return;
                }

                // In ManifestMode, DoManifestMode catches save errors itself and shows message
                // (1). This catch handles parse and construction errors and shows message (2).
                if (App.Settings.IsEnabled("ManifestMode"))
                {
                    try
                    {
                        await DoManifestMode(data);
                    }
                    catch (Exception)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_NFCNotAdded2"], Tr["Fennorix_General_OK"]);
                        });
                    }
                }
                else
                {
                    Attendee parsedAttendee = null;
                    // Text that is not valid JSON makes DeserializeObject throw. The raw text is
                    // then used as the barcode.
                    try
                    {
                        parsedAttendee = JsonConvert.DeserializeObject<Attendee>(data);
                    }
                    catch
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ProcessScanCallback(data);
                        });
                        return;
                    }

                    // Valid JSON passes only its Barcode on. ProcessScanCallback trims it and
                    // looks it up through FindBarcodeIfList, unless ManifestMode is on.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ProcessScanCallback(parsedAttendee.Barcode);
                    });
                }

            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_UnknownNFC"], Tr["Fennorix_General_OK"]);
                });
            }             
        }

        /// <summary>
        /// Builds a new attendee from JSON whose name, email and info fields are Base64 encoded,
        /// and stores it as already admitted. Parse errors escape to the caller. Save errors are
        /// caught inside the background task.
        /// </summary>
        public async Task DoManifestMode(string code)
        {
            // Invalid JSON throws here. The text "null" returns null, and the next statement then
            // throws NullReferenceException. Both reach the caller's catch.
            Attendee dataAttendee = JsonConvert.DeserializeObject<Attendee>(code);

            Attendee attendee = new Attendee
            {
                Id = Guid.NewGuid().ToString(),
                EventId = App.DataContext.CurrentEvent.Id,
                AdmittedPlusOnes = 0,
                AdditionalInfo = AsyncHelpers.Base64Decode(dataAttendee.AdditionalInfo),
                Tags = dataAttendee.Tags + ", ",
                Admitted = DateTime.Now,
                FirstAdmitted = DateTime.Now,
                Email = AsyncHelpers.Base64Decode(dataAttendee.Email),
                Barcode = dataAttendee.Barcode
            };

            attendee.CreatedBy = App.UserManager.Username;

            attendee.AddHistory("Attendee created (manifest)");

            // The names are Base64 decoded first and then title-cased by Helpers.TitleCaseString.
            attendee.OtherNames = Helpers.TitleCaseString(AsyncHelpers.Base64Decode(dataAttendee.OtherNames));
            attendee.FirstName = Helpers.TitleCaseString(AsyncHelpers.Base64Decode(dataAttendee.FirstName));
            attendee.LastName = Helpers.TitleCaseString(AsyncHelpers.Base64Decode(dataAttendee.LastName));

            if (!string.IsNullOrWhiteSpace(App.Settings.GetValue("Location")))
            {
                attendee.AddTag(App.Settings.GetValue("Location"));
            }

            // As in CheckinGuest, an event with no tag list adds no tagging-mode tags.
            if (App.DataContext.CurrentEvent.TagsList != null && App.DataContext.CurrentEvent.TagsList.Any(x => x.IsUsedInTaggingMode == true))
            {
                foreach (Fennorix.Model.DataObjects.Tag tag in App.DataContext.CurrentEvent.TagsList.Where(x => x.IsUsedInTaggingMode == true))
                {
                    if (!attendee.StringTagsList.Any(x => x == tag.Name.Trim()))
                    {
                        attendee.AddTag(tag.Name.Trim());
                    }
                }
            }

            App.Logger.Verbose("Creating attendee (manifest) " + dataAttendee.FullName + " (" + dataAttendee.Id + ")", "DoManifestMode");

            // The save, tag rebuild and status bar refresh run on the thread pool. Their failures
            // are caught here and shown as message (1), so they never reach the caller's catch.
            await Task.Run(async () =>
            {
                try
                {
                    await App.DataContext.AddAttendee(attendee);

                    // The event's tag list is rebuilt after the add, so the new attendee's tags
                    // are included.
                    App.DataContext.RebuildTagList();

                    await App.UpdateStatusBar();

                    App.AudioPlayer.PlaySuccess();

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("", Tr["Fennorix_Scan_GuestAdded"], Tr["Fennorix_General_OK"]);
                    });
                }
                catch
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_NFCNotAdded1"], Tr["Fennorix_General_OK"]);
                    });
                }
            });

            // Runs after the background work finishes, whether or not the save succeeded, and
            // returns the label to the ready text.
            Device.BeginInvokeOnMainThread(() =>
            {
                labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];
            });
        }
    }
}
