using Xamarin.Forms;

namespace Fennorix.Pages {

    /// <summary>
    /// Full-screen page with no way out: it shows the message it is given and ignores the back
    /// button.
    /// </summary>
    public partial class Blocked : ContentPage {

        public Blocked(string message) {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            labelMessage.Text = message;
        }

        protected override bool OnBackButtonPressed() {
            return true;
        }
    }
}
