/*
 * Builds the tabbed main page, stores it in App.Menu, and opens the second tab for a setting, the
 * argument or tablets.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace Fennorix.Pages
{
    public partial class Menu : TabbedPage
    {
        public Menu(bool guestList = false)
        {
            InitializeComponent();

            App.Menu = this;

            if ((App.Settings.IsEnabled("StartGuestList") || guestList) || Device.Idiom == TargetIdiom.Tablet)
            {
                App.Logger.Verbose("Starting on guestlist page");
                // Needs at least two tabs from the XAML, which exist only after
                // InitializeComponent runs.
                CurrentPage = Children[1];
            }
        }
    }
}
