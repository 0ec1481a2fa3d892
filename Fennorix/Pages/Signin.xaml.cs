using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Fennorix.Model.DataObjects;
using Fennorix.Pages;
using Acr.DeviceInfo;
using Acr.UserDialogs;
using Microsoft.WindowsAzure.MobileServices;
using System.Collections.Generic;
using Fennorix.Model;
using Fennorix.Views;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Fennorix.Controls;
using Fennorix.Services;
using System.Net.Http;

namespace Fennorix.Pages
{
	public partial class Signin : ContentPage, ITranslatable
	{
		/// <summary>
		/// Last progress fraction, 0 to 1, pushed to the progress bar.
		/// </summary>
		double CurrentProgress = 0; 

		/// <summary>
		/// The tr.
		/// </summary>
		IDictionary<string, string> Tr { get; set; }

		/// <summary>
		/// Registers the default text for every key, then lets TranslatableServices apply the
		/// supplied translations. Every key read through Tr must be added here, or the lookup
		/// throws KeyNotFoundException.
		/// </summary>
		public void Translate(IDictionary<string, string> translations)
		{
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_Signin_Title", "");
			Tr.Add("Fennorix_Signin_TagLine", "Manage and check-in guests with our leading check-in system");
			Tr.Add("Fennorix_Signin_PIN", "Enter PIN");
			Tr.Add("Fennorix_Signin_Email", "Email");
			Tr.Add("Fennorix_Signin_Password", "Password");
			Tr.Add("Fennorix_Signin_Signin", "Sign in");
			Tr.Add("Fennorix_General_Cancel", "Cancel");
			Tr.Add("Fennorix_Signin_Enterprise", "Sign in as enterprise");
			Tr.Add("Fennorix_General_Done", "Done");
			Tr.Add("Fennorix_Signin_EnterPIN", "Enter PIN, then sign in as normal");
			Tr.Add("Fennorix_Signin_EnterWifi", "Enter public WIFI login page");
			Tr.Add("Fennorix_Signin_LeaveGoogle", "Leave as google to attempt to auto find it");
			Tr.Add("Fennorix_Signin_CouldntGetPhone", "Couldn't get phone number");
			Tr.Add("Fennorix_Signin_NoDeviceId", "Couldn't get device Id");
			Tr.Add("Fennorix_Signin_NoPhone", "No phone number");
			Tr.Add("Fennorix_Signin_Phone", "Phone: ");
			Tr.Add("Fennorix_Signin_DeviceInfo", "Device Info");
			Tr.Add("Fennorix_General_Close", "Sign out");
			Tr.Add("Fennorix_General_Error", "Error");
			Tr.Add("Fennorix_General_OK", "OK");
			Tr.Add("Fennorix_Signin_Cancelling", "Cancelling…");
			Tr.Add("Fennorix_Signin_OpenExistingEvent", "Opening existing event. Please wait...");
			Tr.Add("Fennorix_Signin_DownloadComplete", "Download Complete. Initializing. Please wait...");
			Tr.Add("Fennorix_Signin_DownloadingXofX", "Downloading ({0}/{1}) {2}%");
			Tr.Add("Fennorix_Signin_Downloading", "Downloading event.");
			Tr.Add("Fennorix_Signin_Error", "Error getting events");
			Tr.Add("Fennorix_Signin_ErrorOffline", "You may be offline or you could have a poor connection");
			Tr.Add("Fennorix_Signin_NoEvents", "No events found");
			Tr.Add("Fennorix_Signin_EventEnabled", "Please create an event or make sure your event is enabled");
			Tr.Add("Fennorix_Signin_ErrorBarcodeIssue", "Barcode Issue");
			Tr.Add("Fennorix_Signin_InvalidBarcode", "Invalid Barcode");
			Tr.Add("Fennorix_Signin_BarcodeExpired", "This authentication barcode has expired");
			Tr.Add("Fennorix_Signin_ErrorUnknownBarcode", "We couldn't recognise the barcode to download your event");
			Tr.Add("Fennorix_Signin_GettingEvents", "Getting events. Please wait...");
			Tr.Add("Fennorix_Signin_ErrorGettingEvents", "Error getting events");
			Tr.Add("Fennorix_Signin_SelectEvent", "Select an event");
			Tr.Add("Fennorix_Signin_PreparingDownload", "Preparing to download. Please wait...");
			Tr.Add("Fennorix_Signin_DownloadingX", "Downloading {0}%");
			Tr.Add("Fennorix_Signin_InvalidEvent", "Invalid event");
			Tr.Add("Fennorix_Signin_EnabledAndValidStart", "Make sure this event is enabled and the start time is within the next 2 days");
			Tr.Add("Fennorix_Signin_Network", "Network");
			Tr.Add("Fennorix_Signin_CheckConnection", "Please check your connection");
			Tr.Add("Fennorix_UserManager_Error", "There was an error switching events, try signing out and back in");

			TranslatableServices.Translate(this, Tr, translations);
		}

