/*
 * Exercises check-in through the Scan page and its related pages against a test server. Each test
 * signs in with ScanIn and drives the UI through Phone.User with typed scans, camera detections,
 * NFC cards, queued dialog answers and taps. It then asserts on status text, status images, played
 * audio, the local SQL store and, after Sync, the server's rows. Settings such as RepeatScan,
 * ScanPrompt and CheckoutMode are switched through App.Settings on the user thread, and some are
 * switched back off before the test ends. Checks on the local Attendee table go through
 * Phone.Eventually because saves can land after the status text changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Fennorix.Pages.MenuPages;
using Fennorix.Views;
using Newtonsoft.Json.Linq;
using XamSvg.XamForms;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    [Collection("app")]
    public class ScanTests : ServerTest
    {
        /// <summary>
        /// Reads the status label on the user thread. It is used for exact comparisons and as the
        /// failure message for Assert.True.
        /// </summary>
        static string Status(Page page) => Phone.User.Run(() => page.FindByName<Label>("labelStatus").Text);

        /// <summary>
        /// A prefix match lets assertions ignore whatever follows, such as the text after "Checked
        /// in at". WaitFor keeps checking until the label catches up with the scan.
        /// </summary>
        static bool Shows(Page page, string text) => Phone.User.WaitFor(() => page.FindByName<Label>("labelStatus").Text.StartsWith(text));

        /// <summary>
        /// Flattens the logical tree depth-first, each element before its children. This lets
        /// StatusBar find a nested StatusBar by type; its label is then looked up by name inside
        /// that StatusBar.
        /// </summary>
        static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        static string StatusBar(Page page) => Phone.User.Run(() => All(page).OfType<StatusBar>().First().FindByName<Label>("labelAdmittedInfo").Text);

        static void Setting(string name, bool on) => Phone.User.Run(() => App.Settings.Update(name, on));

        /// <summary>
        /// Single throws unless exactly one local Attendee has this barcode, so every lookup also
        /// asserts that the barcode is unique in the local store.
        /// </summary>
        static Attendee Local(string barcode) =>
            Phone.User.Await(() => App.DataContext.Client.SyncContext.Store.ExecuteSql<Attendee>("SELECT * FROM Attendee WHERE Barcode = '" + barcode + "'"), 10).Single();

        [Fact]
        public void C1_CameraScanOnVisionChecksTheGuestIn()
        {
            var scan = ScanIn();
            // btnScan opens the camera page, and Detect feeds it a barcode as if the camera had
            // read one.
            scan.Press("btnScan");
            Phone.User.WaitForPage<Vision>();

            Phone.User.Detect("100001");

            Assert.True(Shows(scan, "Oliver Bennett\nChecked in at"));
            // After one detection with ContinuousScan off, the app is back on Scan.
            Assert.IsType<Scan>(Phone.User.CurrentPage);
            Assert.Equal("res:images.tick", scan.Find<SvgImage>("imageStatus").Svg);
            Assert.Contains("success", Phone.Host.Audio.Played);
            Assert.True(Phone.Eventually(() => Local("100001").Admitted != null));
            // StatusBar(scan) is passed as the failure message, so a mismatch shows the actual
            // text.
            Assert.True(Phone.User.WaitFor(() => StatusBar(scan) == "3 / 13 Checked in"), StatusBar(scan));
            Sync();
            // After Sync, the server row's Admitted is no longer JSON null.
            Assert.NotEqual(JTokenType.Null, server.Store.FindGuestByBarcode("100001")["Admitted"].Type);
        }

        static void CantScan(Scan scan, string option, string text)
        {
            // Answers are queued before the toolbar item is pressed: first the search option
            // chosen from the action sheet, then the text typed into the prompt.
            Phone.User.Answer(option);
            Phone.User.Answer(text);
            Toolbar(scan, "Can’t scan ticket?");
        }

        /// <summary>
        /// Picking a guest means setting SelectedItem. Single throws if the name is missing from
        /// the matches or appears more than once.
        /// </summary>
        static void Pick(CantScanSelect select, string name) => Phone.User.Run(() =>
        {
            var list = select.FindByName<ListView>("listFoundGuests");
            list.SelectedItem = ((IEnumerable<Attendee>)list.ItemsSource).Single(x => x.FirstName == name);
        });

        static string[] Found(CantScanSelect select) =>
            Phone.User.Run(() => ((IEnumerable<Attendee>)select.FindByName<ListView>("listFoundGuests").ItemsSource).Select(x => x.FirstName).ToArray());

        [Fact]
        public void C3_CantScanFindsByBarcodeNumberOrNameAndPicksFromTheMatches()
        {
            var scan = ScanIn();

            // The partial number 10000 returns eight guests, so a barcode search does not need the
            // whole barcode.
            CantScan(scan, "Search by barcode number", "10000");
            var select = Phone.User.WaitForPage<CantScanSelect>();
            Assert.Equal(8, Found(select).Length);
            Pick(select, "Grace");
            Assert.True(Shows(scan, "Grace Liu\nChecked in at"));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());

            CantScan(scan, "Search by customer name", "coco");
            select = Phone.User.WaitForPage<CantScanSelect>();
            Assert.Equal(new[] { "Chloe" }, Found(select));
            Pick(select, "Chloe");
            Assert.True(Shows(scan, "Chloe Martin\nChecked in at"));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());

            // A barcode search that finds nothing reports on the Scan status with the
            // question-mark image, while a name search that finds nothing shows an alert instead.
            CantScan(scan, "Search by barcode number", "999");
            Assert.True(Shows(scan, "No match found 999"));
            Assert.Equal("res:images.questionmark", scan.Find<SvgImage>("imageStatus").Svg);
            // Shown dialogs are cleared before each search so that WaitForDialog returns the new
            // alert and not an earlier one.
            Phone.User.ClearShown();
            CantScan(scan, "Search by customer name", "nobody");
            var alert = Phone.WaitForDialog("alert");
            Assert.Equal(("Results", "No match found nobody"), (alert.Title, alert.Message));
            Phone.User.ClearShown();
            CantScan(scan, "Search by customer name", "Maria de la Cruz");
            Assert.Equal("No match found Maria de la Cruz", Phone.WaitForDialog("alert").Message);
            // Grace and Chloe, picked above, are expected as admitted under 100002 and 100008.
            Assert.True(Phone.Eventually(() => Local("100002").Admitted != null && Local("100008").Admitted != null));
        }

        [Fact]
        public void C4_CheckInRulesRefuseOverrideAndAdmit()
        {
            var scan = ScanIn();
            // Scans a barcode and waits for the status prefix; on failure it reports the current
            // status.
            void ScanShows(string barcode, string text)
            {
                Phone.User.Scan(barcode);
                Assert.True(Shows(scan, text), Status(scan));
            }

            ScanShows("100001", "Oliver Bennett\nChecked in at");
            // The first admission must be saved before the rescan, or the rescan could not see the
            // guest as already checked in.
            Assert.True(Phone.Eventually(() => Local("100001").Admitted != null));
            ScanShows("100001", "Barcode 100001 already checked in at");
            Assert.Equal("res:images.fail", scan.Find<SvgImage>("imageStatus").Svg);
            // A cancelled ticket gives a status that starts with BLOCKED and ends with the name
            // and reason, shown with the warning image rather than the fail image.
            ScanShows("100005", "BLOCKED on ");
            Assert.EndsWith("Henrik Larsen\nTicket cancelled", Status(scan));
            Assert.Equal("res:images.warning", scan.Find<SvgImage>("imageStatus").Svg);

            // A "no" is queued before the scan to decline the override confirm. The refusal is
            // still written to History and Admitted stays null.
            Phone.User.Answer(false);
            Phone.User.Scan("100006");
            Assert.Equal("Override and check-in?", Phone.WaitForDialog("confirm").Title);
            Assert.True(Phone.Eventually(() => Local("100006").History?.Contains("Ticket date/time not valid") == true));
            Assert.Null(Local("100006").Admitted);
            // A "yes" is queued and the same barcode scanned again, so the override admits Aisha
            // and logs it in History.
            Phone.User.Answer(true);
            ScanShows("100006", "Aisha Khan\nChecked in at");
            Assert.True(Phone.Eventually(() => Local("100006").History.Contains("Overriding and checking in guest")));

            // This URI is handled as a test barcode: it shows a success message without any guest
            // being involved.
            ScanShows("http://fennorix-test-barcode.uri", "Test barcode scanned successfully");
            ScanShows("100007", "Tom Walsh\nChecked in group of 4 at");
            // A group of 4 is stored as AdmittedPlusOnes 3: the guest plus three others.
            Assert.True(Phone.Eventually(() => Local("100007").AdmittedPlusOnes == 3));

            // With ScanPrompt on, each scan first asks "Check-in guest?" with the guest's
            // additional info as the message. Declining leaves the status at "Ready to scan";
            // accepting on the next scan admits the guest.
            Setting("ScanPrompt", true);
            Phone.User.ClearShown();
            Phone.User.Answer(false);
            Phone.User.Scan("100003");
            Assert.Equal(("Check-in guest?", "Speaker: seat near the stage"), (Phone.WaitForDialog("confirm").Title, Phone.User.LastShown("confirm").Message));
            Assert.True(Shows(scan, "Ready to scan"));
            Phone.User.Answer(true);
            ScanShows("100003", "Samuel Okafor\nChecked in at");
            Setting("ScanPrompt", false);

            // RepeatScan lets an already admitted guest be admitted again. The new Admitted time
            // must be later than the one saved before.
            Setting("RepeatScan", true);
            var admitted = Local("100001").Admitted;
            ScanShows("100001", "Oliver Bennett\nChecked in at");
            // The re-admit is saved 500 ms after it shows; the check-out scan below must read it.
            Assert.True(Phone.Eventually(() => Local("100001").Admitted > admitted));
            Setting("RepeatScan", false);

            // In CheckoutMode, a guest never admitted is refused, an admitted guest is checked out
            // once, and a second check-out is refused.
            Setting("CheckoutMode", true);
            ScanShows("100002", "Barcode 100002 hasn't checked in yet");
            ScanShows("100001", "Oliver Bennett\nChecked out at");
            Assert.True(Phone.Eventually(() => Local("100001").Discharged != null));
            ScanShows("100001", "Barcode 100001 already checked out at");
            // The check-out scans touched no other guest: 100003 is not discharged, and the
            // refused 100002 was not admitted.
            Assert.Null(Local("100003").Discharged);
            Assert.Null(Local("100002").Admitted);
        }

        /// <summary>Flips the switch of a tag's row in a page's tag list.</summary>
        static void ToggleTag(Page page, string list, string tag, bool on) => Phone.User.Run(() =>
        {
            // Rows are reached through TemplatedItems, and each ViewCell's BindingContext is a
            // Tag. Single requires exactly one row with the tag's name and exactly one Switch in
            // that row's Grid.
            var row = ((ITemplatedItemsView<Cell>)page.FindByName<ListView>(list)).TemplatedItems.Cast<ViewCell>().Single(x => ((Tag)x.BindingContext).Name == tag);
            ((Grid)row.View).Children.OfType<Switch>().Single().IsToggled = on;
        });

        [Fact]
        public void C4_CheckInAddsLocationAndTaggingTagsPostsTheWebhookAndValidatesThePhoto()
        {
            // Giving the guest an Image makes scanning open ValidateImage before admission.
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Ivy", ["LastName"] = "Stone", ["Barcode"] = "300001",
                ["Image"] = Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }) });
            // Binding port 0 lets the OS pick a free port. The listener is stopped again so
            // HttpListener can take that port for the hook prefix.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var hook = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/hook/";
            port.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(hook);
            listener.Start();
            // GetContextAsync starts before check-in so the app's post is caught whenever it
            // arrives.
            var posted = listener.GetContextAsync();
            var scan = ScanIn();

            var more = Tab<More>();
            Toolbar(more, "Console");
            var console = Phone.User.WaitForPage<DeveloperConsole>();
            // Judging by the check-in below, settag GATE 1 makes this check-in carry the GATE 1
            // tag, and wh points the webhook at the local listener.
            foreach (var command in new[] { "settag GATE 1", "wh " + hook })
            {
                console.Type("textConsole", command);
                console.Press("Go");
            }
            Phone.User.Run(() => console.Navigation.PopAsync());
            Phone.User.WaitForPage<More>().Press("Add tags when guests are scanned");
            var tagging = Phone.User.WaitForPage<TaggingMode>();
            ToggleTag(tagging, "listTaggingMode", "Press", true);
            // Toggling the switch writes the tag list file at once, with Press both selected and
            // used in tagging mode.
            Assert.Contains("\"Name\":\"Press\",\"IsSelected\":true,\"IsUsedInTaggingMode\":true", Phone.Host.Files.LoadText(Constants.TagListDataPath));
            Phone.User.Run(() => tagging.Navigation.PopAsync());

            Phone.User.Scan("300001");
            var validate = Phone.User.WaitForPage<ValidateImage>();
            Assert.Equal("Ivy Stone", validate.Find<Label>("labelName").Text);
            // Cancel returns to Scan without admitting the guest. The rescan then reopens
            // validation, and Confirm admits.
            validate.Press("Cancel");
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());
            Assert.Null(Local("300001").Admitted);
            Phone.User.Scan("300001");
            Phone.User.WaitForPage<ValidateImage>().Press("Confirm");

            var context = Phone.User.Await(() => posted, 10);
            // The request body is read before the response is closed, and closing the response
            // finishes the app's post.
            var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.Close();
            Assert.True(Shows(scan, "Ivy Stone\nChecked in at"));
            // The location tag comes before the tagging tag, and each tag ends with ", ": "GATE 1,
            // Press, ".
            Assert.True(Phone.Eventually(() => Local("300001").Tags == "GATE 1, Press, "));
            Assert.Equal(("300001", "Ivy", "GATE 1, Press, "), ((string)body["attendeeBarcode"], (string)body["firstName"], (string)body["attendeeTags"]));
            Assert.NotNull((DateTime?)body["dateTimeAdmitted"]);
        }

        [Fact]
        public void C5_ListBuilderCreatesAndAdmitsTheScannedGuest()
        {
            var scan = ScanIn();
            Setting("ManifestMode", true);
            // TagsList is cleared first, yet the Press tag carried by the scanned data is still
            // stored on the new guest.
            Phone.User.Run(() => App.DataContext.CurrentEvent.TagsList = null);
            // The scanned payload is JSON of kind fennorix_c. The name, email and info fields are
            // base64-encoded with AsyncHelpers, while Tags and Barcode stay plain.
            var data = new JObject { ["Kind"] = "fennorix_c", ["FirstName"] = AsyncHelpers.Base64Encode("JANE"), ["LastName"] = AsyncHelpers.Base64Encode("van doe"),
                ["OtherNames"] = AsyncHelpers.Base64Encode("jd"), ["Email"] = AsyncHelpers.Base64Encode("jane@example.com"),
                ["AdditionalInfo"] = AsyncHelpers.Base64Encode("Row 3"), ["Tags"] = "Press", ["Barcode"] = "400001" };

            Phone.User.Scan(data.ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal("Guest added!", Phone.WaitForDialog("alert").Message);
            var jane = Local("400001");
            // Names are normalised on creation: "JANE" becomes "Jane", "van doe" becomes "Van Doe"
            // and "jd" becomes "Jd". The email is unchanged and the tags gain a trailing ", ".
            Assert.Equal(("Jane", "Van Doe", "Jd", "jane@example.com", "Row 3", "Press, "), (jane.FirstName, jane.LastName, jane.OtherNames, jane.Email, jane.AdditionalInfo, jane.Tags));
            Assert.NotNull(jane.Admitted);
            // CreatedBy is expected to be the account ScanIn signs in with by default.
            Assert.Equal("anna@example.com", jane.CreatedBy);
            Sync();
            Assert.Equal("Jane", (string)server.Store.FindGuestByBarcode("400001")["FirstName"]);
            Assert.NotEqual(JTokenType.Null, server.Store.FindGuestByBarcode("400001")["Admitted"].Type);
        }

        /// <summary>Adds a barcode mapping with More's developer console.</summary>
        static void Bmap(string mapping)
        {
            // Each call opens the console from the More tab, runs one bmap command and pops back.
            Toolbar(Tab<More>(), "Console");
            var console = Phone.User.WaitForPage<DeveloperConsole>();
            console.Type("textConsole", "bmap " + mapping);
            console.Press("Go");
            Phone.User.Run(() => console.Navigation.PopAsync());
        }

        [Fact]
        public void C6_BarcodeMappingLetsALongerScanMatchItsSubBarcode()
        {
            var scan = ScanIn();
            // Before any mapping, the full scan XX100004YYYY matches no one.
            Phone.User.Scan("XX100004YYYY");
            Assert.True(Shows(scan, "No match found XX100004YYYY"));

            // Afterwards XX100004 matches guest 100004. This fits reading the two numbers as a
            // start of 2 and a length of 6: characters 2 to 7 of XX100004 are 100004.
            Bmap("Gate 2 6");
            Phone.User.Scan("XX100004");

            Assert.True(Shows(scan, "Maria Rossi\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("100004").Admitted != null));
        }

        [Fact]
        public void C7_ContinuousScanAndKioskSelfCheckinOnVision()
        {
            // Ivan is inserted as already admitted, so in CheckoutMode with ScanPrompt on, his
            // scan asks "Check-out guest?".
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Ivan", ["LastName"] = "Petrov", ["Barcode"] = "100009",
                ["AdditionalInfo"] = "Crew: radio on channel 2", ["Admitted"] = DateTime.UtcNow });
            // The sign-in address has mixed case; the same string is entered later as the code
            // that disables self check-in.
            var scan = ScanIn(user: "Anna@example.com");
            Setting("ContinuousScan", true);
            scan.Press("btnScan");
            var vision = Phone.User.WaitForPage<Vision>();
            Assert.Equal("Ready to scan", Status(vision));
            // Waits until the camera page's status has the given prefix and the named result image
            // is visible.
            bool Showing(string text, string image) => Phone.User.WaitFor(() => Status(vision).StartsWith(text) && vision.FindByName<SvgImage>(image).IsVisible);

            Phone.User.Detect("100001");
            Assert.True(Showing("Oliver Bennett checked in.\n\r", "ImageSuccess"));
            Assert.True(Shows(scan, "Oliver Bennett\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("100001").Admitted != null));
            // With ContinuousScan on, the camera page stays open, and a repeat read shows
            // "restricted" with the fail image.
            Phone.User.Detect("100001");
            Assert.True(Showing("Oliver Bennett restricted\n\rTAP FOR INFO", "ImageFail"));
            Assert.IsType<Vision>(Phone.User.CurrentPage);

            // With RepeatScan, a barcode that matches no one still fails, checking in or out.
            Setting("RepeatScan", true);
            Phone.User.Detect("999999");
            Assert.True(Showing("No match found", "ImageFail"));
            Setting("CheckoutMode", true);
            Phone.User.Detect("100001");
            Assert.True(Showing("Oliver Bennett checked out.", "ImageSuccess"));
            Phone.User.Detect("999999");
            Assert.True(Showing("No match found", "ImageFail"));

            // No to the check-out prompt shows no success.
            Setting("RepeatScan", false);
            Setting("ScanPrompt", true);
            Phone.User.Answer(false);
            Phone.User.Detect("100009");
            Assert.Equal("Check-out guest?", Phone.WaitForDialog("confirm").Title);
            Assert.True(Shows(scan, "Ready to scan"));
            // The camera page's status keeps the previous "No match found" text, and Scan shows
            // "Ready to scan".
            Assert.Equal("No match found", Status(vision));
            Assert.Null(Local("100009").Discharged);
            Setting("ScanPrompt", false);
            Setting("CheckoutMode", false);

            // Each tap on the flash container toggles the host flashlight, and turning it on swaps
            // the button image file.
            var flash = vision.Find<StackLayout>("flashContainer");
            Phone.User.Tap(flash);
            Assert.True(Phone.Host.Utilities.FlashlightOn);
            Assert.Equal("flashbuttonon.png", ((FileImageSource)vision.Find<Image>("flash").Source).File);
            Phone.User.Tap(flash);
            Assert.False(Phone.Host.Utilities.FlashlightOn);
            // Tapping the status label leaves the camera page for Scan.
            Phone.User.Tap(vision.Find<Label>("labelStatus"));
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());

            Setting("ContinuousScan", false);
            // In SelfCheckin the Cancel button is hidden and Assist is shown. A success message
            // gives way to the prompt text, and an unknown code asks to retry or seek assistance.
            Setting("SelfCheckin", true);
            scan.Press("btnScan");
            vision = Phone.User.WaitForPage<Vision>();
            Assert.Equal((false, true), (vision.Find<Button>("CancelButton").IsVisible, vision.Find<Button>("AssistButton").IsVisible));
            Phone.User.Detect("100002");
            Assert.True(Showing("Thank you, please proceed", "ImageSuccess"));
            Assert.True(Phone.User.WaitFor(() => Status(vision) == "Please display your ticket barcode towards the camera"));
            Phone.User.Detect("999999");
            Assert.True(Showing("Retry or seek assistance", "ImageFail"));
            Assert.True(Phone.Eventually(() => Local("100002").Admitted != null));

            // The loop checks that Vision is still showing before each Assist press. So entering
            // "guest" leaves the camera page open, while entering the account address disables
            // self check-in and returns to Scan.
            foreach (var code in new[] { "guest", "Anna@example.com" })
            {
                Assert.IsType<Vision>(Phone.User.WaitForPage<Vision>());
                vision.Press("AssistButton");
                var enterCode = Phone.User.WaitForPage<Pages.MenuPages.SelfService.EnterCode>();
                enterCode.Type("entryCode", code);
                enterCode.Press("Disable Self Checkin");
            }
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());
        }

        [Fact]
        public void C8_NfcCardChecksInAndRegisterWritesTheGuestToACardThatScansBack()
        {
            // Nina is inserted without a barcode, and the id of the returned row identifies her
            // later.
            var nina = (string)server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Nina", ["LastName"] = "Park" })["id"];
            var scan = ScanIn();
            Phone.User.Run(() =>
            {
                // Both modes are added as new Setting entries and saved together in one
                // user-thread step.
                App.Settings.Current.Store.Add(new Setting { Name = "NFCScanMode", IsEnabled = true });
                App.Settings.Current.Store.Add(new Setting { Name = "RegistrationMode", IsEnabled = true });
                App.Settings.Save();
            });

            var guestlist = Tab<Guestlist>();
            var list = guestlist.Find<ListView>("listGuestList");
            Assert.True(Phone.User.WaitFor(() => ((IEnumerable<Attendee>)list.ItemsSource).Any(x => x.Id == nina)));
            Phone.User.Run(() => list.SelectedItem = ((IEnumerable<Attendee>)list.ItemsSource).Single(x => x.Id == nina));
            var detail = Phone.User.WaitForPage<GuestDetail>();
            Assert.True(Phone.User.WaitFor(() => detail.FindByName<Button>("buttonCheckToggle").Text == "Register"));
            detail.Press("buttonCheckToggle");
            Assert.Equal("Hold card against device", detail.Find<Button>("buttonCheckToggle").Text);
            var card = new Model.NdefRecordModel { Id = "04A1B2C3" };
            // Presenting the card writes fennorix_c content to it. It also stores the card Id as
            // Nina's barcode, which is why Local("04A1B2C3") finds her.
            Phone.User.PresentCard(card);
            Assert.Equal("Card registered", Phone.WaitForDialog("toast").Title);
            Assert.Contains("fennorix_c", card.TagContents);
            Assert.True(Phone.Eventually(() => Local("04A1B2C3").Id == nina));
            Assert.IsType<Guestlist>(Phone.User.WaitForPage<Guestlist>());

            Tab<Scan>();
            // In NFC mode, Scan shows the NFC status image and the register label in place of the
            // status image.
            Assert.Equal((true, false, true), (scan.Find<SvgImage>("nfcStatus").IsVisible, scan.Find<SvgImage>("imageStatus").IsVisible, scan.Find<Label>("btnRegister").IsVisible));
            Phone.User.PresentCard(card);
            Assert.True(Shows(scan, "Nina Park\nChecked in at"));
            // A card with an unregistered Id but a payload of 100002 checks in Grace, so the
            // payload is read as a barcode.
            Phone.User.PresentCard(new Model.NdefRecordModel { Id = "0499", Payload = System.Text.Encoding.UTF8.GetBytes("100002") });
            Assert.True(Shows(scan, "Grace Liu\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("04A1B2C3").Admitted != null && Local("100002").Admitted != null));
        }

        [Fact]
        public void ScanFilterLeavesTheGuestsOfADeselectedTagUnfound()
        {
            var scan = ScanIn();
            // VIP is deselected in the guest list filter. After that, 100001 is unfound while
            // 100002 and 100004 still check in.
            Toolbar(Tab<Guestlist>(), "Filter");
            var filter = Phone.User.WaitForPage<Filter>();
            ToggleTag(filter, "listFilter", "VIP", false);
            Phone.User.Run(() => filter.Navigation.PopAsync());
            // A barcode mapping that also applies to the scan leaves the filter in force.
            Bmap("Gate 0 6");

            Phone.User.Scan("100001");
            Assert.True(Shows(scan, "No match found 100001"));
            Phone.User.Scan("100002");
            Assert.True(Shows(scan, "Grace Liu\nChecked in at"));
            Phone.User.Scan("100004");
            Assert.True(Shows(scan, "Maria Rossi\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("100004").Admitted != null));
            Assert.Null(Local("100001").Admitted);
        }
    }
}
