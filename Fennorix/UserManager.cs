using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Fennorix
{
    /// <summary>
    /// The signed-in user: signs in for a token and reports this device to the back end.
    /// </summary>
    public class UserManager
    {
        public string Username { get; set; }
        public string AccessToken { get; set; }

        /// <summary>
        /// Gets a token for the user; throws with the back end's reason when it refuses.
        /// </summary>
        public async Task Signin(string username, string password)
        {
            var data = JsonConvert.SerializeObject(new { username = Constants.EnterprisePrefix + username, password });

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var response = await client.PostAsync(Constants.TokenAddress, new StringContent(data, Encoding.UTF8, "application/json"));
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception(string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body);

                AccessToken = JObject.Parse(body).Value<string>("authenticationToken");
                Username = username;

                // Kept with the settings, where Signin reconstitutes the session from on the next start.
                App.Settings.Current.Username = Username;
                App.Settings.Current.AccessToken = AccessToken;
                App.Settings.Save();
            }
        }

        /// <summary>
        /// Builds the device record and, while signed in, posts it. Never throws.
        /// </summary>
        public async Task Heartbeat()
        {
            try
            {
                App.FennorixDevice = new FennorixDevice
                {
                    Id = App.NativeHelper.GetDeviceId(),
                    Platform = Device.RuntimePlatform,
                    Version = App.NativeHelper.GetAppVersion(),
                    FennorixHardware = Device.Idiom.ToString()
                };
                App.Id = App.FennorixDevice.Id;

                if (!App.IsActiveSession || string.IsNullOrWhiteSpace(AccessToken))
                    return;

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-ZUMO-AUTH", AccessToken);
                    await client.PostAsync(Constants.ServiceAddress + "/api/heartbeat",
                        new StringContent(JsonConvert.SerializeObject(App.FennorixDevice), Encoding.UTF8, "application/json"));
                }
            }
            catch (Exception e)
            {
                App.Logger.Verbose("Heartbeat failed: " + e.Message, "Heartbeat");
            }
        }
    }
}
