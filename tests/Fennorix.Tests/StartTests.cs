/*
 * Checks the app's first screens on a plain start with no ServerTest server: Signup is shown, user
 * data and theme values are set up, and a saved DontShowStartScreen setting sends the next start
 * straight to Signin. It also walks Signup's field checks in their order and the Signin page's
 * password toggle, device information and web page.
 */
using System.IO;
using System.Linq;
using Fennorix.Pages;
using Fennorix.Pages.Slides;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class StartTests
    {
        [Fact]
        public void A1_StartShowsSignupWithSettingsAndThemeThenSigninWhenStartScreenSkipped()
        {
            Phone.Start();

            Assert.IsType<Signup>(Phone.User.WaitForPage<Signup>());
            Assert.True(File.Exists(Path.Combine(Phone.Host.Files.Folder, Constants.UserDataPath)));
            Assert.Equal("#212121", App.Theme_TextColor);
            Assert.Equal("000000=FF1E88E5", App.BrandColorMapping);

            // The setting is saved in the user data file, which the second start copies into its
            // new folder before the app runs.
            Phone.User.Run(() => App.Settings.Update("DontShowStartScreen", true));
            var folder = Phone.Host.Files.Folder;
            Phone.Start(prepare: f => File.Copy(Path.Combine(folder, Constants.UserDataPath), Path.Combine(f, Constants.UserDataPath)));

            Assert.IsType<Signin>(Phone.User.WaitForPage<Signin>());
        }

        [Fact]
        public void A2_SignupChecksEachFieldInTurn()
        {
            Phone.Start();
            var signup = Phone.User.WaitForPage<Signup>();

            // Clears earlier dialogs first so WaitForDialog sees the alert raised by this press.
            void Expect(string message)
            {
                Phone.User.ClearShown();
                signup.Press("btnSignup");
                Assert.Equal(message, Phone.WaitForDialog("alert").Message);
            }

            Expect("Please enter your name");
            signup.Type("textName", "Anna");
            Expect("Please enter an email address");
            // An address with no part after the domain name is rejected as invalid, while the
            // ".info" one gets past to the password check.
            signup.Type("textEmail", "anna@example");
            Expect("Please enter a valid email address");
            signup.Type("textEmail", "anna@example.info");
            Expect("Please enter a password");

            signup.Press("btnSignin");
            Assert.IsType<Signin>(Phone.User.WaitForPage<Signin>());
        }

        [Fact]
        public void B9_SigninShowsPasswordWifiPageAndDeviceInfo()
        {
            Phone.Start();
            var signup = Phone.User.WaitForPage<Signup>();
            signup.Press("btnSignin");
            var signin = Phone.User.WaitForPage<Signin>();

            signin.Press("Show");
            Assert.False(signin.Find<Entry>("textPassword").IsPassword);

            // Tapping the logo shows device information that includes the native device id.
            Phone.User.Tap(signin.Find<View>("logo"));
            var info = Phone.WaitForDialog("alert");
            Assert.Contains("Id: " + Phone.Host.Native.GetDeviceId(), info.Message);

            // The queued answer is the address the web link prompts for; the page then opens a
            // WebView on that URL.
            Phone.User.Answer("about:blank");
            Phone.User.Tap(signin.Find<View>("accessWeb"));
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() is ContentPage page && page.Content is WebView web && ((UrlWebViewSource)web.Source).Url == "about:blank"));
        }
    }
}
