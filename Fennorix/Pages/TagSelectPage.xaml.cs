/*
 * Modal picker listing the current event's tags by FriendlyName; picking a tag, or the overview
 * option as a tag with an empty Name, awaits the supplied callback and then pops the modal.
 * Building the page sets Stats.IsComingFromTagSelect so Stats skips its own replot when the modal
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;

namespace Fennorix.Pages
{
    public partial class TagSelectPage : ContentPage, ITranslatable
    {
        /// <summary>
        /// Invoked with the chosen tag and awaited before the modal is dismissed.
        /// </summary>
        private Func<Tag,Task> callback;
        IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>();

            Tr.Add("Fennorix_TagSelect_Overview", "Show overview");
            Tr.Add("Fennorix_General_Cancel", "Cancel");

            this.Translate(Tr, translations);
        }

        public TagSelectPage(Func<Tag,Task> callback)
        {
            InitializeComponent();

            Translate(App.Translations);

            Stats.IsComingFromTagSelect = true;
            this.callback = callback;

            var items = from q in App.DataContext.CurrentEvent.TagsList
                           orderby q.FriendlyName
                           select q;
            listTags.ItemsSource = items;
        }
        void TagSelectCancelled(object sender, EventArgs e)
        {
            this.Navigation.PopModalAsync();
        }

        void TagItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(TagItemSelectedAsync(e));
        }

        async Task TagItemSelectedAsync(SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below re-raises the selection event with null, which this
            // check ends.
            if (e.SelectedItem == null) return;
            var tag = e.SelectedItem as Tag;
            listTags.SelectedItem = null;
            await this.callback(tag);
            await this.Navigation.PopModalAsync();
        }

        void ShowOverviewSelected(object sender, EventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(ShowOverviewAsync());
        }

        async Task ShowOverviewAsync()
        {
            // An empty Name is what the Stats callback treats as the event-wide overview.
            await this.callback(new Tag{ Name = "" });
            await this.Navigation.PopModalAsync();
        }
    }
}
