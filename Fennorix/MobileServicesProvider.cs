using System.IO;
using System.Threading.Tasks;
using Fennorix.Model.DataObjects;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

[assembly: Dependency(typeof(Fennorix.MobileServicesProvider))]
namespace Fennorix
{
    /// <summary>
    /// Builds the sync client and its local SQLite store at App.DbPath, and hands them to the
    /// DataContext.
    /// </summary>
    public class MobileServicesProvider : IMobileServices
    {
        MobileServiceSQLiteStore store;

        /// <summary>
        /// A fresh local store, unless the session is being reconstituted from the last one.
        /// </summary>
        public void Init(bool reconstitute = false)
        {
            store?.Dispose();
            if (!reconstitute && File.Exists(App.DbPath))
                File.Delete(App.DbPath);

            var client = new MobileServiceClient(Constants.ServiceAddress, new QueryExtensionHandler());
            store = new MobileServiceSQLiteStore(App.DbPath);
            store.DefineTable<Attendee>();
            store.DefineTable<Tally>();
            store.DefineTable<Message>();
            store.DefineTable("Mapping", new JObject { { "id", "" }, { "Label", "" }, { "Start", 0 }, { "End", 0 } });

            Task.Run(() => client.SyncContext.InitializeAsync(store, new SyncHandler())).Wait();

            App.DataContext.Init(client, client.GetSyncTable<Attendee>(), client.GetSyncTable<Tally>(), client.GetSyncTable<Message>());
        }

        /// <summary>
        /// Ends the client's session and drops the local store.
        /// </summary>
        public void Signout()
        {
            App.DataContext.Client?.Logout();
            store?.Dispose();
            store = null;
            if (File.Exists(App.DbPath))
                File.Delete(App.DbPath);
        }
    }
}
