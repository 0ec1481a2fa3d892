/*
 * Drives the app's developer console through its UI. Open switches the shown Menu to its fifth
 * tab, activates the More page's "Console" toolbar item and waits for the console page. Run types
 * a command, presses Go and waits until the console's line list grows or a dialog appears.
 * ConsoleTests checks commands that work offline after a demo sign-in. ServerConsoleTests, built
 * on ServerTest, checks the check-in simulation, switching to a second server and kill. Both
 * classes sit in the xUnit "app" collection, so xUnit runs them one at a time, never alongside
 * each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.MenuPages;
using Fennorix.Server;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class ConsoleTests
    {
        /// <summary>Opens the console from the More tab of the Menu shown.</summary>
        internal static DeveloperConsole Open()
        {
            var menu = App.Menu;
            Phone.User.Run(() => menu.CurrentPage = menu.Children[4]);
            var more = Phone.User.WaitForPage<More>();
            // Activate on IMenuItemController raises the item's Clicked and Command as a tap
            // would; First throws if no toolbar item has the text "Console".
            Phone.User.Run(() => ((IMenuItemController)more.ToolbarItems.First(x => x.Text == "Console")).Activate());
            return Phone.User.WaitForPage<DeveloperConsole>();
        }

        /// <summary>Types a command, presses Go and gives the console's new line or the alert it showed.</summary>
        internal static string Run(DeveloperConsole console, string command)
        {
            // The ItemsSource list object is kept and its Count read again later, so the wait
            // below only notices lines the console appends to this same list.
            var lines = Phone.User.Run(() => (IList<string>)console.FindByName<ListView>("listConsole").ItemsSource);
            var before = Phone.User.Run(() => lines.Count);
            // Clearing the shown dialogs stops an alert from an earlier command from ending the
            // wait below at once.
            Phone.User.ClearShown();
            console.Type("textConsole", command);
            console.Press("Go");
            // Eventually's result is ignored: if neither a line nor a dialog arrives within the
            // limit, the next line still runs and may return null.
            Phone.Eventually(() => Phone.User.Run(() => lines.Count) > before || Phone.User.Shown.Any(), 5);
            // A new line wins over a dialog: with before = 3 and 4 lines now, the fourth line is
            // returned; otherwise the last shown dialog's Message is.
            return Phone.User.Run(() => lines.Count > before ? lines.Last() : Phone.User.LastShown()?.Message);
        }

        [Fact]
        public void F4_ConsoleCommandsThatNeedNoServer()
        {
            Phone.DemoSignIn();
            var console = Open();
            // The local function hides the static Run, so the call inside names ConsoleTests.Run
            // to avoid calling itself.
            string Run(string command) => ConsoleTests.Run(console, command);

            Assert.Equal("No mappings found", Run("bmap"));
            Assert.Equal("Created map 'Gate'", Run("bmap Gate 2 6"));
            Assert.Equal("Gate (2,6)", Run("bmap"));
            // The two rejected commands leave 'Gate' in place, which is why the clear on the next
            // line still finds it.
            Assert.Equal("Incorrect mapping: must be 'bmap LABEL START END'", Run("bmap Gate 2"));
            Assert.Equal("START and END must be numbers", Run("bmap Gate a b"));
            // The mapping was created as 'Gate' but is cleared as 'gate', so the test expects the
            // label match to ignore case; repeating the clear then reports it missing.
            Assert.Equal("Mapping 'gate' cleared", Run("bmap clear gate"));
            Assert.Equal("Mapping 'gate' not found", Run("bmap clear gate"));
            Run("bmap One 1 2");
            Assert.Equal("All mappings cleared", Run("bmap clear"));
            Assert.Equal("No mappings found", Run("bmap"));

            Assert.Equal("Pending operations: 0", Run("syncs"));
            Assert.Equal(Phone.Host.Native.GetDeviceId(), Run("deviceid"));
            Assert.Equal(Phone.Host.Native.GetAppVersion(), Run("version"));
            Assert.Equal("No tag set", Run("tag"));
            Assert.Equal("Tag set to GATE 1", Run("settag GATE 1"));
            Assert.Equal("GATE 1", Run("tag"));
            Assert.Equal("Tag cleared", Run("cleartag"));
            Assert.Equal("Please provide a webhook i.e. https://192.168.0.2/endpoint", Run("wh"));
            Assert.Equal("Webhook set to http://127.0.0.1:9/hook", Run("wh http://127.0.0.1:9/hook"));
            Assert.Equal("Camera set to OFF", Run("camera off"));
            // Turning the camera off is expected to leave App.HasIntegratedScanner true.
            Assert.True(App.HasIntegratedScanner);
            Assert.Equal("Camera set to ON", Run("camera on"));
            Assert.Equal("Please specify CAMERA ON or CAMERA OFF", Run("camera"));

            // Each call runs the SQL against the local sync store again, so Eventually sees new
            // results on every poll.
            List<Attendee> Admitted() => Phone.User.Await(() => App.DataContext.Client.SyncContext.Store.ExecuteSql<Attendee>("SELECT * FROM Attendee WHERE Admitted IS NOT NULL"));
            Assert.Equal("Checking in 3 random guests", Run("checkin 3"));
            Assert.True(Phone.Eventually(() => Admitted().Count == 3));
            Assert.Equal("Checking out 2 random guests", Run("checkout 2"));
            // Three check-ins minus two check-outs leaves 1 admitted, which holds only if the
            // check-outs pick admitted guests.
            Assert.True(Phone.Eventually(() => Admitted().Count == 1));

            Assert.Equal("Incorrect syntax. Should be 'checkin [numberOfGuests]'", Run("checkin"));
            Assert.Equal("Incorrect syntax. Should be 'checkout [numberOfGuests]'", Run("checkout 1 2"));
            Assert.Equal("Incorrect syntax. Should be 'simstart [checkinIntervalInMilliseconds]'", Run("simstart"));
            Assert.Equal("[checkinIntervalInMilliseconds] must be a number", Run("simstart soon"));
            // 100 is rejected here, while the server test below starts the simulation with 500.
            Assert.Equal("[checkinIntervalInMilliseconds] must be greater than 499", Run("simstart 100"));
            Assert.Equal("Please provide a tag i.e. GATE1", Run("settag"));
            Assert.Equal("No command found", Run("dance"));
        }
    }
}

namespace Fennorix.Tests
{
    [Collection("app")]
    public class ServerConsoleTests : ServerTest
    {
        [Fact]
        public void F4_G8_ConsoleSimulatesCheckinsChangesEndpointAndKills()
        {
            ScanIn();
            var console = ConsoleTests.Open();
            // Counts the server's own Attendee rows whose Admitted is not JSON null, unlike the
            // local store queries used elsewhere.
            int Admitted() => server.Store.GetRows("Attendee").Count(x => x["Admitted"].Type != JTokenType.Null);

            // The answer is queued before simstart so the "SIM - Are you sure?" confirm is
            // accepted.
            Phone.User.Answer(true);
            Assert.StartsWith("Simulation started", ConsoleTests.Run(console, "simstart 500"));
            Assert.Equal("SIM - Are you sure?", Phone.User.LastShown("confirm").Title);
            Assert.Equal("Simulation running", ConsoleTests.Run(console, "simstatus"));
            Assert.True(Phone.Eventually(() => App.DataContext.GetSyncsPending() >= 3));
            Assert.StartsWith("Simulation stopped", ConsoleTests.Run(console, "simstop"));
            Assert.Equal("Simulation not running", ConsoleTests.Run(console, "simstatus"));
            // After the stop, a pause and a sync give the server count; a second pause with an
            // unchanged count and no pending syncs shows the simulation added nothing more.
            System.Threading.Thread.Sleep(1000);
            Sync();
            var admitted = Admitted();
            System.Threading.Thread.Sleep(1500);
            Assert.Equal((admitted, 0), (Admitted(), App.DataContext.GetSyncsPending()));
            Assert.True(admitted >= 3);

            // A second server on a fresh temp data file; the using declaration disposes it when
            // the test method ends.
            using var second = ServerHost.Start(ServerHost.DefaultSeedFile, Path.Combine(Path.GetTempPath(), "fennorix-tests", Guid.NewGuid() + ".json"));
            // The expected text has two spaces after "to", as the console writes it.
            Assert.Equal("Endpoint changed to  " + second.BaseAddress, ConsoleTests.Run(console, "changeep " + second.BaseAddress));
            Assert.Equal("Endpoint changed", Phone.WaitForDialog("alert").Title);
            Phone.User.Await(() => console.Navigation.PopAsync());
            // The answer is queued before "Sign out" so its confirmation is answered YES.
            Phone.User.Answer("YES");
            Toolbar(Tab<More>(), "Sign out");
            Phone.User.WaitForPage<Signin>();
            Phone.User.Scan(Barcode("secret1", EventId, DateTime.UtcNow.AddMinutes(5)));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>(20));
            // The new token is expected to be accepted only by the second server: the first one
            // gives null for it.
            Assert.Equal(("anna@example.com", null), (second.Store.Authenticate(App.UserManager.AccessToken), server.Store.Authenticate(App.UserManager.AccessToken)));

            // The console was popped earlier, so it is opened again before "kill".
            ConsoleTests.Run(ConsoleTests.Open(), "kill");
            Assert.True(Phone.Host.Native.Closed);
        }
    }
}
