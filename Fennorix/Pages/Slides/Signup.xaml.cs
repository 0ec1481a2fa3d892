/*
 * Signup form. It checks the name, then the email, then the email format, then the password, and
 * stops at the first failure with an alert. When all checks pass, it pushes CreatingAccount with
 * the three values as typed. Another button replaces the main page with Signin, and ShowPass
 * toggles password masking.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages.Slides
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Signup : ContentPage
    {
        public Signup()
        {
            SetValue(NavigationPage.HasNavigationBarProperty, false);
            InitializeComponent();

            btnSignup.Pressed += BtnSignup_Pressed;
            btnSignin.Pressed += BtnSignin_Pressed;
        }

        private void BtnBack_Pressed(object sender, EventArgs e)
        {
            if (Navigation.NavigationStack.Count > 0)
            {
                App.NavPage.PopAsync();
            }
        }

        private void BtnSignin_Pressed(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Signin();
        }

        private void BtnSignup_Pressed(object sender, EventArgs e)
        {
            // The Pressed handler cannot await, so the validation and navigation task is started
            // here and handed to FireAndForgetSafeAsync.
            SignupAsync().FireAndForgetSafeAsync();
        }

        private async System.Threading.Tasks.Task SignupAsync()
        {
            if (string.IsNullOrWhiteSpace(textName.Text))
            {
                await DisplayAlert("Required", "Please enter your name", "OK");
                return;
            }
            else if (string.IsNullOrWhiteSpace(textEmail.Text))
            {
                await DisplayAlert("Required", "Please enter an email address", "OK");
                return;
            }
            else if (!Regex.Match(textEmail.Text, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$").Success)
            {
                await DisplayAlert("Invalid email", "Please enter a valid email address", "OK");
                return;
            }
            else if (string.IsNullOrWhiteSpace(textPassword.Text))
            {
                await DisplayAlert("Required", "Please enter a password", "OK");
                return;
            }

            await App.NavPage.PushAsync(new CreatingAccount(textName.Text, textEmail.Text, textPassword.Text));
        }

        public void ShowPass(System.Object sender, EventArgs args)
        {
            textPassword.IsPassword = !textPassword.IsPassword;
        }
    }
}
