/*
 * Runs the app end to end through sign-up, sign-in, barcode sign-in, restart, sign-out, event
 * switching and token renewal, each test against the fresh server that the ServerTest base starts
 * from the seed file and stops on Dispose. A test reaches a session through the base's helpers,
 * then checks pages, dialogs, the phone's files and the server's rows. Answers to dialogs are
 * handed to Phone.User before the action that raises them, so they must be given in the order the
 * app asks.
 */
using System;
using System.IO;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.Slides;
using Fennorix.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>
    /// The "app" collection keeps these tests from running in parallel with the other classes that
    /// drive the same static Phone and App.
    /// </summary>
    [Collection("app")]
    public class SessionTests : ServerTest
    {
        [Fact]
        public void B1_SigninListsEventsAndDownloadsThePickedOne()
        {
            // The wrong password comes first, on the same Signin page, so the later steps can show
            // that the failed try left nothing behind.
            var signin = OpenSignin();
            SignIn(signin, "wrong");
            Assert.Equal("Error", Phone.WaitForDialog("alert").Title);

            SignIn(signin);
            // After a good sign-in with several possible events the app shows the listing; the
            // seed gives this account one active event.
            var listing = Phone.User.WaitForPage<EventListing>();
            var events = listing.Find<ListView>("eventsList");
            Assert.Equal(new[] { "Fennorix Launch Night" }, Phone.User.Run(() => events.ItemsSource.Cast<Event>().Select(x => x.Title).ToArray()));
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Event>().First());

            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Assert.Equal(7, Phone.User.Await(() => App.DataContext.GetAttendeesCountAsync(), 10)); // one of the 8 is blocked
            Assert.Equal("Fennorix Launch Night", App.DataContext.CurrentEvent.Title);

            // The wrong password's try left no second download handler, so one Scan page processes each scan once.
            var played = Phone.Host.Audio.Played.Count;
            Phone.User.Scan("100001");
            // With ScanPrompt on, the second scan asks for confirmation; the queued true accepts
            // it, so exactly one confirm is shown and both scans play the success sound.
            Phone.User.Run(() => App.Settings.Update("ScanPrompt", true));
            Phone.User.Answer(true);
            Phone.User.Scan("100003");
            Assert.True(Phone.User.WaitFor(() => Phone.Host.Audio.Played.Count == played + 2));
            // A short wait lets any duplicate handling of the scans play an extra sound before the
            // exact list of sounds is checked.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(new[] { "success", "success" }, Phone.Host.Audio.Played.Skip(played));
            Assert.Single(Phone.User.Shown, x => x.Kind == "confirm");

            // With every event of the account inactive, a fresh sign-in has nothing to list and
            // reports "No events found".
            foreach (var e in server.Store.GetEvents("anna@example.com"))
                server.Store.UpdateEvent(e.Id, x => x.Active = false);
            SignIn(OpenSignin());
            Assert.Equal("No events found", Phone.WaitForDialog("alert").Title);
        }

        [Fact]
        public void A2_SignupCreatesTheAccountAndDownloadsItsDemoEvent()
        {
            // A refusal with no reason (a back end that has no such address) is an error too.
            Phone.Start(server.BaseAddress + "/none");
            var signup = Phone.User.WaitForPage<Signup>();
            signup.Type("textName", "Ben");
            signup.Type("textEmail", "ben@example.com");
            signup.Type("textPassword", "secret2");
            signup.Press("btnSignup");
            Assert.Equal("There was an error creating your account, please try again.", Phone.WaitForDialog("alert").Message);
            Assert.IsType<Signup>(Phone.User.WaitForPage<Signup>());

            // Setting Constants.Endpoint points the already open Signup page at the real server
            // without restarting the app.
            Constants.Endpoint = server.BaseAddress;
            Phone.User.ClearShown();
            // The seeded account already uses this address, so sign-up is refused with the
            // "Whoops" alert and stays on Signup.
            signup.Type("textEmail", "anna@example.com");
            signup.Press("btnSignup");
            Assert.Equal("Whoops", Phone.WaitForDialog("alert").Title);

            Assert.IsType<Signup>(Phone.User.WaitForPage<Signup>());
            signup.Type("textEmail", "ben@example.com");
            signup.Press("btnSignup");
            var completed = Phone.User.WaitForPage<Completed>();
            Assert.Equal("We've sent the demo ticket to ben@example.com", completed.Find<Label>("textSentTo").Text);
            Assert.Contains(server.Store.Tickets, x => x.Username == "ben@example.com");
            // The second event and its guest are added after sign-up, so only Switch event, not
            // the first download, can bring Zoe onto the phone.
            var second = server.Store.AddEvent("ben@example.com", "Second Night", true, DateTime.UtcNow.AddDays(1), DateTime.UtcNow.AddDays(2));
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = second.Id.ToString(), ["FirstName"] = "Zoe", ["Barcode"] = "200001" });

            completed.Press("Browse the guest list");
            Assert.IsType<Guestlist>(Phone.User.WaitForPage<Guestlist>(20));
            Assert.Equal("ben@example.com", App.UserManager.Username);
            Assert.Equal(server.Store.GetEvents("ben@example.com").First().Id, App.DataContext.CurrentEvent.Id);

            // Switch event lists the account's events and downloads the picked one.
            SwitchEvent(second.Id);
            Assert.Equal("Zoe", Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("200001"), 10).FirstName);
            // After a switch the menu is back on its first tab.
            Assert.Same(App.Menu.Children[0], App.Menu.CurrentPage);
        }

        [Fact]
        public void B2_CancelledDownloadGoesBackToSigninAndRemovesTheEvent()
        {
            // Set by the progress handler once it has pressed Cancel; the waits below poll it.
            var cancelled = false;
            // Presses the page's Cancel at the download's first progress update.
            void CancelOnProgress(Page page, string button)
            {
                // Reset on each use so one flag serves both cancellations in this test.
                cancelled = false;
                EventHandler press = null;
                press = (s, e) =>
                {
                    // The handler unsubscribes itself first, so later progress updates of this or
                    // any other download don't press the button again.
                    QueryExtensionHandler.ProgressUpdated -= press;
                    if (cancelled)
                        return;
                    cancelled = true;
                    try { page.Press(button); }
                    catch (Exception) { } // EventListing's then saves the null previous event and throws, after cancelling
                };
                QueryExtensionHandler.ProgressUpdated += press;
            }

            var signin = OpenSignin();
            CancelOnProgress(signin, "buttonCancel");
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));

            // A new Signin instance, not the original, must be on top, and the event file must be
            // gone after the cancelled download.
            Assert.True(Phone.User.WaitFor(() => cancelled && Phone.Host.TopPage() is Signin page && page != signin));
            Assert.False(Phone.Host.Files.FileExists(Constants.EventDataPath));

            // Signing in again on the new Signin: the cancelled page neither removes the event nor answers scans.
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Phone.User.ClearShown();
            // CheckIn waits for the pending count to grow; the missing alert shows the cancelled
            // Signin answered none of these scans.
            CheckIn("100001");
            Assert.True(Phone.Host.Files.FileExists(Constants.EventDataPath));
            Assert.Null(Phone.User.LastShown("alert"));

            // EventListing's Cancel on a first sign-in: the new Signin replaces the root and the event list shown over it.
            signin = OpenSignin();
            SignIn(signin);
            var listing = Phone.User.WaitForPage<EventListing>();
            CancelOnProgress(listing, "btnCancel");
            var events = listing.Find<ListView>("eventsList");
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Event>().First());

            // Both the root and the modal listing are replaced, so the modal stack must end empty.
            Assert.True(Phone.User.WaitFor(() => cancelled && Phone.Host.TopPage() is Signin page && page != signin && Application.Current.MainPage.Navigation.ModalStack.Count == 0, 20));
            Assert.Equal("Couldn't download attendees, please check your connection", Phone.WaitForDialog("alert").Message);
            Assert.False(Phone.Host.Files.FileExists(Constants.EventDataPath));
        }

        [Fact]
        public void B3_SigninBarcodeSignsInAndDownloadsItsEvent()
        {
            OpenSignin();
            // Text that isn't a sign-in barcode gets the "Barcode Issue" alert.
            Phone.User.Scan("not a sign-in barcode");
            Assert.Equal("Barcode Issue", Phone.WaitForDialog("alert").Title);

            // A barcode that expired a minute ago is refused with its own message, while the next
            // one, valid for five more minutes, signs in.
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
            // The token is kept to show the restart reuses the saved session rather than signing
            // in again.
            var token = App.UserManager.AccessToken;
            Phone.User.Run(() =>
            {
                // Clearing the VIP tag and saving the filters lets the restart show that filter
                // choices survive.
                App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "VIP").IsSelected = false;
                App.DataContext.SaveFilters();
            });
            var folder = Phone.Host.Files.Folder;
            // Emptying the saved event list makes App.Events empty after the restart, so the
            // session is rebuilt from the saved event alone.
            Phone.Host.Files.SaveText(Constants.EventListDataPath, "");

            // The phone's files from the first start are copied into the new start's folder, so
            // the app goes straight to Scan instead of staying on Signin.
            OpenSignin(folder);
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            Assert.Equal(("anna@example.com", token, "Fennorix Launch Night"), (App.UserManager.Username, App.UserManager.AccessToken, App.DataContext.CurrentEvent.Title));
            Assert.False(App.DataContext.CurrentEvent.TagsList.First(x => x.Name == "VIP").IsSelected);
            Assert.Equal(7, Phone.User.Await(() => App.DataContext.GetAttendeesCountAsync(), 10));
            Assert.Empty(App.Events);
        }

        [Fact]
        public void B6_SignoutWarnsOfPendingChangesAsksForYesAndHonoursRestrictSignout()
        {
            ScanIn();
            var more = Tab<More>();
            // "restrict_signout" alone blocks sign-out outright; with a word after it (below)
            // sign-out asks for that word instead.
            var message = Control("restrict_signout");
            Sync();
            Toolbar(more, "Sign out");
            Assert.Equal("Disabled", Phone.WaitForDialog("alert").Title);

            server.Store.UpdateRow("Message", message, new JObject { ["Content"] = "restrict_signout secret" });
            Sync();
            Phone.User.ClearShown();
            Phone.User.Answer("wrong");
            Toolbar(more, "Sign out");
            Assert.Equal("Incorrect", Phone.WaitForDialog("alert").Title);

            // Disabling the message lifts the restriction, so the next sign-out only warns about
            // the pending check-in.
            server.Store.UpdateRow("Message", message, new JObject { ["IsEnabled"] = false });
            Sync();
            CheckIn("100001");
            // The first answer, false, declines the outstanding-changes confirm and keeps the
            // session; the second try answers yes and types "YES" to finish signing out.
            Phone.User.Answer(false);
            Toolbar(more, "Sign out");
            Assert.Equal("Outstanding changes!", Phone.WaitForDialog("confirm").Title);
            Phone.User.Answer(true);
            Phone.User.Answer("YES");
            Toolbar(more, "Sign out");
            Assert.IsType<Signin>(Phone.User.WaitForPage<Signin>());
            Assert.False(Phone.Host.Files.FileExists(Constants.EventDataPath));
            // Logged whatever the EnableLogStream setting.
            Assert.True(Phone.Eventually(() => File.ReadAllText(Path.Combine(Phone.Host.Files.Folder, "cloud.log")).Contains("User notified of 1 outstanding change(s)")));
        }

        [Fact]
        public void B7_SwitchEventRefusesTheSameEventConfirmsPendingChangesAndDownloads()
        {
            // An active second event with one guest gives Switch event a different event to pick.
            var second = server.Store.AddEvent("anna@example.com", "Second Night", true, DateTime.UtcNow, DateTime.UtcNow.AddDays(2)).Id;
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = second.ToString(), ["FirstName"] = "Zoe", ["Barcode"] = "200001" });
            ScanIn();
            CheckIn("100001");
            Tab<More>().Press("Switch event");
            var listing = Phone.User.WaitForPage<EventListing>();
            var events = listing.Find<ListView>("eventsList");
            // Picking the event already signed into is refused with an alert and nothing is
            // downloaded.
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Event>().First(x => x.Id == EventId));
            Assert.Equal("You are already signed into this event", Phone.WaitForDialog("alert").Message);

            // Two yes answers are queued for the two confirms the switch raises; the wait below
            // needs both shown, and the last one reports the pending check-in.
            Phone.User.Answer(true);
            Phone.User.Answer(true);
            Phone.User.Run(() => events.SelectedItem = events.ItemsSource.Cast<Event>().First(x => x.Id == second));
            Assert.True(Phone.User.WaitFor(() => Phone.User.Shown.Count(x => x.Kind == "confirm") == 2 && Phone.Host.TopPage() is Scan, 20));
            Assert.Contains("You have 1 syncs pending", Phone.User.LastShown("confirm").Message);
            Assert.Equal("Second Night", App.DataContext.CurrentEvent.Title);
            Assert.Equal("Zoe", Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("200001"), 10).FirstName);
        }

        [Fact]
        public void B8_RefusedTokenAsksForUsernameAndPasswordThenRetries()
        {
            ScanIn();
            CheckIn("100001");
            // With the tokens expired the next sync is refused, which makes the app prompt for
            // username and then password.
            server.Store.ExpireTokens("anna@example.com");
            Phone.User.Answer("anna@example.com");
            Phone.User.Answer("secret1");
            Sync();

            Assert.Equal(new[] { "Please enter username", "Please enter password for anna@example.com" }, Phone.User.Shown.Where(x => x.Kind == "prompt").Select(x => x.Message));
            Assert.Equal("anna@example.com", server.Store.Authenticate(App.UserManager.AccessToken));
            // After the retried sync the check-in made before the refusal reaches the server.
            Assert.NotNull(server.Store.FindGuestByBarcode("100001")["Admitted"]?.Value<DateTime?>());
        }
    }
}
