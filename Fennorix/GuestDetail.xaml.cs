/*
 * Shows one attendee's details and lets staff check them in or out, undo either step, adjust
 * admitted plus ones, edit tags and, in registration mode, write the guest's data to NFC media.
 * Initialize must run first: it stores the attendee that the handlers read and subscribes
 * HandleNewTag to App.NFCScanned. OnAppearing fills the view from that attendee, and
 * OnDisappearing unsubscribes. Button and stepper handlers start async work through
 * TaskUtilities.FireAndForgetSafeAsync, and each change is written back through
 * App.DataContext.UpdateAttendee. The isCheckingIn field keeps Checkin and UndoCheckin from
 * overlapping. App.IsRegistering links Checkin, which arms registration, to HandleTag, which
 * consumes the next scan.
 */
using Fennorix.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using Fennorix.Model.DataObjects;
using System.Collections.Generic;
using Xamarin.Forms;
using Acr.UserDialogs;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Fennorix.Pages.MenuPages;
using Fennorix.Controls;
using Fennorix.Services;
using System.IO;

namespace Fennorix
{
    public partial class GuestDetail : ContentPage, ITranslatable
    {
        /// <summary>
        /// The guest shown here. Initialize sets it, and the handlers read and change it before
        /// saving it with App.DataContext.UpdateAttendee.
        /// </summary>
        private Attendee attendee;
        /// <summary>
        /// Busy flag shared by Checkin and UndoCheckin. It is set when either one starts changing
        /// admission state and cleared on the main thread after the save, so a second tap on either
        /// button returns early instead of applying a second change. AppearingAsync also resets it.
        /// </summary>
        private bool isCheckingIn;

        /// <summary>
        /// Key-to-text map filled by Translate. Every Tr["..."] lookup on this page needs its key
        /// added there, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        private IDictionary<string, string> Tr { get; set; }
        public void Translate(IDictionary<string, string> translations)
        {
            // A fresh dictionary is built on each call, holding English defaults for each key the
            // page reads. TranslatableServices.Translate then receives the page, these defaults
            // and the supplied translations.
            Tr = new Dictionary<string, string>();
            Tr.Add("Fennorix_GuestDetail_Checkin", "Check in");
            Tr.Add("Fennorix_GuestDetail_Email", "Email");
            Tr.Add("Fennorix_GuestDetail_Tags", "Tags");
            Tr.Add("Fennorix_GuestDetail_AddTag", "Add tag");
            Tr.Add("Fennorix_GuestDetail_ValidTimes", "Valid Times");
            Tr.Add("Fennorix_GuestDetail_PlusOnes", "Plus Ones");
            Tr.Add("Fennorix_GuestDetail_MoreOptions", "More options");
            Tr.Add("Fennorix_GuestDetail_EditViewGuestNotes", "Edit / View Guest Notes");
            Tr.Add("Fennorix_GuestDetail_ViewHistory", "View History");
            Tr.Add("Fennorix_General_Help", "Help");
            Tr.Add("Fennorix_GuestDetail_AreYouSure", "Are you sure? ");
            Tr.Add("Fennorix_GuestDetail_WantToRemoveTag", "Do you want to remove tag '{0}'?");
            Tr.Add("Fennorix_General_Yes", "Yes");
            Tr.Add("Fennorix_General_No", "No");
            Tr.Add("Fennorix_GuestDetail_UndoCheckout", "Undo check out");
            Tr.Add("Fennorix_GuestDetail_Checkout", "Check out");
            Tr.Add("Fennorix_GuestDetail_Checkedin", "Checked in {0}");
            Tr.Add("Fennorix_GuestDetail_Checkedout", "Checked out {0}");
            Tr.Add("Fennorix_GuestDetail_Register", "Register");
            Tr.Add("Fennorix_GuestDetail_GroupOf", "Group of {0}");
            Tr.Add("Fennorix_GuestDetail_ValidFromTo", "Valid from {0} to {1}");
            Tr.Add("Fennorix_GuestDetail_ValidUntil", "Valid until {0}");
            Tr.Add("Fennorix_GuestDetail_ValidFrom", "Valid from {0}");
            Tr.Add("Fennorix_GuestDetail_NoPlusOnes", "No plus ones");
            Tr.Add("Fennorix_GuestDetail_Blocked", "BLOCKED");
            Tr.Add("Fennorix_GuestDetail_BlockedReason", "This guest was blocked on\n{0}\nREASON: {1}");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_GuestDetail_CardFormatted", "Card formatted NDEF - Please re-scan");
            Tr.Add("Fennorix_GuestDetail_CardRegistered", "Card registered");
            Tr.Add("Fennorix_GuestDetail_ConfirmUndoCheckin", "Are you sure you want to undo this guest's check in, any checkouts will also be removed.");
            Tr.Add("Fennorix_GuestDetail_UndoingCheckin", "Undoing check in...");
            Tr.Add("Fennorix_GuestDetail_UndoCheckin", "Undo check in");
            Tr.Add("Fennorix_GuestDetail_HoldCard", "Hold card against device");
            Tr.Add("Fennorix_GuestDetail_ConfirmUndoCheckout", "Are you sure you want to undo this guest's check out?");
            Tr.Add("Fennorix_GuestDetail_UndoingCheckout", "Undoing checkout...");
            Tr.Add("Fennorix_GuestDetail_CheckingOut", "Checking out…");
            // This key holds the checked-out wording, and Checkin uses it for the discharged label
            // after a check-out.
            Tr.Add("Fennorix_GuestDetail_CheckInX", "Checked out {0}");
            Tr.Add("Fennorix_GuestDetail_CheckingIn", "Checking in…");
            Tr.Add("Fennorix_GuestDetail_CheckedInAt", "Checked in at {0}");
            Tr.Add("Fennorix_GuestDetail_Barcode", "Barcode");
            Tr.Add("Fennorix_GuestDetail_PlusOnesAdmitted", "{0} of {1} plus one(s) admitted");
            Tr.Add("Fennorix_General_Back", "Back");
            Tr.Add("Fennorix_Scan_NFCNotAdded1", "The guest could not be added - please RE-SCAN media (1)");
            Tr.Add("Fennorix_Scan_NFCSmall", "The tag you're trying to write to is too small");
            Tr.Add("Fennorix_General_Error", "Error");
            Tr.Add("Fennorix_GuestDetail_NFCWait", "Hold media and wait for beep");

            TranslatableServices.Translate(this, Tr, translations);
        }

