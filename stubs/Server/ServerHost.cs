// Stands in for the app's back end: its HTTP side (sign-up, token sign-in, events, event tags,
// heartbeat, locale, an IP-location answer, and the offline-sync tables), on 127.0.0.1 only.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fennorix.Server
{
    /// <summary>A started server: its address, its data, and how to stop it.</summary>
    public sealed class RunningServer : IDisposable, IAsyncDisposable
    {
        private readonly WebApplication app;
        private int stopped;

        internal RunningServer(WebApplication app, ServerStore store, string baseAddress)
        {
            this.app = app;
            Store = store;
            BaseAddress = baseAddress;
        }

        /// <summary>e.g. "http://127.0.0.1:41234" (no trailing slash): the app's Endpoint.</summary>
        public string BaseAddress { get; }

        /// <summary>The address of the IP-location answer (for Constants.IPLocationAddress).</summary>
        public string IpLocationAddress => BaseAddress + "/iplocation";

        public ServerStore Store { get; }

        public async Task StopAsync()
        {
            if (Interlocked.Exchange(ref stopped, 1) == 1) return;
            await app.StopAsync();
            await app.DisposeAsync();
        }

        public void Stop() => StopAsync().GetAwaiter().GetResult();

        public void Dispose() => Stop();

        public async ValueTask DisposeAsync() => await StopAsync();
    }

    public static class ServerHost
    {
        /// <summary>The seed.json copied beside the server's assembly (and a referencing test's).</summary>
        public static string DefaultSeedFile => Path.Combine(AppContext.BaseDirectory, "seed.json");

        /// <summary>Starts the server on 127.0.0.1 on a free port, in this process.</summary>
        public static RunningServer Start(string seedFile, string dataFile) =>
            StartAsync(seedFile, dataFile).GetAwaiter().GetResult();

        public static async Task<RunningServer> StartAsync(string seedFile, string dataFile, string url = "http://127.0.0.1:0", bool logRequests = false)
        {
            var store = ServerStore.Open(seedFile, dataFile);
            var app = Build(store, url, logRequests);
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new RunningServer(app, store, address.TrimEnd('/'));
        }

        /// <summary>
        /// Builds the web app on the store; url must be http://127.0.0.1:PORT. logRequests (the
        /// command line's choice) also logs each request and the host's start and stop.
        /// </summary>
        public static WebApplication Build(ServerStore store, string url, bool logRequests)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1")
                throw new ArgumentException("The server listens on http://127.0.0.1:PORT only, not " + url);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = "Production",
            });
            builder.WebHost.UseUrls($"http://127.0.0.1:{uri.Port}");
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", logRequests ? LogLevel.Information : LogLevel.Warning);

            var app = builder.Build();
            var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Fennorix.Server");
            store.Log = line => log.LogInformation("{Line}", line);

            // Refusals become their status with the reason as text, or with the server's row (409/412).
            app.Use(async (ctx, next) =>
            {
                try
                {
                    await next();
                }
                catch (StoreException e)
                {
                    if (e.Row != null)
                        await WriteJson(ctx, e.StatusCode, e.Row, e.Row["version"]?.ToString());
                    else
                        await WriteText(ctx, e.StatusCode, e.Message);
                }
                if (logRequests)
                    log.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString, ctx.Response.StatusCode);
            });

            // The app joins some addresses with Path.Combine or "/" after a base address that may
            // itself end with "/": "//api/event" is taken as "/api/event".
            app.Use((ctx, next) =>
            {
                var path = ctx.Request.Path.Value;
                if (path != null && path.Contains("//"))
                {
                    while (path.Contains("//")) path = path.Replace("//", "/");
                    ctx.Request.Path = path;
                }
                return next();
            });
            app.UseRouting();

            MapApi(app, store);
            MapTables(app, store);
            return app;
        }

        private static void MapApi(WebApplication app, ServerStore store)
        {
            app.MapPost("/api/register", async ctx =>
            {
                var body = await ReadObject(ctx);
                store.Register(Str(body, "name"), Str(body, "username"), Str(body, "password"));
                await WriteJson(ctx, 201, new JObject { ["name"] = Str(body, "name"), ["username"] = Str(body, "username") });
            });

            app.MapPost("/api/token", async ctx =>
            {
                var body = await ReadObject(ctx);
                var token = store.SignIn(Str(body, "username"), Str(body, "password"));
                await WriteJson(ctx, 200, new JObject { ["authenticationToken"] = token });
            });

            app.MapGet("/api/event", async ctx =>
            {
                var user = RequireUser(ctx, store);
                await WriteJson(ctx, 200, store.EventsFor(user));
            });

            app.MapGet("/api/event/{id}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var evnt = Guid.TryParse((string)ctx.Request.RouteValues["id"], out var id) ? store.EventFor(user, id) : null;
                if (evnt == null) throw new StoreException(404, "Event not found");
                await WriteJson(ctx, 200, evnt);
            });

            app.MapGet("/api/eventtags/{id}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var tags = Guid.TryParse((string)ctx.Request.RouteValues["id"], out var id) ? store.EventTags(user, id) : null;
                if (tags == null) throw new StoreException(404, "Event not found");
                await WriteJson(ctx, 200, tags);
            });

            app.MapPost("/api/heartbeat", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var body = await ReadObject(ctx);
                store.Heartbeat(user, new DeviceRecord
                {
                    Id = Str(body, "Id"),
                    Platform = Str(body, "Platform"),
                    Version = Str(body, "Version"),
                    FennorixHardware = Str(body, "FennorixHardware"),
                });
                await WriteJson(ctx, 200, new JObject { ["Id"] = Str(body, "Id") });
            });

            // The pin (the enterprise prefix) is accepted; the stand-in keeps one set of translations.
            app.MapGet("/api/locale/{language}", async ctx =>
            {
                var language = (string)ctx.Request.RouteValues["language"];
                await WriteJson(ctx, 200, store.Translations(language));
            });

            // Stands in for the IP-location service: the language is the data file's ipLanguage.
            app.MapGet("/iplocation/{**rest}", async ctx =>
            {
                var answer = new JObject
                {
                    ["ip"] = ctx.Connection.RemoteIpAddress?.ToString(),
                    ["languages"] = new JArray(new JObject { ["name"] = store.IpLanguage }),
                };
                await WriteJson(ctx, 200, answer);
            });
        }

        private static void MapTables(WebApplication app, ServerStore store)
        {
            // An Azure Mobile Apps table endpoint also applies the OData options $filter, $orderby
            // and $select. Here those are ignored, and only since, skip or $skip, top or $top, and
            // eventId are read.
            app.MapGet("/tables/{table}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var q = ctx.Request.Query;
                DateTime? since = null;
                var sinceText = First(q, "since");
                if (!string.IsNullOrEmpty(sinceText))
                    since = ServerStore.ParseStamp(sinceText) ?? throw new StoreException(400, "since is not an ISO 8601 time");
                var skip = Int(First(q, "skip") ?? First(q, "$skip"), "skip") ?? 0;
                var top = Int(First(q, "top") ?? First(q, "$top"), "top");
                Guid? eventId = null;
                var eventText = First(q, "eventId");
                if (!string.IsNullOrEmpty(eventText))
                    eventId = Guid.TryParse(eventText, out var g) ? g : throw new StoreException(400, "eventId is not a Guid");

                var rows = store.Query(user, Table(ctx), since, skip, top, eventId);
                await WriteJson(ctx, 200, new JArray(rows));
            });

            app.MapGet("/tables/{table}/{id}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var row = store.Get(user, Table(ctx), Id(ctx));
                await WriteJson(ctx, 200, row, (string)row["version"]);
            });

            app.MapPost("/tables/{table}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var table = Table(ctx);
                var row = store.Insert(user, table, await ReadObject(ctx));
                ctx.Response.Headers.Location = $"/tables/{table}/{Uri.EscapeDataString((string)row["id"])}";
                await WriteJson(ctx, 201, row, (string)row["version"]);
            });

            app.MapMethods("/tables/{table}/{id}", new[] { "PATCH" }, async ctx =>
            {
                var user = RequireUser(ctx, store);
                var table = Table(ctx);
                var body = await ReadObject(ctx);
                var row = store.Patch(user, table, Id(ctx), body, IfMatch(ctx));
                await WriteJson(ctx, 200, row, (string)row["version"]);
            });

            app.MapDelete("/tables/{table}/{id}", async ctx =>
            {
                var user = RequireUser(ctx, store);
                var row = store.Delete(user, Table(ctx), Id(ctx), IfMatch(ctx));
                await WriteJson(ctx, 200, row, (string)row["version"]);
            });
        }

        // ---------------------------------------------------------------- helpers

        private static string RequireUser(HttpContext ctx, ServerStore store)
        {
            var token = ctx.Request.Headers["X-ZUMO-AUTH"].ToString();
            if (string.IsNullOrWhiteSpace(token))
                throw new StoreException(401, "Authentication required: the X-ZUMO-AUTH header is missing");
            return store.Authenticate(token) ?? throw new StoreException(401, "The session has expired or the token is not valid");
        }

        private static string Table(HttpContext ctx)
        {
            var name = (string)ctx.Request.RouteValues["table"];
            return ServerStore.TableName(name) ?? throw new StoreException(404, "No table " + name);
        }

        private static string Id(HttpContext ctx) => (string)ctx.Request.RouteValues["id"];

        private static string IfMatch(HttpContext ctx)
        {
            var value = ctx.Request.Headers.IfMatch.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static string First(IQueryCollection q, string key) => q.TryGetValue(key, out var v) ? v.ToString() : null;

        private static int? Int(string text, string name)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0) return n;
            throw new StoreException(400, name + " must be a whole number, 0 or more");
        }

        private static string Str(JObject body, string name)
        {
            var token = body.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        private static async Task<JObject> ReadObject(HttpContext ctx)
        {
            string text;
            using (var reader = new StreamReader(ctx.Request.Body))
                text = await reader.ReadToEndAsync();
            try
            {
                using var json = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                if (JToken.ReadFrom(json) is JObject obj) return obj;
            }
            catch (JsonException)
            {
            }
            throw new StoreException(400, "The body must be a JSON object");
        }

        private static readonly JsonSerializerSettings OutSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        private static Task WriteJson(HttpContext ctx, int status, object value, string etag = null)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            if (!string.IsNullOrEmpty(etag)) ctx.Response.Headers.ETag = "\"" + etag + "\"";
            var text = value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value, OutSettings);
            return ctx.Response.WriteAsync(text);
        }

        private static Task WriteText(HttpContext ctx, int status, string text)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            return ctx.Response.WriteAsync(text ?? "");
        }
    }
}
