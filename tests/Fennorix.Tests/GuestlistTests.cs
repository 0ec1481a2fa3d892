/*
 * Shared helpers for tests run through the guest list page, and the guest list tests themselves.
 * GuestlistTest gives ServerTest ways to walk a page's logical tree, read the names bound to the
 * list, sign in and open the list, pick a guest, reach a view inside a list row, read a stored
 * attendee and pop a page. GuestlistTests uses them on the seed event to cover search, pull to
 * refresh, the tag filter and its saved state, adding a guest, tallies, and opening a picked,
 * changed or deleted guest. Waits poll through Phone.User.WaitFor or Phone.Eventually, and server
 * rows are compared after Sync.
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
    /// <summary>A server test that works on the guest list and the pages it opens.</summary>
    public abstract class GuestlistTest : ServerTest
    {
        /// <summary>
        /// Yields the element, then each logical child depth first with its own children in order.
        /// Views are found by filtering this sequence by type.
        /// </summary>
        internal static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        /// <summary>
        /// Full names bound to listGuestList, in order. When ItemsSource is null the result is an
        /// empty list, so waits can poll before the list has loaded.
        /// </summary>
        internal static List<string> Listed(Page guestlist) =>
            Phone.User.Run(() => ((IEnumerable<Attendee>)guestlist.FindByName<ListView>("listGuestList").ItemsSource)?.Select(x => x.FullName).ToList() ?? new List<string>());

        /// <summary>Signs in, opens the guest list tab and waits for all the seed event's guests.</summary>
        internal Guestlist OpenGuestlist(Action prepare = null)
        {
            // prepare is passed on to ScanIn unchanged and may be null.
            ScanIn(prepare);
            var guestlist = Tab<Guestlist>();
            // The seed event has 8 guests. Waiting for all of them means picks and searches run on
            // a loaded list.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 8));
            return guestlist;
        }

        /// <summary>
        /// Setting SelectedItem stands in for a tap. First throws when no guest has the full name,
        /// so the test fails at the pick.
        /// </summary>
        internal static void Pick(Page guestlist, string fullName) => Phone.User.Run(() =>
        {
            var list = guestlist.FindByName<ListView>("listGuestList");
            list.SelectedItem = ((IEnumerable<Attendee>)list.ItemsSource).First(x => x.FullName == fullName);
        });

        /// <summary>The view of type T in the row of a list whose item matches.</summary>
        internal static T InRow<T>(ListView list, Func<object, bool> item, Func<T, bool> which = null) where T : View => Phone.User.Run(() =>
            ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>().Where(x => item(x.BindingContext)).SelectMany(x => All(x.View)).OfType<T>().First(x => which == null || which(x)));

        /// <summary>
        /// Reads the phone's stored attendee by barcode through the data context. Callers wrap it
        /// in Eventually when a save may still be in flight.
        /// </summary>
        internal static Attendee Stored(string barcode) => Phone.User.Await(() => App.DataContext.GetAttendeeByBarcode(barcode), 10);

        /// <summary>
        /// Starts the pop without awaiting it. Callers that need the page underneath must wait for
        /// it, as Open does.
        /// </summary>
        internal static void Back(Page page) => Phone.User.Run(() => { page.Navigation.PopAsync(); });
    }

    /// <summary>The guest list's jobs on the seed event of stubs/Server.</summary>
    [Collection("app")]
    public class GuestlistTests : GuestlistTest
    {

        [Fact]
        public void D1_SearchesNotesAndEmailsWantsTwoCharactersAndCapsTheList()
        {
            var guestlist = OpenGuestlist();
            Phone.User.Run(() =>
            {
                App.Settings.Update("AdditionalInfoSearch", true);
                App.Settings.Update("EmailSearch", true);
                // Notes and email search are on, so the first two searches match on those fields
                // and not on names.
                App.Settings.Update("ShowAllGuests", false);
            });
            // Types the search and waits for exactly these names, in this order, with the list
            // visible.
            bool Lists(string search, params string[] names)
            {
                guestlist.Type("searchBar", search);
                return Phone.User.WaitFor(() => Listed(guestlist).SequenceEqual(names) && guestlist.FindByName<ListView>("listGuestList").IsVisible);
            }
            Assert.True(Lists("near the stage", "Samuel Okafor"));
            Assert.True(Lists("grace.l", "Grace Liu"));

            guestlist.Type("searchBar", "g");
            // One character is too few: the status asks for more and the list is hidden.
            Assert.True(Phone.User.WaitFor(() => guestlist.FindByName<Label>("labelStatus").Text == "Enter at least 2 characters" && !guestlist.FindByName<ListView>("listGuestList").IsVisible));

            // Constants is static and shared with later tests, so the cap is put back to 100 in
            // finally even if the assert fails.
            Constants.MaxGuestListSize = 2;
            try
            {
                // With the cap at 2, two names are listed and a "Search above for more results"
                // row follows them.
                Assert.True(Lists("ma", "Chloe Martin", "Maria Rossi", "Search above for more results"));
            }
            finally
            {
                Constants.MaxGuestListSize = 100;
            }

            // With no tag list loaded, a name search still lists its untagged guests.
            Phone.User.Run(() => App.DataContext.CurrentEvent.TagsList = null);
            Assert.True(Lists("maria", "Maria Rossi"));
        }

        [Fact]
        public void D3_PullToRefreshShowsGuestsSyncedSinceTheListLoaded()
        {
            var guestlist = OpenGuestlist();
            var list = guestlist.Find<ListView>("listGuestList");
            // The guest goes straight into the server store. Sync alone does not add her to the
            // list already loaded; only a refresh does.
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nora", ["LastName"] = "Quinn", ["Barcode"] = "100009" });
            Sync();
            Assert.DoesNotContain("Nora Quinn", Listed(guestlist));

            Phone.Host.Native.IsInternetAvailable = false;
            Phone.User.Run(() => ((IListViewController)list).SendRefreshing());
            Assert.Equal("Please check your network connection", Phone.WaitForDialog("alert").Title);
            // Refreshing offline shows the network alert and sets IsRefreshing back to false.
            Assert.False(Phone.User.Run(() => list.IsRefreshing));

            Phone.Host.Native.IsInternetAvailable = true;
            Phone.User.Run(() => ((IListViewController)list).SendRefreshing());
            // Online, the refresh lists the new guest and ends with IsRefreshing false.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Contains("Nora Quinn") && !list.IsRefreshing));
        }

        [Fact]
        public void D4_FilterPageChoosesTagsAndUntaggedGuestsAndIsKeptOverARestart()
        {
            var guestlist = OpenGuestlist();
            // Opens the filter from the toolbar and waits until its tag list has a source.
            Filter OpenFilter()
            {
                Toolbar(guestlist, "Filter");
                var page = Phone.User.WaitForPage<Filter>();
                Assert.True(Phone.User.WaitFor(() => page.FindByName<ListView>("listFilter").ItemsSource != null));
                return page;
            }
            var message = guestlist.Find<Label>("lblFilterMessage");

            var filter = OpenFilter();
            filter.Press("buttonDeselectAll");
            filter.Press("Hide untagged guests");
            // Hiding untagged guests flips the button to the opposite action.
            Assert.Equal("Show untagged guests", filter.Find<Button>("buttonToggleUntaggedGuests").Text);
            Back(filter);
            // With every tag deselected and untagged guests hidden, nothing is listed and the
            // message asks to adjust the filters.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 0 && message.IsVisible && message.Text == "Adjust your filters for more results"));

            filter = OpenFilter();
            filter.Press("buttonSelectAll");
            filter.Press("Show untagged guests");
            Back(filter);
            // Selecting all tags and showing untagged guests again lists all 8, and the message is
            // hidden.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 8 && !message.IsVisible));

            filter = OpenFilter();
            // Only VIP is switched off, through the switch in its row.
            Phone.User.Run(() => InRow<Switch>(filter.FindByName<ListView>("listFilter"), x => ((Tag)x).Name == "VIP").IsToggled = false);
            Back(filter);
            var withoutVip = new[] { "Chloe Martin", "Grace Liu", "Henrik Larsen", "Maria Rossi", "Samuel Okafor" };
            // VIP guests drop out of the list and the message says that filters apply.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).SequenceEqual(withoutVip) && message.Text == "This list has filters applied"));
            var saved = JArray.Parse(Phone.Host.Files.LoadText(Constants.TagListDataPath));
            // The tag list is saved as a JSON array, one object per tag with Name and IsSelected.
            // The seed has two tags, Press and VIP.
            Assert.Equal(new[] { "Press:True", "VIP:False" }, saved.Select(x => x["Name"] + ":" + x["IsSelected"]).ToArray());

            // Signing in again over the same files folder must bring back the same filtered list
            // and its message.
            OpenSignin(Phone.Host.Files.Folder);
            Phone.User.WaitForPage<Scan>(20);
            guestlist = Tab<Guestlist>();
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).SequenceEqual(withoutVip) && guestlist.FindByName<Label>("lblFilterMessage").IsVisible));
        }

        [Fact]
        public void D5_AddGuestNeedsAFirstNameSavesTagsNotesAndPlusOnesAndSyncs()
        {
            var guestlist = OpenGuestlist();
            Toolbar(guestlist, "Add guest");
            // The first press is stopped by the TRIAL alert. Setting TrialLimit to -1 lets the
            // later presses through.
            Assert.Equal("TRIAL", Phone.WaitForDialog("alert").Title);

            App.Settings.Current.TrialLimit = -1;
            Control("restrict_addguest");
            Sync();
            Toolbar(guestlist, "Add guest");
            // With restrict_addguest set, the add page does not appear within the wait.
            Assert.False(Phone.User.WaitFor(() => Phone.Host.TopPage() is AddGuest, 2));
            // Called again with false and the user's email, the page then opens. That email comes
            // back as CreatedBy on the server row.
            Control("restrict_addguest", false, "anna@example.com");
            Sync();
            Toolbar(guestlist, "Add guest");
            var add = Phone.User.WaitForPage<AddGuest>();

            Phone.User.ClearShown();
            add.Press("Add guest");
            // Adding with no first name is refused.
            Assert.Equal("Guest must have a first name", Phone.WaitForDialog("alert").Title);

            // The names are typed in lower case and the email in mixed case. The server row below
            // holds the names capitalised and the email lower-cased.
            add.Type("textFirstName", "nora");
            add.Type("textLastName", "quinn");
            // The email entry is found by its placeholder.
            Phone.User.Run(() => All(add).OfType<Entry>().Single(x => x.Placeholder == "Email").Text = "Nora@Example.com");
            add.Type("editorAdditionalInfo", "Brings a guide dog");
            // The page's only stepper sets PlusOnes, which is stored as 2.
            Phone.User.Run(() => All(add).OfType<Stepper>().Single().Value = 2);
            add.Press("Edit tags");
            var tags = Phone.User.WaitForPage<AddTags>().Find<ListView>("listTag");
            Phone.User.Run(() => tags.SelectedItem = ((IEnumerable<Tag>)tags.ItemsSource).First(x => x.Name == "VIP"));
            // The tag stack gets one child for each chosen tag.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == add && add.FindByName<StackLayout>("stackTags").Children.Count == 1));

            add.Press("Add guest");
            Assert.Equal("Guest added!", Phone.WaitForDialog("alert").Message);
            Assert.IsType<Guestlist>(Phone.User.WaitForPage<Guestlist>());
            // Exactly one sync is pending, for the new guest, before Sync sends it.
            Assert.True(Phone.Eventually(() => App.DataContext.GetSyncsPending() == 1));
            Sync();
            var row = server.Store.GetRows("Attendee").Single(x => (string)x["FirstName"] == "Nora");
            Assert.Equal(("Quinn", "nora@example.com", "VIP, ", "Brings a guide dog", 2, "anna@example.com"),
                ((string)row["LastName"], (string)row["Email"], (string)row["Tags"], (string)row["AdditionalInfo"], (int)row["PlusOnes"], (string)row["CreatedBy"]));
        }

        [Fact]
        public void D6_TalliesAreCreatedCountedUpAndDown()
        {
            Toolbar(OpenGuestlist(), "Tallies");
            var tallies = Phone.User.WaitForPage<Tallies>();
            var list = tallies.Find<ListView>("listTallies");
            // Each tally reads as its name and total, in list order.
            List<string> Counts() => Phone.User.Run(() => ((IEnumerable<Tally>)list.ItemsSource).Select(x => x.Name + " " + x.Total).ToList());
            // The seed has one tally, Bar, at 2.
            Assert.Equal(new[] { "Bar 2" }, Counts());

            // A name over 25 characters is listed cut short; + and − count under the tally's own name.
            const string name = "Overflow seating in the east atrium", shown = "Overflow seating in the e...";
            // The name is queued as the prompt's answer before "New tally" is pressed.
            Phone.User.Answer(name);
            tallies.Press("New tally");
            Assert.True(Phone.User.WaitFor(() => Counts().SequenceEqual(new[] { "Bar 2", shown + " 0" })));
            void Tap(string tally, string button, string expected)
            {
                // Clicks the button with the given text in the row of the tally with the given
                // name.
                Phone.User.Click(InRow<Button>(list, x => ((Tally)x).Name == tally, x => x.Text == button));
                Assert.True(Phone.User.WaitFor(() => Counts().Contains(expected)));
            }
            Tap(shown, "+", shown + " 1");
            Tap(shown, "+", shown + " 2");
            Tap("Bar", "−", "Bar 1");

            Sync();
            // Seed tally rows, whose ids start with "b0000000", are left out. What remains is one
            // header row for the new tally, one "added" row for each + and one "removed" row for
            // the − on Bar, compared in sorted order.
            var added = server.Store.GetRows("Tallies").Where(x => !((string)x["id"]).StartsWith("b0000000")).Select(x => x["Name"] + " " + x["Status"]);
            Assert.Equal(new[] { "Bar removed", name + " added", name + " added", name + " header" }, added.OrderBy(x => x));
        }

        [Fact]
        public void D7_PickingAGuestOpensTheDetailAndADeletedOneIsReported()
        {
            var guestlist = OpenGuestlist();
            Pick(guestlist, "Oliver Bennett");
            // Picking a guest opens a detail page titled with the full name.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() is GuestDetail page && page.Title == "Oliver Bennett"));
            Back(Phone.User.CurrentPage);
            Phone.User.WaitForPage<Guestlist>();

            // Checked in and out on the Scan tab since the list loaded: the detail shows the stored check-out.
            CheckIn("100003");
            Phone.User.Run(() => App.Settings.Update("CheckoutMode", true));
            Phone.User.Scan("100003");
            // Samuel is checked out on the Scan tab after the list has loaded.
            Assert.True(Phone.Eventually(() => Stored("100003").Discharged != null));
            Tab<Guestlist>();
            Pick(guestlist, "Samuel Okafor");
            // The detail reflects the stored check-out, not the list item as first loaded.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() is GuestDetail page && page.FindByName<Button>("buttonCheckToggle").Text == "Undo check out"));
            Back(Phone.User.CurrentPage);
            Phone.User.WaitForPage<Guestlist>();

            // The guest is removed from the server only. The Sync after it reaches the phone while
            // the list still shows the guest.
            server.Store.DeleteRow("Attendee", (string)server.Store.FindGuestByBarcode("100002")["id"]);
            Sync();
            Pick(guestlist, "Grace Liu");
            var alert = Phone.WaitForDialog("alert");
            Assert.Equal(("Deleted", "This guest has been deleted.\nPull down or search to refresh list."), (alert.Title, alert.Message));
            Assert.IsType<Guestlist>(Phone.User.CurrentPage);
            // Picking the deleted guest alerts, stays on the list and leaves nothing selected.
            Assert.Null(Phone.User.Run(() => guestlist.FindByName<ListView>("listGuestList").SelectedItem));
        }
    }
}
