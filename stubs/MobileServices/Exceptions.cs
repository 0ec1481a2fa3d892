// Stands in for the Azure Mobile Apps client SDK's HTTP failure exceptions
// (Microsoft.WindowsAzure.MobileServices.MobileServiceInvalidOperationException and its
// 409/412 subclasses carrying the server's copy of the row).
using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>A table request the server answered with an error status.</summary>
    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        internal MobileServiceInvalidOperationException(string message, HttpResponseMessage response, string rawResult)
            : base(message)
        {
            Response = response;
            RawResult = rawResult;
        }

        public HttpResponseMessage Response { get; }

        /// <summary>The response body as text (empty when there was none).</summary>
        internal string RawResult { get; }

        /// <summary>The exception for an error response: 409 and 412 get their own types.</summary>
        internal static MobileServiceInvalidOperationException FromResponse(HttpResponseMessage response, string text)
        {
            text = text ?? string.Empty;
            var message = string.Format("The request could not be completed. ({0} {1})", (int)response.StatusCode,
                string.IsNullOrEmpty(response.ReasonPhrase) ? response.StatusCode.ToString() : response.ReasonPhrase);
            if (text.Length > 0)
                message += " " + text;

            JObject value = null;
            try { value = JsonRows.Parse(text) as JObject; }
            catch (Exception) { /* not JSON: no server row */ }

            switch (response.StatusCode)
            {
                case HttpStatusCode.Conflict:
                    return new MobileServiceConflictException(message, response, text, value);
                case HttpStatusCode.PreconditionFailed:
                    return new MobileServicePreconditionFailedException(message, response, text, value);
                default:
                    return new MobileServiceInvalidOperationException(message, response, text);
            }
        }
    }

    /// <summary>409: the item's id already exists on the server; Value is the server row.</summary>
    public class MobileServiceConflictException : MobileServiceInvalidOperationException
    {
        internal MobileServiceConflictException(string message, HttpResponseMessage response, string rawResult, JObject value)
            : base(message, response, rawResult)
        {
            Value = value;
        }

        public JObject Value { get; }
    }

    /// <summary>412: the item's version is stale; Value is the current server row.</summary>
    public class MobileServicePreconditionFailedException : MobileServiceInvalidOperationException
    {
        internal MobileServicePreconditionFailedException(string message, HttpResponseMessage response, string rawResult, JObject value)
            : base(message, response, rawResult)
        {
            Value = value;
        }

        public JObject Value { get; }
    }
}
