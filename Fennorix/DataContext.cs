/*
 * Wraps the app's local offline store of attendees, tallies and messages for one event, plus the
 * HTTP calls that fetch event data. Init hands in the client and the three sync tables. The search
 * methods then build SQL text against the local Attendee table, and several of them pass it to
 * ApplyTagFilter, which appends the tag clause, ordering and row limit before running it. SyncData
 * pushes pending changes, pulls the current event's rows, refreshes the event's tag list and saves
 * the event to a file. CurrentEvent must be set through SetCurrentEvent or LoadEvent before
 * tag-filtered searches, tally changes or sync run, because those read its Id and TagsList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices;
using Fennorix.Model.DataObjects;
using Newtonsoft.Json;
using System.IO;

namespace Fennorix
{
    /// <summary>
    /// Holds the sync tables and the event state shared by every query, sync and tag method, so one
    /// instance carries the whole session.
    /// </summary>
    public class DataContext
    {
        /// <summary>
        /// Local sync table of attendee rows; every raw SQL query here reads its Attendee table
        /// through the store instead.
        /// </summary>
        IMobileServiceSyncTable<Attendee> attendeeTable;
        /// <summary>
        /// Local table of tally rows, one row per header, add or remove action.
        /// </summary>
        IMobileServiceSyncTable<Tally> tallyTable;
        /// <summary>
        /// Local table of messages pulled for this event, user, client and device.
        /// </summary>
        IMobileServiceSyncTable<Message> messageTable;

        /// <summary>
        /// Set by Init or the Client setter, and used for every store query, sync push and login.
        /// </summary>
        IMobileServiceClient client;

        /// <summary>
        /// Last Stats built by GetStats; the catch block there copies Total and TotalAdmitted from
        /// it.
        /// </summary>
        Stats stats;

        /// <summary>
        /// Set by Init and again after each pull that succeeds; a failed sync leaves it unchanged.
        /// </summary>
        public DateTime LastSyncTime;

        public IMobileServiceClient Client
        {
            get { return client; }
            set { client = value; }
        }

        /// <summary>
        /// The event all queries, pulls and tag lists refer to; SetCurrentEvent or LoadEvent set
        /// it.
        /// </summary>
        public Event CurrentEvent;

        /// <summary>
        /// When true, ApplyTagFilter and GetStats also let through attendees with no tags.
        /// </summary>
        public bool ShowUntagged = true;

        /// <summary>
        /// Guard read and set by SyncData so that a second call returns at once while a sync is
        /// running; the finally block clears it.
        /// </summary>
        public bool IsSyncing;

        /// <summary>
        /// Starts at 1 and is only changed by SetCurrentEvent when the event holds more data than
        /// one download increment.
        /// </summary>
        public double DownloadIncrement = 1;

        /// <summary>
        /// Column list shared by every attendee SELECT; the id column is aliased to Id so
        /// ExecuteSql can fill the Attendee property.
        /// </summary>
        string fieldsToSelect = "id as Id, EventId, Email, Image, FirstName, OtherNames, LastName, PlusOnes, AdmittedPlusOnes, " +
            "AdditionalInfo, Barcode, History, Admitted, Discharged, BlockedDate, BlockedReason, Tags, ValidFrom, ValidTo, IsGroup";

        public DataContext()
        {
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, for example
        /// O'Brien becomes O''Brien. Percent and underscore are left as they are, so inside LIKE
        /// patterns they still act as wildcards. Null comes back as null, which string
        /// concatenation then adds as nothing.
        /// </summary>
        static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Must run before any other member that touches the client or tables, since those fields
        /// are only assigned here or through Client.
        /// </summary>
        public void Init(IMobileServiceClient client, IMobileServiceSyncTable<Attendee> attendeeTable, IMobileServiceSyncTable<Tally> tallyTable, IMobileServiceSyncTable<Message> messageTable)
        {
            App.Logger.Verbose("Initializing DataContext", "Init");
            this.client = client;
            this.attendeeTable = attendeeTable;
            this.tallyTable = tallyTable;
            this.messageTable = messageTable;
            this.LastSyncTime = DateTime.Now;
        }

        /// <summary>
        /// Logs the client out, then empties the three local tables. Passing true purges even when
        /// operations are pending, which discards them.
        /// </summary>
        public async Task PurgeLocalData()
        {
            client.Logout();
            await attendeeTable.PurgeAsync(true);
            await tallyTable.PurgeAsync(true);
            await messageTable.PurgeAsync(true);
        }

        /// <summary>
        /// Each barcode mapping also tries a sub-barcode of End characters starting at Start. This
        /// applies only when the scan is at least Start plus End long, so with Start 2 and End 6 the
        /// scan must be at least 8 characters long. Any of the candidates may match. Only the first
        /// matching row is returned, or null.
        /// </summary>
        public async Task<Attendee> GetAttendeeByBarcode(string barcode)
        {
            // Replaced by the query result below; the starting empty list is never returned.
            List<Attendee> attendees = new List<Attendee>();

            var adjustedBarcodes = new List<String>();

            var mappings = await MappingManager.GetMappings();
            foreach (Mapping m in mappings)
            {
                // Example: scan "AB12345678" (length 10) with Start 2 and End 6 passes because 10
                // is at least 8, and Substring(2, 6) gives "123456". Mappings that would read past
                // the end are skipped rather than throwing.
                if (barcode.Length >= m.Start + m.End)
                {
                    adjustedBarcodes.Add(barcode.Substring(m.Start, m.End));
                }
            }

            var barcodeString = string.Empty;
            if (adjustedBarcodes.Count > 0)
            {
                foreach (var b in adjustedBarcodes)
                {
                    // Each candidate adds one OR clause, so the example above ends as Barcode =
                    // 'AB12345678' OR Barcode = '123456' inside the parentheses.
                    barcodeString = barcodeString + " OR Barcode = '" + EscapeSql(b) + "'";
                }
            }

            // The extra barcode candidates are ORed inside parentheses, so the tag filter applies to
            // each of them.
            var query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE Barcode IS NOT NULL AND (Barcode = '" + EscapeSql(barcode) + "'";

            if (!(String.IsNullOrWhiteSpace(barcodeString)))
            {
                query = query + barcodeString;
            }
            query = query + ")";

            // With ScanFilter on, the trailing AND lets ApplyTagFilter append its tag clause and
            // also its ORDER BY and LIMIT; without it the query has no ordering, so which row
            // comes first is up to the store.
            if (App.Settings.IsEnabled("ScanFilter"))
            {
                 attendees  = await ApplyTagFilter(query + " AND ");
            }
            else
            {
                attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);
            }

            // return first if there are multiple results, should not happen but just in case.
            return attendees.FirstOrDefault();
        }

        /// <summary>
        /// Exact match on Id with no tag filter or barcode condition, so blocked, admitted or
        /// untagged attendees are all found.
        /// </summary>
        public async Task<Attendee> GetAttendeeById(string id)
        {
            List<Attendee> attendees = new List<Attendee>();

            var query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE Id = '" + EscapeSql(id) + "'";

            attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);

            // return first if there are multiple results, should not happen but just in case.
            return attendees.FirstOrDefault();
        }

        /// <summary>
        /// Picks one attendee who is neither admitted nor blocked. There is no ORDER BY, so which
        /// row LIMIT 1 returns is up to the store.
        /// </summary>
        public async Task<Attendee> GetSimulationAttendeeTarget()
        {
            var attendees = new List<Attendee>();

            var query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE Admitted IS NULL AND BlockedDate IS NULL LIMIT 1";

            attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);

            return attendees.FirstOrDefault();

        }

        /// <summary>
        /// Prefix match: a partial scan such as "AB1" matches every barcode starting with it, and
        /// an empty string matches every attendee with a barcode.
        /// </summary>
        public async Task<List<Attendee>> SearchForBarcode(string barcode)
        {
            List<Attendee> attendees = new List<Attendee>();

            var query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE Barcode IS NOT NULL AND Barcode LIKE '" + EscapeSql(barcode) + "%'";

            if (App.Settings.IsEnabled("ScanFilter"))
            {
                attendees = await ApplyTagFilter(query + " AND ");
            }
            else
            {
                attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);
            }

            return attendees.ToList();
        }

        /// <summary>
        /// Writes each tag's name, selection and tagging-mode flag as a JSON array to the tag list
        /// file, replacing what was there. Throws if CurrentEvent or its TagsList is null.
        /// </summary>
        public void SaveFilters()
        {
            var tagListToSave = new List<TagToSave>();
            // go through each event and add tags list to list 
            foreach (var tag in App.DataContext.CurrentEvent.TagsList)
            {
                tagListToSave.Add(new TagToSave()
                {
                    Name = tag.Name,
                    IsSelected = tag.IsSelected,
                    IsUsedInTaggingMode = tag.IsUsedInTaggingMode,
                });
            }

            // save to file
            App.FileServices.SaveText(Constants.TagListDataPath, JsonConvert.SerializeObject(tagListToSave));
        }

        /// <summary>
        /// Shape of one entry in the saved tag list file; only these three values are persisted per
        /// tag.
        /// </summary>
        public class TagToSave
        {
            public string Name { get; set; }
            public bool IsSelected { get; set; }
            public bool IsUsedInTaggingMode { get; set; }
        }

        /// <summary>
        /// The name search is case-insensitive and uses prefix matching. Two words are tried in
        /// every pairing of first, last and other names. Three words are tried as first and last,
        /// either way round, or with the middle word as the other name. Four or more words return
        /// nothing.
        /// </summary>
        public async Task<List<Attendee>> SearchForBarcodeByName(string name)
        {
            var query = string.Empty;

            // Splits on single spaces after trimming and lowering, so "Ann  Lee" with two spaces
            // gives three entries, one empty. An empty entry builds LIKE '%', which matches any
            // non-null value.
            var names = EscapeSql(name.Trim().ToLower()).Split(' ');

            query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE (";

            // One word: any of the three name columns may start with it, for example "ann" finds
            // FirstName Anna or LastName Annand.
            if (names.Length == 1)
            {
                query = query + " LOWER(FirstName) LIKE '" + names[0] + "%' OR";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%' OR";
                query = query + " LOWER(OtherNames) LIKE '" + names[0] + "%'";
            }
            if (names.Length == 2)
            {
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%') OR";

                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(LastName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%') OR";

                query = query + " (LOWER(OtherNames) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(FirstName) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(OtherNames) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[1] + "%')";
            }
            // With "mary jane smith": first Mary and last Smith, first Smith and last Mary, Mary,
            // Jane and Smith as first, other and last, or Mary, Jane and Smith as last, other and
            // first.
            if (names.Length == 3)
            {
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[2] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[2] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[2] + "%') OR";
                query = query + " (LOWER(LastName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(FirstName) LIKE '" + names[2] + "%')";
            }

            // The condition closes the name parentheses so the barcode requirement applies to
            // every name pairing.
            query = query + ") AND Barcode IS NOT NULL";

            // ignore scans with four names, as SearchGuestlist does.
            if (names.Length > 3)
            {
                return new List<Attendee>();
            }

            List<Attendee> attendees = new List<Attendee>();

            if (App.Settings.IsEnabled("ScanFilter"))
            {
                attendees = await ApplyTagFilter(query + " AND ");
            }
            else
            {
                attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);
            }

            return attendees.ToList();
        }

        /// <summary>
        /// A header row gives a tally its name; GetTallies only reports names that have one.
        /// </summary>
        public async Task CreateTally(string name)
        {
            var headerTally = new Tally()
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Status = "header",
                EventId = App.DataContext.CurrentEvent.Id
            };

            await tallyTable.InsertAsync(headerTally);
        }

        /// <summary>
        /// Each add inserts a new row with a fresh Guid instead of updating a counter, so totals
        /// come from counting rows.
        /// </summary>
        public async Task AddTally(string name)
        {
            Tally t = new Tally() { Id = Guid.NewGuid().ToString(), Name = name, Status = "added", EventId = App.DataContext.CurrentEvent.Id };
            await tallyTable.InsertAsync(t);
        }

        /// <summary>
        /// Removal is recorded as another new row with status "removed"; no earlier row is deleted.
        /// </summary>
        public async Task RemoveTally(string name)
        {
            Tally t = new Tally() { Id = Guid.NewGuid().ToString(), Name = name, Status = "removed", EventId = App.DataContext.CurrentEvent.Id };
            await tallyTable.InsertAsync(t);
        }

        public async Task<List<Tally>> GetTallies()
        {
            // Reads every local tally row and groups them by full name before any truncation.
            var tallyItems = await tallyTable.ToListAsync();

            // Example: a name with one header, three added and one removed rows gives Total 2.
            // Names over 25 characters are cut to 25 plus "...", and the list is ordered by that
            // shortened name.
            var headers = tallyItems.GroupBy(a => a.Name).Where(tallyGroup => tallyGroup.Any(x => x.Status == "header")).Select(tallyGroup => new Tally()
            {
                Name = tallyGroup.Key.Length > 25 ? tallyGroup.Key.Substring(0, 25) + "..." : tallyGroup.Key,
                Total = tallyGroup.Count(x => x.Status == "added") - tallyGroup.Count(x => x.Status == "removed")
            }).OrderBy(x => x.Name).ToList();
            return headers;
        }

        /// <summary>
        /// Builds a WHERE prefix from the state flag and settings, each part ending in AND, and
        /// lets ApplyTagFilter finish it. Returns null instead of throwing on any failure, so
        /// callers must check for null.
        /// </summary>
        public async Task<List<Attendee>> GetAttendees(SearchFlags searchFlags = SearchFlags.All)
        {
            try
            {
                var query = string.Empty;

                if (!App.Settings.IsEnabled("SearchLastName"))
                {
                    query = "SELECT " + fieldsToSelect +
                         " FROM Attendee WHERE";
                }
                else
                {
                    query = "SELECT " + fieldsToSelect +
                        " FROM Attendee WHERE";
                }

                // All adds no state condition, so admitted, outstanding and departed attendees are
                // all included.
                if (searchFlags == SearchFlags.Admitted)
                {
                    query += " Admitted IS NOT NULL AND";
                }
                else if (searchFlags == SearchFlags.Outstanding)
                {
                    query += " Admitted IS NULL AND";
                }
                else if (searchFlags == SearchFlags.Left)
                {
                    query += " Discharged IS NOT NULL AND";
                }

                // Keeps only attendees without a barcode.
                if (App.Settings.IsEnabled("HideAllAttendees"))
                {
                    // only search by search by list
                    query += " (Barcode IS NULL) AND";
                }

                return await ApplyTagFilter(query);

            }
            catch (MobileServiceInvalidOperationException)
            {
                // this probably means there is no Attendee table yet.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects the query to end in WHERE or AND. Each selected tag adds a LIKE '%name,%' test,
        /// so a tag matches only where its name is directly followed by a comma in the Tags column.
        /// With tags "vip" and "staff" selected this gives (Tags LIKE '%vip,%' OR Tags LIKE
        /// '%staff,%' …). The Tags value ", " is treated as untagged, like null.
        /// </summary>
        private Task<List<Attendee>> ApplyTagFilter(string query)
        {
            var modifiedQuery = query + " (Tags";

            var counter = 0;
            foreach (var tag in App.DataContext.CurrentEvent.TagsList.Where(x => x.IsSelected))
            {
                counter++;
                modifiedQuery = modifiedQuery + " LIKE '%" + EscapeSql(tag.Name.Trim()) + ",%'";
                // Recounts the selected tags each pass so that OR is only written between tests,
                // not after the last one.
                if (counter < App.DataContext.CurrentEvent.TagsList.Where(x => x.IsSelected).Count())
                {
                    modifiedQuery = modifiedQuery + " OR Tags";
                }
            }

            // When on, untagged rows join the OR list; when off, a not-null test is ANDed onto the
            // tag tests.
            if (ShowUntagged)
            {
                modifiedQuery = modifiedQuery + " OR Tags IS NULL OR Tags = ', '";
            }
            else
            {
                modifiedQuery = modifiedQuery + " AND Tags IS NOT NULL";
            }

            modifiedQuery = modifiedQuery + ")";

            // as te entire guestlist is local we shouldnt need to limit to firstname,lastname
            if (App.Settings.IsEnabled("SearchByAllNames"))
            {
                modifiedQuery = modifiedQuery + " ORDER BY FirstName, LastName LIMIT " + Constants.MaxGuestListSize;
            }
            else
            {
                // Without SearchByAllNames, the SearchLastName setting switches the sort to last
                // name first.
                if (!App.Settings.IsEnabled("SearchLastName"))
                {
                    modifiedQuery = modifiedQuery + " ORDER BY FirstName, LastName LIMIT " + Constants.MaxGuestListSize;
                }
                else
                {
                    modifiedQuery = modifiedQuery + " ORDER BY LastName, FirstName LIMIT " + Constants.MaxGuestListSize;
                }
            }

            return client.SyncContext.Store.ExecuteSql<Attendee>(modifiedQuery);
        }

        // Inserts a new attendee using the Mobile Services client.
        public Task AddAttendee(Attendee attendee)
        {
            return attendeeTable.InsertAsync(attendee);
        }

        /// <summary>
        /// Writes the changed attendee to the local table; it reaches the server on the next push
        /// in SyncData.
        /// </summary>
        public Task UpdateAttendee(Attendee attendee)
        {
            return attendeeTable.UpdateAsync(attendee);
        }

        /// <summary>
        /// Takes up to number attendees with no Admitted time, stamps Admitted and FirstAdmitted
        /// with the current time, and updates them one by one. Fewer are changed if fewer are
        /// outstanding; zero changes none.
        /// </summary>
        public async Task CheckinAttendees(int number)
        {
            // find all attendees that have not been admitted.
            var attendees = await attendeeTable.Where(x => x.Admitted == null).Take(number).ToListAsync();

            // for each admit them but updating their admit time.
            foreach (var attendee in attendees)
            {
                // update admit time
                attendee.Admitted = DateTime.Now;
                attendee.FirstAdmitted = DateTime.Now;

                // update attendee in database
                await attendeeTable.UpdateAsync(attendee);
            }
        }

        /// <summary>
        /// Counts unblocked attendee rows only, without plus-ones, unlike the Total from GetStats.
        /// </summary>
        public async Task<int> GetAttendeesCountAsync()
        {
            return await client.SyncContext.Store.Count("SELECT COUNT(Id) as count FROM Attendee WHERE BlockedDate IS NULL", "Attendee");
        }

        /// <summary>
        /// Clears Admitted on up to number admitted attendees; FirstAdmitted is left untouched, so
        /// the first admission time survives a checkout.
        /// </summary>
        public async Task CheckoutAttendees(int number)
        {
            // find all attendees that have been admitted.
            var attendees = await attendeeTable.Where(x => x.Admitted != null).Take(number).ToListAsync();

            // for each clear their admit time.
            foreach (var attendee in attendees)
            {
                // clear admit time
                attendee.Admitted = null;

                // update attendee in database
                await attendeeTable.UpdateAsync(attendee);
            }
        }

        /// <summary>
        /// Example with no tag: ten unblocked attendees with four plus-ones, three admitted with
        /// two admitted plus-ones, and five added and one removed tallies give Total 18 and
        /// TotalAdmitted 9. Any exception returns a fallback Stats instead of throwing.
        /// </summary>
        public async Task<Stats> GetStats(string tag = "", bool includeShowUntaggedInQuery = true)
        {
            try
            {
                stats = new Stats();

                // count attendees
                var sql = "SELECT (COUNT(Id) + SUM(PlusOnes)) as count FROM Attendee WHERE BlockedDate IS NULL";
                var sqlAdmitted = "SELECT COUNT(Id) as count FROM Attendee WHERE Admitted IS NOT NULL AND BlockedDate IS NULL";
                var sqlDischarged = "SELECT COUNT(Id) as count FROM Attendee WHERE Discharged IS NOT NULL";
                var sqlPlusOnes = "SELECT SUM(AdmittedPlusOnes) as count FROM Attendee WHERE BlockedDate IS NULL";

                var sqlAddedTallies = "SELECT COUNT(*) as count FROM Tallies WHERE Status = 'added' ";
                var sqlRemovedTallies = "SELECT COUNT(*) as count FROM Tallies WHERE Status = 'removed' ";

                if (!String.IsNullOrWhiteSpace(tag))
                {
                    // Each tag clause opens a parenthesis so an optional untagged test can join it
                    // by OR before it is closed.
                    sql = sql + " AND (Tags LIKE '%" + EscapeSql(tag) + ",%'";
                    sqlAdmitted = sqlAdmitted + " AND (Tags LIKE '%" + EscapeSql(tag) + ",%'";
                    sqlDischarged = sqlDischarged + " AND (Tags LIKE '%" + EscapeSql(tag) + ",%'";
                    sqlPlusOnes = sqlPlusOnes + " AND (Tags LIKE '%" + EscapeSql(tag) + ",%'";

                    // The untagged clause is only added when both ShowUntagged and the caller's
                    // flag are true, inside the tag's parentheses so the state filters still apply.
                    if (ShowUntagged & includeShowUntaggedInQuery)
                    {
                        sql = sql + " OR Tags IS NULL";
                        sqlAdmitted = sqlAdmitted + " OR Tags IS NULL";
                        sqlDischarged = sqlDischarged + " OR Tags IS NULL";
                        sqlPlusOnes = sqlPlusOnes + " OR Tags IS NULL";
                    }
                    sql = sql + ")";
                    sqlAdmitted = sqlAdmitted + ")";
                    sqlDischarged = sqlDischarged + ")";
                    sqlPlusOnes = sqlPlusOnes + ")";
                }

                var total = await client.SyncContext.Store.Count(sql, "Attendee");
                var admitted = await client.SyncContext.Store.Count(sqlAdmitted, "Attendee");
                var discharged = await client.SyncContext.Store.Count(sqlDischarged, "Attendee");
                var plusOnes = await client.SyncContext.Store.Count(sqlPlusOnes, "Attendee");

                var addedTallies = 0;
                var subtractedTallies = 0;
                // Tallies carry no tags, so they are counted only when no tag is asked for; with a
                // tag the tally adjustment is zero.
                if (String.IsNullOrWhiteSpace(tag))
                {
                    addedTallies = await client.SyncContext.Store.Count(sqlAddedTallies, "Tallies");
                    subtractedTallies = await client.SyncContext.Store.Count(sqlRemovedTallies, "Tallies");
                }

                // work out totals
                var tallies = addedTallies - subtractedTallies;

                // Tallies are added to both totals but not to TotalDischarged.
                stats = new Stats()
                {
                    Total = total + tallies,
                    TotalAdmitted = admitted + plusOnes + tallies,
                    TotalDischarged = discharged
                };

                return stats;
            }
            catch
            {
                // Falls back to the counts already held in stats, without TotalDischarged.
                if (stats != null)
                {
                    return new Stats() { Total = stats.Total, TotalAdmitted = stats.TotalAdmitted };
                }
                return new Stats();
            }
        }

        /// <summary>
        /// Reports how many local changes wait to be pushed. Returns 0 for one fixed username and
        /// when no client or sync context exists. Convert.ToInt32 throws if the count exceeds the
        /// int range.
        /// </summary>
        public int GetSyncsPending()
        {
            // block pending syncs to demo account.
            if (App.UserManager != null && App.UserManager.Username == "demo@demo.com")
            {
                return 0;
            }

            if (client == null || client.SyncContext == null)
            {
                return 0;
            }

            return Convert.ToInt32(client.SyncContext.PendingOperations);
        }

        /// <summary>
        /// Builds the current user from the stored username and access token; it throws if the
        /// client or UserManager is null.
        /// </summary>
        public void Login()
        {
            App.Logger.Verbose("Logging into Mobile Services as " + App.UserManager.Username, "Login");
            // Set the current user to identify the user to Azure App Service and let 
            // the app store user credentials securely.
            client.CurrentUser = new MobileServiceUser(App.UserManager.Username) { MobileServiceAuthenticationToken = App.UserManager.AccessToken };
        }

        public async Task SyncData()
        {
            // Only one sync runs at a time; an overlapping call returns at once without waiting
            // for the running one.
            if (IsSyncing)
            {
                App.Logger.Verbose("Already syncing...", "SyncData");
                return;
            }

            IsSyncing = true;

            App.Logger.Verbose("Syncing...", "SyncData");

            try
            {
                // push pending changes 
                if (client.SyncContext.PendingOperations > 0)
                {
                    App.Logger.Verbose("Pending operations: " + client.SyncContext.PendingOperations, "SyncData");

                    // first we need to push through any updates we have pending
                    App.Logger.Verbose("Pushing...", "SyncData");
                    // outstanding updates
                    await client.SyncContext.PushAsync();
                }

                // this sets our pull watermark, so we can always sync from the last pulltime up to now, 
                // in order to get downloaded only the modified records, and not the whole dataBase

                // query ID is used for incremental sync
                var queryID = "fennorix_" + CurrentEvent.Id;
                // The same query ID is used for the tally, message and attendee pulls; it includes
                // the event Id, so each event keeps its own incremental pull state.
                App.Logger.Verbose("Pulling...(" + queryID + ")", "SyncData");

                // Only the current event's tallies and attendees are pulled; messages use their
                // own filter in GetMessages.
                await tallyTable.PullAsync(queryID, tallyTable.Where(x => x.EventId == CurrentEvent.Id));

                await GetMessages(queryID);

                await attendeeTable.PullAsync(queryID, attendeeTable.Where(x => x.EventId == CurrentEvent.Id));

                var eventValue = App.DataContext.CurrentEvent;
                // Tags come from the server by HTTP, and GetEventTags falls back to the current
                // tags if that call fails.
                eventValue.PotentialTags = await GetEventTags();
                eventValue = null;

                // Saves the event again so the fresh PotentialTags survive a restart through
                // LoadEvent.
                SaveEvent(CurrentEvent);

                App.Logger.Verbose("Pulling complete...", "SyncData");

                this.LastSyncTime = DateTime.Now;

                // refresh pending
                await client.SyncContext.RefreshPendingOperations();

                // rebuild tag list
                RebuildTagList();

                EventRaiser.RaiseDownloadCompleted();

                queryID = null;
            }
            catch (MobileServicePreconditionFailedException et)
            {
                // A precondition failure is only logged, and IsSyncing is still cleared in the
                // finally block.
                App.Logger.Verbose("Sync Precondition Failed: " + et.Message, "SyncData");
            }
            catch (Exception e)
            {
                if (e != null && !string.IsNullOrWhiteSpace(e.Message))
                {
                    App.Logger.Verbose("Sync Failed: " + e.Message, "SyncData");
                }

                // Outside an active session the error is rethrown as a new exception, so the push
                // details and error log below are skipped.
                if (!App.IsActiveSession)
                    throw new Exception("Couldn't download attendees, please check your connection");

                // Simple error/conflict handling.
                if (e is MobileServicePushFailedException)
                {
                    // For a failed push, each rejected item and the server's raw response are
                    // logged for diagnosis.
                    MobileServicePushFailedException pushfail = e as MobileServicePushFailedException;

                    if (pushfail.PushResult != null)
                    {
                        App.Logger.Verbose("Push result: " + pushfail.PushResult.Status.ToString(), "SyncData");
                    }

                    foreach (var error in pushfail.PushResult.Errors)
                    {
                        App.Logger.Verbose("Push RAW result: " + error.RawResult, "SyncData");
                        App.Logger.Verbose("Push RAW item: " + error.Item, "SyncData");
                    }
                }

                App.Logger.Error(e, "SyncData");
            }
            finally
            {
                // Runs on success, on every caught error and when the exception above is thrown,
                // so a failure never leaves the guard set.
                IsSyncing = false;
            }
        }

        /// <summary>
        /// Pulls messages for the current event aimed at all users, at this client or at the
        /// current user, and also messages targeted at this device's platform, software version or
        /// hardware. A blank username or device value is replaced by "NA", so it only matches
        /// messages whose target is literally "NA", not blank targets.
        /// </summary>
        public async Task GetMessages(string queryId)
        {
            await messageTable.PullAsync(queryId, messageTable
                         .Where(x => (x.TargetEvent == CurrentEvent.Id.ToString() && (x.TargetUser == "" || x.TargetUser == null) && x.TargetClient == App.Id)
                         || (x.TargetEvent == CurrentEvent.Id.ToString() && (x.TargetUser == "" || x.TargetUser == null))
                         || (x.TargetEvent == CurrentEvent.Id.ToString() && x.TargetUser == (String.IsNullOrWhiteSpace(App.UserManager.Username) ? "NA" : App.UserManager.Username))
                         || x.TargetPlatform == (App.FennorixDevice == null || string.IsNullOrWhiteSpace(App.FennorixDevice.Platform) ? "NA" : App.FennorixDevice.Platform)
                         || x.TargetSoftwareVersion == (App.FennorixDevice == null || string.IsNullOrWhiteSpace(App.FennorixDevice.Version) ? "NA" : App.FennorixDevice.Version)
                         || x.TargetFennorixHardware == (App.FennorixDevice == null || string.IsNullOrWhiteSpace(App.FennorixDevice.FennorixHardware) ? "NA" : App.FennorixDevice.FennorixHardware)));
        }

        /// <summary>
        /// Returns every locally stored message, newest CreatedDate first.
        /// </summary>
        public async Task<List<Message>> GetMessages()
        {
            return await messageTable.OrderByDescending(x => x.CreatedDate).ToListAsync();
        }

        /// <summary>
        /// Writes the message back to the local table.
        /// </summary>
        public void UpdateMessage(Message message)
        {
            messageTable.UpdateAsync(message);
        }

        /// <summary>
        /// On any failure this logs the error and returns the event's current tags. The
        /// surrounding quotes and backslashes of the JSON string response are trimmed off.
        /// </summary>
        public async Task<string> GetEventTags()
        {
            // Stays empty until the HTTP call returns; on failure the catch returns the event's
            // current tags instead.
            var potentialTags = string.Empty;

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The access token goes in the X-ZUMO-AUTH header to authenticate the request.
                    httpClient.DefaultRequestHeaders.Add("X-ZUMO-AUTH", App.UserManager.AccessToken);

                    // The request goes to EventAddress followed by a slash and the current event's
                    // Id.
                    var path = string.Format("{0}/{1}", Constants.EventAddress, App.DataContext.CurrentEvent.Id);

                    potentialTags = await httpClient.GetStringAsync(path);
                }
            }
            catch (Exception e)
            {
                App.Logger.Error(e, "GetEventTags");
                return App.DataContext.CurrentEvent.PotentialTags;
            }
            return potentialTags.Trim('"', '\\');
        }

        /// <summary>
        /// Looks for a control message whose content starts with content. Only the stored content
        /// is lowered, so callers must pass lower-case text.
        /// </summary>
        public async Task<Message> GetControlMessage(String content)
        {
            try
            {
                var messages = await messageTable.Where(x => x.Content.ToLower().StartsWith(content) && x.Type == "control").ToListAsync();

                // user
                var latestActiveMessage = messages.FirstOrDefault(x => x.TargetUser != null && x.TargetUser.ToLower() == App.UserManager.Username);

                // no user
                if (latestActiveMessage != null)
                {
                    // this is a userspecificmessage, therefore always show it (set to off)
                    if (latestActiveMessage.IsEnabled)
                        return latestActiveMessage;
                    else
                        return null;
                }

                // this is an event message
                latestActiveMessage = messages.FirstOrDefault(x => x.TargetEvent == App.DataContext.CurrentEvent.Id.ToString() && (x.TargetUser == null || x.TargetUser == ""));
                // Event-wide messages count only when they have no target user and are enabled;
                // any error is logged and yields null.
                if (latestActiveMessage != null && latestActiveMessage.IsEnabled)
                    return latestActiveMessage;
            }
            catch (Exception e)
            {
                App.Logger.Verbose("Error getting control message " + e.Message, "GetControlMessage");
            }

            return null;
        }

        /// <summary>
        /// Asks each of the three tables to stop its pull, so a running SyncData can be
        /// interrupted.
        /// </summary>
        public void CancelDownload()
        {
            attendeeTable.CancelPullAsync();
            tallyTable.CancelPullAsync();
            messageTable.CancelPullAsync();
        }

        public async Task<Boolean> ReachedLimit()
        {
            // Counts every attendee row, including blocked ones, unlike GetAttendeesCountAsync.
            var count = await client.SyncContext.Store.Count("SELECT COUNT(Id) as count FROM Attendee", "Attendee");

            // Example: with a trial limit of 100, exactly 100 rows already count as reached.
            if (count >= App.TrialLimit)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds TagsList from the comma-separated PotentialTags. On the first build every tag
        /// is selected and AddTagOnScanList gets a matching entry. Later builds keep the existing
        /// entries and their selections, add new names selected, and drop names no longer present.
        /// </summary>
        public void RebuildTagList()
        {
            App.Logger.Verbose("Rebuilding tags list", "RebuildTagList");

            var tagList = string.Empty;

            tagList = App.DataContext.CurrentEvent.PotentialTags;


            // No tag text from the server or file means both tag lists are reset to empty.
            if (tagList == null)
            {
                CurrentEvent.TagsList = new List<Tag>();
                // also add to tags on scan
                CurrentEvent.AddTagOnScanList = new List<Tag>();
                return;
            }
            else
            {
                // Example: "b, a,,a , " becomes a, b; RemoveEmptyEntries drops the empty entry,
                // trimming turns a lone space into an empty entry that the blank filter then
                // drops, and Distinct removes the repeated a.
                var potentialTags = tagList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(x => x.Trim()).Distinct().Where(x => !String.IsNullOrWhiteSpace(x)).OrderBy(x => x);

                var counter = 0;
                if (CurrentEvent.TagsList == null)
                {
                    CurrentEvent.TagsList = new List<Tag>();
                    // also add to tags on scan
                    CurrentEvent.AddTagOnScanList = new List<Tag>();

                    foreach (var tag in potentialTags)
                    {
                        // Index follows the sorted order of the first build, starting at 0.
                        CurrentEvent.TagsList.Add(new Tag() { Name = tag, IsSelected = true, Index = counter });
                        CurrentEvent.AddTagOnScanList.Add(new Tag() { Name = tag, IsSelected = true, IsUsedInTaggingMode = false, Index = counter });
                        counter++;
                    }
                    App.Logger.Verbose("Added " + CurrentEvent.TagsList.Count + " tags", "RebuildTagList");
                }
                else
                {
                    // handle added tags
                    var tagsToAdd = potentialTags.ToList().Except(CurrentEvent.TagsList.Select(x => x.Name));
                    // handle removed tags
                    var tagsToRemove = CurrentEvent.TagsList.Select(x => x.Name).ToList().Except(potentialTags);

                    if (tagsToAdd.Any())
                    {
                        App.Logger.Verbose(tagsToAdd.Count() + " new tags found", "RebuildTagList");

                        foreach (var tag in tagsToAdd)
                        {
                            // Tags added on a later build get no Index.
                            CurrentEvent.TagsList.Add(new Tag() { Name = tag, IsSelected = true, IsUsedInTaggingMode = false });
                        }
                    }

                    if (tagsToRemove.Any())
                    {
                        App.Logger.Verbose(tagsToRemove.Count() + " tags removed", "RebuildTagList");

                        foreach (var tag in tagsToRemove)
                        {
                            var item = CurrentEvent.TagsList.FirstOrDefault(x => x.Name == tag);

                            if (item != null)
                            {
                                CurrentEvent.TagsList.Remove(item);
                            }
                        }
                    }
                }
            }
            // order taglist alphabetically
            CurrentEvent.TagsList = CurrentEvent.TagsList.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Contains match, ignoring case, on AdditionalInfo with no tag filter or row limit. A
        /// blank criteria returns an empty list without running a query.
        /// </summary>
        public async Task<List<Attendee>> SearchAdditionalInfo(String criteria = "")
        {
            var attendees = new List<Attendee>();

            if (!string.IsNullOrWhiteSpace(criteria))
            {
                var query = "SELECT " + fieldsToSelect +
                       " FROM Attendee WHERE AdditionalInfo != '' AND LOWER(AdditionalInfo) LIKE '%" + EscapeSql(criteria.ToLower()) + "%'";

                // Here an empty barcode counts as no barcode as well as null.
                if (App.Settings.IsEnabled("HideAllAttendees"))
                {
                    // only search by search by list
                    query += " AND (Barcode IS NULL OR Barcode = '')";
                }

                attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);
            }
            return attendees;
        }

        /// <summary>
        /// Prefix match on Email, ignoring case, with no tag filter or row limit; blank criteria
        /// returns an empty list.
        /// </summary>
        public async Task<List<Attendee>> SearchEmail(String criteria = "")
        {
            var attendees = new List<Attendee>();

            if (!string.IsNullOrWhiteSpace(criteria))
            {
                var query = "SELECT " + fieldsToSelect +
                       " FROM Attendee WHERE Email != '' AND LOWER(Email) LIKE '" + EscapeSql(criteria.ToLower()) + "%'";

                if (App.Settings.IsEnabled("HideAllAttendees"))
                {
                    // only search by search by list
                    query += " AND (Barcode IS NULL OR Barcode = '')";
                }

                attendees = await client.SyncContext.Store.ExecuteSql<Attendee>(query);
            }
            return attendees;
        }

        /// <summary>
        /// Same name pairings as SearchForBarcodeByName, but no barcode is required and results
        /// always go through ApplyTagFilter, so they are sorted and limited.
        /// </summary>
        public async Task<List<Attendee>> SearchGuestlist(String criteria = "")
        {
            if (string.IsNullOrWhiteSpace(criteria))
            {
                return new List<Attendee>();
            }

            var query = string.Empty;

            var names = EscapeSql(criteria.Trim().ToLower()).Split(' ');

            query = "SELECT " + fieldsToSelect +
                " FROM Attendee WHERE (";

            if (names.Length == 1)
            {
                query = query + " LOWER(FirstName) LIKE '" + names[0] + "%' OR";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%' OR";
                query = query + " LOWER(OtherNames) LIKE '" + names[0] + "%'";
            }
            if (names.Length == 2)
            {
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%') OR";

                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(LastName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%') OR";

                query = query + " (LOWER(OtherNames) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(FirstName) LIKE '" + names[1] + "%') OR";
                query = query + " (LOWER(OtherNames) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[1] + "%')";
            }
            if (names.Length == 3)
            {
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[2] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[2] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[0] + "%') OR";
                query = query + " (LOWER(FirstName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(LastName) LIKE '" + names[2] + "%') OR";
                query = query + " (LOWER(LastName) LIKE '" + names[0] + "%' AND";
                query = query + " LOWER(OtherNames) LIKE '" + names[1] + "%' AND";
                query = query + " LOWER(FirstName) LIKE '" + names[2] + "%')";
            }

            // The trailing AND lets the optional barcode clause or ApplyTagFilter's tag clause
            // follow.
            query = query + ") AND";

            // ignore scans with four names which may return a fairly generic result set.
            if (names.Length > 3)
            {
                return new List<Attendee>();
            }

            // hide non barcodes
            if (App.Settings.IsEnabled("HideAllAttendees"))
            {
                // only search by search by list
                query = query + " (Barcode IS NULL) AND";
            }

            return await ApplyTagFilter(query);
        }

        /// <summary>
        /// Fetches the event's data size first; if that HTTP call throws, CurrentEvent stays as it
        /// was and nothing is saved.
        /// </summary>
        public async Task SetCurrentEvent(Event evnt)
        {
            await PopulateAttendeeCount(evnt);

            CurrentEvent = evnt;

            SaveEvent(evnt);

            // When the data exceeds one increment, DownloadIncrement becomes the inverse of the
            // number of increments it spans; otherwise it keeps its previous value.
            if (CurrentEvent.TotalData > Constants.TotalDataIncrementToDownload)
            {
                DownloadIncrement = 1 / (CurrentEvent.TotalData / Constants.TotalDataIncrementToDownload);
            }
        }

        /// <summary>
        /// Only Title, Id and PotentialTags are copied from the source event; the rest keep
        /// whatever a new Event holds, so the saved file carries no tag selections.
        /// </summary>
        public void SaveEvent(Event evnt)
        {
            App.Logger.Verbose("Saving event details", "SaveEvent");
            var evntToSave = new Event();
            evntToSave.Title = evnt.Title;
            evntToSave.Id = evnt.Id;
            evntToSave.PotentialTags = evnt.PotentialTags;
            App.FileServices.SaveText(Constants.EventDataPath, JsonConvert.SerializeObject(evntToSave));
        }

        public void LoadEvent()
        {
            // Restores the event saved by SaveEvent; its tag selections come from RebuildTagList,
            // not from this file.
            var evnt = JsonConvert.DeserializeObject<Event>(App.FileServices.LoadText(Constants.EventDataPath));
            App.Logger.Verbose("Loading event " + evnt.Title, "LoadEvent");
            this.CurrentEvent = evnt;

            try
            {
                // A missing event list file is created empty.
                if (!App.FileServices.FileExists(Constants.EventListDataPath))
                {
                    App.Events = new List<Event>();
                    App.FileServices.SaveText(Constants.EventListDataPath, "");
                }
                else
                {
                    // An empty file deserializes to null, hence the fallback to an empty list.
                    App.Events = JsonConvert.DeserializeObject<List<Event>>(App.FileServices.LoadText(Constants.EventListDataPath)) ?? new List<Event>();
                }
            }
            catch
            {
                // Any read or parse failure resets the list and rewrites the file as empty.
                App.Events = new List<Event>();
                App.FileServices.SaveText(Constants.EventListDataPath, "");
            }
        }

        public async Task<List<Event>> DownloadEvents()
        {
            App.Logger.Verbose("Getting events...", "DownloadEvents");

            var events = new List<Event>();

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-ZUMO-AUTH", App.UserManager.AccessToken);
                // The request goes to the service's api/event path, authenticated by the token in
                // the X-ZUMO-AUTH header.
                events = JsonConvert.DeserializeObject<List<Event>>(await httpClient.GetStringAsync(Path.Combine(Constants.ServiceAddress, "api/event")));

                // Only active events that have not yet ended are kept, ordered by start time.
                App.Events = events.Where(x =>
                    x.Active && x.EndTime > DateTime.Now).OrderBy(x => x.StartTime).ToList();
            }

            // This count is of all downloaded events, before the active and end-time filter.
            App.Logger.Verbose("Found " + events.Count + " event(s)", "DownloadEvents");
            App.Logger.Verbose("Saving event list", "DownloadEvents");

            // Saves the filtered list, which LoadEvent later reads back.
            App.FileServices.SaveText(Constants.EventListDataPath, JsonConvert.SerializeObject(App.Events));

            return App.Events;
        }

        /// <summary>
        /// Asks the service for this one event and copies only its TotalData into the given object;
        /// every other value of the response is ignored.
        /// </summary>
        private async Task PopulateAttendeeCount(Event evnt)
        {
            App.Logger.Verbose("Getting attendee count for event " + evnt.Title, "PopulateAttendeeCount");

            var thisEvent = new Event();
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-ZUMO-AUTH", App.UserManager.AccessToken);
                thisEvent = JsonConvert.DeserializeObject<Event>(await httpClient.GetStringAsync(Path.Combine(Constants.ServiceAddress, "api/event/" + evnt.Id)));
                evnt.TotalData = thisEvent.TotalData;
            }

            App.Logger.Verbose("Attendee count is " + evnt.TotalData, "PopulateAttendeeCount");
        }
    }
}
