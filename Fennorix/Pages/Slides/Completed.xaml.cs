/*
 * Final page of the signup flow. It shows the address the demo ticket was sent to and keeps the
 * credentials. Either click handler pushes a Downloading page with those credentials; the last
 * argument is false from the scan handler and true from the guest-list handler.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Fennorix.Pages.Slides
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class Completed : ContentPage
    {

        /// <summary>
        /// Both are set once in the constructor so that both click handlers can pass them on;
        /// username holds the email address.
        /// </summary>
        readonly string password;
        readonly string username;

        public Completed(string email, String password)
        {
            SetValue(NavigationPage.HasNavigationBarProperty, false);

            InitializeComponent();

            textSentTo.Text = "We've sent the demo ticket to " + email;
            username = email;
            this.password = password;

            btnVids.Pressed += BtnVids_Pressed;
        }



        void ScanClick(System.Object sender, EventArgs args)
        {
            App.NavPage.PushAsync(new Downloading(username, password, false));
        }


        void GuestlistClick(System.Object sender, EventArgs args)
        {
            App.NavPage.PushAsync(new Downloading(username, password, true));
        }

        void BtnVids_Pressed(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("https://www.youtube.com/watch?v=VIDEO_ID&list=PLAYLIST_ID"));
        }
    }
}
