/*
 * Status strip that shows the current event title, check-in counts, time since the last sync and
 * the pending sync count. The constructor loads label texts through Translate and subscribes to
 * sync updates. Each update is passed on without awaiting to SyncUpdatedAsync, which refreshes the
 * labels from the event arguments and App.DataContext.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Views
{
	public partial class StatusBar : ContentView
	{
		public static IDictionary<string, string> Translations;

		private IDictionary<string, string> Tr { get; set; }
		/// <summary>
		/// Rebuilds Tr from English defaults on every call. A key missing from translations yields
		/// a default pair whose Value is null, which fails the blank check, so the default text
		/// stays.
		/// </summary>
		public void Translate(IDictionary<string, string> translations)
		{
			Tr = new Dictionary<string, string>();
			Tr.Add("Fennorix_StatusBar_CheckInStatus", "{0} / {1} Checked in");
			Tr.Add("Fennorix_StatusBar_AwaitingSync", "Awaiting sync");
			Tr.Add("Fennorix_StatusBar_SecondsAgo", "’s ago");
			Tr.Add("Fennorix_StatusBar_MinutesAgo", "m ago");
			Tr.Add("Fennorix_StatusBar_JustNow", "Just now");
			Tr.Add("Fennorix_StatusBar_OfflineMode", "Offline mode");
			Tr.Add("Fennorix_StatusBar_Synced", "Synced: {0}");
			Tr.Add("Fennorix_General_OK", "OK");

			// The keys are copied first so the loop enumerates a snapshot while it writes into Tr.
			List<string> keys = new List<string>(this.Tr.Keys);
			foreach (string key in keys)
			{
				var t = translations.FirstOrDefault(x => x.Key == key);
				if (!string.IsNullOrWhiteSpace(t.Value))
					this.Tr[key] = t.Value;
			}
		}

		private long? totalAttendees = 0;
		private long? totalAdmittedAttendees = 0;

		public StatusBar()
		{
			this.InitializeComponent();
			this.Translate(App.Translations);

			App.SubscribeToSyncUpdate(this);
			// Tapping the event name shows the full event title in an alert, dispatched on the
			// main thread.
			this.labelEventName.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Device.BeginInvokeOnMainThread(() => UserDialogs.Instance.AlertAsync(new AlertConfig { Title = "", OkText = this.Tr["Fennorix_General_OK"], Message = App.DataContext.CurrentEvent.Title }))), NumberOfTapsRequired = 1 });
		}
		public void App_SyncUpdated(object sender, SyncEventArgs e)
		{
			TaskUtilities.FireAndForgetSafeAsync(this.SyncUpdatedAsync(e));
		}
		private bool syncing;
		private async Task SyncUpdatedAsync(SyncEventArgs e)
		{
			try
			{
				if (this.syncing)
					return;

				this.syncing = true;

				// A dot marks a refresh in progress. The pending count replaces it only at the
				// end, so the early returns below leave the dot in place.
				this.labelPendingOps.Text = "•";

				this.totalAttendees = e.TotalAttendees;
				this.totalAdmittedAttendees = e.AdmittedAttendees;
				App.Syncs = App.DataContext.GetSyncsPending();
				if (App.Syncs < 0)
					App.Syncs = 0;

				if (App.DataContext.CurrentEvent == null)
					return;

				this.labelEventName.Text = App.DataContext.CurrentEvent.Title;

				if (await App.PermissionsManager.IsRevoked("restrict_stats", false, ""))
				{
					this.labelAdmittedInfo.Text = string.Empty;
				}
				else
				{
					this.labelAdmittedInfo.Text = string.Format(this.Tr["Fennorix_StatusBar_CheckInStatus"], this.totalAdmittedAttendees.ToString(), this.totalAttendees.ToString());
				}
				if (App.DataContext.LastSyncTime == DateTime.MinValue)
				{
					this.labelSyncsPending.Text = this.Tr["Fennorix_StatusBar_AwaitingSync"];
					return;
				}
				else
				{
					this.labelSyncsPending.TextColor = Color.FromHex(App.Theme_TextColor);
					double seconds = (DateTime.Now - App.DataContext.LastSyncTime).TotalSeconds;
					string lastSync = this.Tr["Fennorix_StatusBar_JustNow"];
					// Example: 125 seconds gives "2m ago" and switches to the fixed hex colour.
					// Over an hour, the clock time of the last sync is shown instead and that
					// colour is kept. At one second or less, the just-now text stays.
					if (seconds > 1)
					{
						lastSync = Math.Round(seconds, 0).ToString() + this.Tr["Fennorix_StatusBar_SecondsAgo"];
						if (seconds > 60)
						{
							this.labelSyncsPending.TextColor = Color.FromHex("#e02727");
							lastSync = Math.Round(seconds / 60, 0).ToString() + this.Tr["Fennorix_StatusBar_MinutesAgo"];
						}
						if (seconds > 3600)
							lastSync = App.DataContext.LastSyncTime.ToString("HH:mm:ss");
					}
					// For this one username the age text is blanked.
					if (App.UserManager.Username == "demo@demo.com")
						lastSync = "";
					if (App.Settings.IsEnabled("OfflineMode"))
						this.labelSyncsPending.Text = this.Tr["Fennorix_StatusBar_OfflineMode"];
					else
						this.labelSyncsPending.Text = string.Format(this.Tr["Fennorix_StatusBar_Synced"], lastSync);
					// This check comes last, so an active sync overrides both the offline text and
					// the synced text.
					if (App.DataContext.IsSyncing)
						this.labelSyncsPending.Text = "Syncing...";
				}
				await Task.Delay(250);
				this.labelPendingOps.Text = "(" + App.Syncs.ToString() + ")";
			}
			finally
			{
				this.syncing = false;
			}
		}
	}
}
