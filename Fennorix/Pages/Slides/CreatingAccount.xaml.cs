/*
 * Registers an account by posting the name, the email as username and the password as JSON to the
 * register address, then moves on or backs out. The constructor starts SetupAccount without
 * awaiting it. SetupAccount reads CreateAccount's string result: an empty string pushes Completed,
 * and any other text is shown in an alert before the page is popped. CreateAccount reports every
 * failure as a returned string instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages.Slides
{
	public partial class CreatingAccount : ContentPage
	{
		public CreatingAccount (string name, string email, string password)
		{
			SetValue (NavigationPage.HasNavigationBarProperty, false);
			InitializeComponent ();
            // A constructor cannot await, so the sign-up runs in the background and the
            // constructor returns before the request finishes.
            TaskUtilities.FireAndForgetSafeAsync(SetupAccount(name, email, password));
		}

        public async Task SetupAccount(string name, string email, string password)
        {
            await Task.Delay(500);
            var error = await CreateAccount(name, email, password);
            if (!string.IsNullOrWhiteSpace(error))
            {
                // "error" is the marker CreateAccount returns for exceptions and empty error
                // bodies; text sent by the server is shown unchanged.
                if (error == "error")
                {
                    error = "There was an error creating your account, please try again.";
                }
                await DisplayAlert("Whoops", error, "OK");
                // Pops only when the stack has pages, so a failed sign-up returns to the page
                // before this one.
                if (this.Navigation.NavigationStack.Count > 0)
                {
                    await App.NavPage.PopAsync();
                }
                return;
            }
            await App.NavPage.PushAsync(new Completed(email, password));
        }

        /// <summary>
        /// Register account
        /// </summary>
        /// <returns> Error message as string, empty string on success </returns>
		public async Task<string> CreateAccount(string name, string email, string password)
		{
			string result = string.Empty;
			HttpResponseMessage response = null;

			try 
			{
				using (var client = new HttpClient ()) {
					client.DefaultRequestHeaders.Accept.Add (new MediaTypeWithQualityHeaderValue ("application/json"));
					// Serializes to an object with "name", "username" and "password" keys, the
					// email being sent as the username.
					var login = new { name, username = email, password };
					App.Logger.Verbose ("Signing up with username " + login.username, "CreateAccount");
					string json = JsonConvert.SerializeObject (login);

					try
					{
						// A failure to send, such as no network, is logged and reported as "error"
						// instead of reaching the outer catch.
						response = await client.PostAsync(Constants.RegisterAddress, new StringContent(json, Encoding.UTF8, "application/json"));
					}
					catch (Exception ex) 
					{
						App.Logger.Error (ex, "CreateAccount");
						return "error";
					}

					// Only 201 Created counts as success; any other status returns the response
					// body as the message, or "error" when the body is empty.
					if (response.StatusCode != System.Net.HttpStatusCode.Created)
					{
						App.Logger.Verbose (response.StatusCode.ToString (), "CreateAccount");
						// return error message (user creation error)
						var message = await response.Content.ReadAsStringAsync ();
						return string.IsNullOrWhiteSpace (message) ? "error" : message;
					}
				}

				result = await response.Content.ReadAsStringAsync ();
			} 
			catch (Exception) 
			{
				// Catches failures outside the send, such as serializing or reading the body, and
				// reports them the same way.
				return "error";
			}

			// Success is reported as an empty string whatever the response body contained.
			return "";
		}
	}
}
