using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Routing;

namespace ElleLix.Historian.OData.Helpers
{
    /// <summary>
    /// Url helper that adds funnel host info in the link.
    /// </summary>
    /// <remarks>
    /// This is used by the funnels server to return a custom url back to the clients.
    /// Funnel server sends a header (X-WWOFunnelHost) with value https://<FunnelServerHost>/FunnelAPP/<FunnelName>
    /// This will then be appended to the url to make a link.
    /// </remarks>
    public class CustomUrlHelper : UrlHelper
    {
        /// <summary>
        /// Store a reference to the request message
        /// </summary>
        private readonly HttpRequestMessage httpRequestMessage;

        /// <summary>
        /// "https" protocol header prefix.
        /// </summary>
        private const string NchHttpsString = "https://{0}";

        /// <summary>
        /// "https" protocol header prefix.
        /// </summary>
        private const string NchHttpsStringWithPort = "https://{0}:{1}";

        /// <summary>
        /// "http" original URL header prefix.
        /// </summary>
        private const string NchHttpString = "http://{0}";

        /// <summary>
        /// "http" original URL header prefix.
        /// </summary>
        private const string NchHttpStringWithPort = "http://{0}:{1}";

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomUrlHelper"/> class.
        /// </summary>
        /// <param name="request">The http request message</param>
        public CustomUrlHelper(HttpRequestMessage request)
            : base(request)
        {
            this.httpRequestMessage = request;
        }

        /// <summary>
        /// Returns a URL link by route name using the given route values. The link is a
        /// combination of base url, an optional funneling host header, and the query URL path+fragment provided as input.
        /// </summary>
        /// <param name="routeName">The route name to use.</param>
        /// <param name="routeValues">An object that contains route values. Property names correspond to route parameter names.</param>
        /// <returns>The generated URL.</returns>
        public override string Link(string routeName, IDictionary<string, object> routeValues)
        {
            // get the url using base
            string url = base.Link(routeName, routeValues);

            // return as is, if invalid url
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            // IF the header was included, then replace the link with the funnel host path
            IEnumerable<string> headerValues = null;
            if (this.httpRequestMessage.Headers.TryGetValues("X-WWOFunnelHost", out headerValues))
            {
                Uri uri = new Uri(url);
                UriBuilder customFunnelPath = new UriBuilder(headerValues.FirstOrDefault());
                url = new Uri(customFunnelPath.Uri, customFunnelPath.Path.TrimEnd('/') + uri.PathAndQuery + uri.Fragment).ToString();
            }

            return url;
        }
    }
}
