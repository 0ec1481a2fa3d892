using System;
using System.Collections.Generic;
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
    }
}
