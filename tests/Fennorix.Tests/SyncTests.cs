/*
 * Tests a signed-in session's background work against the seeded server: the timed sync loop, the
 * heartbeat, control messages and conflicts between local and server changes. Short intervals are
 * set in ScanIn's prepare action, which runs before the app starts, so the loops start fast.
 * StatusText reads a label of the page's StatusBar, found by walking logical children with All,
 * and Admitted reads a guest's check-in time from the server row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennorix.Pages;
using Fennorix.Views;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class SyncTests : ServerTest
    {
        /// <summary>
        /// Yields the element itself, then its logical descendants depth first.
        /// </summary>
        static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        static string StatusText(Page page, string label) => Phone.User.Run(() => All(page).OfType<StatusBar>().First().FindByName<Label>(label).Text);

        /// <summary>
        /// The token is a JSON null until the guest is checked in on the server.
        /// </summary>
        JToken Admitted(string barcode) => server.Store.FindGuestByBarcode(barcode)["Admitted"];

        [Fact]
        public void G1_SyncLoopPushesCheckinsPullsGuestsAndShowsStatusUntilOffline()
        {
            var scan = ScanIn(() => Constants.SyncInterval = 1);
            Phone.User.Scan("100001");
            Assert.True(Phone.User.WaitFor(() => Admitted("100001").Type != JTokenType.Null));

            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nora", ["Barcode"] = "100009" });
            Assert.True(Phone.Eventually(() => Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("100009"), 10) != null));
            // 8 unblocked guests with 4 plus ones, 1 checked in, and the seed's net 2 tallies in both figures
            Assert.True(Phone.User.WaitFor(() => StatusText(scan, "labelAdmittedInfo") == "3 / 14 Checked in" && StatusText(scan, "labelSyncsPending").StartsWith("Synced: ")));

            // In offline mode a scan is kept locally: the bar says so and the server row stays
            // unadmitted for the 3 seconds checked.
            Phone.User.Run(() => App.Settings.Update("OfflineMode", true));
            Phone.User.Scan("100002");
            Assert.True(Phone.User.WaitFor(() => StatusText(scan, "labelSyncsPending") == "Offline mode"));
            Assert.False(Phone.User.WaitFor(() => Admitted("100002").Type != JTokenType.Null, 3));

            // More than an hour after the last sync, the bar shows the sync's time.
            Constants.SyncInterval = 3600;
            System.Threading.Thread.Sleep(1500);
            Phone.User.Run(() =>
            {
                // Today minus 17 hours plus 7 seconds is 07:00:07 on the previous day, more than
                // an hour back, so the bar shows that time.
                App.DataContext.LastSyncTime = DateTime.Today.AddHours(-17).AddSeconds(7);
                App.Settings.Update("OfflineMode", false);
            });
            Phone.User.Await(() => App.UpdateStatusBar());
            Assert.True(Phone.User.WaitFor(() => StatusText(scan, "labelSyncsPending") == "Synced: 07:00:07"), StatusText(scan, "labelSyncsPending"));
        }

        [Fact]
        public void G2_HeartbeatReportsTheDeviceAndRefreshesTheEventList()
        {
            ScanIn(() => Constants.HeartbeatInterval = 1);
            // The heartbeat registers this device with its user and platform on the server.
            Assert.True(Phone.User.WaitFor(() => server.Store.Devices.Any(x => x.Id == Phone.Host.Native.GetDeviceId() && x.Username == "anna@example.com" && x.Platform == "Android")));

            // An event added on the server reaches App.Events through the heartbeat, and Switch
            // event then lists it.
            server.Store.AddEvent("anna@example.com", "Late Show", true, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
            Assert.True(Phone.User.WaitFor(() => App.Events.Any(x => x.Title == "Late Show")));
            Tab<More>().Press("Switch event");
            var events = Phone.User.WaitForPage<EventListing>().Find<ListView>("eventsList");
            Assert.Contains("Late Show", Phone.User.Run(() => events.ItemsSource.Cast<Model.DataObjects.Event>().Select(x => x.Title).ToList()));
        }

        [Fact]
        public void G5_ControlMessagesRevokeAndUserMessagesOverride()
        {
            ScanIn();
            // A control message with no target user applies to everyone at the event and disables
            // Switch event.
            Control("restrict_switchevents");
            Sync();
            Tab<More>().Press("Switch event");
            Assert.Equal("Disabled", Phone.WaitForDialog("alert").Title);
            Assert.IsType<More>(Phone.User.CurrentPage);

            // A disabled message targeting this user overrides the event-wide one and enables
            // Switch event again.
            Control("restrict_switchevents", false, "anna@example.com");
            Sync();
            Tab<More>().Press("Switch event");
            Assert.IsType<EventListing>(Phone.User.WaitForPage<EventListing>());
        }

        [Fact]
        public void G6_StaleLocalChangeGivesWayToTheNewerServerRow()
        {
            ScanIn();
            CheckIn("100001");
            var id = (string)server.Store.FindGuestByBarcode("100001")["id"];
            // Editing the server row after the local check-in makes the server row the newer one,
            // so the sync drops the local admission.
            server.Store.UpdateRow("Attendee", id, new JObject { ["LastName"] = "Bennett-Jones" });
            Sync();

            Assert.Equal(JTokenType.Null, Admitted("100001").Type);
            var local = Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("100001"), 10);
            // The local row takes the server's last name, loses its admission and leaves no sync
            // pending.
            Assert.Equal(("Bennett-Jones", null, 0), (local.LastName, local.Admitted, App.DataContext.GetSyncsPending()));
        }
    }
}
