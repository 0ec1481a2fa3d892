/*
 * Sits as a delegating handler in front of an inner HTTP handler. For the demo user name it
 * returns an empty response without sending anything. Otherwise it sends the request, and on a 401
 * during an active session it cancels the download, prompts for a username and password, posts
 * them to Constants.TokenAddress, stores the new token, and resends a copy with X-ZUMO-AUTH
 * replaced. On the paths that reach the end it raises the static ProgressUpdated event. Signin and
 * EventListing pages attach to that event through SubscribeToProgressUpdate, and
 * UnsubscribeToProgressUpdate detaches them all at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Fennorix.Pages;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;

namespace Fennorix
{
    public class QueryExtensionHandler : DelegatingHandler
    {
        public static event EventHandler ProgressUpdated;
        /// <summary>
        /// Pages attached to ProgressUpdated, kept so they can be detached later. The list is
        /// static and shared by every handler instance.
        /// </summary>
        private static List<Page> subscribers = new List<Page>();

        public static void SubscribeToProgressUpdate(Page page)
        {
            // Only Signin and EventListing pages are attached, and any other page is ignored.
            // Subscribing the same page twice attaches its handler twice and lists the page twice.
            if (page is Signin)
            {
                var signin = page as Signin;
                ProgressUpdated += signin.AppProgressUpdated;
                subscribers.Add(signin);
            }

            if (page is EventListing)
            {
                var eventListing = page as EventListing;
                ProgressUpdated += eventListing.AppProgressUpdated;
                subscribers.Add(eventListing);
            }
        }

        /// <summary>
        /// Removes the handler once for each time a page is listed, then replaces the list with a
        /// new empty one.
        /// </summary>
        public static void UnsubscribeToProgressUpdate()
        {
            //Unsubscribe subscribed pages
            foreach (var page in subscribers)
            {
                if (page is Signin)
                {
                    ProgressUpdated -= (page as Signin).AppProgressUpdated;
                }

                if (page is EventListing)
                {
                    ProgressUpdated -= (page as EventListing).AppProgressUpdated;
                }
            }

            subscribers = new List<Page>();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // The demo account gets a new HttpResponseMessage, whose status defaults to 200 OK.
            // Nothing goes to the network and no progress event is raised.
            if (App.UserManager.Username == "demo@demo.com")
            {
                return new HttpResponseMessage();
            }

            // The copy is made before the send, while the original body can still be read, and is
            // kept for a possible retry.
            var clonedRequest = await CloneRequest(request);

            //Send original request
			var response = await base.SendAsync(request, cancellationToken);

            //Detect if access token has expired while we are in an active session
			if (response.StatusCode == HttpStatusCode.Unauthorized && App.IsActiveSession)
            {
                // Cancel downloading
                App.DataContext.CancelDownload();
                
                // Only a 401 during an active session reaches here. Any other response, including
                // a 401 outside a session, goes straight on to the progress event.
                try
                {
                    // Cloned again, from the copy taken before the send, so the retry gets a request
                    // object of its own with the body the original was sent with.
                    clonedRequest = await CloneRequest(clonedRequest);

                    var usernamePrompt = await UserDialogs.Instance.PromptAsync(new PromptConfig
                    {
                        Title = "Session expired",
                        Text = "",
                        Message = "Please enter username",
                        IsCancellable = true
                    });

                    // Cancelling either prompt leaves the 401 response as the result.
                    if (usernamePrompt.Ok)
                    {
                        // The entered name replaces App.UserManager.Username before the password
                        // is asked for, even if sign-in then fails.
                        App.UserManager.Username = usernamePrompt.Text;
                        var passwordPrompt = await UserDialogs.Instance.PromptAsync(new PromptConfig
                        {
                            Title = "** Password **",
                            Text = "",
                            Message = "Please enter password for " + App.UserManager.Username,
                            IsCancellable = true
                        });

                        if (passwordPrompt.Ok)
                        {
                            // The token request sends Constants.EnterprisePrefix followed by the
                            // entered user name, plus the password as JSON.
                            var data = JsonConvert.SerializeObject(new
                            {
                                username = string.Format("{0}{1}", Constants.EnterprisePrefix, App.UserManager.Username),
                                password = passwordPrompt.Text
                            });

                            using (var client = new HttpClient())
                            {
                                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
								
                                // The 401 response is disposed before the token response replaces
                                // it.
                                response.Dispose();
                                response = await
                                client.PostAsync(Constants.TokenAddress, new StringContent(data, Encoding.UTF8, "application/json"));
                            }

							// A refused sign-in, such as a wrong password, is the result; its body
							// holds no token.
							if (!response.IsSuccessStatusCode)
								return response;

							// Reads the authenticationToken string from the JSON body of a
							// successful token response.
							string accessToken = ((JObject)JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync())).SelectToken("authenticationToken").Value<string>();
                            
                            App.UserManager.AccessToken = accessToken;
                            // The new token is kept both on App.UserManager and on the current
                            // user of the mobile service client.
                            App.DataContext.Client.CurrentUser.MobileServiceAuthenticationToken = App.UserManager.AccessToken;

                            // The old header is removed first, because Add on an existing header
                            // appends a second value instead of replacing it.
                            clonedRequest.Headers.Remove("X-ZUMO-AUTH");
                            clonedRequest.Headers.Add("X-ZUMO-AUTH", accessToken);

                            // try again
							response.Dispose();
							// The retry goes through the inner handler, not through this method,
							// so a second 401 is returned without prompting again.
							response = await base.SendAsync(clonedRequest, cancellationToken);
                        }
                    }
                }
				catch (InvalidOperationException)
				{
					// If an InvalidOperationException is thrown during the prompts or the retry,
					// whatever response is held at that point is returned and the progress event
					// is skipped.
					return response;

				}
            }

            // Raised with EventArgs.Empty, after both ordinary sends and successful retries.
            if (ProgressUpdated != null)
            {
                ProgressUpdated(this, EventArgs.Empty);
            }

			return response;
        }

        private async Task<HttpRequestMessage> CloneRequest(HttpRequestMessage request)
        {
            // The copy takes the method, the URI and the request headers. A body is copied only
            // when it has a Content-Type, and then it is re-encoded as a UTF-8 string.
            var result = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (var header in request.Headers)
            {
                result.Headers.Add(header.Key, header.Value);
            }

            if (request.Content != null && request.Content.Headers.ContentType != null)
            {
                var content = await request.Content.ReadAsStringAsync();
                // StringContent sets its own Content-Type from the media type and UTF-8, so that
                // header is skipped below. This stops it being added twice.
                var mediaType = request.Content.Headers.ContentType.MediaType;
                result.Content = new StringContent(content, Encoding.UTF8, mediaType);
                foreach (var header in request.Content.Headers)
                {
                    if (!header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Content.Headers.Add(header.Key, header.Value);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Carries a progress step and a total data count.
    /// </summary>
    public class ProgressEventArgs
    {
        public double Increment { get; set; }
        public int TotalData { get; set; }
    }

}
