/*
 * Shows a list of attendees supplied by the caller. When one is tapped, it hands that attendee to
 * the caller's async callback and pops this page off the navigation stack. Cancel pops the page
 * without calling back.
 */
using System;
using System.Collections.Generic;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages {

    public partial class CantScanSelect : ContentPage, ITranslatable {
        private Func<Attendee, System.Threading.Tasks.Task> callback;

        private IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations) {
            Tr = new Dictionary<string, string>();
            Tr.Add("Fennorix_General_Cancel", "Cancel");

            TranslatableServices.Translate(this, Tr, translations);
        }

        public CantScanSelect(List<Attendee> attendees, Func<Attendee, System.Threading.Tasks.Task> callback) {
            InitializeComponent();
            Translate(App.Translations);
            this.callback = callback;
            listFoundGuests.ItemsSource = attendees;
        }

        private void CancelSelected(object sender, EventArgs e) {
            // The page is popped only when another page sits beneath it, so a root page is never
            // removed.
            if (Navigation.NavigationStack.Count > 1) {
                Navigation.PopAsync();
            }
        }

        private void GuestSelected(object sender, SelectedItemChangedEventArgs e) {
            if (e.SelectedItem == null) return;

            var selectedGuest = e.SelectedItem as Attendee;
            // Clearing the selection raises SelectedItemChanged again with a null item, which the
            // guard above ignores. It also lets the same row be tapped again.
            listFoundGuests.SelectedItem = null;
            // The returned task is not awaited, so the pop below can run before the callback
            // finishes.
            callback(selectedGuest);

            if (Navigation.NavigationStack.Count > 1) {
                Navigation.PopAsync();
            }
        }
    }
}
