/*
 * Lets the user attach one tag to an attendee supplied by the caller, either by picking from the
 * current event's tags or by typing a new one. The constructor runs Translate before anything
 * reads Tr, then stores the attendee and callback and fills the list. Both paths add the tag to
 * the attendee, await the callback so the caller can redraw its tag display, and then pop this
 * page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Fennorix.Model.DataObjects;
using Xamarin.Forms;
using System.Collections.Generic;
using Fennorix.Controls;
using Fennorix.Services;

namespace Fennorix
{
	public partial class AddTags : ContentPage, ITranslatable
	{
		private Attendee attendee;
		/// <summary>
		/// Awaited after a tag is added. Typing a tag the attendee already has skips it.
		/// </summary>
		private Func<Task> callback;

		private IDictionary<string, string> Tr { get; set; }

		public void Translate(IDictionary<string, string> translations)
		{
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_AddTags_CreateNewTag", "Create new tag");
			Tr.Add("Fennorix_General_OK", "OK");
			Tr.Add("Fennorix_General_Cancel", "Cancel");
			Tr.Add("Fennorix_AddTags_EnterTag", "Enter tag");
			Tr.Add("Fennorix_AddTags_Add", "Add");
			Tr.Add("Fennorix_AddTags_CantAddBlank", "Can’t add a blank tag");
			Tr.Add("Fennorix_AddTags_CantContainCommas", "Tags cannot contain commas");
			Tr.Add("Fennorix_AddTags_CantContainQuotes", "Tags cannot contain apostrophes");
			TranslatableServices.Translate(this, Tr, translations);
		}

		public AddTags (Attendee attendee, Func<Task> callback)
		{
			InitializeComponent ();
			Translate(App.Translations);

			this.callback = callback;
			this.attendee = attendee;

			// OrderBy is deferred, so the event's TagsList is read and sorted when the list
			// enumerates ItemsSource.
			var tags = App.DataContext.CurrentEvent.TagsList.OrderBy(x => x.FriendlyName);
			listTag.ItemsSource = tags;
		}

		void AddNewTagClicked(object sender, EventArgs e)
		{
			TaskUtilities.FireAndForgetSafeAsync(AddTag());
		}

		async Task AddTag()
		{
			var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
			{
				Title = Tr["Fennorix_AddTags_EnterTag"],
				OkText = Tr["Fennorix_AddTags_Add"],
				CancelText = Tr["Fennorix_General_Cancel"]
			});
			// Cancelling the prompt leaves this page open and the attendee unchanged.
			if (!result.Ok)
				return;

			if (String.IsNullOrWhiteSpace(result.Text))
			{
				await UserDialogs.Instance.AlertAsync(new AlertConfig { Title = Tr["Fennorix_AddTags_CantAddBlank"], OkText = Tr["Fennorix_General_OK"] });
				return;
			}
			// Apostrophes and commas are rejected outright, not stripped. Checks use the untrimmed
			// text, but the duplicate test and the stored tag use the trimmed text.
			if (result.Text.Contains("'"))
			{
				await UserDialogs.Instance.AlertAsync(new AlertConfig { Title = Tr["Fennorix_AddTags_CantContainQuotes"], OkText = Tr["Fennorix_General_OK"] });
				return;
			}
			if (result.Text.Contains(","))
			{
				await UserDialogs.Instance.AlertAsync(new AlertConfig { Title = Tr["Fennorix_AddTags_CantContainCommas"], OkText = Tr["Fennorix_General_OK"] });
				return;
			}

			// If the attendee already has the typed tag, the page still closes, but the callback
			// is skipped.
			if (!attendee.StringTagsList.Any(x => x == result.Text.Trim()))
			{
				attendee.AddTag(result.Text.Trim());
				await callback();
			}

			// The pop runs only if the navigation stack holds a page; it is reached whether or not
			// the tag was new.
			if (Navigation.NavigationStack.Count>0)
				await Navigation.PopAsync();
		}

		void CancelClicked(object sender, EventArgs e)
		{
			// Cancel pops without calling the callback, so the caller's tag display is not
			// rebuilt. The pop is not awaited.
			if (Navigation.NavigationStack.Count>0)
				Navigation.PopAsync();
		}

		void ListTagItemSelected(object sender, EventArgs e)
		{
			TaskUtilities.FireAndForgetSafeAsync(TagSelected());
		}

		async Task TagSelected()
		{
			// If the selection is not a Tag, for example null, the next line throws inside the
			// fire-and-forget task.
			var selectedTag = listTag.SelectedItem as Tag;
			// A picked tag is added by its Name, while a typed tag is added by its trimmed text.
			attendee.AddTag(selectedTag.Name);
			await callback();

			if (Navigation.NavigationStack.Count>0)
				await Navigation.PopAsync();
			}
	}
}
