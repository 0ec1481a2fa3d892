/*
 * Drives administrator messages stored on the server through the app and checks what they do. Each
 * test creates messages and then calls Process, which syncs and runs the app's message handling on
 * the user thread. The tests then assert on pages, settings, tags, audio and the server's Message
 * rows. Setting a stored row's IsEnabled column to false and processing again shows whether the
 * app undoes the message's effect or stops acting on it.
 */
using System.Linq;
using Fennorix.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>Control and notification messages an administrator leaves on the server.</summary>
    [Collection("app")]
    public class MessageTests : ServerTest
    {
        /// <summary>
        /// Sync runs first so that messages written on the server reach the local store before
        /// App.ProcessMessages reads them.
        /// </summary>
        static void Process()
        {
            Sync();
            Phone.User.Await(() => App.ProcessMessages());
        }

        [Fact]
        public void G3_ControlMessagesFilterSetScannerOnlyBlockAndSignOut()
        {
            ScanIn();
            // Only the filter message is created with false. Afterwards VIP is deselected while
            // Press stays selected, so the filter affects just the named tag.
            Control("control_filter VIP", false);
            Control("control_setting RepeatScan");
            Process();
            Assert.True(Phone.User.WaitFor(() => !App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "VIP").IsSelected && App.Settings.IsEnabled("RepeatScan")));
            Assert.True(App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "Press").IsSelected);

            var scannerOnly = Control("restrict_scanneronly");
            Process();
            Assert.True(Phone.User.WaitFor(() => Application.Current.MainPage is NavigationPage page && page.CurrentPage is Scan));
            // Disabling the scanner-only row and processing again must lift the restriction:
            // MainPage goes back to the menu, with Scan still the host's top page.
            server.Store.UpdateRow("Message", scannerOnly, new JObject { ["IsEnabled"] = false });
            Process();
            Assert.True(Phone.User.WaitFor(() => Application.Current.MainPage is NavigationPage page && page.CurrentPage is Pages.Menu && Phone.Host.TopPage() is Scan));

            var block = Control("control_block Closed for maintenance");
            Process();
            var blocked = Phone.User.WaitForPage<Blocked>();
            Assert.Equal("Closed for maintenance", blocked.Find<Label>("labelMessage").Text);
            // Run must return true, meaning the blocked page consumes the back button and stays
            // up.
            Assert.True(Phone.User.Run(() => blocked.SendBackButtonPressed()));
            server.Store.UpdateRow("Message", block, new JObject { ["IsEnabled"] = false });

            Control("control_signout");
            Process();
            Assert.IsType<Signin>(Phone.User.WaitForPage<Signin>());
            Assert.False(App.IsActiveSession);
        }

        [Fact]
        public void G4_NotificationToastsBeepsAndIsMarkedReceived()
        {
            ScanIn();
            // Beeps are counted before processing so the later check demands exactly one more,
            // whatever ScanIn already played.
            var beeps = Phone.Host.Audio.Played.Count(x => x == "beep");
            Process();

            var toast = Phone.WaitForDialog("toast");
            Assert.Equal(("Tap to close", "Welcome to Fennorix Launch Night: doors open at 18:00"), (toast.Title, toast.Message));
            Assert.Equal(beeps + 1, Phone.Host.Audio.Played.Count(x => x == "beep"));
            // This second Sync carries the app's Received flag up to the server row.
            Sync();
            Assert.True((bool)server.Store.GetRows("Message").Single()["Received"]);

            // Shown dialogs are cleared and messages processed again, so a toast here would mean
            // the received notification was shown twice.
            Phone.User.ClearShown();
            Process();
            Assert.Null(Phone.User.LastShown("toast"));
        }
    }
}
