/*
 * Each row's buttons take the row's Tally as their binding context. The handlers turn its
 * displayed name back into the stored name before calling the DataContext. Afterwards, ItemsSource
 * is replaced with a fresh GetTallies result instead of editing the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennorix.Model.DataObjects;
using Xamarin.Forms;

namespace Fennorix.Pages {

    /// <summary>
    /// Lists the event's tallies with + and − per row; every change reloads the list from the
    /// store.
    /// </summary>
    public partial class Tallies : ContentPage {

        public Tallies(List<Tally> tallies) {
            InitializeComponent();
            listTallies.ItemsSource = tallies;
        }

        private async void AddClicked(object sender, EventArgs e) {
            // A button whose context is not a Tally does nothing.
            var t = ((Button)sender).BindingContext as Tally;
            if (t == null) return;
            await App.DataContext.AddTally(await FullName(t.Name));
            await Reload();
        }

        private async void RemoveClicked(object sender, EventArgs e) {
            var t = ((Button)sender).BindingContext as Tally;
            if (t == null) return;
            await App.DataContext.RemoveTally(await FullName(t.Name));
            await Reload();
        }

        private async void NewTallyClicked(object sender, EventArgs e) {
            var name = await DisplayPromptAsync("New tally", "Name");
            // A cancelled prompt returns null; null and blank names are ignored.
            if (string.IsNullOrWhiteSpace(name)) return;
            await App.DataContext.CreateTally(name);
            await Reload();
        }

        /// <summary>GetTallies shows names longer than 25 characters cut short: + and − write under the tally's own name.</summary>
        private static async Task<string> FullName(string shown) {
            var tallies = await App.DataContext.Client.GetSyncTable<Tally>().ToListAsync();
            // Example: a stored name "Volunteers from the north entrance" (34 characters) is shown
            // as "Volunteers from the north...", and this maps it back. Names of 25 characters or
            // fewer come back unchanged. If two long names share their first 25 characters, the
            // first one in the table wins.
            return tallies.Select(x => x.Name).FirstOrDefault(x => x.Length > 25 && x.Substring(0, 25) + "..." == shown) ?? shown;
        }

        private async Task Reload() {
            listTallies.ItemsSource = await App.DataContext.GetTallies();
        }
    }
}
