using System;
using System.Linq;
using System.Threading;
using Fennorix.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>The app put to sleep and woken, and its strings translated.</summary>
    [Collection("app")]
    public class LifecycleTests : ServerTest
    {
        [Fact]
        public void G7_SleepPausesTheLoopsAndResumeRestartsThem()
        {
            ScanIn(() => Constants.SyncInterval = Constants.HeartbeatInterval = 1);
            int Heartbeats() => server.Store.Devices.Single(x => x.Id == Phone.Host.Native.GetDeviceId()).Heartbeats;
            bool Pulled() => Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("100009"), 10) != null;
            Assert.True(Phone.Eventually(() => server.Store.Devices.Any(x => x.Id == Phone.Host.Native.GetDeviceId())));

            Phone.User.Run(() => Application.Current.SendSleep());
            Thread.Sleep(1500);
            var heartbeats = Heartbeats();
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nora", ["Barcode"] = "100009" });
            Thread.Sleep(3000);
            Assert.Equal((heartbeats, false), (Heartbeats(), Pulled()));

            Phone.User.Run(() => Application.Current.SendResume());
            Assert.True(Phone.Eventually(() => Pulled() && Heartbeats() > heartbeats));
        }

        [Fact]
        public void G9_TranslationsFromTheLocatedLanguageShowOnPagesBuiltAfterwards()
        {
            server.Store.IpLanguage = "French";
            server.Store.SetTranslation("French", "Fennorix_Stats_Overview", "Aperçu de l'événement");
            Constants.IPLocationAddress = server.IpLocationAddress;
            OpenSignin();
            Phone.User.Await(() => ((App)Application.Current).InitializeTranslations());
            Assert.Equal("Connexion", App.Translations["Fennorix_Signin_Title"]);

            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));
            Phone.User.WaitForPage<Scan>(20);
            var chart = Tab<Pages.Stats>().Find<Grid>("gridChart");
            Assert.True(Phone.User.WaitFor(() => ((Label)((StackLayout)chart.Children[0]).Children[0]).Text == "Aperçu de l'événement"));
        }
    }
}
