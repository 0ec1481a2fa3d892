/*
 * Builds the event statistics view: a donut chart of admitted versus not-yet-admitted guests plus
 * rows for checked in, checked out, expected and outstanding counts, for the whole event or a
 * single tag. The constructor plots once synchronously, and each appearance replots the overview
 * unless the static IsComingFromTagSelect flag shows the page is returning from TagSelectPage. The
 * Filter item pushes TagSelectPage with a callback that replots for the chosen tag. While
 * restrict_stats is revoked the grid is hidden and nothing is drawn. On Android a busy indicator
 * covers each load and is hidden once PlotStats draws or alerts that there is no data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microcharts;
using Microcharts.Forms;
using Newtonsoft.Json;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using SkiaSharp;
using Xamarin.Forms;

namespace Fennorix.Pages
{
    public partial class Stats : IconContentPage, ITranslatable
    {
        /// <summary>
        /// Set by TagSelectPage's constructor and consumed once by AppearingAsync, so closing the
        /// picker does not replot the overview over the chart the tag callback has just drawn.
        /// </summary>
        public static bool IsComingFromTagSelect = false;
        public static OxyPlot.PlotModel model;

        /// <summary>
        /// Label table; Translate must fill it before the toolbar items and PlotStats read labels
        /// from it.
        /// </summary>
        IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>();

            Tr.Add("Fennorix_Stats_GettingStats", "Getting stats...");
            Tr.Add("Fennorix_Stats_Filter", "Filter");
            Tr.Add("Fennorix_General_Help", "Help");
            Tr.Add("Fennorix_General_Close", "Sign out");
            Tr.Add("Fennorix_Stats_NoData", "No attendee data found");
            Tr.Add("Fennorix_General_OK", "OK");
            Tr.Add("Fennorix_Stats_In", "In");
            Tr.Add("Fennorix_Stats_Out", "Out");

            Tr.Add("Fennorix_Stats_Overview", "Event overview");
            Tr.Add("Fennorix_Stats_CheckedIn", "Checked in");
            Tr.Add("Fennorix_Stats_CheckedOut", "Checked out");
            Tr.Add("Fennorix_Stats_Expected", "Expected");
            Tr.Add("Fennorix_Stats_Outstanding", "Outstanding");

            this.Translate(Tr, translations);
        }

        public Stats()
        {
            InitializeComponent();

            Translate(App.Translations);

            // Draws the first chart during construction, blocking until the stats are loaded;
            // OnAppearing then plots again.
            AsyncHelpers.RunSync(() => PlotStats());

            // Register for the filter
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_Stats_Filter"], "", () =>
            { //Filter
                // Filter opens the tag picker, whose callback redraws the chart for the chosen
                // tag.
                RedrawStats();
            }));
            this.ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "", () =>
            { //Help
                App.LaunchHelp();
            }));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
#pragma warning disable 4014
            TaskUtilities.FireAndForgetSafeAsync(AppearingAsync());
#pragma warning restore 4014
        }

        private async Task AppearingAsync()
        {
            // A revoked restrict_stats hides the whole grid and skips plotting; otherwise the grid
            // is made visible again.
            if(await App.PermissionsManager.IsRevoked("restrict_stats", true, ""))
            {
                statsGrid.IsVisible = false;
                return;
            }

            statsGrid.IsVisible = true;

            // Reset before returning so the next normal appearance replots.
            if(IsComingFromTagSelect)
            {
                IsComingFromTagSelect = false;
                return;
            }

            // On Android the busy indicator is shown and the method yields for 100 ms before
            // loading; PlotStats hides it after the no-data alert or after drawing.
            if(Device.RuntimePlatform == Device.Android)
            {
                busyIndicator.IsVisible = true;
                await Task.Delay(100);
            }

            await PlotStats();
        }

        private void RedrawStats()
        {
            // The callback repeats the Android busy-indicator step, then plots for the tag's Name;
            // TagSelectPage passes an empty Name for the overview.
            this.Navigation.PushModalAsync(
                new TagSelectPage(async (Tag t) =>
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        busyIndicator.IsVisible = true;
                        await Task.Delay(100);
                    }
                    await PlotStats(t.Name);
                })
            );
        }

        /// <summary>
        /// An empty tag means the event overview, and the title then falls back to the overview
        /// label.
        /// </summary>
        private async Task PlotStats(string tag = "")
        {
            // This check passes false, unlike AppearingAsync, and returning here leaves the grid
            // and the busy indicator untouched.
            if (await App.PermissionsManager.IsRevoked("restrict_stats", false, ""))
                return;

            App.Logger.Verbose("Plotting stats for " + tag, "PlotStats", false);

            // Get the stats
            Fennorix.Stats stats = await App.DataContext.GetStats(tag, false);

            // If we don't have any data to give, return
            if (stats.TotalAdmitted == 0 && stats.Total == 0)
            {
                // Both totals being zero means there is nothing to chart, so the alert is shown
                // and the previous chart stays in place.
                UserDialogs.Instance.Alert(
                    new AlertConfig()
                    {
                        Title = Tr["Fennorix_Stats_NoData"],
                        OkText = Tr["Fennorix_General_OK"]
                    }
                );
                if(Device.RuntimePlatform == Device.Android)
                    busyIndicator.IsVisible = false;

                return;
            }

            // Percentages are rounded to whole numbers: with Total 120, TotalAdmitted 30 and
            // TotalDischarged 6, percentIn is 25 and percentDischarged is 20, a share of those
            // admitted rather than of the total.
            double percentIn = Math.Round(Convert.ToDouble(stats.TotalAdmitted) / Convert.ToDouble(stats.Total) * 100, 0);
            double percentDischarged = Math.Round(Convert.ToDouble(stats.TotalDischarged) / Convert.ToDouble(stats.TotalAdmitted) * 100, 0);
            // Derived from the rounded percentIn so the two donut slices always add up to 100;
            // with percentIn 25 it is 75.
            double percentOut = 100.0 - percentIn;
            var font = SKTypeface.FromFamilyName(Device.RuntimePlatform == Device.iOS ? "Ubuntu" : null);

            // Two slices: admitted in the brand colour and not yet admitted in the theme graph
            // colour, both with black text.
            var entries = new[]
            {
                new Microcharts.Entry((float)(percentIn))
                {
                    Label = Tr["Fennorix_Stats_In"],
                    ValueLabel = percentIn.ToString() + "%",
                    Color = SKColor.Parse(App.BrandColor),
                    TextColor = SKColor.Parse("#000")
                },
                new Microcharts.Entry((float)(percentOut))
                {
                    Label = Tr["Fennorix_Stats_Out"],
                    ValueLabel = percentOut.ToString() + "%",
                    Color = SKColor.Parse(App.Theme_GraphColor),
                    TextColor = SKColor.Parse("#000")
                }
            };

            // Label size defaults to 30; integrated-scanner devices get 15, and other Android
            // devices or an iPhone X get 50, the first matching branch winning.
            int labelSize = 30;
            // Tablets get a 400-unit chart, everything else 200.
            int chartHeight = Device.Idiom == TargetIdiom.Tablet ? 400 : 200;
            double margin = 20;

            if (App.HasIntegratedScanner)
            {
                labelSize = 15;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                labelSize = 50;
            }
            else if(App.IsiPhoneX)
            {
                labelSize = 50;
                chartHeight = Device.Idiom == TargetIdiom.Tablet ? 400 : 200;
            }

            var chart = new DonutChart
            {
                LabelTextSize = labelSize,
                BackgroundColor = new SKColor(0, 0, 0, 0),
                Entries = entries,
                HoleRadius = 0.5f
            };

            chart.LabelTextSize = Device.Idiom == TargetIdiom.Tablet ? 0 : 0;

            // Clearing first makes each call replace the previous chart instead of stacking
            // another beneath it.
            gridChart.Children.Clear();
            gridChart.Children.Add
            (
                new StackLayout
                {
                    BackgroundColor = Color.Transparent,
                    Children =
                    {
                        new Label
                        {
                            // A tag name has its {tickettype} marker removed before it is shown as
                            // the title.
                            Text = string.IsNullOrWhiteSpace(tag) ? Tr["Fennorix_Stats_Overview"] : tag.Replace("{tickettype}", ""),
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            FontSize         = Device.Idiom == TargetIdiom.Tablet ? 25 : 18
                        },
                        new ChartView {
                            Chart = chart,
                            HeightRequest = chartHeight,
                            Margin = margin
                        },
                        new StackLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            BackgroundColor = Color.Transparent,
                            Children =
                            {
                                new StackLayout
                                {
                                    // Rows: checked in with its percentage, checked out (shown
                                    // only when TotalDischarged is above zero), expected total,
                                    // and outstanding, which is Total minus TotalAdmitted, e.g.
                                    // 120 − 30 = 90 at 75%.
                                    Orientation = StackOrientation.Horizontal,
                                    BackgroundColor = Color.Transparent,
                                    Children =
                                    {
                                        new Label { BackgroundColor = Color.Transparent, Text = Tr["Fennorix_Stats_CheckedIn"] },
                                        new Label { BackgroundColor = Color.Transparent, Text = stats.TotalAdmitted + " (" + percentIn.ToString() + "%)"}
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    BackgroundColor = Color.Transparent,
                                    IsVisible = stats.TotalDischarged > 0,
                                    Children =
                                    {
                                        new Label { BackgroundColor = Color.Transparent, Text = Tr["Fennorix_Stats_CheckedOut"] },
                                        new Label { BackgroundColor = Color.Transparent, Text = stats.TotalDischarged + " (" + percentDischarged.ToString() + "%)" }
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    BackgroundColor = Color.Transparent,
                                    Children =
                                    {
                                        new Label { BackgroundColor = Color.Transparent, Text = Tr["Fennorix_Stats_Expected"] },
                                        new Label { BackgroundColor = Color.Transparent, Text = stats.Total.ToString() }
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    BackgroundColor = Color.Transparent,
                                    Children =
                                    {
                                        new Label { BackgroundColor = Color.Transparent, Text =  Tr["Fennorix_Stats_Outstanding"] },
                                        new Label { BackgroundColor = Color.Transparent, Text = (stats.Total - stats.TotalAdmitted).ToString() + " (" + (100.0 - percentIn).ToString() + "%)"}
                                    }
                                }
                            }
                        }
                    }
                }
            );

            // Hides the Android busy indicator shown by AppearingAsync or the filter callback.
            if (Device.RuntimePlatform == Device.Android)
                busyIndicator.IsVisible = false;
        }
    }
}
