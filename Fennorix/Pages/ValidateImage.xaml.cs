using System;
using System.IO;
using Fennorix.Model.DataObjects;
using Xamarin.Forms;

namespace Fennorix.Pages {

    /// <summary>
    /// Shown modally so staff can compare the guest's photo with the person; only Confirm runs
    /// the completion callback.
    /// </summary>
    public partial class ValidateImage : ContentPage {

        private Action onComplete;

        public ValidateImage(Attendee attendee, Action onComplete) {
            InitializeComponent();
            this.onComplete = onComplete;

            if (!string.IsNullOrWhiteSpace(attendee.Image)) {
                byte[] bytes = Convert.FromBase64String(attendee.Image);
                // A fresh stream per call so the image can be loaded again.
                imageGuest.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            labelName.Text = attendee.FullName;
        }

        private async void ConfirmClicked(object sender, EventArgs e) {
            await Navigation.PopModalAsync();
            onComplete();
        }

        private async void CancelClicked(object sender, EventArgs e) {
            await Navigation.PopModalAsync();
        }
    }
}