        public GuestDetail()
        {
            // Translate must run before the toolbar item is built: Tr is null until then, and
            // reading Tr["Fennorix_General_Help"] would throw.
            InitializeComponent();
            this.Translate(App.Translations);
            // Help toolbar item with no icon, in the default order at priority 0. Tapping it calls
            // App.LaunchHelp.
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () =>
            {
                App.LaunchHelp();
            }, ToolbarItemOrder.Default, 0));
        }

        /// <summary>
        /// Must be called before the page appears, because AppearingAsync and the handlers
        /// dereference attendee and a null or unset attendee throws there. It also publishes the
        /// attendee as App.CurrentAttendee.
        /// </summary>
        public void Initialize(Attendee attendee)
        {
            App.CurrentAttendee = attendee;
            this.attendee = attendee;
            // Tags are shown sorted by FriendlyName, and the same ordering is reapplied after each
            // tag add or delete.
            TagSection.ItemsSource = attendee.TagsList.OrderBy(x => x.FriendlyName);  

            // Image
            if (!String.IsNullOrWhiteSpace(attendee.Image))
            {
                attendeeImage.IsVisible = true;
                // Image holds Base64 text. Convert.FromBase64String throws FormatException if it
                // is not valid Base64, which would stop Initialize before the NFC subscription
                // below.
                byte[] imageBytes = Convert.FromBase64String(attendee.Image);
                // The factory makes a new MemoryStream over the same bytes on each call, so the
                // image can be loaded again without reusing a consumed stream.
                attendeeImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
            }
            else
            {
                attendeeImage.IsVisible = false;
            }

            // Removing before adding keeps a single subscription when Initialize runs more than
            // once. Removing a handler that is not attached does nothing.
            App.NFCScanned -= HandleNewTag;
            App.NFCScanned += HandleNewTag;
        }

        protected override void OnDisappearing()
        {
            // Detaching here stops scans made while another page is shown from reaching HandleTag.
            // AppearingAsync attaches it again when the page returns.
            App.NFCScanned -= HandleNewTag;
            base.OnDisappearing();
        }

        private void ButtonAddTagClicked(object sender, EventArgs e)
        {
            // The handler returns at once while AddTag runs in the background, as with the other
            // button handlers.
            TaskUtilities.FireAndForgetSafeAsync(AddTag());
        }

        private async Task AddTag()
        {
            // When the change-guest-info permission is revoked, the tag page does not open.
            if (await App.PermissionsManager.IsRevoked("restrict_changeguestinfo"))
            {
                return;
            }

            // The callback given to AddTags refreshes the sorted list and saves the attendee. Only
            // after that save is awaited does it rebuild the app-wide tag list.
            await Navigation.PushAsync(new AddTags(attendee, async () =>
            {
                TagSection.ItemsSource = attendee.TagsList.OrderBy(x => x.FriendlyName);
                await App.DataContext.UpdateAttendee(attendee);
                App.DataContext.RebuildTagList();
            }));
        }

        private void DeleteTagClicked(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(DeleteTag(sender));
        }

        private async Task DeleteTag(object sender)
        {
            if (await App.PermissionsManager.IsRevoked("restrict_changeguestinfo"))
            {
                return;
            }

            // Precondition: the sender is a tag row's button whose BindingContext is a Tag. Any
            // other binding leaves tag null, and the FriendlyName lookup below throws.
            Button button = (Button)sender;
            Tag tag = button.BindingContext as Tag;

            // Confirm
            var confirmConfig = new ConfirmConfig()
            {
                Title = Tr["Fennorix_GuestDetail_AreYouSure"],
                Message = string.Format(Tr["Fennorix_GuestDetail_WantToRemoveTag"], tag.FriendlyName),
                OkText = Tr["Fennorix_General_Yes"],
                CancelText = Tr["Fennorix_General_No"]
            };

            // Declining the dialog leaves the tag in place and saves nothing.
            if (!await UserDialogs.Instance.ConfirmAsync(confirmConfig))
            {
                return;
            }

            // Tag
            attendee.RemoveTag(tag.Name);

            // TagsList is expected to hold a placeholder entry named "{empty}" when no tags
            // remain. First throws InvalidOperationException on an empty list, so the list must
            // never be empty here.
            TagSection.IsVisible = attendee.TagsList.First().Name != "{empty}";
            TagSection.ItemsSource = attendee.TagsList.OrderBy(x => x.FriendlyName);
            // The attendee is saved after the list refresh, and RebuildTagList runs only once the
            // save has finished.
            await App.DataContext.UpdateAttendee(attendee);
            App.DataContext.RebuildTagList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // base.OnAppearing runs first, then the view is filled asynchronously. AppearingAsync
            // depends on Initialize having set attendee.
            TaskUtilities.FireAndForgetSafeAsync(AppearingAsync());
        }

        private async Task AppearingAsync()
        {
            // Set buttons
            buttonUndoCheckin.IsVisible = attendee.Admitted.HasValue;
            // Button text follows admission state: admitted and discharged gives Undo check out,
            // admitted only gives Check out, and neither gives Check in. The colour is the fixed
            // #d04444 in the first case and App.BrandColor otherwise. The same expressions are
            // repeated after each save in Checkin and UndoCheckin.
            buttonCheckToggle.Text = (attendee.Admitted.HasValue && attendee.Discharged.HasValue ? Tr["Fennorix_GuestDetail_UndoCheckout"] : (attendee.Admitted.HasValue ? Tr["Fennorix_GuestDetail_Checkout"] : Tr["Fennorix_GuestDetail_Checkin"]));
            buttonCheckToggle.BackgroundColor = (attendee.Admitted.HasValue && attendee.Discharged.HasValue ? Color.FromHex("#d04444") : (attendee.Admitted.HasValue ? Color.FromHex(App.BrandColor) : Color.FromHex(App.BrandColor)));

            admittedInfo.IsVisible = attendee.Admitted.HasValue;
            admittedInfo.Text = String.Format(Tr["Fennorix_GuestDetail_Checkedin"], attendee.AdmittedInfo);

            dischargedInfo.IsVisible = attendee.Discharged.HasValue;
            dischargedInfo.Text = String.Format(Tr["Fennorix_GuestDetail_Checkedout"], attendee.DischargedInfo);

            // Each appearance clears any leftover busy state so the toggle button is usable again.
            buttonCheckToggle.IsEnabled = true;
            isCheckingIn = false;

            // Other fields
            Title = attendee.FullName;
            App.Logger.Verbose("Displaying " + attendee.FullName + "(" + attendee.Id + ")");

            // Setting BindingContext to the attendee feeds the XAML bindings.
            BindingContext = attendee;

            // Registration mode overrides the text and colour chosen above. App.IsRegistering is
            // cleared so that a registration armed earlier does not consume a scan until Register
            // is tapped again.
            if (App.Settings.IsEnabled("RegistrationMode"))
            {
                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_Register"];
                buttonCheckToggle.BackgroundColor = Color.FromHex(App.BrandColor);
                App.IsRegistering = false;
            }

            // A group counts the guest plus their plus ones. For example, PlusOnes 3 shows "Group
            // of 4".
            labelIsGroup.IsVisible = attendee.IsGroup;
            if (attendee.IsGroup)
                labelIsGroup.Text = String.Format(Tr["Fennorix_GuestDetail_GroupOf"], attendee.PlusOnes + 1);

            // Valid times
            if (attendee.ValidFrom != null && attendee.ValidTo != null)
            {
                ValidTimesSection.IsVisible = true;
                // The short time pattern "t" is used for both bounds. The three branches cover
                // both bounds, only an end, or only a start, and the section is hidden when
                // neither is set.
                labelValidTimes.Text = String.Format(Tr["Fennorix_GuestDetail_ValidFromTo"], attendee.ValidFrom.Value.ToString("t"), attendee.ValidTo.Value.ToString("t"));
            }
            else if (attendee.ValidTo != null)
            {
                ValidTimesSection.IsVisible = true;
                labelValidTimes.Text = String.Format(Tr["Fennorix_GuestDetail_ValidUntil"], attendee.ValidTo.Value.ToString("t"));
            }
            else if (attendee.ValidFrom != null)
            {
                ValidTimesSection.IsVisible = true;
                labelValidTimes.Text = String.Format(Tr["Fennorix_GuestDetail_ValidFrom"], attendee.ValidFrom.Value.ToLocalTime().ToString("t"));
            }
            else
            {
                ValidTimesSection.IsVisible = false;
            }

            EmailSection.IsVisible = !string.IsNullOrWhiteSpace(attendee.Email);
            BarcodeSection.IsVisible = !string.IsNullOrWhiteSpace(attendee.Barcode);
            // Same "{empty}" placeholder rule as in DeleteTag: TagsList must hold at least one
            // entry or First throws.
            TagSection.IsVisible = attendee.TagsList.First().Name != "{empty}";
            PlusOnesSection.IsVisible = attendee.PlusOnes > 0;
            // With plus ones, the stepper shows the saved admitted count. Without them, the
            // stepper is hidden and fixed text replaces the count.
            if (attendee.PlusOnes > 0)
            {
                stepperPlusOnes.IsVisible = true;
                ShowPlusOnes();
            }
            else
            {
                stepperPlusOnes.IsVisible = false;
                labelAdmitted.Text = Tr["Fennorix_GuestDetail_NoPlusOnes"];
            }

            // NFC
            base.OnAppearing();
            // The handler is attached again here because OnDisappearing detached it. Removing it
            // first keeps a single subscription.
            App.NFCScanned -= HandleNewTag;
            App.NFCScanned += HandleNewTag;

            // Check blocked
            if (attendee.IsBlocked)
                await DisplayAlert(Tr["Fennorix_GuestDetail_Blocked"], string.Format(Tr["Fennorix_GuestDetail_BlockedReason"], attendee.BlockedDate.Value.ToString("dd MMM yyyy"), attendee.BlockedReason), Tr["Fennorix_General_OK"]);

            // Yielding lets work already queued run before the scroll view is reset to the top
            // without animation, so a reopened page starts at the top.
            await Task.Yield();
            await guestDetailScrollView.ScrollToAsync(0, 0, false);
        }

        /// <summary>
        /// Sets the stepper and its label to the guest's saved plus ones without ValueChanged, so
        /// showing them saves nothing.
        /// </summary>
        private void ShowPlusOnes()
        {
            stepperPlusOnes.ValueChanged -= StepperPlusOnesValueChanged;
            // Maximum is set before Value because Stepper clamps Value to its range. For example,
            // PlusOnes 5 and AdmittedPlusOnes 3 give maximum 5, value 3 and the label "3 of 5 plus
            // one(s) admitted".
            stepperPlusOnes.Maximum = attendee.PlusOnes;
            stepperPlusOnes.Value = attendee.AdmittedPlusOnes;
            stepperPlusOnes.ValueChanged += StepperPlusOnesValueChanged;
            labelAdmitted.Text = String.Format(Tr["Fennorix_GuestDetail_PlusOnesAdmitted"], attendee.AdmittedPlusOnes, attendee.PlusOnes);
        }

        private void History_Clicked(object sender, EventArgs e)
        {
            // The pushed page receives the attendee. The navigation task is not awaited.
            Navigation.PushAsync(new History(attendee));
        }

        private void Done_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Pops only when this page is above the root. PopAsync is not awaited, so the
                // catch sees only exceptions thrown before it returns its task.
                if (Navigation.NavigationStack.Count > 1) Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex, "Done_Clicked");
            }
        }

        private void AdditionalInfo_Clicked(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(ShowAdditionalInfo());
        }

        private async Task ShowAdditionalInfo()
        {
            // With the change-guest-info permission revoked, the notes page does not open.
            if (await App.PermissionsManager.IsRevoked("restrict_changeguestinfo"))
            {
                return;
            }

            await Navigation.PushAsync(new AdditionalInfo(attendee));
        }

        private void HandleNewTag(object sender, NdefRecordModel tag)
        {
            // App.NFCScanned passes each scanned record here, and the work runs in the background.
            TaskUtilities.FireAndForgetSafeAsync(HandleTag(tag));
        }

        private async Task HandleTag(NdefRecordModel tag)
        {
            // Scans are ignored unless Checkin has armed registration by setting
            // App.IsRegistering. Every path below clears it again, so one tap handles one scan.
            if (!App.IsRegistering)
                return;

            try
            {
                // Update user - close after
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Control changes are posted to the main thread, here and below. This text
                    // asks the user to keep the media in place while it is written.
                    buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_NFCWait"];
                });

                App.Logger.Verbose("Registering guest");

                // A guest without a barcode takes the tag's Id as their barcode. That value is
                // written to the media and saved with the attendee below.
                if (String.IsNullOrWhiteSpace(attendee.Barcode))
                    attendee.Barcode = tag.Id;

                // This is the JSON packet written to the media. It holds a fixed Kind string, the
                // name, email and notes fields each passed through AsyncHelpers.Base64Encode, and
                // the tags and barcode as plain values.
                var registerPacket = JsonConvert.SerializeObject(new
                    {
                        Kind = "fennorix_c",
                        FirstName = AsyncHelpers.Base64Encode(attendee.FirstName),
                        LastName = AsyncHelpers.Base64Encode(attendee.LastName),
                        OtherNames = AsyncHelpers.Base64Encode(attendee.OtherNames),
                        Email = AsyncHelpers.Base64Encode(attendee.Email),
                        AdditionalInfo = AsyncHelpers.Base64Encode(attendee.AdditionalInfo),
                        Tags = attendee.TagsListFormatted,
                        Barcode = attendee.Barcode
                    });

                App.Logger.Verbose("Writing to NFC media" + registerPacket);

                try
                {
                    // Any exception from the write lands in the inner catch. That catch reports it
                    // and returns without saving, checking in or leaving the page.
                    App.NFCHelper.WriteTag(registerPacket);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Toast shown for 1000 ms with no icon.
                        UserDialogs.Instance.InfoToast(Tr["Fennorix_GuestDetail_CardRegistered"], (string)null, 1000);
                    });
                }
                catch (Exception ex)
                {
                    // Failed
                    App.Logger.Error(ex, "HandleTag");
                    // App.NFCMessage is copied into a local before it is cleared below. The dialog
                    // lambda runs later on the main thread and would otherwise see the cleared
                    // value.
                    var dialogMessage = App.NFCMessage;

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A message left in App.NFCMessage takes priority over the generic re-scan
                        // text.
                        if (!string.IsNullOrWhiteSpace(dialogMessage))
                        {
                            await DisplayAlert(Tr["Fennorix_General_Error"], dialogMessage, "OK");
                        }
                        else
                        {
                            await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_NFCNotAdded1"], "OK");
                        }

                        buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_Register"];
                        buttonCheckToggle.BackgroundColor = Color.FromHex(App.BrandColor);
                    });

                    // Clearing both here ends this registration attempt, so the user must tap
                    // Register again to arm another.
                    App.NFCMessage = string.Empty;
                    App.IsRegistering = false;
                    return;
                }

                // Check in after register
                if (App.Settings.IsEnabled("CheckinAfterRegister"))
                {
                    // Both fields get the same DateTime.Now value, so the first admission time
                    // equals the current one.
                    attendee.Admitted = attendee.FirstAdmitted = DateTime.Now;
                }

                // Save
                await App.DataContext.UpdateAttendee(attendee);
                // The success sound plays only after the save has completed.
                App.AudioPlayer.PlaySuccess();

            }
            catch (Exception)
            {
                // Failed - close anyway
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Any other failure, such as in serializing or saving, shows the generic
                    // re-scan message. Unlike the write failure, control then continues to the
                    // reset and pop below.
                    await DisplayAlert(Tr["Fennorix_General_Error"], Tr["Fennorix_Scan_NFCNotAdded1"], "OK");
                });
            }

            // Cleared after success or an outer failure, so later scans are ignored until Register
            // is tapped again.
            App.IsRegistering = false;

            // Restores the Register button and returns to the previous page when there is one.
            // PopAsync is not awaited, so the catch only sees errors thrown before it returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_Register"];
                buttonCheckToggle.BackgroundColor = Color.FromHex(App.BrandColor);

                try
                {
                    if (Navigation.NavigationStack.Count > 1) Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    App.Logger.Error(ex, "HandleTag");
                }
            });
        }

        private void ButtonUndoCheckin(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(UndoCheckin());
        }

        private async Task UndoCheckin()
        {
            // Shares the busy flag with Checkin, so an undo cannot start while a check-in or
            // check-out is still saving.
            if (isCheckingIn)
            {
                return;
            }

            var confirmConfig = new ConfirmConfig()
            {
                Title = Tr["Fennorix_GuestDetail_AreYouSure"],
                Message = Tr["Fennorix_GuestDetail_ConfirmUndoCheckin"],
                OkText = Tr["Fennorix_General_Yes"],
                CancelText = Tr["Fennorix_General_No"]
            };

            if (!await UserDialogs.Instance.ConfirmAsync(confirmConfig))
            {
                return;
            }

            // Set only after confirmation, so cancelling leaves the buttons untouched.
            isCheckingIn = true;
            buttonUndoCheckin.IsEnabled = false;
            buttonUndoCheckin.Text = Tr["Fennorix_GuestDetail_UndoingCheckin"];
            admittedInfo.IsVisible = false;
            admittedInfo.Text = string.Empty;
            dischargedInfo.IsVisible = false;
            dischargedInfo.Text = string.Empty;

            // This attendee has been checked in, now lets toggle it back OFF
            attendee.Admitted = null;
            // Both times are cleared, so an earlier check-out is removed too. FirstAdmitted is
            // left as it was.
            attendee.Discharged = null;

            // For a group, admitted plus ones are reset to 0 and the stepper is redrawn without
            // triggering a save. For example, PlusOnes 2 logs "Undoing check in of group of 3".
            if (attendee.IsGroup && attendee.PlusOnes > 0)
            {
                attendee.AdmittedPlusOnes = 0;
                ShowPlusOnes();
                attendee.AddHistory("Undoing check in of group of " + (attendee.PlusOnes + 1));
                App.Logger.Verbose("Undoing check in of group of " + (attendee.PlusOnes + 1) + " for " + attendee.FullName + "(" + attendee.Id + ")");
            }
            else
            {
                attendee.AddHistory("Attendee check-in undone");
                App.Logger.Verbose("Undoing check-in for " + attendee.FullName + "(" + attendee.Id + ")");
            }

            await Task.Delay(200);

            // With ReturnToList, the page is popped before the save. The save and the button reset
            // below still run on this instance after it has left the stack.
            if (App.Settings.IsEnabled("ReturnToList"))
            {
                try
                {
                    if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    App.Logger.Error(ex, "UndoCheckin");
                }
            }

            // Save
            await Task.Run(async () =>
            {
                await App.DataContext.UpdateAttendee(attendee);
                await App.UpdateStatusBar();
            }).ConfigureAwait(false);

            // The save runs through Task.Run, and ConfigureAwait(false) lets this code resume on
            // any thread, so control updates are posted to the main thread. isCheckingIn is
            // cleared only there, after the save.
            Device.BeginInvokeOnMainThread(() =>
            {
                buttonCheckToggle.Text = (attendee.Admitted.HasValue && attendee.Discharged.HasValue ? Tr["Fennorix_GuestDetail_UndoCheckout"] : (attendee.Admitted.HasValue ? Tr["Fennorix_GuestDetail_Checkout"] : Tr["Fennorix_GuestDetail_Checkin"]));
                buttonCheckToggle.BackgroundColor = (attendee.Admitted.HasValue && attendee.Discharged.HasValue ? Color.FromHex("#d04444") : (attendee.Admitted.HasValue ? Color.FromHex(App.BrandColor) : Color.FromHex(App.BrandColor)));

                // The undo button is hidden again because the guest is no longer admitted.
                buttonUndoCheckin.IsVisible = false;
                buttonUndoCheckin.Text = Tr["Fennorix_GuestDetail_UndoCheckin"];
                buttonUndoCheckin.IsEnabled = true;
                isCheckingIn = false;
            });
        }

        private void ButtonCheckToggle(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(Checkin());
        }

        private async Task Checkin()
        {
            // While a registration is armed, taps are ignored until HandleTag clears
            // App.IsRegistering.
            if (App.IsRegistering)
            {
                return;
            }

            // Registration mode
            if (App.Settings.IsEnabled("RegistrationMode"))
            {
                // In registration mode, the tap only arms the next NFC scan and changes the
                // button, and HandleTag writes the media and saves. isCheckingIn is not used on
                // this path.
                App.IsRegistering = true;
                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_HoldCard"];
                buttonCheckToggle.BackgroundColor = Color.Red;
                return;
            }

            // Check in/out mode
            if (isCheckingIn)
            {
                return;
            }

            // The flag and the disabled button block repeat taps, and each early return below
            // resets both.
            isCheckingIn = true;
            buttonCheckToggle.IsEnabled = false;

            // There are three cases by state: admitted and discharged undoes the check-out,
            // admitted only checks out, and neither checks in.
            if (attendee.Admitted != null && attendee.Discharged != null)
            {
                var confirmConfig = new ConfirmConfig()
                {
                    Title = Tr["Fennorix_GuestDetail_AreYouSure"],
                    Message = Tr["Fennorix_GuestDetail_ConfirmUndoCheckout"],
                    OkText = Tr["Fennorix_General_Yes"],
                    CancelText = Tr["Fennorix_General_No"]
                };

                // On this branch, confirmation comes before the checkout permission check. The
                // check-out branch checks permission without asking.
                if (!await UserDialogs.Instance.ConfirmAsync(confirmConfig))
                {
                    buttonCheckToggle.IsEnabled = true;
                    isCheckingIn = false;
                    return;
                }

                if (await App.PermissionsManager.IsRevoked("restrict_checkout"))
                {
                    isCheckingIn = false;
                    buttonCheckToggle.IsEnabled = true;
                    return;
                }

                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_UndoingCheckout"];

                // Only Discharged is cleared, so the guest stays checked in with the original
                // admission time.
                attendee.Discharged = null;
                dischargedInfo.Text = string.Empty;
                dischargedInfo.IsVisible = false;

                if (attendee.IsGroup && attendee.PlusOnes > 0)
                {
                    attendee.AddHistory("Undoing Checking out group of " + (attendee.PlusOnes + 1));
                    App.Logger.Verbose("Undoing Checking out group of " + (attendee.PlusOnes + 1) + " for " + attendee.FullName + "(" + attendee.Id + ")");
                }
                else
                {
                    attendee.AddHistory("Attendee checked out undone");
                    App.Logger.Verbose("Attendee checked out undone - " + attendee.FullName + "(" + attendee.Id + ")");
                }
            } 
            else if (attendee.Admitted != null)
            {
                // Check out

                if (await App.PermissionsManager.IsRevoked("restrict_checkout"))
                {
                    isCheckingIn = false;
                    buttonCheckToggle.IsEnabled = true;
                    return;
                }

                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_CheckingOut"];
                // Discharged is still null at this point, so this picks App.BrandColor.
                buttonCheckToggle.BackgroundColor = (attendee.Admitted != null && attendee.Discharged != null ? Color.FromHex("#d04444") : (attendee.Admitted != null ? Color.FromHex(App.BrandColor) : Color.FromHex(App.BrandColor)));

                // This attendee is checked in, so check out
                attendee.Discharged = DateTime.Now;
                // The CheckInX key carries the checked-out text, used here for the new discharge
                // time.
                dischargedInfo.Text = String.Format(Tr["Fennorix_GuestDetail_CheckInX"], attendee.DischargedInfo);
                dischargedInfo.IsVisible = true;
                if (attendee.IsGroup && attendee.PlusOnes > 0)
                {
                    attendee.AddHistory("Checking out group of " + (attendee.PlusOnes+ 1));
                    App.Logger.Verbose("Checking out group of " + (attendee.PlusOnes+ 1) + " for " + attendee.FullName + "(" + attendee.Id + ")");
                }
                else
                {
                    attendee.AddHistory("Attendee checked out");
                    App.Logger.Verbose("Attendee checked out - " + attendee.FullName + "(" + attendee.Id + ")");
                }
            }
            else
            {
                // Blocked check
                if (attendee.IsBlocked)
                {
                    // A blocked guest is checked in only when the block-override permission is not
                    // revoked.
                    if (await App.PermissionsManager.IsRevoked("restrict_overrideblock"))
                    {
                        isCheckingIn = false;
                        buttonCheckToggle.IsEnabled = true;
                        return;
                    }
                }

                buttonCheckToggle.Text = Tr["Fennorix_GuestDetail_CheckingIn"];

                // Check in
                admittedInfo.IsVisible = true;
                attendee.Admitted = DateTime.Now;
                attendee.FirstAdmitted = DateTime.Now;
                admittedInfo.Text = String.Format(Tr["Fennorix_GuestDetail_CheckedInAt"], attendee.AdmittedInfo);

                buttonUndoCheckin.IsVisible = true;

                // For a group, every plus one is admitted at once. For example, PlusOnes 3 sets
                // the stepper to 3 of 3 and logs "Group of 4 checked in".
                if (attendee.IsGroup && attendee.PlusOnes > 0)
                {
                    attendee.AdmittedPlusOnes = attendee.PlusOnes;
                    ShowPlusOnes();
                    attendee.AddHistory("Group of " + (attendee.PlusOnes + 1) + " checked in");
                    App.Logger.Verbose("Checking in group of " + (attendee.PlusOnes + 1) + " for " + attendee.FullName + "(" + attendee.Id + ")");
                }
                else
                {
                    attendee.AddHistory("Attendee checked in");
                    App.Logger.Verbose("Checking in " + attendee.FullName + "(" + attendee.Id + ")");
                }
            }

            // Shared tail for all three cases: a short pause, an optional return to the list, the
            // save, then the button reset on the main thread.
            await Task.Delay(200);

            if (App.Settings.IsEnabled("ReturnToList"))
            {
                try
                {
                    if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    App.Logger.Error(ex, "Checkin");
                }
            }

            // Save
            await Task.Run(async () =>
            {
                    await App.DataContext.UpdateAttendee(attendee);
                    await App.UpdateStatusBar();
            }).ConfigureAwait(false);

            // Text and colour are recomputed from the saved state. The flag and button are
            // released only after the save has finished.
            Device.BeginInvokeOnMainThread(() =>
            {
                buttonCheckToggle.Text = (attendee.Admitted != null && attendee.Discharged != null ? Tr["Fennorix_GuestDetail_UndoCheckout"] : (attendee.Admitted != null ? Tr["Fennorix_GuestDetail_Checkout"] : Tr["Fennorix_GuestDetail_Checkin"]));
                buttonCheckToggle.BackgroundColor = (attendee.Admitted != null && attendee.Discharged != null ? Color.FromHex("#d04444") : (attendee.Admitted != null ? Color.FromHex(App.BrandColor) : Color.FromHex(App.BrandColor)));
                buttonCheckToggle.IsEnabled = true;
                isCheckingIn = false;
            });
        }

        private void StepperPlusOnesValueChanged(object sender, ValueChangedEventArgs e)
        {
            // This runs for user steps only, because ShowPlusOnes detaches this handler while it
            // sets the value.
            TaskUtilities.FireAndForgetSafeAsync(PlusOnesChanged(e));
        }

        private async Task PlusOnesChanged(ValueChangedEventArgs e)
        {
            // Lowering the count counts as a check-out and needs that permission. A refused step
            // sets the stepper back to the saved count without ValueChanged, once the stepper's own
            // change has finished.
            if (e.NewValue < e.OldValue && await App.PermissionsManager.IsRevoked("restrict_checkout"))
            {
                Device.BeginInvokeOnMainThread(ShowPlusOnes);
                return;
            }

            // Nothing is saved for a 0 to 0 change or when the guest has no plus ones.
            if ((e.NewValue == 0 && e.OldValue == 0) || attendee.PlusOnes == 0)
                return;

            // For example, with PlusOnes 4 and a step from 2 to 3, the label reads "3 of 4 plus
            // one(s) admitted", history records it, AdmittedPlusOnes becomes 3 and the attendee is
            // saved.
            labelAdmitted.Text = String.Format(Tr["Fennorix_GuestDetail_PlusOnesAdmitted"], e.NewValue, attendee.PlusOnes);
            attendee.AddHistory("Attendee " + e.NewValue + " of " + attendee.PlusOnes + " plus ones admitted");

            // Convert.ToInt32 rounds the stepper's double value to the nearest integer.
            attendee.AdmittedPlusOnes = Convert.ToInt32(e.NewValue);
            App.Logger.Verbose("Attendee " + e.NewValue + " of " + attendee.PlusOnes + " plus ones admitted");

            // Every accepted step saves at once and refreshes the status bar. No busy flag guards
            // this path.
            await App.DataContext.UpdateAttendee(attendee);
            await App.UpdateStatusBar();
        }
    }
}
