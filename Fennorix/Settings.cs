/*
 * Keeps the app's named on/off switches and text values in one JSON file at
 * Constants.UserDataPath, with translated labels. The constructor fills a label table from
 * App.Translations. Load reads the file into Current; if the file is missing or its StoreVersion
 * differs from this build's value, Seed rebuilds the list of switches and writes it. IsEnabled and
 * GetValue read only Current, while SetEnabled, SetValue and Update change an entry in Current and
 * then rewrite the whole file through Save. Load has to run before those members, because they
 * read Current.Store.
 */
using Newtonsoft.Json;
using Fennorix.Model.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Fennorix
{
    /// <summary>
    /// The same type is both the manager and the shape written to the file: the saved object
    /// carries StoreVersion, Store, Username and AccessToken, and Current holds the copy read back.
    /// Newtonsoft leaves out private members and static fields such as Tr and storeVersion.
    /// </summary>
    public class Settings
    {
        public static IDictionary<string, string> Translations;
        /// <summary>
        /// Labels keyed by translation id, built by Translate; Seed reads it to fill each setting's
        /// Text, Description and MessageOnChanged.
        /// </summary>
        private IDictionary<string, string> Tr { get; set; }
        /// <summary>
        /// Resets Tr to the built-in English strings, then overwrites each one whose key appears in
        /// translations with a non-null value. For example, an entry for Fennorix_Settings_Offline
        /// replaces that label, while keys in translations that Tr does not already hold are
        /// ignored.
        /// </summary>
        public void Translate(IDictionary<string, string> translations)
        {          
            Tr = new Dictionary<string, string>();
            Tr.Add("Fennorix_Settings_UseFrontFacing", "SCAN MODE\nFront facing camera");
            Tr.Add("Fennorix_Settings_UseFrontFacingText", "SCAN MODE\nIf enabled, the front facing camera is used for scan modes");
            Tr.Add("Fennorix_Settings_ShowOtherNames", "GUEST LIST\nShow other name");
            Tr.Add("Fennorix_Settings_ShowOtherNamesText", "If enabled, other names are shown next to first and last name");
            Tr.Add("Fennorix_Settings_SkipStartup", "DISPLAY\nSkip the startup screen");
            Tr.Add("Fennorix_Settings_SkipStartupText", "If enabled, the start screen is skipped on startup");
            Tr.Add("Fennorix_Settings_ScanCheckout", "SCAN MODE\nCheckout");
            Tr.Add("Fennorix_Settings_ScanCheckoutText", "If enabled, guests are scanned and checked out. This appears in your stats");
            Tr.Add("Fennorix_Settings_AutoReturn", "GUEST LIST\nAuto return to list after check-in");
            Tr.Add("Fennorix_Settings_AutoReturnText", "If enabled, when you click check -in or check-out it automatically returns you to the guest list");
            Tr.Add("Fennorix_Settings_DisplayLastName", "GUEST LIST\nLast name first");
            Tr.Add("Fennorix_Settings_DisplayLastNameText", "If enabled, guests are displayed and ordered lastname first i.e Smith, John");
            Tr.Add("Fennorix_Settings_StartGuestList", "GUEST LIST\nStart on guest list page");
            Tr.Add("Fennorix_Settings_StartGuestListText", "If enabled, when you sign in you are automatically taken to guest list page");
            Tr.Add("Fennorix_Settings_EnableNFC", "SCAN MODE\nRFID media");
            Tr.Add("Fennorix_Settings_EnableNFCText", "If enabled, the device only scans NFC");
            Tr.Add("Fennorix_Settings_HideBarcodeGuests", "GUEST LIST\nHide barcode guests in guest list");
            Tr.Add("Fennorix_Settings_HideBarcodeGuestsText", "Guests with barcodes are displayed by default in the guest list.Some users prefer that barcoded guests can only be checked in using the scanner and not through the guest list. Enable this feature to hide barcodes guests from the guest list..");
            Tr.Add("Fennorix_Settings_DisableSounds", "SOUNDS\nDisable sounds");
            Tr.Add("Fennorix_Settings_DisableSoundsText", "If enabled, the checkin and warning sounds are disabled.");
            Tr.Add("Fennorix_Settings_SearchInfo", "GUEST LIST\nSearch by guest notes");
            Tr.Add("Fennorix_Settings_SearchInfoText", "If enabled, a full text search is also included when performing standard search.");
            Tr.Add("Fennorix_Settings_SearchEmail", "GUEST LIST\nSearch by email");
            Tr.Add("Fennorix_Settings_SearchEmailText", "If enabled, will search for a matching email");
            Tr.Add("Fennorix_Settings_ShowAllGuests", "GUEST LIST\nList all guests");
            Tr.Add("Fennorix_Settings_ShowAllGuestsText", "If enabled, A - Z of guests is always shown up to 1000.Use the search to fine tune results.");
            Tr.Add("Fennorix_Settings_Compatibility", "SCAN MODE\nNon standard codes");
            Tr.Add("Fennorix_Settings_CompatibilityText", "Although scanning is slower this mode enables AZTEC, DataMatrix and DotCode scanning");
            Tr.Add("Fennorix_Settings_LogStreaming", "MONITORING\nEnable log streaming");
            Tr.Add("Fennorix_Settings_LogStreamingText", "This is useful if you're experiencing problems. Our support agents will request this option to be turned on");
            Tr.Add("Fennorix_Settings_Offline", "OFFLINE MODE\nSimulate offline");
            Tr.Add("Fennorix_Settings_OfflineText", "This stops app syncing with the cloud.");
            Tr.Add("Fennorix_Settings_Endpoint", "App data endpoint");
            Tr.Add("Fennorix_Settings_EndpointText", "Location Tag");
            Tr.Add("Fennorix_Settings_ApplyFilterScan", "SCAN MODE\nApply filter to scan");
            Tr.Add("Fennorix_Settings_ApplyFilterScanText", "If enabled, all scans adhere to the filter applied on the guest list tab");
            Tr.Add("Fennorix_Settings_ValidatePrompt", "SCAN MODE\nValidate prompt after scan");
            Tr.Add("Fennorix_Settings_ValidatePromptText", "If enabled, a scan only results in a check-in after the user clicks OK");
            Tr.Add("Fennorix_Settings_RegistrationMode", "REGISTRATION MODE\nRFID media");
            Tr.Add("Fennorix_Settings_RegistrationModeText", "If enabled, replaces the check-in button with a register button to write an NFC tag");
            Tr.Add("Fennorix_Settings_ListBuilderMode", "SCAN MODE\nList builder codes");
            Tr.Add("Fennorix_Settings_ListBuilderModeText", "If enabled, any scanned barcodes are checked for a certain data format. If this format is detected, this data is used to create a new guest.This mode generates a manifest of guests and checks them in");
            Tr.Add("Fennorix_Settings_NightMode", "Night mode");
            Tr.Add("Fennorix_Settings_NightModeText", "The app runs in a high contrast color scheme, allowing the user to lower their brightness and still maintain definition.For AMOLED screens this reduces battery usage too.");
            Tr.Add("Fennorix_Settings_Restart", "Restart this app or restart your device to see your changes");
            Tr.Add("Fennorix_Settings_CheckinAfterRegister", "REGISTRATION MODE\nRFID auto check-in");
            Tr.Add("Fennorix_Settings_CheckinAfterRegisterText", "If registration mode is enabled, enable this to automatically check-in a guest after they've been registered.");
            Tr.Add("Fennorix_Settings_SelfCheckin", "SCAN MODE\nKiosk self check-in");
            Tr.Add("Fennorix_Settings_SelfCheckinText", "If enabled, uses kiosk mode (with continuous scanning)");
            Tr.Add("Fennorix_Settings_UseTorch", "SCAN MODE\nEnable camera torch");
            Tr.Add("Fennorix_Settings_UseTorchText", "If enabled, enables the cameras torch for scans");
            Tr.Add("Fennorix_Settings_ContinuousScan", "SCAN MODE\nContinuous scan");
            Tr.Add("Fennorix_Settings_ContinuousScanText", "If enabled, scans for a barcode without closing the scan window");
            Tr.Add("Fennorix_Settings_UseOriginalScanMode", "SCAN MODE\nOlder device scan");
            Tr.Add("Fennorix_Settings_UseOriginalScanModeText", "If enabled, uses Qflows legacy / original scan mode");
            Tr.Add("Fennorix_Settings_SleepWarning", "When using kiosk mode, make sure your device has sleep settings disabled. This is usually done in Display settings, and setting the option to Never");
            Tr.Add("Fennorix_Settings_UseOriginalScanModeWarning", "When using original scan mode, kiosk mode and continuous scan will not function. We recommend disabling it");
            Tr.Add("Fennorix_Settings_RepeatScan", "SCAN MODE\nAllow Repeat Scans");
            Tr.Add("Fennorix_Settings_RepeatScanText", "If enabled, the user can constantly check-in the same guest");
            // Iterates over a copy of the keys, so Tr is not written to while its own key
            // collection is being enumerated.
            var keys = new List<string>();
            keys.AddRange(Tr.Keys);
            foreach (var key in keys)
            {
                // FirstOrDefault on a dictionary yields a default pair with a null Value when no
                // key matches, which the next line treats as no translation.
                var val = translations.FirstOrDefault(x => x.Key == key);
                if (val.Value != null) Tr[key] = val.Value;
            }
        }
        /// <summary>
        /// This build's store version, taken when the object is created; Load compares it with the
        /// saved StoreVersion to decide whether to reseed, and SaveStore writes it into the file.
        /// </summary>
        private int storeVersion = Constants.StoreVersion;
        public Settings()
        {
            // Runs for every instance, including the ones Newtonsoft creates when reading the file
            // and the one SaveStore builds, so App.Translations is read each time.
            Translate(App.Translations);
        }
        /// <summary>
        /// These public properties are what the JSON file holds; SaveStore sets only StoreVersion,
        /// Store, Username and AccessToken when it writes.
        /// </summary>
        public string DeviceId { get; set; }
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public int StoreVersion { get; set; }
        public int TrialLimit { get; set; }
        public List<Setting> Store { get; set; }

        /// <summary>
        /// Builds the current default list, then either saves it as is when no settings are loaded
        /// yet, or merges it with Current so each setting that already existed keeps the user's
        /// IsEnabled choice. Labels, ranks and flags come from the new list, and names absent from
        /// the new list are dropped. Because Text and Description are stored in the file, a changed
        /// translation reaches the store only when Seed runs again.
        /// </summary>
        public void Seed()
        {
            App.Logger.Verbose("Seeding settings");
            Store = new List<Setting>();
            // LocalWebhook is hidden and not basic, and is given an empty Value.
            Store.Add(new Setting { Name = "LocalWebhook", Text = "", Description = "", IsEnabled = false,Value="",IsBasic=false,IsHidden=true });
            // DontShowStartScreen exists only in stock builds; elsewhere IsEnabled finds no entry
            // for it and returns false.
            if (Constants.IsStockApp)
            {
                Store.Add(new Setting { Name = "DontShowStartScreen", Text = Tr["Fennorix_Settings_SkipStartup"], Description = Tr["Fennorix_Settings_SkipStartupText"], IsEnabled = false, IsBasic = true, Rank = 180 });
            }

            Store.Add(new Setting { Name = "ShowOtherNames", Text = Tr["Fennorix_Settings_ShowOtherNames"], Description = Tr["Fennorix_Settings_ShowOtherNamesText"], IsEnabled = false, Rank = 160, IsBasic = true });
            Store.Add(new Setting { Name = "CheckoutMode", Rank = 1, Text = Tr["Fennorix_Settings_ScanCheckout"], Description = Tr["Fennorix_Settings_ScanCheckoutText"], IsEnabled = false });
            Store.Add(new Setting { Name = "ReturnToList", Text = Tr["Fennorix_Settings_AutoReturn"], Description = Tr["Fennorix_Settings_AutoReturnText"], IsEnabled = true, Rank = 90, IsBasic = true });
            Store.Add(new Setting { Name = "IsFrontFacing", Text = Tr["Fennorix_Settings_UseFrontFacing"], Description = Tr["Fennorix_Settings_UseFrontFacingText"], IsEnabled = false, Rank = 10, IsBasic = true });
            Store.Add(new Setting { Name = "SearchLastName", Text = Tr["Fennorix_Settings_DisplayLastName"], Description = Tr["Fennorix_Settings_DisplayLastNameText"], IsEnabled = false, Rank = 120, IsBasic = true });
            Store.Add(new Setting { Name = "StartGuestList", Text = Tr["Fennorix_Settings_StartGuestList"], Description = Tr["Fennorix_Settings_StartGuestListText"], IsEnabled = false, Rank = 100, IsBasic = true });
            Store.Add(new Setting { Name = "HideAllAttendees", Text = Tr["Fennorix_Settings_HideBarcodeGuests"], Description = Tr["Fennorix_Settings_HideBarcodeGuestsText"], IsEnabled = false, Rank = 110, UpdateGuestList = true });
            Store.Add(new Setting { Name = "DisableSounds", Text = Tr["Fennorix_Settings_DisableSounds"], Description = Tr["Fennorix_Settings_DisableSoundsText"], Rank = 80, IsEnabled = false, IsBasic = true });
            Store.Add(new Setting { Name = "AdditionalInfoSearch", Text = Tr["Fennorix_Settings_SearchInfo"], Description = Tr["Fennorix_Settings_SearchInfoText"], Rank = 140, IsEnabled = false });
            Store.Add(new Setting { Name = "EmailSearch", Text = Tr["Fennorix_Settings_SearchEmail"], Description = Tr["Fennorix_Settings_SearchEmailText"], IsEnabled = false, Rank = 130 });
            Store.Add(new Setting { Name = "ShowAllGuests", Text = Tr["Fennorix_Settings_ShowAllGuests"], Description = Tr["Fennorix_Settings_ShowAllGuestsText"], IsEnabled = true, Rank = 150, UpdateGuestList = true });
            Store.Add(new Setting { Name = "OfflineMode", Text = Tr["Fennorix_Settings_Offline"], Description = Tr["Fennorix_Settings_OfflineText"], IsEnabled = false, Rank = 170 });
            Store.Add(new Setting { Name = "Endpoint", Text = Tr["Fennorix_Settings_Endpoint"], Description = Tr["Fennorix_Settings_EndpointText"], IsEnabled = false, IsHidden = true, Value = string.Empty });
            Store.Add(new Setting { Name = "Location", Text = "Location Tag", Description = "Location Tag", IsEnabled = false, IsHidden = true, Value = string.Empty });
            Store.Add(new Setting { Name = "ScanFilter", Text = Tr["Fennorix_Settings_ApplyFilterScan"], Description = Tr["Fennorix_Settings_ApplyFilterScanText"], IsEnabled = true, IsBasic = true, IsHidden = true, Rank = 6 });
            Store.Add(new Setting { Name = "RepeatScan", Text = Tr["Fennorix_Settings_RepeatScan"], Description = Tr["Fennorix_Settings_RepeatScanText"], IsEnabled = false, Rank = 40 });
            Store.Add(new Setting { Name = "ScanPrompt", Text = Tr["Fennorix_Settings_ValidatePrompt"], Description = Tr["Fennorix_Settings_ValidatePromptText"], IsEnabled = false, Rank = 50 });
            Store.Add(new Setting { Name = "ManifestMode", Text = Tr["Fennorix_Settings_ListBuilderMode"], Description = Tr["Fennorix_Settings_ListBuilderModeText"], IsEnabled = false, Rank = 70 });
            Store.Add(new Setting { Name = "SelfCheckin", Text = Tr["Fennorix_Settings_SelfCheckin"], Description = Tr["Fennorix_Settings_SelfCheckinText"], IsEnabled = false, Rank = 30,IsBasic = true, MessageOnChanged = Tr["Fennorix_Settings_SleepWarning"]});
            Store.Add(new Setting { Name = "UseTorch", Text = Tr["Fennorix_Settings_UseTorch"], Description = Tr["Fennorix_Settings_UseTorchText"], IsEnabled = false, IsHidden = true, Rank = 60 });
            Store.Add(new Setting { Name = "ContinuousScan", Rank = 20, Text = Tr["Fennorix_Settings_ContinuousScan"], Description = Tr["Fennorix_Settings_ContinuousScanText"], IsEnabled = false, IsBasic = true});

            // The stored order is by Name, not by Rank.
            Store = Store.OrderBy(x => x.Name).ToList();

            // Current is null when no file has been loaded yet, so the defaults are written
            // directly; after a version change Current still holds the old file's contents to
            // merge from.
            if (Current == null)
            {
                SaveStore(Store);
            }
            else
            {
                var newStore = new List<Setting>();
                foreach (var s in Store)
                {
                    // Example: the old file has ReturnToList disabled and the new default is
                    // enabled; the match is found here, so the copy below keeps IsEnabled false.
                    // UseTorch, if missing from an older file, takes its default of false in the
                    // branch below.
                    var old = Current.Store.FirstOrDefault(x => x.Name == s.Name);
                    if (old == null)
                    {
                        newStore.Add(new Setting { IsBasic=s.IsBasic, IsHidden = s.IsHidden, Rank = s.Rank, Name = s.Name, Text = s.Text, Description = s.Description, IsEnabled = s.IsEnabled,MessageOnChanged=s.MessageOnChanged, UpdateGuestList = s.UpdateGuestList });
                    }
                    else if (old.Name == s.Name)
                    {
                        newStore.Add(new Setting { IsBasic = s.IsBasic, IsHidden = s.IsHidden, Rank = s.Rank, Name = s.Name, Text = s.Text, Description = s.Description,MessageOnChanged=s.MessageOnChanged, IsEnabled = old.IsEnabled, UpdateGuestList = s.UpdateGuestList });
                    }
                }
                SaveStore(newStore);
            }
        }

        /// <summary>
        /// Writes a fresh Settings object wrapping store, stamped with this build's version and the
        /// signed-in user's name and token, then reloads it into Current. Because the file now
        /// carries the matching version, that Load does not reseed, which ends the chain from Load
        /// to Seed to SaveStore and back to Load.
        /// </summary>
        void SaveStore(List<Setting> store)
        {
            App.FileServices.SaveText(Constants.UserDataPath, JsonConvert.SerializeObject(new Settings { StoreVersion = storeVersion, Store = store, Username = App.UserManager.Username, AccessToken = App.UserManager.AccessToken }));
            Load();
        }

        /// <summary>
        /// Settings as last read from the file; every lookup and change goes through this object,
        /// and Save writes it back whole.
        /// </summary>
        public Settings Current { get; set; }

        /// <summary>
        /// Reads the file directly instead of Current, so it works before Load has run. A missing
        /// file, unreadable JSON or a file with no Store returns false, as does a key that is
        /// absent or disabled.
        /// </summary>
        public bool IsEnabledFromFile(string key)
        {
            try
            {
                if (App.FileServices.FileExists(Constants.UserDataPath))
                {
                    var jsonText = App.FileServices.LoadText(Constants.UserDataPath);
                    var settings = JsonConvert.DeserializeObject<Settings>(jsonText);
                    return settings.Store.Any(x => x.Name == key && x.IsEnabled);
                }
            }
            catch
            {
              
            }
            return false;
        }

        /// <summary>
        /// Changes the Value of an existing entry and saves; a key not in the store is ignored and
        /// nothing is saved.
        /// </summary>
        public void SetValue(string key, string value)
        {
            App.Logger.Verbose("Updating " + key + " to " + value);
            if (Current.Store != null)
            {
                var setting = Current.Store.FirstOrDefault(x => x.Name == key);
                if (setting != null)
                {
                    setting.Value = value;
                    Save();
                }
            }
        }
        public void SetEnabled(string key, bool isEnabled)
        {
            App.Logger.Verbose("Set enabled " + key + " to " + isEnabled);
            if (Current.Store != null)
            {
                var setting = Current.Store.FirstOrDefault(x => x.Name == key);
                if (setting != null)
                {
                    setting.IsEnabled = isEnabled;
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns the stored text for key, or an empty string when the key is absent or its value
        /// is null, empty or whitespace.
        /// </summary>
        public string GetValue(string key)
        {
            var setting = Current.Store.FirstOrDefault(x => x.Name == key);
            if (setting != null && !string.IsNullOrWhiteSpace(setting.Value))
            {
                return setting.Value;
            }
            return string.Empty;
        }
        /// <summary>
        /// Answers false for a missing Current, an unknown name or a disabled entry. Any exception,
        /// such as a null Store making Any throw, is logged through Logger.Error and also yields
        /// false.
        /// </summary>
        public bool IsEnabled(string key)
        {
            var enabled = false;
            try
            {
                if (Current == null)
                {
                    return false;
                }
                enabled = Current.Store.Any(x => x.Name == key && x.IsEnabled);
            }
            catch(Exception e)
            {
                App.Logger.Error(e);
            }
            return enabled;
        }

        /// <summary>
        /// Makes the same change as SetEnabled but without its null checks, so the key must already
        /// be in Current.Store.
        /// </summary>
        public void Update(string key, bool value)
        {
            App.Logger.Verbose("Updating " + key + " to " + value);
            var setting = Current.Store.FirstOrDefault(x => x.Name == key);
            setting.IsEnabled = value;
            Save();
        }

        /// <summary>
        /// Makes sure a file exists, reads it into Current, reseeds when its StoreVersion differs
        /// from this build, then applies any saved Endpoint.
        /// </summary>
        public void Load()
        {
            App.Logger.Verbose("Loading settings");
            // With no file, Seed writes the defaults and, through SaveStore, already loads them;
            // the read below then loads the same file again.
            if (!App.FileServices.FileExists(Constants.UserDataPath)){
                Seed();
            }
            var jsonText = App.FileServices.LoadText(Constants.UserDataPath);
            Current = JsonConvert.DeserializeObject<Settings>(jsonText);
            // A mismatch means the file was written with a different store version; Seed merges it
            // with the new defaults and reloads Current before the endpoint is read.
            if (Current.StoreVersion != storeVersion)
            {
                Seed();
            }

            // A non-blank Endpoint value overrides Constants.Endpoint; a blank one leaves it as it
            // is.
            var endpoint = GetValue("Endpoint");
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                Constants.Endpoint = endpoint; 
            }
        }

        public void Save()
        {
            App.Logger.Verbose("Saving settings");
            // Serializes Current as it is, so the file keeps the StoreVersion, user name and token
            // that were last loaded.
            App.FileServices.SaveText(Constants.UserDataPath, JsonConvert.SerializeObject(Current));
        }
    }

}
