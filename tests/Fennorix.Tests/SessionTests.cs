using System;
using System.IO;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.Slides;
using Fennorix.Server;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class SessionTests : IDisposable
    {
        readonly RunningServer server = ServerHost.Start(ServerHost.DefaultSeedFile, Path.Combine(Path.GetTempPath(), "fennorix-tests", Guid.NewGuid() + ".json"));

        public void Dispose() => server.Stop();

        Signin OpenSignin()
        {
            Phone.Start(server.BaseAddress);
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
    }
}
