/*
 * Sends diagnostic lines to App.LoggingServices on background tasks, so callers never wait for
 * delivery. Error reports the innermost exception's message and stack trace, tagged with the user
 * name and the calling member. Verbose sends messages prefixed with the member name, subject to a
 * setting.
 */
using System;
using System.Threading.Tasks;

using System.Runtime.CompilerServices;
namespace Fennorix
{
    public class Logger
    {
        public static string LocalLogCache { get; set; }
        public void Error(Exception e, [CallerMemberName] string member = "")
        {
            Task.Run(() =>
            {
                // Walks down to the innermost exception, so an exception wrapped by other code
                // reports its root cause.
                while (e.InnerException != null)
                    e = e.InnerException;
                App.LoggingServices.Send("error - " + App.UserManager.Username + " - " + member + " - " + e.Message);
                App.LoggingServices.Send("error - " + App.UserManager.Username + " - " + member + " - " + e.StackTrace);
            });
        }
        /// <summary>
        /// Sends only when the EnableLogStream setting is on, or when ignoreLoggingSetting is set. No
        /// such setting is seeded.
        /// </summary>
        public void Verbose(string message, [CallerMemberName] string member = "",bool ignoreLoggingSetting = false)
        {
            if (!ignoreLoggingSetting && (App.Settings == null || !App.Settings.IsEnabled("EnableLogStream")))
                return;
            Task.Run(() =>
            {
                App.LoggingServices.Send(member + " - " + message);
            });
        }

        
    }

}
