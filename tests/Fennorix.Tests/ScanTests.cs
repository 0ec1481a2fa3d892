using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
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
        static string Status(Page page) => Phone.User.Run(() => page.FindByName<Label>("labelStatus").Text);

        static bool Shows(Page page, string text) => Phone.User.WaitFor(() => page.FindByName<Label>("labelStatus").Text.StartsWith(text));

        static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        static string StatusBar(Page page) => Phone.User.Run(() => All(page).OfType<StatusBar>().First().FindByName<Label>("labelAdmittedInfo").Text);

        static Attendee Local(string barcode) =>
            Phone.User.Await(() => App.DataContext.Client.SyncContext.Store.ExecuteSql<Attendee>("SELECT * FROM Attendee WHERE Barcode = '" + barcode + "'"), 10).Single();

        [Fact]
        public void C1_CameraScanOnVisionChecksTheGuestIn()
        {
            var scan = ScanIn();
            scan.Press("btnScan");
            Phone.User.WaitForPage<Vision>();

            Phone.User.Detect("100001");

            Assert.True(Shows(scan, "Oliver Bennett\nChecked in at"));
            Assert.IsType<Scan>(Phone.User.CurrentPage);
            Assert.Equal("res:images.tick", scan.Find<SvgImage>("imageStatus").Svg);
            Assert.Contains("success", Phone.Host.Audio.Played);
            Assert.True(Phone.Eventually(() => Local("100001").Admitted != null));
            Assert.True(Phone.User.WaitFor(() => StatusBar(scan) == "3 / 13 Checked in"), StatusBar(scan));
            Sync();
            Assert.NotEqual(JTokenType.Null, server.Store.FindGuestByBarcode("100001")["Admitted"].Type);
        }

        static void CantScan(Scan scan, string option, string text)
        {
            Phone.User.Answer(option);
            Phone.User.Answer(text);
            Toolbar(scan, "Can’t scan ticket?");
        }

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

            CantScan(scan, "Search by barcode number", "999");
            Assert.True(Shows(scan, "No match found 999"));
            Assert.Equal("res:images.questionmark", scan.Find<SvgImage>("imageStatus").Svg);
            Phone.User.ClearShown();
            CantScan(scan, "Search by customer name", "nobody");
            var alert = Phone.WaitForDialog("alert");
            Assert.Equal(("Results", "No match found nobody"), (alert.Title, alert.Message));
            Assert.True(Phone.Eventually(() => Local("100002").Admitted != null && Local("100008").Admitted != null));
        }

        [Fact]
        public void C4_CheckInRulesRefuseOverrideAndAdmit()
        {
            var scan = ScanIn();
            void ScanShows(string barcode, string text)
            {
                Phone.User.Scan(barcode);
                Assert.True(Shows(scan, text), Status(scan));
            }
            void Setting(string name, bool on) => Phone.User.Run(() => App.Settings.Update(name, on));

            ScanShows("100001", "Oliver Bennett\nChecked in at");
            Assert.True(Phone.Eventually(() => Local("100001").Admitted != null));
            ScanShows("100001", "Barcode 100001 already checked in at");
            Assert.Equal("res:images.fail", scan.Find<SvgImage>("imageStatus").Svg);
            ScanShows("100005", "BLOCKED on ");
            Assert.EndsWith("Henrik Larsen\nTicket cancelled", Status(scan));
            Assert.Equal("res:images.warning", scan.Find<SvgImage>("imageStatus").Svg);

            Phone.User.Answer(false);
            Phone.User.Scan("100006");
            Assert.Equal("Override and check-in?", Phone.WaitForDialog("confirm").Title);
            Assert.True(Phone.Eventually(() => Local("100006").History?.Contains("Ticket date/time not valid") == true));
            Assert.Null(Local("100006").Admitted);
            Phone.User.Answer(true);
            ScanShows("100006", "Aisha Khan\nChecked in at");
            Assert.True(Phone.Eventually(() => Local("100006").History.Contains("Overriding and checking in guest")));

            ScanShows("http://fennorix-test-barcode.uri", "Test barcode scanned successfully");
            ScanShows("100007", "Tom Walsh\nChecked in group of 4 at");
            Assert.True(Phone.Eventually(() => Local("100007").AdmittedPlusOnes == 3));

            Setting("ScanPrompt", true);
            Phone.User.ClearShown();
            Phone.User.Answer(false);
            Phone.User.Scan("100003");
            Assert.Equal(("Check-in guest?", "Speaker: seat near the stage"), (Phone.WaitForDialog("confirm").Title, Phone.User.LastShown("confirm").Message));
            Assert.True(Shows(scan, "Ready to scan"));
            Phone.User.Answer(true);
            ScanShows("100003", "Samuel Okafor\nChecked in at");
            Setting("ScanPrompt", false);

            Setting("RepeatScan", true);
            ScanShows("100001", "Oliver Bennett\nChecked in at");
            Setting("RepeatScan", false);

            Setting("CheckoutMode", true);
            ScanShows("100002", "Barcode 100002 hasn't checked in yet");
            ScanShows("100001", "Oliver Bennett\nChecked out at");
            Assert.True(Phone.Eventually(() => Local("100001").Discharged != null));
            ScanShows("100001", "Barcode 100001 already checked out at");
            Assert.Null(Local("100003").Discharged);
            Assert.Null(Local("100002").Admitted);
        }

        [Fact]
        public void C4_CheckInAddsLocationAndTaggingTagsPostsTheWebhookAndValidatesThePhoto()
        {
            server.Store.InsertRow("Attendee", new JObject { ["EventId"] = EventId.ToString(), ["FirstName"] = "Ivy", ["LastName"] = "Stone", ["Barcode"] = "300001",
                ["Image"] = Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }) });
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var hook = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/hook/";
            port.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(hook);
            listener.Start();
            var posted = listener.GetContextAsync();
            var scan = ScanIn();

            var more = Tab<More>();
            Toolbar(more, "Console");
            var console = Phone.User.WaitForPage<DeveloperConsole>();
            foreach (var command in new[] { "settag GATE 1", "wh " + hook })
            {
                console.Type("textConsole", command);
                console.Press("Go");
            }
            Phone.User.Run(() => console.Navigation.PopAsync());
            Phone.User.WaitForPage<More>().Press("Add tags when guests are scanned");
            var tagging = Phone.User.WaitForPage<TaggingMode>();
            Phone.User.Run(() =>
            {
                var list = (ITemplatedItemsView<Cell>)tagging.FindByName<ListView>("listTaggingMode");
                var press = list.TemplatedItems.Cast<ViewCell>().Single(x => ((Tag)x.BindingContext).Name == "Press");
                ((Grid)press.View).Children.OfType<Switch>().Single().IsToggled = true;
            });
            Assert.Contains("\"Name\":\"Press\",\"IsSelected\":true,\"IsUsedInTaggingMode\":true", Phone.Host.Files.LoadText(Constants.TagListDataPath));
            Phone.User.Run(() => tagging.Navigation.PopAsync());

            Phone.User.Scan("300001");
            var validate = Phone.User.WaitForPage<ValidateImage>();
            Assert.Equal("Ivy Stone", validate.Find<Label>("labelName").Text);
            validate.Press("Cancel");
            Assert.IsType<Scan>(Phone.User.WaitForPage<Scan>());
            Phone.User.Scan("300001");
            Phone.User.WaitForPage<ValidateImage>().Press("Confirm");

            var context = Phone.User.Await(() => posted, 10);
            var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.Close();
            Assert.True(Shows(scan, "Ivy Stone\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("300001").Tags == "GATE 1, Press, "));
            Assert.Equal(("300001", "Ivy", "GATE 1, Press, "), ((string)body["attendeeBarcode"], (string)body["firstName"], (string)body["attendeeTags"]));
            Assert.NotNull((DateTime?)body["dateTimeAdmitted"]);
        }

        [Fact]
        public void C5_ListBuilderCreatesAndAdmitsTheScannedGuest()
        {
            var scan = ScanIn();
            Phone.User.Run(() => App.Settings.Update("ManifestMode", true));
            var data = new JObject { ["Kind"] = "fennorix_c", ["FirstName"] = AsyncHelpers.Base64Encode("JANE"), ["LastName"] = AsyncHelpers.Base64Encode("van doe"),
                ["OtherNames"] = AsyncHelpers.Base64Encode("jd"), ["Email"] = AsyncHelpers.Base64Encode("jane@example.com"),
                ["AdditionalInfo"] = AsyncHelpers.Base64Encode("Row 3"), ["Tags"] = "Press", ["Barcode"] = "400001" };

            Phone.User.Scan(data.ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal("Guest added!", Phone.WaitForDialog("alert").Message);
            var jane = Local("400001");
            Assert.Equal(("Jane", "Van Doe", "Jd", "jane@example.com", "Row 3", "Press, "), (jane.FirstName, jane.LastName, jane.OtherNames, jane.Email, jane.AdditionalInfo, jane.Tags));
            Assert.NotNull(jane.Admitted);
            Assert.Equal("anna@example.com", jane.CreatedBy);
            Sync();
            Assert.Equal("Jane", (string)server.Store.FindGuestByBarcode("400001")["FirstName"]);
            Assert.NotEqual(JTokenType.Null, server.Store.FindGuestByBarcode("400001")["Admitted"].Type);
        }

        [Fact]
        public void C6_BarcodeMappingLetsALongerScanMatchItsSubBarcode()
        {
            var scan = ScanIn();
            Phone.User.Scan("XX100004YYYY");
            Assert.True(Shows(scan, "No match found XX100004YYYY"));

            Toolbar(Tab<More>(), "Console");
            var console = Phone.User.WaitForPage<DeveloperConsole>();
            console.Type("textConsole", "bmap Gate 2 6");
            console.Press("Go");
            Phone.User.Run(() => console.Navigation.PopAsync());
            Phone.User.Scan("XX100004YYYY");

            Assert.True(Shows(scan, "Maria Rossi\nChecked in at"));
            Assert.True(Phone.Eventually(() => Local("100004").Admitted != null));
        }
    }
}
