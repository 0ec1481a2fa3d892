/*
 * Drives the guest detail page of the seed event, reached by picking names in the guest list: the
 * fields and the block alert, check-in with undo, the plus-ones stepper, tags, notes and history.
 * Open reuses the guestlist field within a test. Before it picks the next name, it pops any detail
 * page still on top. Checks read the phone's stored attendee by barcode through Stored. After Sync
 * they compare the server's row from server.Store. Tests that press the check toggle more than
 * once first open the list themselves and turn ReturnToList off, and then keep pressing the same
 * detail page.
 */
using System.Collections.Generic;
using System.Linq;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.MenuPages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>The guest detail page's jobs, reached from the guest list of the seed event.</summary>
    [Collection("app")]
    public class GuestDetailTests : GuestlistTest
    {
        /// <summary>
        /// Guest list shared by the calls to Open in one test. It is null until the first Open, or
        /// until a test stores OpenGuestlist's result itself before changing settings, as E2, E3
        /// and E6 do.
        /// </summary>
        Guestlist guestlist;

        /// <summary>Picks the guest in the guest list and waits for the detail page to show them.</summary>
        GuestDetail Open(string fullName)
        {
            // The first call signs in and opens the list. Later calls pop a detail page left on
            // top, so Pick acts on the list and not on the page above it.
            if (guestlist == null)
                guestlist = OpenGuestlist();
            else if (Phone.User.CurrentPage is GuestDetail shown)
                Back(shown);
            // Back only starts the pop, so this waits for the list to be on top again before
            // picking.
            Phone.User.WaitForPage<Guestlist>();
            Pick(guestlist, fullName);
            // The detail counts as ready only when it is the top page, its title is the full name
            // and its check toggle is enabled. If that never happens within the wait, the test
            // fails here.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() is GuestDetail page && page.Title == fullName && page.FindByName<Button>("buttonCheckToggle").IsEnabled));
            return (GuestDetail)Phone.User.CurrentPage;
        }

        static string Text(Page page, string label) => page.Find<Label>(label).Text;

        static bool Shows(Page page, string section) => page.Find<View>(section).IsVisible;

        /// <summary>
        /// Friendly names of the tags bound to TagSection, in list order. The cast expects the
        /// source to hold Tag items.
        /// </summary>
        static List<string> Tags(Page detail) => Phone.User.Run(() => ((IEnumerable<Tag>)detail.FindByName<ListView>("TagSection").ItemsSource).Select(x => x.FriendlyName).ToList());

        [Fact]
        public void E1_DetailShowsTheGuestsFieldsAndWarnsOfABlock()
        {
            // Oliver Bennett has an email, a barcode, the VIP tag and one plus one. He has no
            // valid times and no group, and he is not yet admitted.
            var detail = Open("Oliver Bennett");
            Assert.True(Shows(detail, "EmailSection") && Shows(detail, "BarcodeSection") && Shows(detail, "TagSection") && Shows(detail, "PlusOnesSection"));
            Assert.False(Shows(detail, "ValidTimesSection") || Shows(detail, "labelIsGroup") || Shows(detail, "admittedInfo"));
            Assert.Equal(new[] { "VIP" }, Tags(detail));
            // The label pairs admitted plus ones with the guest's allowance: 0 admitted of 1.
            Assert.Equal(("Check in", "0 of 1 plus one(s) admitted"), (detail.Find<Button>("buttonCheckToggle").Text, Text(detail, "labelAdmitted")));
            // The email is matched against every label in the page's logical tree, as walked by
            // All.
            Assert.Contains(All(detail).OfType<Label>().Select(x => x.Text), x => x == "oliver.bennett@example.com");

            detail = Open("Aisha Khan");
            var aisha = Stored("100006");
            // The expected text uses the stored ValidFrom and ValidTo in short time format ("t"),
            // so it follows the culture the test runs under.
            Assert.Equal($"Valid from {aisha.ValidFrom.Value:t} to {aisha.ValidTo.Value:t}", Text(detail, "labelValidTimes"));
            Assert.True(Shows(detail, "ValidTimesSection"));

            detail = Open("Tom Walsh");
            Assert.Equal("Group of 4", Text(detail, "labelIsGroup"));

            // With no tags and no plus ones, both sections are hidden and the label reads "No plus
            // ones" in place of a count.
            detail = Open("Maria Rossi");
            Assert.False(Shows(detail, "TagSection") || Shows(detail, "PlusOnesSection"));
            Assert.Equal("No plus ones", Text(detail, "labelAdmitted"));

            // Shown dialogs are cleared before the blocked guest is opened, so the alert awaited
            // below comes from this open.
            Phone.User.ClearShown();
            Open("Henrik Larsen");
            var alert = Phone.WaitForDialog("alert");
            // The message puts the block date and the reason on their own lines.
            Assert.Equal(("BLOCKED", "This guest was blocked on\n01 May 2024\nREASON: Ticket cancelled"), (alert.Title, alert.Message));
        }

        [Fact]
        public void E2_UndoCheckinAndTheCheckoutAndOverrideBlockRestrictions()
        {
            guestlist = OpenGuestlist();
            // With ReturnToList off, the detail page stays on top after a check-in, so the same
            // page object is pressed again below.
            Phone.User.Run(() => App.Settings.Update("ReturnToList", false));
            // The checkout and block-override restrictions are set on the server and reach the
            // phone with the Sync that follows.
            Control("restrict_checkout");
            Control("restrict_overrideblock");
            Sync();

            var detail = Open("Oliver Bennett");
            // The first press checks Oliver in. The toggle then offers "Check out", and the undo
            // button appears.
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").Text == "Check out" && detail.FindByName<Button>("buttonUndoCheckin").IsVisible));
            // The second press asks for a check-out, which the restriction refuses. The toggle
            // becomes usable again and Discharged stays null.
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").IsEnabled));
            Assert.Null(Stored("100001").Discharged);

            // Queues a yes for the confirm dialog that undo raises.
            Phone.User.Answer(true);
            detail.Press("buttonUndoCheckin");
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").Text == "Check in" && !detail.FindByName<Button>("buttonUndoCheckin").IsVisible));
            Assert.Equal("Are you sure you want to undo this guest's check in, any checkouts will also be removed.", Phone.User.LastShown("confirm").Message);
            // Undo clears Admitted and writes a history line. Eventually polls, because the stored
            // record can lag behind the page.
            Assert.True(Phone.Eventually(() => Stored("100001").Admitted == null && Stored("100001").History.Contains("Attendee check-in undone")));

            // Henrik is blocked and overriding is restricted, so pressing the toggle leaves him
            // unadmitted.
            detail = Open("Henrik Larsen");
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").IsEnabled));
            Assert.Null(Stored("100005").Admitted);

            // After Sync, the server's row shows the undo too: Admitted is a JSON null and the
            // history holds the undo line.
            Sync();
            Assert.Equal(JTokenType.Null, server.Store.FindGuestByBarcode("100001")["Admitted"].Type);
            Assert.Contains("Attendee check-in undone", (string)server.Store.FindGuestByBarcode("100001")["History"]);
        }

        [Fact]
        public void E3_PlusOnesStepperStartsAtTheOpenedGuestsCountAndSavesEachStep()
        {
            guestlist = OpenGuestlist();
            Phone.User.Run(() => App.Settings.Update("ReturnToList", false));
            // Shared by Show and Step, so each step acts on the stepper of the page shown last.
            Stepper stepper = null;
            GuestDetail Show(string fullName, double value, double maximum)
            {
                var detail = Open(fullName);
                stepper = detail.Find<Stepper>("stepperPlusOnes");
                Assert.Equal((value, maximum), Phone.User.Run(() => (stepper.Value, stepper.Maximum)));
                return detail;
            }
            // As the platform's + and − buttons do: one increment, within Minimum and Maximum.
            void Step(int by, string barcode, int saved)
            {
                Phone.User.Run(() => ((IElementController)stepper).SetValueFromRenderer(Stepper.ValueProperty, stepper.Value + by));
                // Each step waits until the stored count equals saved, so a step is known to be
                // saved before the next starts.
                Assert.True(Phone.Eventually(() => Stored(barcode).AdmittedPlusOnes == saved));
            }

            // Tom Walsh is a group of 4. His stepper allows 3 plus ones and starts at 0.
            var tom = Show("Tom Walsh", 0, 3);
            Step(+1, "100007", 1);
            Step(+1, "100007", 2);
            // After two steps the label reads 2 of 3.
            Assert.Equal("2 of 3 plus one(s) admitted", Text(tom, "labelAdmitted"));

            Show("Oliver Bennett", 0, 1);
            Step(+1, "100001", 1);
            // Oliver's Maximum is 1, so this second +1 leaves the value at 1 and saves no new
            // count. The server history checked at the end holds only the 1 and 0 entries.
            Step(+1, "100001", 1);
            Step(-1, "100001", 0);

            // Checking in the group and undoing it set the stepper and its label to the saved count.
            bool Admitted(Page page, int count) => Phone.User.WaitFor(() => stepper.Value == count && page.FindByName<Label>("labelAdmitted").Text == count + " of 3 plus one(s) admitted");
            // A fresh Tom page starts the stepper at the count saved before, 2.
            tom = Show("Tom Walsh", 2, 3);
            tom.Press("buttonCheckToggle");
            Assert.True(Phone.Eventually(() => Stored("100007").AdmittedPlusOnes == 3));
            // Checking the group in stores AdmittedPlusOnes at the maximum, 3, and the open page's
            // stepper and label follow.
            Assert.True(Admitted(tom, 3));
            Step(-1, "100007", 2);
            Show("Oliver Bennett", 0, 1);
            // Opening Oliver and then Tom again builds a new Tom page, which must start from the 2
            // saved by the step above.
            tom = Show("Tom Walsh", 2, 3);
            Phone.User.Answer(true);
            tom.Press("buttonUndoCheckin");
            Assert.True(Phone.Eventually(() => Stored("100007").Admitted == null));
            // Undoing the check-in stores Admitted as null and puts the stepper and label back to
            // 0.
            Assert.True(Admitted(tom, 0));
            Step(+1, "100007", 1);

            // A refused − sets the stepper back and saves nothing.
            Control("restrict_checkout");
            Sync();
            // History is kept from before the refused step, to show afterwards that it gained no
            // entry.
            var history = Stored("100007").History;
            // The stored count is already 1, so this wait passes at once. The check that matters
            // is that Admitted sees the stepper return to 1.
            Step(-1, "100007", 1);
            Assert.True(Admitted(tom, 1));
            // A fixed half-second wait gives a late save time to appear before the history is
            // compared.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(history, Stored("100007").History);

            // Oliver's server history must list only two plus-ones lines, "1 of 1" and then "0 of
            // 1". Each line is cut to start at "Attendee", which drops whatever comes before that
            // word.
            Sync();
            var oliver = server.Store.FindGuestByBarcode("100001");
            Assert.Equal((0, "Attendee 1 of 1 plus ones admitted; Attendee 0 of 1 plus ones admitted"),
                ((int)oliver["AdmittedPlusOnes"], string.Join("; ", ((string)oliver["History"]).Split('\n').Where(x => x.Contains("plus ones")).Select(x => x.Substring(x.IndexOf("Attendee"))))));
            // Tom's server row keeps the last accepted step, 1.
            Assert.Equal(1, (int)server.Store.FindGuestByBarcode("100007")["AdmittedPlusOnes"]);
        }

        [Fact]
        public void E4_TagsArePickedOrCreatedAndRemovedWithConfirmation()
        {
            // Maria Rossi starts with no tags, so each tag step below can be checked on its own.
            var detail = Open("Maria Rossi");
            // Presses "Add tag" on the current detail page and returns the AddTags page once it is
            // shown.
            AddTags AddTag()
            {
                detail.Press("Add tag");
                return Phone.User.WaitForPage<AddTags>();
            }

            var addTags = AddTag();
            // A blank name, a name with a comma and one with an apostrophe are each refused with
            // their own alert title. Clearing shown dialogs before each try makes the wait see
            // only that press's alert.
            foreach (var (typed, refusal) in new[] { (" ", "Can’t add a blank tag"), ("Crew, Staff", "Tags cannot contain commas"), ("Chef's table", "Tags cannot contain apostrophes") })
            {
                Phone.User.ClearShown();
                Phone.User.Answer(typed);
                addTags.Press("Create new tag");
                Assert.Equal(refusal, Phone.WaitForDialog("alert").Title);
            }
            Phone.User.Answer("Crew");
            addTags.Press("Create new tag");
            // A valid name creates the tag, returns to the detail and makes TagSection visible.
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == detail && detail.FindByName<ListView>("TagSection").IsVisible));
            Assert.Equal(new[] { "Crew" }, Tags(detail));

            var list = AddTag().Find<ListView>("listTag");
            // Selecting an existing tag in listTag adds it and returns to the detail.
            Phone.User.Run(() => list.SelectedItem = ((IEnumerable<Tag>)list.ItemsSource).First(x => x.Name == "VIP"));
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == detail && Tags(detail).SequenceEqual(new[] { "Crew", "VIP" })));
            // Stored tags are one string in which each name is followed by ", ", in the order
            // added: Crew then VIP gives "Crew, VIP, ".
            Assert.True(Phone.Eventually(() => Stored("100004").Tags == "Crew, VIP, "));

            Phone.User.Answer(true);
            // Presses the button in Crew's row. The yes queued above answers the removal confirm.
            Phone.User.Click(InRow<Button>(detail.Find<ListView>("TagSection"), x => ((Tag)x).Name == "Crew"));
            Assert.True(Phone.User.WaitFor(() => Tags(detail).SequenceEqual(new[] { "VIP" })));
            Assert.Equal("Do you want to remove tag 'Crew'?", Phone.User.LastShown("confirm").Message);
            Sync();
            // After Sync the server keeps only the remaining tag in the same format.
            Assert.Equal("VIP, ", (string)server.Store.FindGuestByBarcode("100004")["Tags"]);
        }

        [Fact]
        public void E5_GuestNotesAreSavedWithAHistoryEntryOnLeaving()
        {
            // Samuel Okafor's seed notes are shown in the editor.
            var detail = Open("Samuel Okafor");
            detail.Press("Edit / View Guest Notes");
            var notes = Phone.User.WaitForPage<AdditionalInfo>();
            Assert.Equal("Speaker: seat near the stage", notes.Find<Editor>("AdditionalInfoEditor").Text);

            notes.Type("AdditionalInfoEditor", "Speaker: needs a lectern");
            // The change is typed and the notes page is left. The stored notes are then expected
            // to hold the new text.
            Back(notes);
            Assert.True(Phone.Eventually(() => Stored("100003").AdditionalInfo == "Speaker: needs a lectern"));
            Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == detail));
            // The history ends with one newline-ended entry that carries both the old and the new
            // notes text.
            Assert.EndsWith("Changed additional info from Speaker: seat near the stage to Speaker: needs a lectern\n", Stored("100003").History);
            Sync();
            Assert.Equal("Speaker: needs a lectern", (string)server.Store.FindGuestByBarcode("100003")["AdditionalInfo"]);
        }

        [Fact]
        public void E6_HistoryPageListsTheGuestsEntries()
        {
            guestlist = OpenGuestlist();
            // ReturnToList is off so the same detail page takes both presses.
            Phone.User.Run(() => App.Settings.Update("ReturnToList", false));
            var detail = Open("Grace Liu");
            detail.Press("buttonCheckToggle");
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").Text == "Check out"));
            detail.Press("buttonCheckToggle");
            // After a check-in and a check-out, the toggle offers to undo the check-out.
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").Text == "Undo check out"));

            detail.Press("View History");
            var entries = Phone.User.WaitForPage<History>().Find<ListView>("listHistory");
            // listHistory's items are strings. Grace has just the two entries made here, in order,
            // each ending with its action after ": ".
            var listed = Phone.User.Run(() => entries.ItemsSource.Cast<string>().ToList());
            Assert.Equal(2, listed.Count);
            Assert.EndsWith(": Attendee checked in", listed[0]);
            Assert.EndsWith(": Attendee checked out", listed[1]);
        }
    }
}
