/*
 * Test helpers that start the app under a PhoneHost in a new temporary data folder, with its
 * static events and session flags cleared, and drive its pages through the host's user side. Start
 * must run before any other helper, since each one reads the static Host it sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Fennorix.Host;
using Xamarin.Forms;
using Xunit;

namespace Fennorix.Tests
{
    /// <summary>
    /// Tests share the static Phone.Host, so this collection keeps them from running in parallel.
    /// </summary>
    [CollectionDefinition("app", DisableParallelization = true)]
    public class AppCollection
    {
    }

    /// <summary>
    /// The phone host shared by every test; each test starts a fresh app in a data folder of its own.
    /// </summary>
    public static class Phone
    {
        public static PhoneHost Host;
        public static UserSide User => Host.User;

        public static App Start(string endpoint = "http://127.0.0.1:9", Action<string> prepare = null)
        {
            Constants.Endpoint = endpoint;
            Constants.IPLocationAddress = Constants.ServiceAddress + "/iplocation";
            Constants.SyncInterval = 3600;
            Constants.HeartbeatInterval = 3600;
            Constants.MessageCheckInterval = 3600;
            // A fresh process starts with no handlers on the app's static events and no session.
            foreach (var type in new[] { typeof(App), typeof(EventRaiser), typeof(QueryExtensionHandler) })
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(x => typeof(Delegate).IsAssignableFrom(x.FieldType)))
                    field.SetValue(null, null);
            App.IsActiveSession = App.IsSignedOut = false;
            App.EventListPage = null;
            // A new GUID folder per start means no files carry over from an earlier start unless
            // prepare copies them in.
            var folder = Path.Combine(Path.GetTempPath(), "fennorix-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // prepare runs after the folder exists and before Boot, so files it writes are there
            // when the host starts.
            prepare?.Invoke(folder);
            Host = PhoneHost.Boot(folder);
            User.Reset();
            return Host.StartApp();
        }

        /// <summary>Signs in as the demo account from the start and waits for the Menu.</summary>
        public static Pages.Menu DemoSignIn()
        {
            Start();
            User.WaitForPage<Pages.Slides.Signup>().Press("btnSignin");
            var signin = User.WaitForPage<Pages.Signin>();
            signin.Type("textEmail", "demo@demo.com");
            User.Answer("Demo Event");
            signin.Press("Sign in");
            // Reaching the Scan page counts as reaching the Menu. On a 30-second timeout the
            // message lists the top page, every dialog shown and the host's errors.
            if (!User.WaitFor(() => Host.TopPage() is Pages.Scan, 30))
                throw new Exception("Demo sign-in did not reach the Menu: " + Host.TopPage() + "\n" + string.Join("\n", User.Shown) + "\n" + string.Join("\n", Host.Errors));
            return (Pages.Menu)App.Menu;
        }

        /// <summary>
        /// The lookup goes through User.Run, like the other page helpers here.
        /// </summary>
        public static T Find<T>(this Page page, string name) where T : Element => User.Run(() => page.FindByName<T>(name));

        public static void Type(this Page page, string name, string text) => User.Run(() => page.FindByName<InputView>(name).Text = text);

        /// <summary>Presses the button with this name or text on the page.</summary>
        public static void Press(this Page page, string nameOrText) => User.Run(() =>
        {
            // A name match wins; otherwise the first button in the logical tree with this text is
            // used, and First throws if there is none.
            var button = page.FindByName<Button>(nameOrText) ?? Buttons(page).First(x => x.Text == nameOrText);
            ((IButtonController)button).SendPressed();
            // Pressed, clicked and released are raised in that order, as a real tap would raise
            // them.
            button.SendClicked();
            ((IButtonController)button).SendReleased();
        });

        /// <summary>
        /// Depth-first over LogicalChildren, so buttons nested in layouts are found too.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Button> Buttons(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(x => (x is Button b ? new[] { b } : new Button[0]).Concat(Buttons(x)));

        /// <summary>Polls from the test thread, for checks that wait on the app themselves.</summary>
        public static bool Eventually(Func<bool> condition, int seconds = 15)
        {
            // Checks every 100 ms until the deadline, so 15 seconds allows about 150 checks; with
            // zero seconds the loop never runs and the result is false.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        public static Dialog WaitForDialog(string kind, int seconds = 15)
        {
            Dialog dialog = null;
            // The closure keeps the last dialog of this kind so it can be returned once the wait
            // succeeds.
            Assert.True(User.WaitFor(() => (dialog = User.LastShown(kind)) != null, seconds), "no " + kind + " shown");
            return dialog;
        }
    }
}
