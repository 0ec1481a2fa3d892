// Stands in for the Azure Mobile Apps client SDK's internal serialisation helpers: how items become
// JSON rows (and back), how dates go on the wire, and which table a type maps to.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    internal static class JsonRows
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        });

        /// <summary>Table name: the [DataTable] name if present, else the type name.</summary>
        internal static string TableNameOf(Type type)
        {
            var attribute = type.GetTypeInfo().GetCustomAttribute<DataTableAttribute>(true);
            return attribute != null ? attribute.Name : type.Name;
        }

        /// <summary>Parses JSON text keeping date-like strings as strings; blank text gives null.</summary>
        internal static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        /// <summary>For reading rows into items: a null leaves the property at its default.</summary>
        private static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        });

        internal static JObject FromItem(object item) => JObject.FromObject(item, Serializer);

        internal static T ToItem<T>(JObject row) => row.ToObject<T>(Reader);

        /// <summary>A copy fit for the wire: dates as ISO 8601 'o' text in UTC, Guids as text.</summary>
        internal static JObject ToWire(JObject row)
        {
            var copy = (JObject)row.DeepClone();
            foreach (var value in copy.DescendantsAndSelf().OfType<JValue>().ToList())
            {
                if (value.Value is DateTime dt)
                    value.Value = DateText(dt);
                else if (value.Value is DateTimeOffset dto)
                    value.Value = dto.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                else if (value.Value is Guid g)
                    value.Value = g.ToString();
            }
            return copy;
        }

        /// <summary>'o' text; local times go to UTC, times of unspecified kind stay as they are.</summary>
        internal static string DateText(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Local)
                dt = dt.ToUniversalTime();
            return dt.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>Parses ISO 8601 text, keeping its kind (Z gives UTC, an offset gives local).</summary>
        internal static bool TryParseDate(string text, out DateTime value)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
        }

        internal static string ReadString(JObject row, string name)
        {
            var token = row.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token is JValue v && v.Value is DateTime dt)
                return DateText(dt);
            return token.ToString();
        }
    }
}
