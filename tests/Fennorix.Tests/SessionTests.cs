using System;
using System.IO;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.Slides;
using Fennorix.Server;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class SessionTests : IDisposable
    {
        readonly RunningServer server = ServerHost.Start(ServerHost.DefaultSeedFile, Path.Combine(Path.GetTempPath(), "fennorix-tests", Guid.NewGuid() + ".json"));

        public void Dispose() => server.Stop();

        /// <summary>Starts the app (on the phone files of an earlier start, if given) and opens Signin.</summary>
        Signin OpenSignin(string folder = null)
        {
            Phone.Start(server.BaseAddress, f => { if (folder != null) foreach (var file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(f, Path.GetFileName(file))); });
            Phone.User.WaitForPage<Signup>().Press("btnSignin");
            return Phone.User.WaitForPage<Signin>();
        }

        void SignIn(Signin signin, string password = "secret1")
        {
            Phone.User.ClearShown();
            signin.Type("textEmail", "anna@example.com");
            signin.Type("textPassword", password);
            signin.Press("Sign in");
        }


        Guid EventId => server.Store.GetEvents("anna@example.com").First(x => x.Active).Id;

        static string Barcode(string password, Guid eventId, DateTime expires) =>
            AsyncHelpers.Base64Encode(AsyncHelpers.EncryptDecrypt(JsonConvert.SerializeObject(new { u = "anna@example.com", p = AsyncHelpers.Base64Encode(password), e = eventId.ToString(), t = expires.ToString("o") }), 1436));

        void ScanIn()
        {
            OpenSignin();
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
        }

        [Fact]
        public void B1_SigninListsEventsAndDownloadsThePickedOne()
        {
            var signin = OpenSignin();
            SignIn(signin, "wrong");
            Assert.Equal("Error", Phone.WaitForDialog("alert").Title);

            SignIn(signin);
            var listing = Phone.User.WaitForPage<EventListing>();
            var events = listing.Find<ListView>("eventsList");
            Assert.Equal(new[] { "Fennorix Launch Night" }, Phone.User.Run(() => events.ItemsSource.Cast<Event>().Select(x => x.Title).ToArray()));
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Event>().First());

            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Assert.Equal(7, Phone.User.Run(() => App.DataContext.GetAttendeesCountAsync(), 10)); // one of the 8 is blocked
            Assert.Equal("Fennorix Launch Night", App.DataContext.CurrentEvent.Title);

            foreach (var e in server.Store.GetEvents("anna@example.com"))
                server.Store.UpdateEvent(e.Id, x => x.Active = false);
            SignIn(OpenSignin());
            Assert.Equal("No events found", Phone.WaitForDialog("alert").Title);
        }
        [Fact]
        public void A2_SignupCreatesTheAccountAndDownloadsItsDemoEvent()
        {
            Phone.Start(server.BaseAddress);
            var signup = Phone.User.WaitForPage<Signup>();
            signup.Type("textName", "Ben");
            signup.Type("textEmail", "anna@example.com");
            signup.Type("textPassword", "secret2");
            signup.Press("btnSignup");
            Assert.Equal("Whoops", Phone.WaitForDialog("alert").Title);

            Assert.IsType<Signup>(Phone.User.WaitForPage<Signup>());
            signup.Type("textEmail", "ben@example.com");
            signup.Press("btnSignup");
            var completed = Phone.User.WaitForPage<Completed>();
            Assert.Equal("We've sent the demo ticket to ben@example.com", completed.Find<Label>("textSentTo").Text);
            Assert.Contains(server.Store.Tickets, x => x.Username == "ben@example.com");

            completed.Press("Browse the guest list");
            Assert.IsType<Guestlist>(Phone.User.WaitForPage<Guestlist>(20));
            Assert.Equal("ben@example.com", App.UserManager.Username);
            Assert.Equal(server.Store.GetEvents("ben@example.com").Single().Id, App.DataContext.CurrentEvent.Id);
        }

        [Fact]
        public void B2_CancelledDownloadGoesBackToSigninAndRemovesTheEvent()
        {
            var signin = OpenSignin();
            var cancelled = false;
            EventHandler press = null;
            press = (s, e) =>
            {
                QueryExtensionHandler.ProgressUpdated -= press;
                if (!cancelled)
                    signin.Press("buttonCancel");
                cancelled = true;
            };
            QueryExtensionHandler.ProgressUpdated += press;
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));

            Assert.True(Phone.User.WaitFor(() => cancelled && Phone.Host.TopPage() is Signin page && page != signin));
            Assert.False(Phone.Host.Files.FileExists(Constants.EventDataPath));
        }

        [Fact]
        public void B3_SigninBarcodeSignsInAndDownloadsItsEvent()
        {
            OpenSignin();
            Phone.User.Scan("not a sign-in barcode");
            Assert.Equal("Barcode Issue", Phone.WaitForDialog("alert").Title);

            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal("This authentication barcode has expired", Phone.WaitForDialog("alert").Message);

            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Assert.Equal(EventId, App.DataContext.CurrentEvent.Id);
        }

        [Fact]
        public void B5_RestartWithASavedEventReconstitutesTheSession()
        {
            ScanIn();
            var token = App.UserManager.AccessToken;
            Phone.User.Run(() =>
            {
                App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "VIP").IsSelected = false;
                App.DataContext.SaveFilters();
            });
            var folder = Phone.Host.Files.Folder;

            OpenSignin(folder);
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Assert.Equal(("anna@example.com", token, "Fennorix Launch Night"), (App.UserManager.Username, App.UserManager.AccessToken, App.DataContext.CurrentEvent.Title));
            Assert.False(App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "VIP").IsSelected);
            Assert.Equal(7, Phone.User.Run(() => App.DataContext.GetAttendeesCountAsync(), 10));
        }
    }
}
