using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpServer.SDATA
{
    /// <summary>
    /// A request as the modules read it: method, URI, form fields, URL-decoded query parameters,
    /// and the path's segments compared ignoring case.
    /// </summary>
    public class SDataRequest
    {
        private readonly string[] segments;

        public SDataRequest(IHttpRequest request)
        {
            Method = request.Method;
            Uri = request.Uri;
            Form = request.Form;
            Parameters = new Dictionary<string, string>();
            foreach (string key in request.QueryString.AllKeys.Where(key => key != null))
            {
                Parameters[key] = request.QueryString[key];
            }
            segments = Uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        public string Method { get; private set; }
        public Uri Uri { get; private set; }
        public HttpInput Form { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }

        /// <summary>The path's first segments are these.</summary>
        public bool StartsLike(params string[] parts)
        {
            return parts.Length <= segments.Length && parts.Select((part, i) => string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase)).All(same => same);
        }

        /// <summary>The path's segments are exactly these.</summary>
        public bool IsLike(params string[] parts)
        {
            return parts.Length == segments.Length && StartsLike(parts);
        }
    }
}
