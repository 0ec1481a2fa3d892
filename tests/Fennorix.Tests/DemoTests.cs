/*
 * Runs the demo account's offline flows through the UI: sign-in, a hardware scan, the guest list's
 * search and filter buttons, and checking a guest in, out and back from the detail page. Guests
 * runs SQL against the local sync store, Listed reads what the guest list's ListView currently
 * holds, and OpenGuestlist switches the Menu to its second tab. The demo data gives 49 guests,
 * with barcode "1111" for Oliver Hartley.
 */
using System.Collections.Generic;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.MenuPages;
using XamSvg.XamForms;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>The jobs that run offline on the demo account.</summary>
    [Collection("app")]
    public class DemoTests
    {
        /// <summary>
        /// Each call queries the store afresh, so polling with it sees changes as they land.
        /// </summary>
        static List<Attendee> Guests(string sql = "SELECT * FROM Attendee") =>
            Phone.User.Await(() => App.DataContext.Client.SyncContext.Store.ExecuteSql<Attendee>(sql));

        [Fact]
        public void B4_DemoSignInLandsOnMenuWithTheDemoGuests()
        {
            var menu = Phone.DemoSignIn();

            Assert.IsType<Scan>(Phone.User.Run(() => menu.CurrentPage));
            Assert.Equal("Demo Event", App.DataContext.CurrentEvent.Title);
            var guests = Guests();
            Assert.Equal(49, guests.Count);
            Assert.Contains(guests, x => x.FullName == "Oliver Hartley" && x.Barcode == "1111");
            Assert.True(App.IsActiveSession);
        }

        [Fact]
        public void C2_HardwareScanOfADemoBarcodeChecksTheGuestIn()
        {
            Phone.DemoSignIn();
            var scan = Phone.User.WaitForPage<Scan>();

            // The scanned text carries a leading '*' and a trailing space, yet guest "1111" is
            // expected to be checked in.
            Phone.User.Scan("*1111 ");

            Assert.True(Phone.User.WaitFor(() => scan.FindByName<Label>("labelStatus").Text.StartsWith("Oliver Hartley\nChecked in at")));
            Assert.Equal("res:images.tick", scan.Find<SvgImage>("imageStatus").Svg);
            Assert.True(Phone.Eventually(() => Guests("SELECT * FROM Attendee WHERE Barcode = '1111'").Single().Admitted != null));
            Assert.Equal(49, App.DataContext.Client.SyncContext.PendingOperations);
            // Only the scanned guest changes: guest "2222" stays unadmitted.
            Assert.Null(Guests("SELECT * FROM Attendee WHERE Barcode = '2222'").Single().Admitted);
        }

        /// <summary>
        /// A null ItemsSource gives an empty list, so the count checks keep waiting instead of
        /// throwing.
        /// </summary>
        static List<Attendee> Listed(Page guestlist) =>
            Phone.User.Run(() => ((IEnumerable<Attendee>)guestlist.FindByName<ListView>("listGuestList").ItemsSource)?.ToList() ?? new List<Attendee>());

        static Guestlist OpenGuestlist(Pages.Menu menu)
        {
            Phone.User.Run(() => menu.CurrentPage = menu.Children[1]);
            return Phone.User.WaitForPage<Guestlist>();
        }

        [Fact]
        public void D1_GuestListListsAllAndSearchesByName()
        {
            var guestlist = OpenGuestlist(Phone.DemoSignIn());

            // Waits for all 49 guests to load before searching, so a search result is not confused
            // with a partial load.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 49));

            guestlist.Type("searchBar", "mich");
            // "mich" matches inside the surname "Michaels", so search finds a term anywhere in the
            // name.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Select(x => x.FullName).SequenceEqual(new[] { "David Michaels" })));

            // "carl fen" has to match the first name and the start of the surname together.
            guestlist.Type("searchBar", "carl fen");
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Select(x => x.FullName).SequenceEqual(new[] { "Carl Fender" })));

            guestlist.Type("searchBar", "nobody");
            // With no match the status label repeats the term and the list is hidden.
            Assert.True(Phone.User.WaitFor(() => guestlist.FindByName<Label>("labelStatus").Text.Contains("nobody") && !guestlist.FindByName<ListView>("listGuestList").IsVisible));
        }

        [Fact]
        public void D2_CheckedInOutstandingAndAllButtons()
        {
            var menu = Phone.DemoSignIn();
            Phone.User.Scan("2222");
            Assert.True(Phone.Eventually(() => Guests("SELECT * FROM Attendee WHERE Admitted IS NOT NULL").Count == 1));
            var guestlist = OpenGuestlist(menu);

            guestlist.Press("btnArrived");
            // Only David is listed as arrived, so barcode "2222" belongs to him; the next filter
            // gives 49 − 1 = 48.
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Select(x => x.FirstName).SequenceEqual(new[] { "David" })));
            guestlist.Press("btnNotArrived");
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 48 && Listed(guestlist).All(x => x.Admitted == null)));
            guestlist.Press("btnAll");
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 49));
        }

        [Fact]
        public void E2_GuestDetailChecksInChecksOutAndUndoes()
        {
            var guestlist = OpenGuestlist(Phone.DemoSignIn());
            Assert.True(Phone.User.WaitFor(() => Listed(guestlist).Count == 49));
            // Turning off ReturnToList keeps the detail page open between the three presses below.
            Phone.User.Run(() => App.Settings.Update("ReturnToList", false));

            var carl = Listed(guestlist).Single(x => x.FirstName == "Carl");
            Phone.User.Run(() => guestlist.FindByName<ListView>("listGuestList").SelectedItem = carl);
            var detail = Phone.User.WaitForPage<GuestDetail>();
            Attendee Stored() => Guests("SELECT * FROM Attendee WHERE FirstName = 'Carl'").Single();

            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").IsEnabled));
            detail.Press("buttonCheckToggle");
            // The first press checks Carl in and writes "Attendee checked in" to his history.
            Assert.True(Phone.Eventually(() => Stored().Admitted != null && Stored().History.Contains("Attendee checked in")));

            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").IsEnabled));
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.Eventually(() => Stored().Discharged != null));

            // The third press asks for confirmation; answering yes undoes the check-out, clearing
            // Discharged while Admitted stays set.
            Phone.User.Answer(true);
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").IsEnabled));
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.Eventually(() => Stored().Discharged == null && Stored().Admitted != null));
            Assert.Equal("confirm", Phone.User.LastShown().Kind);
        }
    }
}