		/// <summary>
		/// Set by the cancel button and cleared when a download starts. The progress and completion
		/// handlers read it to choose between finishing and tearing down.
		/// </summary>
		bool signInCancelled;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Fennorix.Pages.Signin"/> class.
		/// </summary>
		public Signin()
		{
			NavigationPage.SetHasNavigationBar (this, false);

			InitializeComponent ();

			// Set Language
			Translate(App.Translations);

			fennorixLabel.Text = DeviceInfo.App.Version;

			// Started after Translate because it reads Tr. It is not awaited, so the constructor
			// returns before any session is restored.
			TaskUtilities.FireAndForgetSafeAsync(ReconstituteSession());

			accessWeb.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command (async () => 
						{
							var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
								{
									Title = Tr["Fennorix_Signin_EnterWifi"],
									Text = "https://www.google.com",
									Message = Tr["Fennorix_Signin_LeaveGoogle"],
									IsCancellable = true,
								});

							if (result.Ok) {

								// The entered address opens in a modal WebView so a public
								// network's login page can be completed before signing in.
								var googlePage = new ContentPage();
								var webView = new WebView () { 
									Source = result.Text,
								};

								googlePage.Content = webView;

								await Navigation.PushModalAsync(googlePage);
							}
						}),
					NumberOfTapsRequired = 1
				});

			string phone = string.Empty;
			string deviceId = string.Empty;

			// Any failure replaces both values with fallback texts, even if the phone number was
			// read.
			try
			{
				phone = App.PhoneService.GetMyPhoneNumber();
				deviceId = "Id: "+DeviceInfo.Hardware.DeviceId;
			}
			catch
			{
				phone = Tr["Fennorix_Signin_CouldntGetPhone"];
				deviceId = Tr["Fennorix_Signin_NoDeviceId"];
			}

			if (string.IsNullOrWhiteSpace(phone))
				phone = Tr["Fennorix_Signin_NoPhone"];
			else
				phone = Tr["Fennorix_Signin_Phone"] + phone;

			// The double tap shows the phone and id captured when the page was built, not current
			// values.
			logo.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command (async () => 
						{
							await UserDialogs.Instance.AlertAsync(new AlertConfig
								{
									Title = Tr["Fennorix_Signin_DeviceInfo"],
									OkText = Tr["Fennorix_General_Close"],
									Message = phone + "\n" + deviceId
								});
						}),
					NumberOfTapsRequired = 2
				});

			// Runs when an event is picked in the event list. Any failure shows the switching
			// error instead of leaving the busy state unexplained.
			App.EventListPage = new EventListing(async () =>
				{
					try
					{
						await DownloadEvent(App.DataContext.CurrentEvent);
					}
					catch (Exception)
					{
						await this.DisplayAlert("", Tr["Fennorix_UserManager_Error"], Tr["Fennorix_General_OK"]);
					}
				});
		}

		/// <summary>
		/// The button is disabled so cancel runs once. The flag is set before CancelDownload so the
		/// progress and completion handlers see it.
		/// </summary>
		public void ButtonCancelClicked(object sender, EventArgs e)
		{
			buttonCancel.Text = Tr["Fennorix_Signin_Cancelling"];
			buttonCancel.IsEnabled = false;

			App.Logger.Verbose("Cancelling attendee download");
			signInCancelled = true;
			App.DataContext.CancelDownload();
		}

		/// <summary>
		/// Resumes a session left open by an earlier run. The existence of the event data file is
		/// the only signal. Barcode scanning is subscribed only when no session exists, because a
		/// resumed session goes straight to the menu.
		/// </summary>
		async Task ReconstituteSession()
		{
			App.Settings.Load();

			App.Logger.Verbose("Checking for existing session...");

			// Reconstitute the event from the logged event file to detect that they were in the middle of a session.
			if (!App.FileServices.FileExists(Constants.EventDataPath))
			{
				App.BarcodeScanned += BarcodeScanCallback;

				App.Logger.Verbose("No existing session found");
				return;
			}
				
			App.Logger.Verbose("Existing session found");

			busyIndicator.IsVisible = true;
			busyIndicator.BusyText = Tr["Fennorix_Signin_OpenExistingEvent"];

			if (App.FileServices.FileExists(Constants.UserDataPath))
			{
				// The user file holds JSON with Username and AccessToken. Both are restored before
				// Login runs in the background task below.
				var userJson = (JObject)JsonConvert.DeserializeObject(App.FileServices.LoadText(Constants.UserDataPath));

				App.UserManager.Username = userJson.SelectToken(@"Username").Value<string>();
				App.UserManager.AccessToken = userJson.SelectToken(@"AccessToken").Value<string>();
			}

			// This is time consuming, so do it off the UI thread
			await Task.Run (() => 
				{
					App.MobileServices.Init(true);
					App.DataContext.Login();
					App.DataContext.LoadEvent();
				});

			//Logic to get the tags
			App.NavPage = new UnanimatedNavigationPage();

			// The tag list is rebuilt before saved selections are applied. Saved tags are matched
			// by name, and names missing from the current event are skipped.
			App.DataContext.RebuildTagList();

			if (App.FileServices.FileExists(Constants.TagListDataPath))
			{
				var readedTagsList = JsonConvert.DeserializeObject<List<DataContext.TagToSave>>(App.FileServices.LoadText(Constants.TagListDataPath));
				foreach (var savedTag in readedTagsList)
				{
					var tagInCurrentEvent = App.DataContext.CurrentEvent.TagsList.FirstOrDefault(x => x.Name == savedTag.Name);
					if(tagInCurrentEvent != null && tagInCurrentEvent.Name == savedTag.Name)
					{
						tagInCurrentEvent.IsSelected = savedTag.IsSelected;
						tagInCurrentEvent.IsUsedInTaggingMode = savedTag.IsUsedInTaggingMode;
					}
				}
			}

			await App.NavPage.PushAsync(new Menu(false));

			// The menu is pushed before the navigation page becomes MainPage, so it shows already
			// populated.
			Application.Current.MainPage = App.NavPage;

			App.Logger.Verbose("Session is now active");
			App.IsActiveSession = true;

			await App.UpdateStatusBar ();
			busyIndicator.IsVisible = false;
		}

		/// <summary>
		/// Progress handler for a running download. For example, 400 downloaded of a total of 1600
		/// gives 0.25 on the bar and "Downloading (400/1600) 25%". Once downloaded reaches the
		/// total, the completion text is shown instead.
		/// </summary>
		public void AppProgressUpdated(object sender, EventArgs e)
		{
			// No point downloading after finished :/
			if (App.DownloadComplete || signInCancelled)
				return;

			Device.BeginInvokeOnMainThread(() =>
				{
					int downloaded = App.Downloaded;
					double total = Convert.ToDouble(App.DataContext.CurrentEvent.TotalData);
					double prgressFloat = downloaded / total;
					double progressPercentege = Math.Round(prgressFloat * 100);

					if (downloaded >= App.DataContext.CurrentEvent.TotalData)
					{
						busyIndicator.BusyText = string.Format(Tr["Fennorix_Signin_DownloadComplete"]);
					}
					else
					{
						busyIndicator.BusyText = string.Format(Tr["Fennorix_Signin_DownloadingXofX"], downloaded, total, progressPercentege);
					}

					App.Logger.Verbose("Downloading " + downloaded);

					CurrentProgress = prgressFloat;

					// Attempt to keep the progress bar moving. _Something_ on the baclground thread
					// kills it, but there are several background thread updates and I've no idea which
					// one it is, so just set it here instead
					progressBar.Progress = CurrentProgress;

				});
		}

		public void ShowPass(object sender, EventArgs args)
		{
			textPassword.IsPassword = !textPassword.IsPassword;
		}

		/// <summary>
		/// Shape of the JSON carried in a sign-in barcode. The one-letter property names must match
		/// the payload keys, or deserialization leaves them null.
		/// </summary>
		class BarcodeUser
		{
			public string u { get; set; } // username
			public string p { get; set; } // password
			public string e { get; set; } // event
			public string t { get; set; } // timestamp
		}

		/// <summary>
		/// Handles a scanned sign-in barcode. The handler unsubscribes itself so a second scan
		/// isn't processed while this one is decoded. Each path that shows an alert subscribes it
		/// again.
		/// </summary>
		public void BarcodeScanCallback(object sender, string barcode)
		{
			if (Navigation.ModalStack.Count > 0)
				Navigation.PopModalAsync();
				
			// Unsubscribe for the moment, we're decoding now
			App.BarcodeScanned -= BarcodeScanCallback;

			try
			{
				string username = string.Empty, password = string.Empty, eventToDownload = string.Empty, timestamp = string.Empty;
				BarcodeUser user;

				if (string.IsNullOrWhiteSpace(barcode))
					return;

				// Decode the barcode and parse the JSON
				user = JsonConvert.DeserializeObject<BarcodeUser>(AsyncHelpers.EncryptDecrypt(AsyncHelpers.Base64Decode(barcode), 1436));

				username = user.u;
				// The password is base64 encoded again inside the payload, so it needs a second
				// decode.
				password = AsyncHelpers.Base64Decode(user.p);
				eventToDownload = user.e;
				timestamp = user.t;

				Device.BeginInvokeOnMainThread(async () =>
					{
						// The timestamp is an expiry moment. Once the current UTC time passes it,
						// the barcode is rejected and scanning is re-enabled.
						if (DateTime.UtcNow > DateTime.Parse(timestamp))
						{
							busyIndicator.IsVisible = false;
							await DisplayAlert(Tr["Fennorix_Signin_InvalidBarcode"], Tr["Fennorix_Signin_BarcodeExpired"], Tr["Fennorix_General_OK"]);
							App.BarcodeScanned += BarcodeScanCallback;
							return;
						}

						// SIGN IN!
						QueryExtensionHandler.SubscribeToProgressUpdate(this);

						// An event that isn't subscribed to may exist if we've signed in a few
						// times without first fully signing out. Best be safe.
						// Additionally, inside a Device.BeginInvokeOnMainThread as this seems to be.... an issue?
						EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
						EventRaiser.DownloadCompleted += AppDataContextDownloadCompleted;

						busyIndicator.BusyText = string.Empty;
						busyIndicator.IsVisible = true;
						busyIndicator.BusyText = Tr["Fennorix_Signin_Downloading"];

						// Reset so AppProgressUpdated doesn't ignore updates for this new
						// download.
						App.DownloadComplete = false;	

						bool signinSuccess = true;
						List<Event> events = null;

						// Sign-in and the event list download run off the UI thread. The captured
						// signinSuccess and events are read only after this await completes.
						await Task.Run(async () =>
							{
								try
								{
									// Keeps the busy indicator visible for a moment, as in
									// SigninAsync.
									await Task.Delay(1000);

									await App.UserManager.Signin(username, password);
								}
								catch (Exception ex)
								{
									signinSuccess = false;
									Device.BeginInvokeOnMainThread(async () =>
										{
											busyIndicator.IsVisible = false;
											await DisplayAlert(Tr["Fennorix_General_Error"], ex.Message, Tr["Fennorix_General_OK"]);
											App.BarcodeScanned += BarcodeScanCallback;
										});
								}

								// Abort, auth failed
								if (!signinSuccess)
									return;

								try
								{
									events = await App.DataContext.DownloadEvents();
								}
								catch (Exception)
								{
									signinSuccess = false;

									Device.BeginInvokeOnMainThread(async () =>
										{
											busyIndicator.IsVisible = false;
											await DisplayAlert(Tr["Fennorix_Signin_Error"], Tr["Fennorix_Signin_ErrorOffline"], Tr["Fennorix_General_OK"]);
											App.BarcodeScanned += BarcodeScanCallback;
										});
								}
							});

						// Abort, auth failed
						if (!signinSuccess)
							return; 

						// Attach logger, it can't hurt
						App.LoggingServices.AttachLoggerWithId(App.UserManager.Username);

						// No events
						if (Helpers.IsNullOrEmpty<Event>(events))
						{
							Device.BeginInvokeOnMainThread(async () =>
								{
									busyIndicator.IsVisible = false;
									await DisplayAlert(Tr["Fennorix_Signin_NoEvents"], Tr["Fennorix_Signin_EventEnabled"], Tr["Fennorix_General_OK"]);
									App.BarcodeScanned += BarcodeScanCallback;
								});
							return;	
						}

						// We've logged in, download the event automatically
						await DownloadEvent(eventToDownload != null ? events.FirstOrDefault(x => x.Id.ToString() == eventToDownload) : null);
						busyIndicator.IsVisible = false;
					});
			}
			catch
			{
				// Any decoding failure, such as bad base64 or bad JSON, lands here. Scanning is
				// re-enabled without waiting for the alert to close.
				DisplayAlert(Tr["Fennorix_Signin_ErrorBarcodeIssue"], Tr["Fennorix_Signin_ErrorUnknownBarcode"], Tr["Fennorix_General_OK"]);
				App.BarcodeScanned += BarcodeScanCallback;
			}
		}

		/// <summary>
		/// Not awaited. Errors are left to FireAndForgetSafeAsync.
		/// </summary>
		void SigninActivated(object sender, EventArgs e)
		{
			TaskUtilities.FireAndForgetSafeAsync(SigninAsync());
		}

		/// <summary>
		/// Email and password sign-in. The demo account bypasses the cloud and continues in
		/// FakeLogin on the main thread.
		/// </summary>
		async Task SigninAsync()
		{
			// Just incase we just logged in (similar to the demo method), we really want to subscribe to this because an event that 
			// isn't subscribed to may exist if we've signed in a few times without first fully signing out. Best be safe.
			App.BarcodeScanned -= BarcodeScanCallback;

			// Subscribe to updates so that the progress bar works
			QueryExtensionHandler.SubscribeToProgressUpdate(this);

			// Subscribe to updates from the cloud only at this point. Removed first, so that a retried sign-in
			// keeps a single subscription.
			EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
			EventRaiser.DownloadCompleted += AppDataContextDownloadCompleted; 

			busyIndicator.IsVisible = true;
			busyIndicator.BusyText = Tr["Fennorix_Signin_GettingEvents"];

			App.DownloadComplete = false;

			bool signinSuccess = true;
			List<Event> events = null;

			// The email is trimmed and lower-cased, so "  ABC " becomes "abc". The password is
			// used exactly as typed.
			var email = (textEmail.Text ?? string.Empty).Trim().ToLower();
			var pass = textPassword.Text;

			await Task.Run(async () =>
				{
					try
					{
						// So that the busy indicator can be seen
						await Task.Delay(1000);

						// This is a demo account to help users evaluate the app offline
						if (email == "demo@demo.com")
						{
							Device.BeginInvokeOnMainThread(() => FakeLogin());
							return;
						}

						// Calling Signin() will set the Current Event so that it isn't null by the time we hit DownloadEvents();
						await App.UserManager.Signin(email, pass);
					}
					catch (Exception ex)
					{
						signinSuccess = false;
						Device.BeginInvokeOnMainThread(async () =>
							{
								busyIndicator.IsVisible = false;
								await DisplayAlert(Tr["Fennorix_General_Error"], ex.Message, Tr["Fennorix_General_OK"]);
							});
					}
						
					// Abort, authentication failed
					if (!signinSuccess)
						return; 

					try
					{
						// Get the list of events from the cloud. DataServices returns a List<Event> with an CurrentEvent set, that we can choose 
						// to make current automatically
						events = await App.DataContext.DownloadEvents();
					}
					catch (Exception)
					{
						signinSuccess = false;

						Device.BeginInvokeOnMainThread(async () =>
							{
								busyIndicator.IsVisible = false;
								// If there was an issue, we probaby don't have access to a network
								await DisplayAlert(Tr["Fennorix_Signin_Error"], Tr["Fennorix_Signin_ErrorOffline"], Tr["Fennorix_General_OK"]);
							});
					}
				});

			// The demo path has already been handed to FakeLogin, so nothing below applies to it.
			if (email == "demo@demo.com")
			{
				return;
			}

			// Toggling IsEnabled makes the fields editable again, as in FakeLogin.
			textPassword.IsEnabled = false;
			textPassword.IsEnabled = true;
			textEmail.IsEnabled = false;
			textEmail.IsEnabled = true;

			// Auth failed
			if (!signinSuccess)
				return;
				
			App.LoggingServices.AttachLoggerWithId(App.UserManager.Username);

			if (Helpers.IsNullOrEmpty<Event>(events))
			{
				Device.BeginInvokeOnMainThread(async () =>
					{
						busyIndicator.IsVisible = false;
						await DisplayAlert(Tr["Fennorix_Signin_NoEvents"], Tr["Fennorix_Signin_EventEnabled"], Tr["Fennorix_General_OK"]);
					});
				return;	
			}

			var selectEventPrompt = new ActionSheetConfig()
				.SetTitle(Tr["Fennorix_Signin_SelectEvent"])
				.SetCancel(Tr["Fennorix_General_Cancel"]);

			// FirstTime and Initialize must be set before the page is shown. Picking an event runs
			// the callback set in the constructor.
			App.EventListPage.FirstTime = true;
			App.EventListPage.Initialize();

			await Navigation.PushModalAsync(App.EventListPage);

			busyIndicator.IsVisible = false;
		}

		/// <summary>
		/// This is a test method, used to fake signin
		/// </summary>
		void FakeLogin()
		{
			// Add in some fake data
			List<Event> evnts = new List<Event>();
			evnts.Add(new Event()
				{
					Active = true,
					EndTime = DateTime.UtcNow.AddDays(300),
					StartTime = DateTime.UtcNow.AddDays(-5),
					Id = Guid.NewGuid(),
					TagsList = new List<Tag>()
					{
						new Tag()
						{
							Index = 1,
							IsSelected = true,
							Name = "VIP",
						}
					},
					Title = "Demo Event",
					TotalData = 1600
				});

			// Text fields are hacked about to make them editble again
			textPassword.IsEnabled = false;
			textPassword.IsEnabled = true;
			textEmail.IsEnabled = false;
			textEmail.IsEnabled = true;

			App.LoggingServices.AttachLoggerWithId(App.UserManager.Username);

			var selectEventPrompt = new ActionSheetConfig()
				.SetTitle(Tr["Fennorix_Signin_SelectEvent"])
				.SetCancel(Tr["Fennorix_General_Cancel"]);

			foreach (Event evnt in evnts)
				selectEventPrompt.Add(evnt.Title, async () => await FakeDownloadEvent(evnt));

			UserDialogs.Instance.ActionSheet(selectEventPrompt);

			busyIndicator.IsVisible = false;
		}
			
		/// <summary>
		/// App.s the data context on download complete.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">EventArgs args.</param>
		void AppDataContextDownloadCompleted(object sender, EventArgs e)
		{
			App.DownloadComplete = true;

			App.Logger.Verbose("Finished download");

			if (App.IsSignedOut)
			{
				App.Logger.Verbose("Ignoring finished download event, already signed out");
				return;
			}

			// We decided to cancel in the middle of the download. The event might be received on any
			// thread, crossing thread boundaries inside this method causes Android to kill the process....
			// so the cancel logic is done in the UI thread. Additionally, a finished download event can
			// arrive at any time if we decide to cancel stupidly late.
			if (signInCancelled)
			{
				App.Logger.Verbose("Unsubscribe from download completed event");
				// Remove the subscription no matter what, important to do this inside the UI thread though
				EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
				QueryExtensionHandler.UnsubscribeToProgressUpdate();

				Device.BeginInvokeOnMainThread(() =>
					{
						CancelDownload();
					});
			}
			else 
			{
				// Remove the subscription no matter what
				EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
				QueryExtensionHandler.UnsubscribeToProgressUpdate();

				App.Logger.Verbose("Download complete");

				Device.BeginInvokeOnMainThread(async () =>
					{
						// Pops the event selection modal window
						if (this.Navigation.ModalStack.Count > 0)
						{
							// Closes the event selection modal before MainPage is replaced.
							await this.Navigation.PopModalAsync(/*animated*/false);
						}

						var navPage = new UnanimatedNavigationPage();
						await navPage.PushAsync(new Menu(false));

						App.Logger.Verbose("Setting main page");
						Application.Current.MainPage = navPage;

						App.IsActiveSession = true;
						await App.UpdateStatusBar();
					});
			}

			Device.BeginInvokeOnMainThread(() =>
				{
					buttonCancel.IsVisible = false;
					busyIndicator.IsVisible = false;
				});
		}

		/// <summary>
		/// Signs out and removes the partly downloaded event. The order matters: IsSignedOut is set
		/// first so handlers still running stop early. Deleting EventDataPath matters because
		/// ReconstituteSession treats that file's presence as an unfinished session and would
		/// reopen this cancelled download on the next launch. A fresh Signin page replaces the
		/// current one at the end.
		/// </summary>
		private void CancelDownload()
		{
			App.Logger.Verbose("Download cancelled");

			// Prevents an occasionally race to GetCheckedInAttendees from the scan/barcode update handlers.
			// There's a possibility we've cancelled on the canxellation page but are looping through the progess updates
			// around DataContext.SyncData
			App.IsSignedOut = true;
			QueryExtensionHandler.UnsubscribeToProgressUpdate();

			// Clean out all events so that they don't idle after the download has been cancelled
			App.UnsubscribeToSyncUpdate();
			App.UnsubscribeToBarcodeScanned();
			EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;

			App.IsActiveSession = false;
			App.DataContext.IsSyncing = false;

			App.Logger.Verbose("Signed out");

			// Delete the downloaded file (it's invalid)
			App.FileServices.DeleteFile(Constants.EventDataPath);

			App.MobileServices.Signout();

			// This effectively signs out the user
			Application.Current.MainPage = new Signin();
		}
			
		/// <summary>
		/// This is a test method, used to provide some demo data
		/// </summary>
		async Task FakeDownloadEvent(Event evnt)
		{
			App.Settings.SetValue("Location", null);

			// This only happens on a success, downloaded the event to device
			App.Logger.Verbose("Downloading event " + evnt.Title);

			busyIndicator.BusyText = Tr["Fennorix_Signin_PreparingDownload"];
			busyIndicator.IsVisible = true;
			progressBar.IsVisible = true;
			App.IsSignedOut = false;

			// Update the database stuff
			App.DataContext.CurrentEvent = evnt;

			// Because we're using local data, we need to wait so that a progress bar is visible
			decimal totalToDownload = 1500;
			int totalDownloaded = 0; // Match the naming used in the DataContext

			while (totalToDownload > totalDownloaded)
			{
				// Pretend that this takes some time
				await Task.Delay(500);

				// *100 to give 0-100 in the busy indicator
				decimal progressPercentege = Math.Round(totalDownloaded / totalToDownload * 100, 0);
				if (totalDownloaded >= totalToDownload)
				{
					busyIndicator.BusyText = Tr["Fennorix_Signin_DownloadComplete"];
				}
				else
				{
					busyIndicator.BusyText = string.Format(Tr["Fennorix_Signin_DownloadingX"], progressPercentege);
				}

				totalDownloaded += 450;

				progressBar.Progress = (double)(totalDownloaded / totalToDownload);
			}

			// Set before the mobile services are initialised for the demo session.
			App.IsDemo = true;

			App.MobileServices.Init(false);

			// We need network access to see fake barcode scanning
			try
			{
				// Check to see if we've got a network connection using Http
				using (HttpClient client = new HttpClient())
				{
					// Must not have a connection, time out. Should be quick.
					await client.GetStringAsync("https://www.google.com");
				}
			}
			catch 
			{
				// Well, probably okay, its just only offline will work properly....
			}

			// Only the first ten demo attendees get a barcode. The rest are added without one.
			var newAttendee = new Attendee();

			// Add in some demo attendees
			newAttendee.FirstName = "Oliver";
			newAttendee.LastName = "Hartley";
			newAttendee.Id = Guid.NewGuid().ToString();
			newAttendee.Barcode = "1111";
			await App.DataContext.AddAttendee(newAttendee);			
					
			Attendee newAttendee2 = new Attendee();
			newAttendee2.FirstName = "David";
			newAttendee2.LastName = "Michaels";
			newAttendee2.Id = Guid.NewGuid().ToString();
			newAttendee2.Barcode = "2222";
			await App.DataContext.AddAttendee(newAttendee2);

			Attendee newAttendee3 = new Attendee();
			newAttendee3.FirstName = "Paul";
			newAttendee3.LastName = "Smith";
			newAttendee3.Id = Guid.NewGuid().ToString();
			newAttendee3.Barcode = "3333";
			await App.DataContext.AddAttendee(newAttendee3);

			Attendee newAttendee4 = new Attendee();
			newAttendee4.FirstName = "Anthony";
			newAttendee4.LastName = "Sergeant";
			newAttendee4.Id = Guid.NewGuid().ToString();
			newAttendee4.Barcode = "4444";
			await App.DataContext.AddAttendee(newAttendee4);

			Attendee newAttendee5 = new Attendee();
			newAttendee5.FirstName = "Simon";
			newAttendee5.LastName = "Roads";
			newAttendee5.Id = Guid.NewGuid().ToString();
			newAttendee5.Barcode = "5555";
			await App.DataContext.AddAttendee(newAttendee5);

			Attendee newAttendee6 = new Attendee();
			newAttendee6.FirstName = "Sophie";
			newAttendee6.LastName = "Tims";
			newAttendee6.Id = Guid.NewGuid().ToString();
			newAttendee6.Barcode = "6666";
			await App.DataContext.AddAttendee(newAttendee6);

			Attendee newAttendee7 = new Attendee();
			newAttendee7.FirstName = "Helena";
			newAttendee7.LastName = "Smith";
			newAttendee7.Id = Guid.NewGuid().ToString();
			newAttendee7.Barcode = "7777";
			await App.DataContext.AddAttendee(newAttendee7);

			Attendee newAttendee8 = new Attendee();
			newAttendee8.FirstName = "David";
			newAttendee8.LastName = "Reckal";
			newAttendee8.Id = Guid.NewGuid().ToString();
			newAttendee8.Barcode = "8888";
			await App.DataContext.AddAttendee(newAttendee8);

			Attendee newAttendee9 = new Attendee();
			newAttendee9.FirstName = "Fern";
			newAttendee9.LastName = "Musk";
			newAttendee9.Id = Guid.NewGuid().ToString();
			newAttendee9.Barcode = "9999";
			await App.DataContext.AddAttendee(newAttendee9);

			Attendee newAttendee10 = new Attendee();
			newAttendee10.FirstName = "Ant";
			newAttendee10.LastName = "Otterman";
			newAttendee10.Id = Guid.NewGuid().ToString();
			newAttendee10.Barcode = "0000";
			await App.DataContext.AddAttendee(newAttendee10);

			Attendee newAttendee11 = new Attendee();
			newAttendee11.FirstName = "Everlyn";
			newAttendee11.LastName = "Smith";
			newAttendee11.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee11);

			Attendee newAttendee111 = new Attendee();
			newAttendee111.FirstName = "James";
			newAttendee111.LastName = "Kendal";
			newAttendee111.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee111);

			Attendee newAttendee1111 = new Attendee();
			newAttendee1111.FirstName = "Gareth";
			newAttendee1111.LastName = "Holmes";
			newAttendee1111.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee1111);

			Attendee newAttendee12 = new Attendee();
			newAttendee12.FirstName = "Gareth";
			newAttendee12.LastName = "Peters";
			newAttendee12.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee12);

			Attendee newAttendee13 = new Attendee();
			newAttendee13.FirstName = "Suzie";
			newAttendee13.LastName = "Holmes";
			newAttendee13.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee13);

			Attendee newAttendee14 = new Attendee();
			newAttendee14.FirstName = "Will";
			newAttendee14.LastName = "Ascot";
			newAttendee14.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee14);

			Attendee newAttendee15 = new Attendee();
			newAttendee15.FirstName = "Abigail";
			newAttendee15.LastName = "Anderson";
			newAttendee15.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee15);

			Attendee newAttendee16 = new Attendee();
			newAttendee16.FirstName = "Amelia";
			newAttendee16.LastName = "Baker";
			newAttendee16.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee16);

			Attendee newAttendee17 = new Attendee();
			newAttendee17.FirstName = "Diana";
			newAttendee17.LastName = "Black";
			newAttendee17.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee17);

			Attendee newAttendee18 = new Attendee();
			newAttendee18.FirstName = "Emma";
			newAttendee18.LastName = "Bailey";
			newAttendee18.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee18);

			Attendee newAttendee19 = new Attendee();
			newAttendee19.FirstName = "Gabrielle";
			newAttendee19.LastName = "Buckland";
			newAttendee19.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee19);

			Attendee newAttendee20 = new Attendee();
			newAttendee20.FirstName = "Jan";
			newAttendee20.LastName = "Cameron";
			newAttendee20.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee20);

			Attendee newAttendee21 = new Attendee();
			newAttendee21.FirstName = "Katherine";
			newAttendee21.LastName = "Campbell";
			newAttendee21.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee21);

			Attendee newAttendee22 = new Attendee();
			newAttendee22.FirstName = "Lillian";
			newAttendee22.LastName = "Cornish";
			newAttendee22.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee22);

			Attendee newAttendee23 = new Attendee();
			newAttendee23.FirstName = "Nicola";
			newAttendee23.LastName = "Davidson";
			newAttendee23.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee23);

			Attendee newAttendee24 = new Attendee();
			newAttendee24.FirstName = "Sally";
			newAttendee24.LastName = "Dickens";
			newAttendee24.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee24);

			Attendee newAttendee25 = new Attendee();
			newAttendee25.FirstName = "Tracey";
			newAttendee25.LastName = "Edmunds";
			newAttendee25.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee25);

			Attendee newAttendee26 = new Attendee();
			newAttendee26.FirstName = "Vanessa";
			newAttendee26.LastName = "Ferguson";
			newAttendee26.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee26);

			Attendee newAttendee27 = new Attendee();
			newAttendee27.FirstName = "Wendy";
			newAttendee27.LastName = "Forsyth";
			newAttendee27.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee27);

			Attendee newAttendee28 = new Attendee();
			newAttendee28.FirstName = "Brandon";
			newAttendee28.LastName = "Dyer";
			newAttendee28.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee28);

			Attendee newAttendee29 = new Attendee();
			newAttendee29.FirstName = "Austin";
			newAttendee29.LastName = "Ferguson";
			newAttendee29.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee29);

			Attendee newAttendee30 = new Attendee();
			newAttendee30.FirstName = "Thomas";
			newAttendee30.LastName = "Hartley";
			newAttendee30.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee30);

			Attendee newAttendee31 = new Attendee();
			newAttendee31.FirstName = "Dominic";
			newAttendee31.LastName = "Fraser";
			newAttendee31.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee31);

			Attendee newAttendee32 = new Attendee();
			newAttendee32.FirstName = "Dylan";
			newAttendee32.LastName = "Gibson";
			newAttendee32.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee32);

			Attendee newAttendee33 = new Attendee();
			newAttendee33.FirstName = "Edward";
			newAttendee33.LastName = "Glover";
			newAttendee33.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee33);

			Attendee newAttendee34 = new Attendee();
			newAttendee34.FirstName = "Eric";
			newAttendee34.LastName = "Gray";
			newAttendee34.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee34);

			Attendee newAttendee35 = new Attendee();
			newAttendee35.FirstName = "Gavin";
			newAttendee35.LastName = "Grant";
			newAttendee35.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee35);

			Attendee newAttendee36 = new Attendee();
			newAttendee36.FirstName = "Gordon";
			newAttendee36.LastName = "Hardacre";
			newAttendee36.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee36);

			Attendee newAttendee37 = new Attendee();
			newAttendee37.FirstName = "Harry";
			newAttendee37.LastName = "Harris";
			newAttendee37.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee37);

			Attendee newAttendee38 = new Attendee();
			newAttendee38.FirstName = "Alan";
			newAttendee38.LastName = "Hemmings";
			newAttendee38.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee38);

			Attendee newAttendee39 = new Attendee();
			newAttendee39.FirstName = "Adrian";
			newAttendee39.LastName = "Henderson";
			newAttendee39.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee39);

			Attendee newAttendee40 = new Attendee();
			newAttendee40.FirstName = "Joshua";
			newAttendee40.LastName = "Johnston";
			newAttendee40.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee40);

			Attendee newAttendee41 = new Attendee();
			newAttendee41.FirstName = "Kevin";
			newAttendee41.LastName = "Lambert";
			newAttendee41.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee41);

			Attendee newAttendee42 = new Attendee();
			newAttendee42.FirstName = "Leonard";
			newAttendee42.LastName = "McGrath";
			newAttendee42.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee42);

			Attendee newAttendee43 = new Attendee();
			newAttendee43.FirstName = "Matt";
			newAttendee43.LastName = "Parsons";
			newAttendee43.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee43);

			Attendee newAttendee44 = new Attendee();
			newAttendee44.FirstName = "Peter";
			newAttendee44.LastName = "Jakes";
			newAttendee44.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee44);

			Attendee newAttendee45 = new Attendee();
			newAttendee45.FirstName = "Kim";
			newAttendee45.LastName = "McKelen";
			newAttendee45.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee45);

			Attendee newAttendee46 = new Attendee();
			newAttendee46.FirstName = "Simon";
			newAttendee46.LastName = "Plow";
			newAttendee46.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee46);

			Attendee newAttendee47 = new Attendee();
			newAttendee47.FirstName = "Carl";
			newAttendee47.LastName = "Fender";
			newAttendee47.Id = Guid.NewGuid().ToString();
			await App.DataContext.AddAttendee(newAttendee47);

			// Let the world know what a liar I am, I am logged in fully. This is used in other pages.
			App.UserManager.Username = "demo@demo.com";

			// Mark as finished
			App.DownloadComplete = true;

			// Stop listening for download updates
			EventRaiser.DownloadCompleted -= AppDataContextDownloadCompleted;
			QueryExtensionHandler.UnsubscribeToProgressUpdate();

			// Duplicates the done button logic, but without the network calls (and therefore without the exceptions)
			UnanimatedNavigationPage navPage = new UnanimatedNavigationPage();

			// Reinstantiate Settings to remove any attached logic
			App.Settings = new Settings();
			// Loaded right after replacing Settings so the new instance holds the stored values.
			App.Settings.Load();

			await navPage.PushAsync(new Menu(false));

			App.Logger.Verbose("Setting main page");
			Application.Current.MainPage = navPage;

			App.IsActiveSession = true;
			await App.UpdateStatusBar ();

			buttonCancel.IsVisible = false;
			busyIndicator.IsVisible = false;
		}

		/// <summary>
		/// Downloads the event.
		/// </summary>
		/// <param name="evnt">Evnt.</param>
		async Task DownloadEvent(Event evnt)
		{
			if (evnt == null)
			{
				busyIndicator.IsVisible = false;
				await DisplayAlert(Tr["Fennorix_Signin_InvalidEvent"], Tr["Fennorix_Signin_EnabledAndValidStart"], Tr["Fennorix_General_OK"]);
				App.BarcodeScanned += BarcodeScanCallback;
				return;
			}

			App.Settings.SetValue("Location", null);

			if (!DeviceInfo.Connectivity.IsInternetAvailable) {
				await this.DisplayAlert(Tr["Fennorix_Signin_Network"], Tr["Fennorix_Signin_CheckConnection"], Tr["Fennorix_General_OK"]);
				App.BarcodeScanned += BarcodeScanCallback;
				return;
			}


			// Reset here, not at sign-in, so a cancel from an earlier attempt doesn't abort this
			// download.
			signInCancelled = false;

			// This only happens on a success, downloaded the event to device
			App.Logger.Verbose("Downloading event " + evnt.Title);

			busyIndicator.BusyText = Tr["Fennorix_Signin_PreparingDownload"];
			busyIndicator.IsVisible = true;
			progressBar.IsVisible = true;
			buttonCancel.IsVisible = true;

			await Task.Run(async () =>
				{
					// Failures in these three calls are not caught here and propagate to the
					// caller. Only SyncData failures are handled below.
					App.MobileServices.Init(false);

					App.DataContext.Login();

					await App.DataContext.SetCurrentEvent(evnt);

					try
					{
						// Must be false before syncing, or AppDataContextDownloadCompleted ignores
						// the completion as if already signed out.
						App.IsSignedOut = false;
						await App.DataContext.SyncData();
					}
					catch (Exception e)
					{
						Device.BeginInvokeOnMainThread(async () =>
							{
								// Looks like something went wrong!
								await DisplayAlert(Tr["Fennorix_Signin_Network"], e.Message, Tr["Fennorix_General_OK"]);
								// A failed sync is treated like a user cancel: the session is torn
								// down and the sign-in page is recreated.
								CancelDownload();
							});
					}
				});
		}
	}
}
