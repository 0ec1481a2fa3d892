// Stands in for Microsoft.WindowsAzure.MobileServices.MobileServiceClient / IMobileServiceClient /
// MobileServiceUser (Azure Mobile Apps client SDK): the client that owns the HTTP pipeline, the
// signed-in user's token and the offline sync context.
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceClient
    {
        IMobileServiceSyncContext SyncContext { get; }

        MobileServiceUser CurrentUser { get; set; }

        void Logout();

        IMobileServiceSyncTable<T> GetSyncTable<T>();
    }

    /// <summary>The signed-in user; its token goes out as X-ZUMO-AUTH.</summary>
    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; }

        public string MobileServiceAuthenticationToken { get; set; }
    }

    public class MobileServiceClient : IMobileServiceClient
    {
        private readonly string serviceUrl;
        private readonly HttpClient http;
        private readonly MobileServiceSyncContext syncContext;
        private readonly ConcurrentDictionary<Type, object> syncTables = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// handlers form the HTTP pipeline in the order given: each DelegatingHandler hands on to
        /// the next, and the last one to an HttpClientHandler (unless it is a plain handler itself).
        /// </summary>
        public MobileServiceClient(string serviceUrl, params HttpMessageHandler[] handlers)
        {
            if (string.IsNullOrWhiteSpace(serviceUrl))
                throw new ArgumentNullException(nameof(serviceUrl));
            this.serviceUrl = serviceUrl.TrimEnd('/');
            http = new HttpClient(BuildPipeline(handlers));
            syncContext = new MobileServiceSyncContext(this);
        }

        public IMobileServiceSyncContext SyncContext => syncContext;

        public MobileServiceUser CurrentUser { get; set; }

        public void Logout()
        {
            CurrentUser = null;
        }

        public IMobileServiceSyncTable<T> GetSyncTable<T>()
        {
            return (IMobileServiceSyncTable<T>)syncTables.GetOrAdd(typeof(T),
                _ => new MobileServiceSyncTable<T>(syncContext, JsonRows.TableNameOf(typeof(T))));
        }

        private static HttpMessageHandler BuildPipeline(HttpMessageHandler[] handlers)
        {
            if (handlers == null || handlers.Length == 0)
                return new HttpClientHandler();

            HttpMessageHandler inner = null;
            for (int i = handlers.Length - 1; i >= 0; i--)
            {
                var handler = handlers[i] ?? throw new ArgumentException("A handler is null.", nameof(handlers));
                if (inner == null)
                {
                    if (handler is DelegatingHandler last && last.InnerHandler == null)
                        last.InnerHandler = new HttpClientHandler();
                }
                else
                {
                    if (!(handler is DelegatingHandler delegating))
                        throw new ArgumentException("Only the last handler may be a non-delegating handler.", nameof(handlers));
                    delegating.InnerHandler = inner;
                }
                inner = handler;
            }
            return inner;
        }

        /// <summary>
        /// One table request through the pipeline. Returns the parsed body, or null when the
        /// answer has no content; throws MobileServiceInvalidOperationException (or its 409/412
        /// subclasses) for an error status.
        /// </summary>
        internal async Task<JToken> SendTableRequestAsync(HttpMethod method, string tableName, string id, string query,
            string body, string version, CancellationToken cancellationToken = default(CancellationToken))
        {
            var uri = serviceUrl + "/tables/" + Uri.EscapeDataString(tableName);
            if (id != null)
                uri += "/" + Uri.EscapeDataString(id);
            if (!string.IsNullOrEmpty(query))
                uri += "?" + query;

            var request = new HttpRequestMessage(method, uri);
            // Only Accept, X-ZUMO-AUTH and If-Match headers go out here; the SDK client also adds
            // its own headers to every request, such as ZUMO-API-VERSION.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var token = CurrentUser?.MobileServiceAuthenticationToken;
            if (!string.IsNullOrEmpty(token))
                request.Headers.TryAddWithoutValidation("X-ZUMO-AUTH", token);
            if (!string.IsNullOrEmpty(version))
                request.Headers.TryAddWithoutValidation("If-Match", version.StartsWith("\"") ? version : "\"" + version + "\"");
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw MobileServiceInvalidOperationException.FromResponse(response, text);

            response.Dispose();
            request.Dispose();
            return JsonRows.Parse(text);
        }
    }
}
