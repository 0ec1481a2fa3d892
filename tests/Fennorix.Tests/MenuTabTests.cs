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
        static IEnumerable<Element> All(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

        static string[] Labels(Element element) => Phone.User.Run(() => All(element).OfType<Label>().Where(x => x.IsVisible && ((VisualElement)x.Parent).IsVisible).Select(x => x.Text).ToArray());

        [Fact]
        public void F1_StatsShowTheEventFiguresATagsFiguresNoDataAndRestriction()
        {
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
            Assert.True(Phone.User.WaitFor(() => Labels(chart).SequenceEqual(new[] { "Event overview", "Checked in", "4 (31%)", "Checked out", "1 (25%)", "Expected", "13", "Outstanding", "9 (69%)" })), string.Join("|", Labels(chart)));

            void Choose(string tag)
            {
                Toolbar(stats, "Filter");
                var tags = Phone.User.WaitForPage<TagSelectPage>().Find<ListView>("listTags");
                if (tag == null)
                    Phone.User.CurrentPage.Press("Show overview");
                else
                    Phone.User.Run(() => tags.SelectedItem = tags.ItemsSource.Cast<Tag>().First(x => x.Name == tag));
                Assert.True(Phone.User.WaitFor(() => Phone.Host.TopPage() == stats));
            }
            Choose("VIP");
            Assert.True(Phone.User.WaitFor(() => Labels(chart).SequenceEqual(new[] { "VIP", "Checked in", "1 (12%)", "Expected", "8", "Outstanding", "7 (88%)" })), string.Join("|", Labels(chart)));
            Choose(null);
            Assert.Equal("Event overview", Labels(chart)[0]);
            Choose("Crew");
            Assert.Equal("No attendee data found", Phone.WaitForDialog("alert").Title);

            Control("restrict_stats");
            Sync();
            Tab<More>();
            Phone.User.ClearShown();
            Tab<Pages.Stats>();
            Assert.Equal("Disabled", Phone.WaitForDialog("alert").Title);
            Assert.False(stats.Find<Grid>("statsGrid").IsVisible);
        }
    }
}
