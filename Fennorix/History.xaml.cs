using System;
using Fennorix.Model.DataObjects;
using Xamarin.Forms;

namespace Fennorix {

    /// <summary>
    /// Lists the attendee's history entries, one per line of Attendee.History.
    /// </summary>
    public partial class History : ContentPage {

        public History(Attendee attendee) {
            InitializeComponent();
            listHistory.ItemsSource = (attendee.History ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
