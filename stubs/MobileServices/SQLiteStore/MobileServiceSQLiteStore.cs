// Stands in for Microsoft.WindowsAzure.MobileServices.SQLiteStore.MobileServiceSQLiteStore (Azure
// Mobile Apps SQLite offline store): a real SQLite file (Microsoft.Data.Sqlite) holding the tables
// the app defines. Dates are stored as ISO 8601 'o' text, bools as 0/1, Guids as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    public class MobileServiceSQLiteStore : IMobileServiceLocalStore, IDisposable
    {
        private enum ColumnKind { Text, Integer, Real, Boolean, Date, Guid, Json }

        private sealed class Column
        {
            public Column(string name, ColumnKind kind, object defaultValue = null) { Name = name; Kind = kind; Default = defaultValue; }
            public string Name { get; }
            public ColumnKind Kind { get; }

            /// <summary>Stored instead of NULL (for a property of a non-nullable number or bool type).</summary>
            public object Default { get; }
        }

        private sealed class Table
        {
            public Table(string name, List<Column> columns)
            {
                Name = name;
                Columns = columns;
                foreach (var c in columns)
                    if (!ByName.ContainsKey(c.Name))
                        ByName.Add(c.Name, c);
                ByName.TryGetValue("id", out var id);
                Id = id;
            }

            public string Name { get; }
            public List<Column> Columns { get; }
            public Dictionary<string, Column> ByName { get; } = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            public Column Id { get; }
        }

        private readonly string path;
        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private SqliteConnection connection;
        private bool initialized;

        public MobileServiceSQLiteStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            this.path = path;
        }

        /// <summary>
        /// Table named by T's [DataTable] (else T's name). Columns: T's JSON-serialised settable
        /// properties in order, id first, then version, updatedAt and deleted.
        /// </summary>
        public void DefineTable<T>()
        {
            if (!(JsonRows.Serializer.ContractResolver.ResolveContract(typeof(T)) is JsonObjectContract contract))
                throw new ArgumentException($"{typeof(T).Name} is not an object type.");

            var columns = new List<Column>();
            foreach (var property in contract.Properties)
            {
                if (property.Ignored || !property.Readable || !property.Writable)
                    continue;
                if (columns.Any(c => string.Equals(c.Name, property.PropertyName, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var kind = KindOf(property.PropertyType);
                object defaultValue = null;
                if (Nullable.GetUnderlyingType(property.PropertyType) == null && (kind == ColumnKind.Integer || kind == ColumnKind.Boolean || kind == ColumnKind.Real))
                    defaultValue = kind == ColumnKind.Real ? (object)0.0 : 0L;
                columns.Add(new Column(property.PropertyName, kind, defaultValue));
            }

            var id = columns.FirstOrDefault(c => string.Equals(c.Name, "id", StringComparison.OrdinalIgnoreCase));
            if (id == null)
                throw new ArgumentException($"{typeof(T).Name} has no 'id' property.");
            columns.Remove(id);
            columns.Insert(0, id);

            foreach (var system in new[] { new Column("version", ColumnKind.Text), new Column("updatedAt", ColumnKind.Date), new Column("deleted", ColumnKind.Boolean) })
                if (!columns.Any(c => string.Equals(c.Name, system.Name, StringComparison.OrdinalIgnoreCase)))
                    columns.Add(system);

            Define(new Table(JsonRows.TableNameOf(typeof(T)), columns));
        }

        public void DefineTable(string tableName, JObject item)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentNullException(nameof(tableName));
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            var columns = item.Properties().Select(p => new Column(p.Name, KindOf(p.Value))).ToList();
            if (columns.Count == 0)
                throw new ArgumentException("The item has no properties.", nameof(item));
            Define(new Table(tableName, columns));
        }

        private void Define(Table table)
        {
            gate.Wait();
            try
            {
                tables[table.Name] = table;
                // A table defined after InitializeAsync is created or altered at once here; the
                // SDK store throws InvalidOperationException when a table is defined after
                // initialization.
                if (initialized)
                    CreateOrAlter(table);
            }
            finally { gate.Release(); }
        }

        public async Task InitializeAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Calling InitializeAsync again just reopens and re-creates the tables here, while
                // the SDK store throws when it is initialized a second time.
                Open();
                foreach (var table in tables.Values)
                    CreateOrAlter(table);
                initialized = true;
            }
            finally { gate.Release(); }
        }

        public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentNullException(nameof(sql));
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // This opens the file itself, so it works before InitializeAsync, and it accepts a
                // null or undefined table name, reading columns untyped; the SDK store requires
                // initialization and throws on a null table name.
                Open();
                Table table = null;
                if (tableName != null)
                    tables.TryGetValue(tableName, out table);
                return Query(table, sql, parameters);
            }
            finally { gate.Release(); }
        }

        public async Task<JObject> LookupAsync(string tableName, string id)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var table = Require(tableName);
                var rows = Query(table, $"SELECT * FROM {Quote(table.Name)} WHERE {Quote(table.Id.Name)} = @id",
                    new Dictionary<string, object> { { "@id", id } });
                return rows.FirstOrDefault();
            }
            finally { gate.Release(); }
        }

        public async Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var table = Require(tableName);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var item in items)
                    {
                        var columns = new List<KeyValuePair<Column, JToken>>();
                        foreach (var property in item.Properties())
                        {
                            if (table.ByName.TryGetValue(property.Name, out var column))
                            {
                                if (!columns.Any(c => c.Key == column))
                                    columns.Add(new KeyValuePair<Column, JToken>(column, property.Value));
                            }
                            else if (!ignoreMissingColumns)
                                throw new InvalidOperationException($"Column '{property.Name}' is not defined on table '{table.Name}'.");
                        }
                        var id = columns.FirstOrDefault(c => c.Key == table.Id).Value;
                        if (id == null || id.Type == JTokenType.Null || string.IsNullOrEmpty(id.ToString()))
                            throw new InvalidOperationException($"An item for table '{table.Name}' has no id.");

                        var names = string.Join(", ", columns.Select(c => Quote(c.Key.Name)));
                        var values = string.Join(", ", columns.Select((c, i) => "@p" + i));
                        var updates = string.Join(", ", columns.Where(c => c.Key != table.Id).Select(c => $"{Quote(c.Key.Name)} = excluded.{Quote(c.Key.Name)}"));
                        var sql = $"INSERT INTO {Quote(table.Name)} ({names}) VALUES ({values}) ON CONFLICT({Quote(table.Id.Name)}) " +
                                  (updates.Length > 0 ? "DO UPDATE SET " + updates : "DO NOTHING");

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = sql;
                            for (int i = 0; i < columns.Count; i++)
                            {
                                var value = ToDb(columns[i].Value, columns[i].Key.Kind);
                                command.Parameters.AddWithValue("@p" + i, value is DBNull && columns[i].Key.Default != null ? columns[i].Key.Default : value);
                            }
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            finally { gate.Release(); }
        }

        public async Task DeleteAsync(string tableName, IEnumerable<string> ids)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var table = Require(tableName);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var id in ids)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = $"DELETE FROM {Quote(table.Name)} WHERE {Quote(table.Id.Name)} = @id";
                            command.Parameters.AddWithValue("@id", id);
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            finally { gate.Release(); }
        }

        public void Dispose()
        {
            gate.Wait();
            try
            {
                connection?.Dispose();
                connection = null;
                initialized = false;
            }
            finally { gate.Release(); }
        }

        // ---- helpers (called with the gate held) ----

        private void Open()
        {
            if (connection != null)
                return;
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            connection = new SqliteConnection(builder.ToString());
            connection.Open();
        }

        private Table Require(string tableName)
        {
            if (!initialized || connection == null)
                throw new InvalidOperationException("The local store is not initialized.");
            if (tableName == null || !tables.TryGetValue(tableName, out var table))
                throw new InvalidOperationException($"Table '{tableName}' is not defined.");
            if (table.Id == null)
                throw new InvalidOperationException($"Table '{tableName}' has no id column.");
            return table;
        }

        private void CreateOrAlter(Table table)
        {
            var definitions = table.Columns.Select(c => Quote(c.Name) + " " + Affinity(c.Kind) + DefaultClause(c) + (c == table.Id ? " PRIMARY KEY" : ""));
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(table.Name)} ({string.Join(", ", definitions)})");

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info({Quote(table.Name)})";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        existing.Add(reader.GetString(reader.GetOrdinal("name")));
            }
            foreach (var column in table.Columns.Where(c => !existing.Contains(c.Name)))
                Execute($"ALTER TABLE {Quote(table.Name)} ADD COLUMN {Quote(column.Name)} {Affinity(column.Kind)}{DefaultClause(column)}");
        }

        private void Execute(string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private List<JObject> Query(Table table, string sql, IDictionary<string, object> parameters)
        {
            var rows = new List<JObject>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (parameters != null)
                    foreach (var parameter in parameters)
                        command.Parameters.AddWithValue(ParameterName(parameter.Key), ToDb(parameter.Value, null));

                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read())
                        {
                            var row = new JObject();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                Column column = null;
                                table?.ByName.TryGetValue(reader.GetName(i), out column);
                                row[reader.GetName(i)] = FromDb(reader.IsDBNull(i) ? null : reader.GetValue(i), column?.Kind);
                            }
                            rows.Add(row);
                        }
                    } while (reader.NextResult());
                }
            }
            return rows;
        }

        private static string ParameterName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A parameter has no name.");
            return name[0] == '@' || name[0] == '$' || name[0] == ':' ? name : "@" + name;
        }

        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        private static string DefaultClause(Column column) =>
            column.Default == null ? "" : " DEFAULT " + (column.Kind == ColumnKind.Real ? "0.0" : "0");

        private static string Affinity(ColumnKind kind)
        {
            switch (kind)
            {
                case ColumnKind.Integer:
                case ColumnKind.Boolean:
                    return "INTEGER";
                case ColumnKind.Real:
                    return "REAL";
                default:
                    return "TEXT";
            }
        }

        private static ColumnKind KindOf(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(char) || type == typeof(Uri) || type == typeof(TimeSpan))
                return ColumnKind.Text;
            if (type == typeof(bool))
                return ColumnKind.Boolean;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                return ColumnKind.Date;
            if (type == typeof(Guid))
                return ColumnKind.Guid;
            if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte))
                return ColumnKind.Integer;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return ColumnKind.Real;
            return ColumnKind.Json;
        }

        private static ColumnKind KindOf(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Integer: return ColumnKind.Integer;
                case JTokenType.Float: return ColumnKind.Real;
                case JTokenType.Boolean: return ColumnKind.Boolean;
                case JTokenType.Date: return ColumnKind.Date;
                case JTokenType.Guid: return ColumnKind.Guid;
                case JTokenType.Object:
                case JTokenType.Array: return ColumnKind.Json;
                default: return ColumnKind.Text;
            }
        }

        /// <summary>A value as SQLite stores it: dates as 'o' text, bools as 0/1, Guids as text.</summary>
        private static object ToDb(object value, ColumnKind? kind)
        {
            if (kind == ColumnKind.Json)
            {
                var token = value as JToken ?? (value == null ? null : JToken.FromObject(value, JsonRows.Serializer));
                if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                    return DBNull.Value;
                return token.ToString(Formatting.None);
            }

            if (value is JValue jvalue)
                value = jvalue.Value;
            else if (value is JToken container)
                return container.ToString(Formatting.None);

            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case bool b:
                    return b ? 1L : 0L;
                case DateTime dt:
                    // Dates are stored as ISO 8601 'o' text in a TEXT column here; the SDK store
                    // keeps them as seconds since 1970 in a REAL column.
                    return JsonRows.DateText(dt);
                case DateTimeOffset dto:
                    return JsonRows.DateText(dto.UtcDateTime);
                case Guid g:
                    return g.ToString();
                case Enum e:
                    return Convert.ToInt64(e);
                case decimal m:
                    return (double)m;
                case Uri u:
                    return u.ToString();
                case TimeSpan ts:
                    return ts.ToString("c");
                case string s when kind == ColumnKind.Date:
                    return JsonRows.TryParseDate(s, out var parsed) ? JsonRows.DateText(parsed) : s;
                case string s when kind == ColumnKind.Boolean && bool.TryParse(s, out var flag):
                    return flag ? 1L : 0L;
                case long l when kind == ColumnKind.Real:
                    return (double)l;
                default:
                    return value;
            }
        }

        /// <summary>A stored value back as JSON, by the column's defined type when known.</summary>
        private static JToken FromDb(object value, ColumnKind? kind)
        {
            if (value == null || value is DBNull)
                return JValue.CreateNull();

            switch (kind)
            {
                case ColumnKind.Boolean when value is long l:
                    return new JValue(l != 0);
                case ColumnKind.Boolean when value is double d:
                    return new JValue(d != 0);
                case ColumnKind.Date when value is string s && JsonRows.TryParseDate(s, out var date):
                    return new JValue(date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date);
                case ColumnKind.Real when value is long l:
                    return new JValue((double)l);
                case ColumnKind.Json when value is string s:
                    try { return JsonRows.Parse(s) ?? JValue.CreateNull(); }
                    catch (JsonException) { return new JValue(s); }
            }
            return new JValue(value);
        }
    }
}
