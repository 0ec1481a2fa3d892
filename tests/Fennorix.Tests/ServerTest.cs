using System;
using System.IO;
using System.Linq;
using Fennorix.Pages;
using Fennorix.Pages.Slides;
using Fennorix.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>A test with its own stubs/Server, started from the seed, and the steps that reach a session.</summary>
    public abstract class ServerTest : IDisposable
    {
        protected readonly RunningServer server = ServerHost.Start(ServerHost.DefaultSeedFile, Path.Combine(Path.GetTempPath(), "fennorix-tests", Guid.NewGuid() + ".json"));

        public void Dispose() => server.Stop();

        /// <summary>Starts the app (on the phone files of an earlier start, if given) and opens Signin.</summary>
        protected Signin OpenSignin(string folder = null, Action prepare = null)
        {
            Phone.Start(server.BaseAddress, f =>
            {
                prepare?.Invoke();
                if (folder != null)
                    foreach (var file in Directory.GetFiles(folder))
                        File.Copy(file, Path.Combine(f, Path.GetFileName(file)));
            });
            Phone.User.WaitForPage<Signup>().Press("btnSignin");
            return Phone.User.WaitForPage<Signin>();
        }

        protected void SignIn(Signin signin, string password = "secret1")
        {
            Phone.User.ClearShown();
            signin.Type("textEmail", "anna@example.com");
            signin.Type("textPassword", password);
            signin.Press("Sign in");
        }

        protected Guid EventId => server.Store.GetEvents("anna@example.com").First(x => x.Active).Id;

        protected static string Barcode(string password, Guid eventId, DateTime expires, string user = "anna@example.com") =>
            AsyncHelpers.Base64Encode(AsyncHelpers.EncryptDecrypt(JsonConvert.SerializeObject(new { u = user, p = AsyncHelpers.Base64Encode(password), e = eventId.ToString(), t = expires.ToString("o") }), 1436));

        /// <summary>Signs in with a sign-in barcode and waits for the Scan tab.</summary>
        protected Scan ScanIn(Action prepare = null, string user = "anna@example.com")
        {
            OpenSignin(prepare: prepare);
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5), user));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            return (Scan)Phone.User.CurrentPage;
        }

        /// <summary>Taps the Menu tab of this page.</summary>
        protected static T Tab<T>() where T : Page => Phone.User.Run(() => (T)(App.Menu.CurrentPage = App.Menu.Children.OfType<T>().First()));

        protected static void Toolbar(Page page, string text) => Phone.User.Run(() => ((IMenuItemController)page.ToolbarItems.First(x => x.Text == text)).Activate());

        protected static void Sync() => Phone.User.Await(() => App.DataContext.SyncData(), 30);

        /// <summary>Picks an event on More's Switch event, confirms, and waits for its download to close the list.</summary>
        protected static void SwitchEvent(Guid id)
        {
            Tab<More>().Press("Switch event");
            var events = Phone.User.WaitForPage<EventListing>().Find<ListView>("eventsList");
            Phone.User.Answer(true);
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Model.DataObjects.Event>().First(x => x.Id == id));
            Assert.True(Phone.User.WaitFor(() => App.DataContext.CurrentEvent.Id == id && Application.Current.MainPage.Navigation.ModalStack.Count == 0, 20));
        }

        /// <summary>Scans a guest's ticket on the Scan tab and waits for the check-in to be pending.</summary>
        protected static void CheckIn(string barcode)
        {
            var pending = App.DataContext.GetSyncsPending();
            Phone.User.Scan(barcode);
            Assert.True(Phone.User.WaitFor(() => App.DataContext.GetSyncsPending() > pending));
        }

        /// <summary>An administrator's control message for the event, on the server.</summary>
        protected string Control(string content, bool enabled = true, string user = null)
        {
            var id = Guid.NewGuid().ToString();
            server.Store.InsertRow("Message", new JObject { ["id"] = id, ["Type"] = "control", ["Content"] = content, ["IsEnabled"] = enabled,
                ["TargetEvent"] = EventId.ToString(), ["TargetUser"] = user, ["CreatedDate"] = DateTime.UtcNow });
            return id;
        }
    }
}
