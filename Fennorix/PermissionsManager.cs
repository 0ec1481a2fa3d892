/*
 * Asks the data context for a control message under a permission key and treats any match as a
 * revocation. IsRevoked gives a yes or no and can alert the user, while GetRevocation also returns
 * the text that follows the key.
 */
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace Fennorix
{
    /// <summary>
    /// Permissions the administrator revokes with enabled "restrict_x [param]" control messages.
    /// </summary>
    public class PermissionsManager
    {
        public async Task<bool> IsRevoked(string key, bool showAlert = false, string alertMessage = "")
        {
            var revoked = await App.DataContext.GetControlMessage(key) != null;

            // The alert is awaited, so the caller resumes only after the user dismisses it.
            if (revoked && showAlert)
            {
                await UserDialogs.Instance.AlertAsync(new AlertConfig
                {
                    Title = "Disabled",
                    Message = alertMessage,
                    OkText = "OK"
                });
            }

            return revoked;
        }

        public async Task<Revocation> GetRevocation(string key)
        {
            var message = await App.DataContext.GetControlMessage(key);
            if (message == null)
                return null;

            // Param drops the first key.Length characters and trims, so key "restrict_x" with
            // content "restrict_x 5" gives "5".
            return new Revocation { Key = key, Param = message.Content.Substring(key.Length).Trim() };
        }
    }

    /// <summary>
    /// A revoked permission; Param is the text after the command.
    /// </summary>
    public class Revocation
    {
        public string Key { get; set; }
        public string Param { get; set; }
    }
}
