/*
 * Checks two things. Putting the app to sleep stops its heartbeats and pulls until it is resumed.
 * The strings for the language the server reports are fetched at start and used by pages built
 * afterwards. Both tests start the app against the test server and read back its store: device
 * heartbeats, inserted rows and translations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
            // Both intervals are set to 1 before sign-in, so the loops run often enough to see
            // within a few seconds.
            ScanIn(() => Constants.SyncInterval = Constants.HeartbeatInterval = 1);
            // Heartbeats counted on the server for this phone's device id.
            int Heartbeats() => server.Store.Devices.Single(x => x.Id == Phone.Host.Native.GetDeviceId()).Heartbeats;
            bool Pulled() => Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("100009"), 10) != null;
            // The device must be registered on the server before the baseline is taken.
            Assert.True(Phone.Eventually(() => server.Store.Devices.Any(x => x.Id == Phone.Host.Native.GetDeviceId())));

            Phone.User.Run(() => Application.Current.SendSleep());
            Thread.Sleep(1500);
            var heartbeats = Heartbeats();
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nora", ["Barcode"] = "100009" });
            Thread.Sleep(3000);
            // While asleep, the heartbeat count does not move and the new guest is not pulled.
            Assert.Equal((heartbeats, false), (Heartbeats(), Pulled()));

            Phone.User.Run(() => Application.Current.SendResume());
            // After resume, the new guest is pulled and the count rises above the baseline.
            Assert.True(Phone.Eventually(() => Pulled() && Heartbeats() > heartbeats));
        }

        [Fact]
        public void G9_TheStartFetchesTheLocatedLanguagesStringsForPagesBuiltAfterwards()
        {
            // Only the French error string is seeded here. The title check below passes once the
            // fetched translations hold the title key.
            server.Store.SetTranslation("French", "Fennorix_Signin_ErrorBarcodeIssue", "Problème de code-barres");
            Signin StartAndSignIn(string language, Func<bool> translated)
            {
                // Sets the language the server answers with, then starts the phone against it.
                server.Store.IpLanguage = language;
                Phone.Start(server.BaseAddress);
                Assert.True(Phone.Eventually(translated));
                Phone.User.WaitForPage<Pages.Slides.Signup>().Press("btnSignin");
                var signin = Phone.User.WaitForPage<Signin>();
                // Scanning a barcode that is not a sign-in code raises the error alert.
                Phone.User.Scan("not a sign-in barcode");
                return signin;
            }
            // Reads the page's non-public Tr dictionary by reflection and returns its title entry.
            string Title(Signin signin) => ((IDictionary<string, string>)typeof(Signin).GetProperty("Tr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(signin))["Fennorix_Signin_Title"];

            var french = StartAndSignIn("French", () => App.Translations.ContainsKey("Fennorix_Signin_Title"));
            // The French page shows the fetched title, and its error alert uses the seeded
            // translation.
            Assert.Equal(("Connexion", "Problème de code-barres"), (Title(french), Phone.WaitForDialog("alert").Title));

            // A language with no strings: once its (empty) answer has come, the pages stay English.
            var english = StartAndSignIn("Klingon", () => Phone.Host.Translating.IsCompleted);
            // The alert falls back to the English "Barcode Issue".
            Assert.Equal(("", "Barcode Issue"), (Title(english), Phone.WaitForDialog("alert").Title));
        }
    }
}
