/*
 * Drives the Stats, Messages and More tabs after signing in to the seed event. Stats figures are
 * read as the texts of visible labels under the chart grid, found by walking the logical tree.
 * Tests add rows to the server store around ScanIn and change state through scans and settings.
 * After Control and Sync, they check that a restricted tab shows its alert when entered again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>The Stats, Messages and More tabs.</summary>
    [Collection("app")]
    public class MenuTabTests : ServerTest
    {
        /// <summary>
        /// Same tree walk as GuestlistTest.All, kept here because this class derives from
        /// ServerTest directly.
        /// </summary>
        static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        /// <summary>
        /// A label counts only when both it and its parent are visible. The cast expects every
        /// label's parent to be a VisualElement.
        /// </summary>
        static string[] Labels(Element element) => Phone.User.Run(() => All(element).OfType<Label>().Where(x => x.IsVisible && ((VisualElement)x.Parent).IsVisible).Select(x => x.Text).ToArray());

        [Fact]
        public void F1_StatsShowTheEventFiguresATagsFiguresNoDataAndRestriction()
        {
            // Ivan is blocked from now and tagged only Crew, so he drops out of the counts.
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Ivan", ["Barcode"] = "100009", ["Tags"] = "Crew, ", ["BlockedDate"] = DateTime.UtcNow });
            ScanIn();
            CheckIn("100002");
            CheckIn("100003");
            Phone.User.Run(() => App.Settings.Update("CheckoutMode", true));
            Phone.User.Scan("100002");
            Assert.True(Phone.Eventually(() => Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode("100002"), 10).Discharged != null));

            // 7 unblocked guests with 4 plus ones and the seed's net 2 tallies; 2 in (and the tallies), 1 of them out
            var stats = Tab<Pages.Stats>();
            var chart = stats.Find<Grid>("gridChart");
            // Expected 13 = 7 guests + 4 plus ones + 2 tallies. Checked in 4 = 2 guests + 2
            // tallies, 4/13 ≈ 31%. Out 1 of the 4 is 25%. Outstanding 13 − 4 = 9, 69%. The labels
            // are joined into the failure message.
            Assert.True(Phone.User.WaitFor(() => Labels(chart).SequenceEqual(new[] { "Event overview", "Checked in", "4 (31%)", "Checked out", "1 (25%)", "Expected", "13", "Outstanding", "9 (69%)" })), string.Join("|", Labels(chart)));

            void Choose(string tag)
            {
                Toolbar(stats, "Filter");
                var tags = Phone.User.WaitForPage<TagSelectPage>().Find<ListView>("listTags");
                // A null tag chooses "Show overview" in place of a tag.
                if (tag == null)
                    Phone.User.CurrentPage.Press("Show overview");
                else
                    Phone.User.Run(() => tags.SelectedItem = tags.ItemsSource.Cast<Tag>().First(x => x.Name == tag));
                Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == stats));
            }
            Choose("VIP");
            // For VIP, 1 of 8 shows as 12% and 7 of 8 as 88%.
            Assert.True(Phone.User.WaitFor(() => Labels(chart).SequenceEqual(new[] { "VIP", "Checked in", "1 (12%)", "Expected", "8", "Outstanding", "7 (88%)" })), string.Join("|", Labels(chart)));
            Choose(null);
            Assert.Equal("Event overview", Labels(chart)[0]);
            Choose("Crew");
            // Choosing Crew, the tag of the blocked guest inserted above, alerts that no data was
            // found.
            Assert.Equal("No attendee data found", Phone.WaitForDialog("alert").Title);

            Control("restrict_stats");
            Sync();
            Tab<More>();
            Phone.User.ClearShown();
            // Leaving the tab and coming back after the restriction has synced raises the alert,
            // and the stats grid is hidden.
            Tab<Pages.Stats>();
            Assert.Equal("Disabled", Phone.WaitForDialog("alert").Title);
            Assert.False(stats.Find<Grid>("statsGrid").IsVisible);
        }

        [Fact]
        public void F2_MessagesTabListsTheServersNotificationsAndOpensOne()
        {
            // A second event with no messages, used at the end.
            var second = server.Store.AddEvent("anna@example.com", "Second Night", true, DateTime.UtcNow, DateTime.UtcNow.AddDays(2)).Id;
            ScanIn();
            server.Store.InsertRow("Message", new JObject { ["Type"] = "notification", ["Content"] = "Bar closes at 23:00", ["IsEnabled"] = true,
                ["TargetEvent"] = EventId.ToString(), ["CreatedDate"] = DateTime.UtcNow });
            Control("restrict_stats");
            Sync();

            var notes = Tab<Note>();
            var list = notes.Find<ListView>("listMessages");
            IEnumerable<Message> Listed() => (IEnumerable<Message>)list.ItemsSource ?? new Message[0];
            // The new notification is listed ahead of the seed's welcome message.
            Assert.True(Phone.User.WaitFor(() => Listed().Select(x => x.Content).SequenceEqual(new[] { "Bar closes at 23:00", "Welcome to Fennorix Launch Night: doors open at 18:00" })));

            Phone.User.Run(() => list.SelectedItem = Listed().Last());
            var detail = Phone.User.WaitForPage<NoteDetail>();
            Assert.Equal("Welcome to Fennorix Launch Night: doors open at 18:00", detail.Find<Label>("labelContent").Text);
            // The detail shows the created date in general short format ("g").
            Assert.Equal(Listed().Last().CreatedDate.ToString("g"), detail.Find<Label>("labelCreatedDate").Text);

            // An event with no messages lists none.
            Phone.User.Run(() => detail.Navigation.PopAsync());
            // After switching to the second event, the Messages tab lists nothing.
            SwitchEvent(second);
            Tab<Note>();
            Assert.True(Phone.User.WaitFor(() => !Listed().Any()));
        }

        [Fact]
        public void F3_SettingsListToggleSavedAndHonouredInfoWarningAndRestriction()
        {
            // The ninth guest, Nina, is added with no barcode.
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nina", ["LastName"] = "Walk-in" });
            ScanIn();
            var guestlist = Tab<Guestlist>();
            IEnumerable<Attendee> Listed() => (IEnumerable<Attendee>)guestlist.FindByName<ListView>("listGuestList").ItemsSource ?? new Attendee[0];
            // All 9 guests are listed before any setting changes.
            Assert.True(Phone.User.WaitFor(() => Listed().Count() == 9));

            var more = Tab<More>();
            var list = more.Find<ListView>("listSettings");
            // All settings must appear in this exact order.
            Assert.Equal(new[] { "CheckoutMode", "IsFrontFacing", "ContinuousScan", "SelfCheckin", "RepeatScan", "ScanPrompt", "ManifestMode", "DisableSounds", "ReturnToList",
                "StartGuestList", "HideAllAttendees", "SearchLastName", "EmailSearch", "AdditionalInfoSearch", "ShowAllGuests", "ShowOtherNames", "OfflineMode", "DontShowStartScreen" },
                Phone.User.Run(() => list.ItemsSource.Cast<Setting>().Select(x => x.Name).ToArray()));
            void Toggle(string name) => Phone.User.Run(() =>
            {
                // Finds the row by the setting's index in ItemsSource and turns on its only
                // switch.
                var cell = (ViewCell)list.TemplatedItems[list.ItemsSource.Cast<Setting>().ToList().FindIndex(x => x.Name == name)];
                All(cell.View).OfType<Switch>().Single().IsToggled = true;
            });

            Toggle("HideAllAttendees");
            // The toggle is saved to the user data file under Store as a Name and IsEnabled pair.
            Assert.True(Phone.Eventually(() => JObject.Parse(Phone.Host.Files.LoadText(Constants.UserDataPath))["Store"].Any(x => (string)x["Name"] == "HideAllAttendees" && (bool)x["IsEnabled"])));
            Tab<Guestlist>();
            // With HideAllAttendees on, Nina is the only guest listed.
            Assert.True(Phone.User.WaitFor(() => Listed().Select(x => x.FirstName).SequenceEqual(new[] { "Nina" })));

            Tab<More>();
            // Selecting the OfflineMode row, not its switch, shows its info alert.
            Phone.User.Run(() => list.SelectedItem = list.ItemsSource.Cast<Setting>().First(x => x.Name == "OfflineMode"));
            Assert.Equal(("Info", "This stops app syncing with the cloud."), (Phone.WaitForDialog("alert").Title, Phone.User.LastShown("alert").Message));
            Toggle("SelfCheckin");
            Assert.True(Phone.User.WaitFor(() => Phone.User.LastShown("alert").Message.StartsWith("When using kiosk mode")));
            // Turning on SelfCheckin shows the kiosk-mode alert and leaves the setting enabled.
            Assert.True(App.Settings.IsEnabled("SelfCheckin"));

            Control("restrict_settings");
            Sync();
            Tab<Guestlist>();
            Phone.User.ClearShown();
            // Coming back to More after the restriction alerts and hides the settings list.
            Tab<More>();
            Assert.Equal("This device has been restricted from changing settings", Phone.WaitForDialog("alert").Message);
            Assert.True(Phone.User.WaitFor(() => !list.IsVisible));
        }

        [Fact]
        public void F3_MoreShowsWhoAmIAndOpensTaggingModeWifiUpdateAndHelp()
        {
            ScanIn();
            var more = Tab<More>();
            // whoAmI shows the signed-in user's email.
            Assert.True(Phone.User.WaitFor(() => more.FindByName<Label>("whoAmI").Text == "anna@example.com"));

            more.Press("Add tags when guests are scanned");
            var tags = Phone.User.WaitForPage<TaggingMode>().Find<ListView>("listTaggingMode");
            // Turning on Press in tagging mode saves it to the tag list file with
            // IsUsedInTaggingMode set.
            Phone.User.Run(() => All(((ViewCell)tags.TemplatedItems[tags.ItemsSource.Cast<Tag>().ToList().FindIndex(x => x.Name == "Press")]).View).OfType<Switch>().Single().IsToggled = true);
            Assert.Contains("\"Name\":\"Press\",\"IsSelected\":true,\"IsUsedInTaggingMode\":true", Phone.Host.Files.LoadText(Constants.TagListDataPath));
            Phone.User.Await(() => more.Navigation.PopAsync());
            Tab<Scan>();
            CheckIn("100004");
            Sync();
            // The guest checked in afterwards gets the Press tag on the server.
            Assert.Equal("Press, ", (string)server.Store.FindGuestByBarcode("100004")["Tags"]);

            more = Tab<More>();
            Phone.User.Answer("http://www.Google.com/wifi");
            more.Press("Public Wifi");
            // An outside address is refused with a Blocked alert.
            Assert.Equal("Blocked", Phone.WaitForDialog("alert").Title);
            Phone.User.Answer(server.BaseAddress + "/portal");
            more.Press("Public Wifi");
            // The test server's portal address opens in a WebView on a new top page.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() is ContentPage page && page.Content is WebView web && ((UrlWebViewSource)web.Source).Url == server.BaseAddress + "/portal"));
            Phone.User.Await(() => more.Navigation.PopAsync());

            // Counters taken before the presses, so only the openings that follow are counted.
            var (opened, uris) = (Phone.Host.Store.Opened, Phone.Host.OpenedUris.Count);
            more.Press("Update app");
            // "Update app" opens the store once.
            Assert.Equal(opened + 1, Phone.Host.Store.Opened);
            Toolbar(more, "Help");
            // Help opens the support link once and nothing else.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.OpenedUris.Skip(uris).SequenceEqual(new[] { new Uri(Constants.SupportLink) })));
        }
    }
}
