/*
 * Runs developer commands typed into a text box. The Go button starts ProcessConsoleCommand
 * without waiting for it. The line is split on single spaces, the first word picks the command
 * without regard to case, and results are appended to ConsoleItems, which the list shows. Commands
 * act on state held by the app: mappings through MappingManager, the Endpoint, Location and
 * LocalWebhook settings, the simulation and scanner flags, and check-ins and check-outs through
 * App.DataContext. Wrong input is reported in alert dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.DeviceInfo;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;

namespace Fennorix.Pages.MenuPages
{
    public partial class DeveloperConsole : ContentPage, ITranslatable
    {
        /// <summary>
        /// English defaults keyed by translation id, filled by Translate and looked up by key when
        /// prompts are shown.
        /// </summary>
        IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations)
        {
            Tr = new Dictionary<string, string>();

            Tr.Add("Fennorix_Console_EnterCommand", "Enter a command");
            Tr.Add("Fennorix_Console_PleaseEnterCommand", "Please enter a command");
            Tr.Add("Fennorix_General_Go", "Go");

            TranslatableServices.Translate(this, Tr, translations);
        }

        public ObservableCollection<string> ConsoleItems { get; set; }

        public DeveloperConsole()
        {
            InitializeComponent();
            // Translate runs before any command can be entered, so Tr is filled when
            // ProcessConsoleCommand reads its prompt text.
            Translate(App.Translations);

            ConsoleItems = new ObservableCollection<string>();
            // Because the list is bound to an observable collection, each Add shows up in the list
            // without a manual refresh.
            listConsole.ItemsSource = ConsoleItems;
        }

        public void ButtonProcessConsoleCommand(object sender, EventArgs e)
        {
            // The returned task goes to FireAndForgetSafeAsync, so the click handler returns at
            // once while the command keeps running.
            TaskUtilities.FireAndForgetSafeAsync(ProcessConsoleCommand());
        }

        private async Task ProcessConsoleCommand()
        {
            // Empty or whitespace-only input shows an alert and leaves the text box untouched.
            if (String.IsNullOrWhiteSpace(textConsole.Text))
            {
                await DisplayAlert("Console", Tr["Fennorix_Console_PleaseEnterCommand"], "OK");
                return;
            }

            // The split is on a single space, so two spaces in a row give an empty part: "bmap  a
            // 1 2" yields bmap, "", a, 1, 2.
            var parts = textConsole.Text.Split(' ');
            // The box is cleared before the command runs, so it is empty even when the command
            // then shows an error.
            textConsole.Text = string.Empty;

            // Only the command word is lowered. The arguments keep their case unless a case lowers
            // them itself.
            switch (parts[0].ToLower())
            {
                // A bare "bmap" lists the mappings. "bmap clear" deletes them all and "bmap clear
                // LABEL" deletes one. Anything else is read as "bmap LABEL START END", so a
                // mapping named "clear" cannot be created here.
                case "bmap":

                    if (parts.Length > 1)
                    {
                        if (parts[1].ToLower() == "clear")
                        {
                            if (parts.Length > 2)
                            {
                                // The label is lowered to suit the LOWER(Label) match in
                                // DeleteMapping. The message echoes the label as it was typed.
                                if (await MappingManager.DeleteMapping(parts[2].ToLower()))
                                {
                                    ConsoleItems.Add(String.Format("Mapping '{0}' cleared", parts[2]));
                                }
                                else {
                                    ConsoleItems.Add(String.Format("Mapping '{0}' not found", parts[2]));
                                }
                            }
                            else {
                                await MappingManager.DeleteAllMappings();
                                ConsoleItems.Add("All mappings cleared");
                            }
                        }
                        else
                        {
                            // Parts after the fourth are ignored, so "bmap A 1 2 x" still creates
                            // A (1,2).
                            if (parts.Length < 4)
                            {
                                ConsoleItems.Add("Incorrect mapping: must be 'bmap LABEL START END'");
                            }
                            else
                            {
                                var start = -1;
                                var end = -1;

                                // Both numbers must parse as int. The label keeps its case, so
                                // "bmap Gate 10 20" stores Gate with 10 and 20.
                                if (int.TryParse(parts[2], out start) && int.TryParse(parts[3], out end))
                                {
                                    await MappingManager.AddMapping(parts[1], start, end);
                                    ConsoleItems.Add("Created map '" + parts[1] + "'");
                                }
                                else
                                {
                                    ConsoleItems.Add("START and END must be numbers");
                                }
                            }
                        }

                        // Every bmap subcommand returns here, so the listing below runs only for a
                        // bare "bmap".
                        return;
                    }

                    var mappings = await MappingManager.GetMappings();

                    if (mappings.Count == 0)
                    {
                        ConsoleItems.Add("No mappings found");
                    }
                    else
                    {
                        foreach (var map in mappings)
                        {
                            ConsoleItems.Add(String.Format("{0} ({1},{2})", map.Label, map.Start, map.End));
                        }
                    }

                    break;

                case "simstatus":

                    // simstatus only reports the App.IsSimulationRunning flag.
                    ConsoleItems.Add(App.IsSimulationRunning ? "Simulation running" : "Simulation not running");
                    break;

                case "simstop":

                    ConsoleItems.Add("Simulation stopped " + DateTime.Now.ToString());
                    // simstop writes the local time and clears App.IsSimulationRunning. It does
                    // nothing else here.
                    App.IsSimulationRunning = false;

                    break;

                case "simstart":

                    // simstart takes exactly one argument, e.g. "simstart 1000" for one check-in
                    // per second. Non-numbers are refused, and so is any interval under 500, e.g.
                    // 499.
                    if (parts.Length != 2)
                    {
                        await DisplayAlert("Console", "Incorrect syntax. Should be 'simstart [checkinIntervalInMilliseconds]'", "OK");
                        return;
                    }
                    
                    var interval = 0;

                    if (!int.TryParse(parts[1], out interval))
                    {
                        await DisplayAlert("Console", "[checkinIntervalInMilliseconds] must be a number", "OK");
                        return;
                    }
                    
                    if (interval < 500)
                    {
                        await DisplayAlert("Console", "[checkinIntervalInMilliseconds] must be greater than 499", "OK");
                        return;
                    }

                    // The simulation starts only after the user taps Yes. Cancel ends the command
                    // with no output.
                    if (await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig
                        {
                            Title = "SIM - Are you sure?",
                            CancelText = "Cancel",
                            OkText = "Yes",
                            Message = string.Format("You are about to checkin guests every {0} millisecond(s) from this event", interval)
                        }))
                    {
                        await DisplayAlert("SIM", "To cancel this simulation, use command 'simstop'. Starting...", "OK");

                        // The start line is logged before App.Simulation is awaited. Because of
                        // ConfigureAwait(false), whatever follows the await may resume off the UI
                        // thread.
                        ConsoleItems.Add("Simulation started " + DateTime.Now.ToString());

                        // Now we checkin guests at the given interval.
                        await App.Simulation(interval).ConfigureAwait(false);
                    }

                    break;

                case "changeep":

                    // changeep stores parts[1] exactly as given in the Endpoint setting. The alert
                    // tells the user to sign out and back in before the new endpoint is used.
                    if (parts.Length < 2)
                    {
                        await DisplayAlert("CHANGEEP", "Please provide an endpoint i.e. changeep http://api.example.com", "OK");
                        break;
                    }

                    App.Settings.SetValue("Endpoint", parts[1]);
                    ConsoleItems.Add("Endpoint changed to  " + parts[1]);
                    await DisplayAlert("Endpoint changed", "Please sign out and back in to use new endpoint", "OK");

                    break;

                case "syncs":

                    ConsoleItems.Add("Pending operations: " + App.DataContext.GetSyncsPending().ToString());
                    break;

                case "deviceid":

                    ConsoleItems.Add(App.FennorixDevice.Id);
                    break;

                case "version":

                    ConsoleItems.Add(DeviceInfo.App.Version);
                    break;

                case "tag":

                    // Reads the Location setting that settag and cleartag write. A blank value is
                    // shown as "No tag set".
                    if (!String.IsNullOrWhiteSpace(App.Settings.GetValue("Location")))
                    {
                        ConsoleItems.Add(App.Settings.GetValue("Location"));
                    }
                    else
                    {
                        ConsoleItems.Add("No tag set");
                    }

                    break;

                case "wh":

                    // wh with no argument shows the stored LocalWebhook, or an alert when none is
                    // set. With an argument, only parts[1] is stored, trimmed.
                    if (parts.Length < 2)
                    {
                        if (!String.IsNullOrWhiteSpace(App.Settings.GetValue("LocalWebhook")))
                        {
                            ConsoleItems.Add(App.Settings.GetValue("LocalWebhook"));
                        }
                        else
                        {
                            await DisplayAlert("WH", "Please provide a webhook i.e. https://192.168.0.2/endpoint", "OK");
                        }
                    }
                    else
                    {
                        var webhook = parts[1];
                        App.Settings.SetValue("LocalWebhook", webhook.Trim());
                        ConsoleItems.Add("Webhook set to " + webhook.Trim());
                    }

                    break;

                case "cleartag":

                    // cleartag stores null for the Location setting.
                    App.Settings.SetValue("Location", null);
                    ConsoleItems.Add("Tag cleared");
                    break;

                case "settag":

                    if (parts.Length < 2)
                    {
                        await DisplayAlert("SETTAG", "Please provide a tag i.e. GATE1", "OK");
                        break;
                    }

                    // settag joins every word after the first, each followed by one space, then
                    // trims the result. So "settag Main  Gate" stores "Main  Gate" with both
                    // spaces kept.
                    var loc = string.Empty;

                    foreach (var part in parts.Skip(1))
                    {
                        loc += part + " ";
                    }

                    App.Settings.SetValue("Location", loc.Trim());
                    ConsoleItems.Add("Tag set to " + loc.Trim());
                    break;

                case "camera":

                    if (parts.Length < 2)
                    {
                        await DisplayAlert("SCANNER", "Please specify CAMERA ON or CAMERA OFF", "OK");
                        break;
                    }

                    // HasIntegratedScanner is the opposite of the camera setting: "camera on" sets
                    // it false, and any other word, not just "off", sets it true.
                    if (parts[1].ToLower() == "on")
                    {
                        App.HasIntegratedScanner = false;
                        ConsoleItems.Add("Camera set to ON");
                    }
                    else
                    {
                        App.HasIntegratedScanner = true;
                        ConsoleItems.Add("Camera set to OFF");
                    }

                    break;

                case "kill":

                    // kill asks App.NativeHelper to close the app.
                    App.NativeHelper.CloseApp();

                    break;

                case "checkin":

                    // checkin needs exactly one argument. Convert.ToInt32 throws FormatException
                    // on a non-number, and that happens after the "Checking in" line has been
                    // added.
                    if (parts.Length != 2)
                    {
                        await DisplayAlert("Checkin", "Incorrect syntax. Should be 'checkin [numberOfGuests]'", "OK");
                        return;
                    }

                    ConsoleItems.Add("Checking in " + parts[1] + " random guests");
                    await App.DataContext.CheckinAttendees(Convert.ToInt32(parts[1]));

                    break;

                case "checkout":

                    // checkout follows the same rules as checkin but calls CheckoutAttendees.
                    if (parts.Length != 2)
                    {
                        await DisplayAlert("Checkout", "Incorrect syntax. Should be 'checkout [numberOfGuests]'", "OK");
                        return;
                    }

                    ConsoleItems.Add("Checking out " + parts[1] + " random guests");
                    await App.DataContext.CheckoutAttendees(Convert.ToInt32(parts[1]));

                    break;

                default:

                    // Any unknown command word ends here with an alert.
                    await DisplayAlert("Console", "No command found", "OK");
                    break;
            }
        }
    }
}
