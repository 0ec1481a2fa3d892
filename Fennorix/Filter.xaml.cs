/*
 * Shows the current event's tags as a list of switches, letting the user choose which tagged
 * guests are shown and whether untagged guests appear. Each change is written straight onto the
 * Tag objects and onto the ShowUntagged flag of App.DataContext. If the "restrict_filtering"
 * permission is revoked, the controls are disabled when the page appears. Leaving the page saves
 * the filters and then invokes the callback passed to the constructor.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Controls;
using Fennorix.Services;
using System.Collections.Generic;

namespace Fennorix
{
	public partial class Filter : ContentPage, ITranslatable
	{
		private Func<Task> callback;
		private IDictionary<string, string> Tr { get; set; }

		public void Translate(IDictionary<string, string> translations)
		{
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_Filter_HideUntagged", "Hide untagged guests");
			Tr.Add("Fennorix_Filter_SelectAll", "Select all");
			Tr.Add("Fennorix_Filter_DeselectAll", "Deselect all");
			Tr.Add("Fennorix_Filter_ShowUntagged", "Show untagged guests");
			Tr.Add("Fennorix_Filter_ChangeRestricted", "This device has been restricted from changing filters");
			TranslatableServices.Translate(this, Tr, translations);
		}

		public Filter (Func<Task> callback)
		{
			InitializeComponent ();
			Translate(App.Translations);
			this.callback = callback;
			// The button names the action it will take, which is the reverse of the current
			// setting.
			if (App.DataContext.ShowUntagged)
			{
				buttonToggleUntaggedGuests.Text = Tr["Fennorix_Filter_HideUntagged"];
			} else {
				buttonToggleUntaggedGuests.Text = Tr["Fennorix_Filter_ShowUntagged"];
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			TaskUtilities.FireAndForgetSafeAsync(AppearingAsync());
		}

		private async Task AppearingAsync()
		{
			// Tags are listed sorted by FriendlyName. The list is filled before the permission
			// check, so it still shows when editing is blocked.
			var tags = App.DataContext.CurrentEvent.TagsList.OrderBy(x => x.FriendlyName);
			listFilter.ItemsSource = tags;

			if (await App.PermissionsManager.IsRevoked("restrict_filtering", showAlert: true, alertMessage: Tr["Fennorix_Filter_ChangeRestricted"]))
			{
				this.buttonToggleUntaggedGuests.IsEnabled = false;
				this.buttonSelectAll.IsEnabled = false;
				this.buttonDeselectAll.IsEnabled = false;
				this.listFilter.IsEnabled = false;
			}
			else
			{
				// Controls are enabled explicitly in this branch so the disabled state from an
				// earlier appearance does not carry over.
				this.buttonToggleUntaggedGuests.IsEnabled = true;
				this.buttonSelectAll.IsEnabled = true;
				this.buttonDeselectAll.IsEnabled = true;
				this.listFilter.IsEnabled = true;
			}
		}

		void ToggleUntaggedGuestsClicked (object sender, EventArgs e)
		{
			// Flips App.DataContext.ShowUntagged and relabels the button with the opposite action.
			if (App.DataContext.ShowUntagged)
			{
				buttonToggleUntaggedGuests.Text = Tr["Fennorix_Filter_ShowUntagged"];
				App.DataContext.ShowUntagged = false;
				App.Logger.Verbose("Showing untagged guests", "ToggleUntaggedGuestsClicked");
			}
			else
			{
				buttonToggleUntaggedGuests.Text = Tr["Fennorix_Filter_HideUntagged"];
				App.DataContext.ShowUntagged = true;
				App.Logger.Verbose("Hiding untagged guests", "ToggleUntaggedGuestsClicked");
			}
		}

		void DeselectAll_Clicked (object sender, EventArgs e)
		{
			// OrderBy is deferred, so the loop changes the shared Tag objects. Assigning the same
			// query to ItemsSource then sorts them again and rebuilds the rows with the new flags.
			var tags = App.DataContext.CurrentEvent.TagsList.OrderBy(x => x.FriendlyName);
			foreach(Tag tag in tags)
			{
				tag.IsSelected = false;
			}			
			listFilter.ItemsSource = tags;
		}

		void SelectAll_Clicked (object sender, EventArgs e)
		{
			// Works the same way as DeselectAll_Clicked, except that every flag is set to true.
			var tags = App.DataContext.CurrentEvent.TagsList.OrderBy(x => x.FriendlyName);
			foreach(Tag tag in tags)
			{
				tag.IsSelected = true;
			}			
			listFilter.ItemsSource = tags;
		}


		void SettingOnChanged (object sender, ToggledEventArgs e)
		{
			var toggle = (Switch)sender;
			// Each row's switch has its Tag as BindingContext. The matching event tag is found by
			// Name and given the same IsSelected value. A row with no Tag, or with no match, is
			// ignored.
			var tag = toggle.BindingContext as Tag;
			if (tag == null)
				return;

			var tagToChange = App.DataContext.CurrentEvent.TagsList.FirstOrDefault(x => x.Name == tag.Name);

			if (tagToChange == null)
				return;

			if (tag.IsSelected)
			{
				App.Logger.Verbose("Showing " + tag.Name + " guests", "SettingOnChanged");
				tagToChange.IsSelected = true;
			}
			else
			{
				App.Logger.Verbose("Hiding " + tag.Name + " guests", "SettingOnChanged");
				tagToChange.IsSelected = false;
			}
		}

		protected override void OnDisappearing()
		{
			// Filters are saved before the callback runs, and the Task the callback returns is not
			// awaited.
			App.DataContext.SaveFilters();
			callback.Invoke();
			base.OnDisappearing();
		}

		void ListFilterItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing SelectedItem raises this handler again with null, and this check ends it
			// there, so rows never stay highlighted.
			if (e.SelectedItem == null) return;
			
			listFilter.SelectedItem = null;
		}
	}
}
