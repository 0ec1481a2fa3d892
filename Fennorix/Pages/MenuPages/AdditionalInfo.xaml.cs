/*
 * Shows an attendee's additional info in an editor and saves it when the page goes away. Text that
 * is unchanged, or blank on both sides, is only logged. A real change adds a history entry, sets
 * AdditionalInfo and passes the attendee to App.DataContext.UpdateAttendee. Translate builds
 * English defaults keyed by translation id and hands them, with the app's translations, to
 * TranslatableServices.Translate; the constructor then reads the help label from Tr.
 */
using System.Collections.Generic;
using System.Linq;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages.MenuPages
{
	public partial class AdditionalInfo : ContentPage, ITranslatable
	{
		IDictionary<string, string> Tr { get; set; }
		public void Translate(IDictionary<string, string> translations)
		{
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_General_Help", "Help");
			Tr.Add("Fennorix_AdditionalInfo_GuestNotes", "Guest notes");
			
			Services.TranslatableServices.Translate(this, Tr, translations);
		}

        Attendee attendee;
		public AdditionalInfo(Attendee attendee)
		{
			InitializeComponent();
			// Translate must run before the toolbar item below, because the item reads its label
			// from Tr.
			Translate(App.Translations);
			
			this.attendee = attendee;

			AdditionalInfoEditor.Focus();
			// The editor starts from AdditionalInfoFormatted, while OnDisappearing compares
			// against and stores into AdditionalInfo.
			AdditionalInfoEditor.Text = this.attendee.AdditionalInfoFormatted;

            ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () =>
            {
                App.LaunchHelp();
            }));
		}

		protected override void OnDisappearing ()
		{
            // Null, empty and whitespace-only count as the same value, so going from null to "" is
            // treated as no change.
            if (this.attendee.AdditionalInfo == AdditionalInfoEditor.Text || (string.IsNullOrWhiteSpace(this.attendee.AdditionalInfo) && string.IsNullOrWhiteSpace(AdditionalInfoEditor.Text)))
            {
                App.Logger.Verbose("No changes for additional info", "OnDisappearing");

                base.OnDisappearing();
                return;
            }

            // The history entry writes "nothing" for a blank side, e.g. "from nothing to VIP". The
            // verbose log below prints the raw values instead.
            this.attendee.AddHistory(string.Format("Changed additional info from {0} to {1}",
                string.IsNullOrWhiteSpace(this.attendee.AdditionalInfo) ? "nothing" : this.attendee.AdditionalInfo,
                string.IsNullOrWhiteSpace(AdditionalInfoEditor.Text) ? "nothing" : AdditionalInfoEditor.Text)
            );

            App.Logger.Verbose(string.Format("Changed additional info from {0} to {1}",
                this.attendee.AdditionalInfo,
                AdditionalInfoEditor.Text), "OnDisappearing");
            // The editor text is stored exactly as typed, before UpdateAttendee is called with the
            // attendee.
            this.attendee.AdditionalInfo = AdditionalInfoEditor.Text;
			App.DataContext.UpdateAttendee(this.attendee);

			base.OnDisappearing ();
		}
	}
}
