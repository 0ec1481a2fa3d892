// Stands in for the app's back end: the data it keeps (accounts, sign-in tokens, events, devices,
// translations and the sync tables Attendee, Tallies and Message), held in a JSON data file that
// starts as a copy of a seed file and is written back whole after every change.
using System.Globalization;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fennorix.Server
{
    public class Account
    {
        public string Name { get; set; }
        public string Username { get; set; }
        /// <summary>Only in a seed file: replaced by PasswordHash/PasswordSalt when loaded.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }
        public string PasswordHash { get; set; }
        public string PasswordSalt { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>An event as kept by the server: owned by one account.</summary>
    public class EventRecord
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool Active { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>An event as the app reads it from api/event.</summary>
    public class EventView
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool Active { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int TotalData { get; set; }
    }

    public class TokenRecord
    {
        public string Token { get; set; }
        public string Username { get; set; }
        public DateTime Issued { get; set; }
        public DateTime Expires { get; set; }
    }

    public class DeviceRecord
    {
        public string Id { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string FennorixHardware { get; set; }
        public string Username { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public int Heartbeats { get; set; }
    }

    /// <summary>The demo ticket made for a new account (its barcode goes to the log, not an email).</summary>
    public class TicketRecord
    {
        public string Username { get; set; }
        public Guid EventId { get; set; }
        public string AttendeeId { get; set; }
        public string Barcode { get; set; }
        public DateTime Issued { get; set; }
    }

    public class Localization
    {
        public string Key { get; set; }
        public string Translation { get; set; }
    }

    /// <summary>A refused request: the HTTP status, the reason, and for 409/412 the server's row.</summary>
    public class StoreException : Exception
    {
        public int StatusCode { get; }
        public JObject Row { get; }

        public StoreException(int statusCode, string message, JObject row = null) : base(message)
        {
            StatusCode = statusCode;
            Row = row;
        }
    }

    internal class DataFile
    {
        [JsonProperty("_comment", Order = -2)] public string Comment { get; set; } =
            "Data of stubs/Server, which stands in for the app's back end.";
        [JsonProperty("ipLanguage")] public string IpLanguage { get; set; } = "English";
        [JsonProperty("accounts")] public List<Account> Accounts { get; set; } = new();
        [JsonProperty("events")] public List<EventRecord> Events { get; set; } = new();
        [JsonProperty("tokens")] public List<TokenRecord> Tokens { get; set; } = new();
        [JsonProperty("devices")] public List<DeviceRecord> Devices { get; set; } = new();
        [JsonProperty("tickets")] public List<TicketRecord> Tickets { get; set; } = new();
        /// <summary>language → key → translation.</summary>
        [JsonProperty("locale")] public Dictionary<string, Dictionary<string, string>> Locale { get; set; } = new();
        [JsonProperty("tables")] public Dictionary<string, List<JObject>> Tables { get; set; } = new();
        [JsonProperty("lastUpdatedAt")] public string LastUpdatedAt { get; set; }
        [JsonProperty("versionCounter")] public long VersionCounter { get; set; }
    }

    /// <summary>
    /// The server's data. Every member locks, so requests and tests may call it at once; every
    /// change is written to the data file before the call returns. Table rows handed out are copies.
    /// </summary>
    public class ServerStore
    {
        public static readonly IReadOnlyList<string> TableNames = new[] { "Attendee", "Tallies", "Message" };
        private static readonly string[] SystemProperties = { "id", "version", "updatedAt", "createdAt", "deleted" };

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Formatting = Formatting.Indented,
        };

        private readonly object gate = new object();
        private readonly DataFile data;

        public string DataFilePath { get; }
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(24);

        /// <summary>Where log lines (such as the ticket barcode of a new account) go.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        private ServerStore(string dataFile, DataFile data)
        {
            DataFilePath = dataFile;
            this.data = data;
        }

        /// <summary>Loads dataFile, or the seed file when dataFile does not exist yet.</summary>
        public static ServerStore Open(string seedFile, string dataFile)
        {
            if (string.IsNullOrWhiteSpace(dataFile))
                throw new ArgumentException("A data file path is required", nameof(dataFile));
            dataFile = Path.GetFullPath(dataFile);

            string source = File.Exists(dataFile) ? dataFile : seedFile;
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                throw new FileNotFoundException("Neither the data file nor the seed file exists", seedFile);

            var data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(source), JsonSettings) ?? new DataFile();
            var store = new ServerStore(dataFile, data);
            lock (store.gate)
            {
                store.Normalize();
                store.Save();
            }
            return store;
        }

        // ---------------------------------------------------------------- accounts and tokens

        /// <summary>Creates the account, a demo event and the new user's ticket in it.</summary>
        public TicketRecord Register(string name, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new StoreException(400, "Please enter your name");
            if (string.IsNullOrWhiteSpace(username)) throw new StoreException(400, "Please enter your email address");
            if (string.IsNullOrEmpty(password)) throw new StoreException(400, "Please enter a password");
            name = name.Trim();
            username = username.Trim();

            TicketRecord ticket;
            lock (gate)
            {
                if (FindAccount(username) != null)
                    throw new StoreException(400, "An account already exists for " + username);

                var account = new Account { Name = name, Username = username, Created = DateTime.UtcNow };
                SetPassword(account, password);
                data.Accounts.Add(account);

                var evnt = new EventRecord
                {
                    Id = Guid.NewGuid(),
                    Title = name + "'s demo event",
                    Active = true,
                    StartTime = DateTime.UtcNow.Date,
                    EndTime = DateTime.UtcNow.Date.AddDays(30),
                    Owner = username,
                };
                data.Events.Add(evnt);

                var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var guest = new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["EventId"] = evnt.Id.ToString(),
                    ["FirstName"] = parts[0],
                    ["LastName"] = parts.Length > 1 ? parts[1] : "",
                    ["Email"] = username,
                    ["Barcode"] = NewBarcode(),
                    ["Tags"] = "Demo, ",
                    ["PlusOnes"] = 0,
                    ["AdmittedPlusOnes"] = 0,
                    ["IsGroup"] = false,
                    ["AdditionalInfo"] = "Demo ticket",
                    ["CreatedBy"] = "registration",
                };
                InsertLocked(null, "Attendee", guest);

                ticket = new TicketRecord
                {
                    Username = username,
                    EventId = evnt.Id,
                    AttendeeId = (string)guest["id"],
                    Barcode = (string)guest["Barcode"],
                    Issued = DateTime.UtcNow,
                };
                data.Tickets.Add(ticket);
                Save();
            }

            Log?.Invoke($"ticket barcode for {username}: {ticket.Barcode} (event \"{name}'s demo event\" {ticket.EventId})");
            return ticket;
        }

        /// <summary>Adds an account directly (for tests); no demo event.</summary>
        public void AddAccount(string name, string username, string password)
        {
            lock (gate)
            {
                if (FindAccount(username) != null)
                    throw new StoreException(400, "An account already exists for " + username);
                var account = new Account { Name = name, Username = username, Created = DateTime.UtcNow };
                SetPassword(account, password);
                data.Accounts.Add(account);
                Save();
            }
        }

        /// <summary>Checks the password and hands out a fresh token for the account.</summary>
        public string SignIn(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new StoreException(401, "Please enter your username and password");

            lock (gate)
            {
                var account = FindAccount(username.Trim());
                if (account == null || !CheckPassword(account, password))
                    throw new StoreException(401, "The username or password is incorrect");
                return IssueTokenLocked(account.Username);
            }
        }

        /// <summary>A fresh token for an existing account, without its password (for tests).</summary>
        public string IssueToken(string username)
        {
            lock (gate)
            {
                var account = FindAccount(username) ?? throw new StoreException(404, "No account " + username);
                return IssueTokenLocked(account.Username);
            }
        }

        /// <summary>The account's username for a valid, unexpired token; null otherwise.</summary>
        public string Authenticate(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            lock (gate)
            {
                var record = data.Tokens.FirstOrDefault(t => t.Token == token.Trim());
                if (record == null || record.Expires <= DateTime.UtcNow) return null;
                return FindAccount(record.Username)?.Username;
            }
        }

        public void ExpireToken(string token)
        {
            lock (gate)
            {
                foreach (var t in data.Tokens.Where(t => t.Token == token)) t.Expires = DateTime.UtcNow.AddSeconds(-1);
                Save();
            }
        }

        public void ExpireTokens(string username)
        {
            lock (gate)
            {
                foreach (var t in data.Tokens.Where(t => SameUser(t.Username, username))) t.Expires = DateTime.UtcNow.AddSeconds(-1);
                Save();
            }
        }

        public IReadOnlyList<Account> Accounts
        {
            get { lock (gate) return data.Accounts.Select(a => new Account { Name = a.Name, Username = a.Username, Created = a.Created }).ToList(); }
        }

        public IReadOnlyList<TicketRecord> Tickets
        {
            get { lock (gate) return data.Tickets.ToList(); }
        }

        // ---------------------------------------------------------------- events

        public IReadOnlyList<EventView> EventsFor(string username)
        {
            lock (gate)
            {
                return data.Events.Where(e => SameUser(e.Owner, username)).Select(ToView).ToList();
            }
        }

        /// <summary>The event if the account owns it; null otherwise.</summary>
        public EventView EventFor(string username, Guid id)
        {
            lock (gate)
            {
                var e = data.Events.FirstOrDefault(x => x.Id == id && SameUser(x.Owner, username));
                return e == null ? null : ToView(e);
            }
        }

        /// <summary>The distinct tags of the event's guests (not deleted), sorted, joined by ", ".</summary>
        public string EventTags(string username, Guid id)
        {
            lock (gate)
            {
                if (!data.Events.Any(x => x.Id == id && SameUser(x.Owner, username))) return null;
                var tags = GuestsOf(id)
                    .SelectMany(g => ((string)Prop(g, "Tags") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(t => t, StringComparer.OrdinalIgnoreCase);
                return string.Join(", ", tags);
            }
        }

        /// <summary>All events, or one account's (for tests).</summary>
        public IReadOnlyList<EventRecord> GetEvents(string owner = null)
        {
            lock (gate)
            {
                return data.Events.Where(e => owner == null || SameUser(e.Owner, owner)).Select(Copy).ToList();
            }
        }

        public EventRecord AddEvent(string owner, string title, bool active, DateTime startTime, DateTime endTime, Guid? id = null)
        {
            lock (gate)
            {
                var account = FindAccount(owner) ?? throw new StoreException(404, "No account " + owner);
                var e = new EventRecord
                {
                    Id = id ?? Guid.NewGuid(), Title = title, Active = active,
                    StartTime = startTime.ToUniversalTime(), EndTime = endTime.ToUniversalTime(), Owner = account.Username,
                };
                if (data.Events.Any(x => x.Id == e.Id)) throw new StoreException(409, "The event exists already");
                data.Events.Add(e);
                Save();
                return Copy(e);
            }
        }

        public void UpdateEvent(Guid id, Action<EventRecord> change)
        {
            lock (gate)
            {
                var e = data.Events.FirstOrDefault(x => x.Id == id) ?? throw new StoreException(404, "No event " + id);
                change(e);
                Save();
            }
        }

        // ---------------------------------------------------------------- devices, locale

        public void Heartbeat(string username, DeviceRecord device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Id))
                throw new StoreException(400, "The device Id is missing");
            lock (gate)
            {
                var now = DateTime.UtcNow;
                var known = data.Devices.FirstOrDefault(d => d.Id == device.Id);
                if (known == null)
                {
                    known = new DeviceRecord { Id = device.Id, FirstSeen = now };
                    data.Devices.Add(known);
                }
                known.Platform = device.Platform;
                known.Version = device.Version;
                known.FennorixHardware = device.FennorixHardware;
                known.Username = username;
                known.LastSeen = now;
                known.Heartbeats++;
                Save();
            }
        }

        public IReadOnlyList<DeviceRecord> Devices
        {
            get
            {
                lock (gate)
                    return data.Devices.Select(d => (DeviceRecord)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(d), typeof(DeviceRecord))).ToList();
            }
        }

        /// <summary>The language the IP-location answer names.</summary>
        public string IpLanguage
        {
            get { lock (gate) return string.IsNullOrWhiteSpace(data.IpLanguage) ? "English" : data.IpLanguage; }
            set { lock (gate) { data.IpLanguage = value; Save(); } }
        }

        public IReadOnlyList<Localization> Translations(string language)
        {
            lock (gate)
            {
                var table = data.Locale.FirstOrDefault(l => string.Equals(l.Key, language?.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
                if (table == null) return new List<Localization>();
                return table.Select(kv => new Localization { Key = kv.Key, Translation = kv.Value }).ToList();
            }
        }

        public void SetTranslation(string language, string key, string translation)
        {
            lock (gate)
            {
                var name = data.Locale.Keys.FirstOrDefault(k => string.Equals(k, language, StringComparison.OrdinalIgnoreCase)) ?? language;
                if (!data.Locale.TryGetValue(name, out var table)) data.Locale[name] = table = new Dictionary<string, string>();
                table[key] = translation;
                Save();
            }
        }

        // ---------------------------------------------------------------- tables (HTTP side)

        /// <summary>The table's canonical name (Attendee, Tallies, Message), or null.</summary>
        public static string TableName(string name) =>
            TableNames.FirstOrDefault(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Rows changed after since (all when null), deleted ones included, ordered by updatedAt then
        /// id, in the account's scope (username null: every row).
        /// </summary>
        public List<JObject> Query(string username, string table, DateTime? since, int skip = 0, int? top = null, Guid? eventId = null)
        {
            table = Table(table);
            lock (gate)
            {
                IEnumerable<JObject> rows = data.Tables[table].Where(r => InScope(username, table, r));
                if (since.HasValue) rows = rows.Where(r => Stamp(r) > since.Value);
                if (eventId.HasValue && table != "Message") rows = rows.Where(r => RowEvent(r) == eventId);
                rows = rows.OrderBy(Stamp).ThenBy(r => (string)r["id"], StringComparer.Ordinal).Skip(Math.Max(0, skip));
                if (top.HasValue) rows = rows.Take(Math.Max(0, top.Value));
                return rows.Select(r => (JObject)r.DeepClone()).ToList();
            }
        }

        public JObject Get(string username, string table, string id)
        {
            table = Table(table);
            lock (gate)
            {
                var row = Find(table, id);
                if (row == null || !InScope(username, table, row)) throw new StoreException(404, "Not found");
                return (JObject)row.DeepClone();
            }
        }

        /// <summary>Inserts a row (id made when missing): 409 with the server's row when the id exists.</summary>
        public JObject Insert(string username, string table, JObject row)
        {
            table = Table(table);
            lock (gate)
            {
                var stored = InsertLocked(username, table, row);
                Save();
                return (JObject)stored.DeepClone();
            }
        }

        /// <summary>
        /// Merges the changes into the row. ifMatch (or else a version in the changes) must be the
        /// row's version: 412 with the server's row otherwise. 404 when missing or deleted.
        /// </summary>
        public JObject Patch(string username, string table, string id, JObject changes, string ifMatch = null)
        {
            table = Table(table);
            lock (gate)
            {
                var row = Find(table, id);
                if (row == null || !InScope(username, table, row) || IsDeleted(row)) throw new StoreException(404, "Not found");

                var bodyId = (string)Prop(changes, "id");
                if (!string.IsNullOrEmpty(bodyId) && bodyId != id) throw new StoreException(400, "The id in the body differs from the id in the address");

                var expected = ifMatch ?? (string)Prop(changes, "version");
                CheckVersion(row, expected);

                var updated = (JObject)row.DeepClone();
                Merge(updated, changes);
                if (!InScope(username, table, updated)) throw new StoreException(403, "The event does not belong to this account");
                Touch(updated);
                Replace(table, id, updated);
                Save();
                return (JObject)updated.DeepClone();
            }
        }

        /// <summary>Soft delete: deleted=true with a new version. 412 when ifMatch is stale.</summary>
        public JObject Delete(string username, string table, string id, string ifMatch = null)
        {
            table = Table(table);
            lock (gate)
            {
                var row = Find(table, id);
                if (row == null || !InScope(username, table, row) || IsDeleted(row)) throw new StoreException(404, "Not found");
                CheckVersion(row, ifMatch);
                row["deleted"] = true;
                Touch(row);
                Save();
                return (JObject)row.DeepClone();
            }
        }

        // ---------------------------------------------------------------- tables (test side, no scope)

        public JObject GetRow(string table, string id)
        {
            try { return Get(null, table, id); } catch (StoreException e) when (e.StatusCode == 404) { return null; }
        }

        public IReadOnlyList<JObject> GetRows(string table) => Query(null, table, null);

        public JObject InsertRow(string table, JObject row) => Insert(null, table, row);

        /// <summary>Merges the changes without a version check, as an admin would.</summary>
        public JObject UpdateRow(string table, string id, JObject changes) => Patch(null, table, id, StripVersion(changes), "*");

        public JObject DeleteRow(string table, string id) => Delete(null, table, id, null);

        /// <summary>The attendee with this barcode (not deleted), or null.</summary>
        public JObject FindGuestByBarcode(string barcode)
        {
            lock (gate)
            {
                var row = data.Tables["Attendee"].FirstOrDefault(r => !IsDeleted(r) && (string)Prop(r, "Barcode") == barcode);
                return (JObject)row?.DeepClone();
            }
        }

        // ---------------------------------------------------------------- internals (callers hold the lock)

        private JObject InsertLocked(string username, string table, JObject body)
        {
            if (body == null) throw new StoreException(400, "The body must be a JSON object");
            var row = (JObject)body.DeepClone();
            var id = (string)Prop(row, "id");
            foreach (var p in row.Properties().Where(p => SystemProperties.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                p.Remove();
            if (string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString();

            var existing = Find(table, id);
            if (existing != null) throw new StoreException(409, "A row with this id exists already", (JObject)existing.DeepClone());

            if (table != "Message" && RowEvent(row) == null)
                throw new StoreException(400, "EventId is missing or is not a Guid");
            if (!InScope(username, table, row))
                throw new StoreException(403, "The event does not belong to this account");

            row.AddFirst(new JProperty("id", id));
            row["createdAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            row["deleted"] = false;
            Touch(row);
            data.Tables[table].Add(row);
            return row;
        }

        private void Normalize()
        {
            data.Accounts ??= new(); data.Events ??= new(); data.Tokens ??= new();
            data.Devices ??= new(); data.Tickets ??= new(); data.Locale ??= new(); data.Tables ??= new();

            foreach (var a in data.Accounts.Where(a => a.Password != null))
            {
                SetPassword(a, a.Password);
                if (a.Created == default) a.Created = DateTime.UtcNow;
            }
            data.Tokens.RemoveAll(t => t.Expires < DateTime.UtcNow.AddDays(-7));

            // Table names from the file are matched without regard to case.
            var tables = new Dictionary<string, List<JObject>>();
            foreach (var name in TableNames)
            {
                var rows = data.Tables.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                                      .SelectMany(kv => kv.Value ?? new List<JObject>()).Where(r => r != null).ToList();
                tables[name] = rows;
            }
            data.Tables = tables;

            var last = ParseStamp(data.LastUpdatedAt);
            foreach (var row in tables.Values.SelectMany(r => r))
            {
                var s = ParseStamp((string)row["updatedAt"]);
                if (s.HasValue && (!last.HasValue || s > last)) last = s;
            }
            data.LastUpdatedAt = last?.ToString("o", CultureInfo.InvariantCulture);

            // Seed rows get their system properties here, in file order.
            foreach (var (name, rows) in tables)
            {
                foreach (var row in rows)
                {
                    var id = (string)Prop(row, "id");
                    var idProp = row.Properties().FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase));
                    if (idProp != null && idProp.Name != "id") idProp.Remove();
                    if (string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString();
                    if (row["id"] == null) row.AddFirst(new JProperty("id", id));
                    if (row["deleted"] == null) row["deleted"] = false;
                    if (row["createdAt"] == null) row["createdAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    if (row["version"] == null || ParseStamp((string)row["updatedAt"]) == null) Touch(row);
                }
            }
        }

        private void Save()
        {
            var dir = Path.GetDirectoryName(DataFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = DataFilePath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(data, JsonSettings));
            File.Move(tmp, DataFilePath, true);
        }

        /// <summary>New version and an updatedAt later than any before it.</summary>
        private void Touch(JObject row)
        {
            var now = DateTime.UtcNow;
            var last = ParseStamp(data.LastUpdatedAt);
            if (last.HasValue && now <= last.Value) now = last.Value.AddTicks(1);
            data.LastUpdatedAt = now.ToString("o", CultureInfo.InvariantCulture);
            row["updatedAt"] = data.LastUpdatedAt;

            data.VersionCounter++;
            var bytes = BitConverter.GetBytes(data.VersionCounter);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            row["version"] = Convert.ToBase64String(bytes);
        }

        private static void CheckVersion(JObject row, string expected)
        {
            if (string.IsNullOrWhiteSpace(expected)) return;
            var v = expected.Trim();
            if (v.StartsWith("W/", StringComparison.Ordinal)) v = v.Substring(2);
            v = v.Trim('"');
            if (v == "*") return;
            if (v != (string)row["version"])
                throw new StoreException(412, "The row has changed on the server", (JObject)row.DeepClone());
        }

        private static JObject StripVersion(JObject changes)
        {
            var copy = (JObject)changes.DeepClone();
            copy.Properties().FirstOrDefault(p => string.Equals(p.Name, "version", StringComparison.OrdinalIgnoreCase))?.Remove();
            return copy;
        }

        /// <summary>Copies the body's properties onto the row; names match without regard to case.</summary>
        private static void Merge(JObject row, JObject changes)
        {
            foreach (var p in changes.Properties())
            {
                if (SystemProperties.Contains(p.Name, StringComparer.OrdinalIgnoreCase)) continue;
                var existing = row.Properties().FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Value = p.Value.DeepClone();
                else row[p.Name] = p.Value.DeepClone();
            }
        }

        private void Replace(string table, string id, JObject updated)
        {
            var rows = data.Tables[table];
            var index = rows.FindIndex(r => (string)r["id"] == id);
            rows[index] = updated;
        }

        private string Table(string name) =>
            TableName(name) ?? throw new StoreException(404, "No table " + name);

        private JObject Find(string table, string id) =>
            id == null ? null : data.Tables[table].FirstOrDefault(r => (string)r["id"] == id);

        private IEnumerable<JObject> GuestsOf(Guid eventId) =>
            data.Tables["Attendee"].Where(r => !IsDeleted(r) && RowEvent(r) == eventId);

        private bool InScope(string username, string table, JObject row)
        {
            if (username == null || table == "Message") return true;
            var eventId = RowEvent(row);
            return eventId.HasValue && data.Events.Any(e => e.Id == eventId.Value && SameUser(e.Owner, username));
        }

        private EventView ToView(EventRecord e) => new EventView
        {
            Id = e.Id, Title = e.Title, Active = e.Active, StartTime = e.StartTime, EndTime = e.EndTime,
            TotalData = GuestsOf(e.Id).Count(),
        };

        private static EventRecord Copy(EventRecord e) => new EventRecord
        {
            Id = e.Id, Title = e.Title, Active = e.Active, StartTime = e.StartTime, EndTime = e.EndTime, Owner = e.Owner,
        };

        private string IssueTokenLocked(string username)
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var now = DateTime.UtcNow;
            data.Tokens.Add(new TokenRecord { Token = token, Username = username, Issued = now, Expires = now + TokenLifetime });
            Save();
            return token;
        }

        private Account FindAccount(string username) =>
            username == null ? null : data.Accounts.FirstOrDefault(a => SameUser(a.Username, username));

        private string NewBarcode()
        {
            while (true)
            {
                var code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);
                if (!data.Tables["Attendee"].Any(r => (string)Prop(r, "Barcode") == code)) return code;
            }
        }

        private static void SetPassword(Account account, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            account.PasswordSalt = Convert.ToBase64String(salt);
            account.PasswordHash = Convert.ToBase64String(Hash(password, salt));
            account.Password = null;
        }

        private static bool CheckPassword(Account account, string password)
        {
            if (account.PasswordHash == null || account.PasswordSalt == null) return false;
            var expected = Convert.FromBase64String(account.PasswordHash);
            return CryptographicOperations.FixedTimeEquals(expected, Hash(password, Convert.FromBase64String(account.PasswordSalt)));
        }

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 20_000, HashAlgorithmName.SHA256, 32);

        private static bool SameUser(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        private static JToken Prop(JObject row, string name) => row.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static bool IsDeleted(JObject row) => row["deleted"]?.Type == JTokenType.Boolean && (bool)row["deleted"];

        private static Guid? RowEvent(JObject row)
        {
            var value = Prop(row, "EventId");
            return value != null && value.Type != JTokenType.Null && Guid.TryParse(value.ToString(), out var g) ? g : null;
        }

        private static DateTime Stamp(JObject row) => ParseStamp((string)row["updatedAt"]) ?? DateTime.MinValue;

        /// <summary>An ISO 8601 time as UTC; null when blank or unreadable.</summary>
        public static DateTime? ParseStamp(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // An unencoded '+' of an offset arrives from a query string as a space.
            foreach (var text in new[] { s.Trim(), s.Trim().Replace(' ', '+') })
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
                    return d.UtcDateTime;
            return null;
        }
    }
}
