/*
 * Collects a new guest's details on a form bound to a fresh Attendee, lets the user pick tags on a
 * separate page, and saves the guest to the current event. The constructor must run Translate
 * before any Tr lookup, because every label and alert text comes from that dictionary. A flag
 * makes repeated taps start only one save. The page closes before the data write runs on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Fennorix.Model.DataObjects;
using Fennorix.Controls;
using Fennorix.Services;

namespace Fennorix
{
	public partial class AddGuest : ContentPage, ITranslatable
	{
		/// <summary>
		/// Set as the page's BindingContext, so the form's entries write straight into this object
		/// before it is saved.
		/// </summary>
		private Attendee attendee;
		/// <summary>
		/// Set while a save is in progress. It is cleared when the first-name check fails or after
		/// the background write finishes.
		/// </summary>
		private bool isAddingGuest;
		private IDictionary<string, string> Tr { get; set; }

		public void Translate(IDictionary<string, string> translations)
		{
			// Holds English defaults keyed by id, and these go to TranslatableServices together
			// with the supplied translations. Any later lookup by a key not added here throws
			// KeyNotFoundException.
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_General_Help", "Help");
			Tr.Add("Fennorix_General_OK", "OK");
			Tr.Add("Fennorix_AddGuest_GuestMustHaveFirstName", "Guest must have a first name");
			Tr.Add("Fennorix_AddGuest_GuestAdded", "Guest added!");
			Tr.Add("Fennorix_AddGuest_ThisGuestHasPlusOnes", "This guest has {0} plus one(s)");
			Tr.Add("Fennorix_AddGuest_AddNameBelow", "Add name below");
			Tr.Add("Fennorix_AddGuest_FirstName", "First name");
			Tr.Add("Fennorix_AddGuest_LastName", "Last name");
			Tr.Add("Fennorix_AddGuest_EditTagsBelow", "Edit tags below");
			Tr.Add("Fennorix_AddGuest_EditTags", "Edit tags");
			Tr.Add("Fennorix_AddGuest_AddGuestNotesBelow", "Add guest notes below");
			Tr.Add("Fennorix_AddGuest_AddPlusOnesBelow", "Add plus ones below");
			Tr.Add("Fennorix_AddGuest_AddSomePlusOnes", "Add some plus ones");
			Tr.Add("Fennorix_AddGuest_AddGuest", "Add guest");
			Tr.Add("Fennorix_AddGuest_Email", "Email");
			TranslatableServices.Translate(this, Tr, translations);
		}
		
		public AddGuest (Func<Task> callback)
		{
			isAddingGuest = false;
			InitializeComponent ();
			Translate(App.Translations);
			attendee = new Attendee();

			textFirstName.Keyboard = textLastName.Keyboard = Keyboard.Create(KeyboardFlags.Suggestions);
			editorAdditionalInfo.Keyboard = Keyboard.Text;

			BindingContext = attendee;

			ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () => App.LaunchHelp()));
		}

		void ButtonAddTagClicked (object sender, EventArgs e)
		{
			// Each time the lambda passed to AddTags is invoked, it rebuilds the tag chips from
			// attendee.TagsList. It clears the old chips first so none are repeated.
			Navigation.PushAsync(new AddTags(attendee, () => {
				stackTags.Children.Clear();
				stackTags.IsVisible = true;
				foreach(var tag in attendee.TagsList)
				{
					stackTags.Children.Add(new ContentView {
						Padding = 8,
						BackgroundColor = Color.FromHex(App.Theme_TagColor),
						Content = new Label { Text = tag.FriendlyName, VerticalOptions = LayoutOptions.Start, TextColor = Color.Black }
					});
				}
				return Task.FromResult(0);
			}));
		}

		void ButtonAddAttendeeClicked(object sender, EventArgs e)
		{
			TaskUtilities.FireAndForgetSafeAsync(AddAttendeeAsync());
		}

		private async Task AddAttendeeAsync()
		{
			// A second tap while a save is running returns here, so only one attendee is created.
			if (isAddingGuest) return;
			isAddingGuest = true;

			if (String.IsNullOrWhiteSpace(attendee.FirstName))
			{
				await UserDialogs.Instance.AlertAsync(new AlertConfig { Title = Tr["Fennorix_AddGuest_GuestMustHaveFirstName"], OkText=Tr["Fennorix_General_OK"] });
				// Reset here so the user can correct the name and submit again.
				isAddingGuest = false;
				return;
			}

			// These fields are filled by code rather than the form: a new GUID id, the current
			// event, zero admitted plus ones, no barcode, and the signed-in user as creator.
			attendee.Id = Guid.NewGuid().ToString();
			attendee.EventId = App.DataContext.CurrentEvent.Id;
			attendee.AdmittedPlusOnes = 0;
			attendee.Barcode = null;
			attendee.CreatedBy = App.UserManager.Username;
			attendee.AddHistory("Attendee created");

			attendee.FirstName = Helpers.TitleCaseString(attendee.FirstName);
			attendee.LastName = Helpers.TitleCaseString(attendee.LastName);
			attendee.Email = (!string.IsNullOrWhiteSpace(attendee.Email)) ? attendee.Email.ToLower() : string.Empty;

			App.Logger.Verbose($"Creating attendee {attendee.FullName} ({attendee.Id})", "AddAttendeeAsync");

			// The alert and the page close both happen before the write, so success is shown
			// before the save has completed.
			await DisplayAlert("", Tr["Fennorix_AddGuest_GuestAdded"] , Tr["Fennorix_General_OK"]);

			if (Navigation.NavigationStack.Count>0)
				await Navigation.PopAsync();

			// The write, the tag rebuild and the status bar update run on a thread-pool task. The
			// guard flag is cleared only after all three finish.
			await Task.Run(async () => {
				await App.DataContext.AddAttendee(attendee);
				App.DataContext.RebuildTagList();
				await App.UpdateStatusBar();
				isAddingGuest = false;
			}).ConfigureAwait(false);		
		}

		void StepperPlusOnesValueChanged (object sender, ValueChangedEventArgs e)
		{
			// e.NewValue is the stepper's new value, so a value of 2 gives "This guest has 2 plus
			// one(s)".
			labelPlusOnes.Text = String.Format(Tr["Fennorix_AddGuest_ThisGuestHasPlusOnes"], e.NewValue);
		}
	}
}
