using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;


namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Provides response message modification for metadata based on the hosting web
    /// server, date summaries based on client side implementation requirements.
    /// </summary>
    public static class MessageFilterHelper
    {
        #region Constants

        /// <summary>
        /// Content type for json
        /// </summary>
        private const string ApplicationJson = "application/json";

        /// <summary>
        /// Content type for xml
        /// </summary>
        private const string ApplicationAtomXml = "application/atom+xml";

        /// <summary>
        /// Content type for plain text
        /// </summary>
        private const string TextPlain = "text/plain";

        /// <summary>
        /// Daily summaries entity
        /// </summary>
        private const string DailySummaries = "DAILYSUMMARIES";

        /// <summary>
        /// Hourly summaries entity
        /// </summary>
        private const string HourlySummaries = "HOURLYSUMMARIES";
   
        /// <summary>
        /// Minutely summaries entity
        /// </summary>
        private const string MinutelySummaries = "MINUTELYSUMMARIES";

        /// <summary>
        /// Metadata filter
        /// </summary>
        private const string Metadata = "$METADATA";
        #endregion

        #region Public Methods

        /// <summary>
        /// Responses of the service root have the daily, hourly and minutely summary
        /// entities removed to ensure backwards compatibility. Metadata responses get
        /// their base url replaced by the requested host and are filtered the same way.
        /// </summary>
        /// <param name="request">The requested http/https/</param>
        /// <param name="content">the content of the response</param>
        /// <returns>modified content</returns>
        public static string FilterSummaries(HttpRequestMessage request, ref string content)
        {
            // Only the service root of either version is filtered. Trailing slashes are trimmed
            // and case is ignored, so "/historian/v2/" matches too, and any deeper path falls
            // through to the metadata check.
            if (request.RequestUri.LocalPath.ToUpperInvariant().TrimEnd('/').EndsWith("Historian/v1".ToUpperInvariant())
                || request.RequestUri.LocalPath.ToUpperInvariant().TrimEnd('/').EndsWith("Historian/v2".ToUpperInvariant()))
            {
                string requestAcceptance = request.Headers.Accept.ToString();
                if (requestAcceptance.ToLowerInvariant().Contains(ApplicationJson) ||
                    requestAcceptance.ToLowerInvariant().Contains(ApplicationAtomXml) || 
                    requestAcceptance.ToLowerInvariant().Contains(TextPlain))
                {
                    // Atom and plain-text requests are parsed as JSON here as well, so their body
                    // must be a JSON object with a top-level "value" array.
                    return FormatJsonContent(request, ref content);
                }

                // Anything else, including an empty Accept header, is parsed as XML, and a body
                // that is not well-formed XML makes XDocument.Parse throw.
                return FormatXMLContent(request, ref content);
            }

            // This is reached only for non-root paths. The match is case-insensitive and may sit
            // anywhere in the path.
            if (request.RequestUri.LocalPath.ToUpperInvariant().Contains(Metadata))
            {
                return FormatMetadataXMLContent(request, ref content);
            }

            // Other responses pass through unchanged and the ref argument is left as it was.
            return content;
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Replaces baseurl modfied with the requested url within the metadata service
        /// with the hosts filtered summaries where neccasary.
        /// </summary>
        /// <param name="request">the request that was sent</param>
        /// <param name="content">the response that was sent</param>
        /// <returns>modified response</returns>
        private static string FormatMetadataXMLContent(HttpRequestMessage request, ref string content)
        {
            XDocument document = XDocument.Parse(content);
            // The xml:base attribute is rewritten to the host the client used; a root without it
            // keeps its links as they are.
            XAttribute baseUri = document.Root.Attribute(XNamespace.Xml + "base");

            if (baseUri != null)
            {
                baseUri.SetValue(ODataControllerBase.ReplaceODataHost(request, request.RequestUri));
            }

            // An element is dropped when its first or last attribute value contains the name, and
            // attributes in between are not checked. Contains also matches longer names, and the
            // element's whole subtree goes with it.
            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(DailySummaries)
                         || node.LastAttribute.Value.ToUpperInvariant().Contains(DailySummaries)).Remove();

            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(HourlySummaries)
                         || node.LastAttribute.Value.ToUpperInvariant().Contains(HourlySummaries)).Remove();

            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(MinutelySummaries)
                         || node.LastAttribute.Value.ToUpperInvariant().Contains(MinutelySummaries)).Remove();
            
            // Both the ref argument and the return value carry the filtered text.
            content = document.ToString();
            return content;
        }

        /// <summary>
        /// Response data is filtered for removing daily, hourly or minutely
        /// summaries for backwards compatibility if the request was for legacy endpoints.
        /// </summary>
        /// <param name="request">the request message</param>
        /// <param name="content">the response sent</param>
        /// <returns>modified response</returns>
        private static string FormatXMLContent(HttpRequestMessage request, ref string content)
        {
            XDocument document = XDocument.Parse(content);
            XAttribute baseUri = document.Root.Attribute(XNamespace.Xml + "base");

            if (baseUri != null)
            {
                baseUri.SetValue(ODataControllerBase.ReplaceODataHost(request, request.RequestUri));
            }

            // Unlike the metadata filter, only the first attribute is examined here.
            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(DailySummaries)).Remove();

            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(HourlySummaries)).Remove();

            document.Descendants()
                .Where(node => node.HasAttributes)
                .Where(node => node.FirstAttribute.Value.ToUpperInvariant().Contains(MinutelySummaries)).Remove();

            content = document.ToString();
            return content;
        }

        /// <summary>
        /// Removes the daily, hourly and minutely summary entities from the json
        /// response for backwards compatibility.
        /// </summary>
        /// <param name="request">the request message</param>
        /// <param name="content">the response that was sent</param>
        /// <returns>modifed response</returns>
        private static string FormatJsonContent(HttpRequestMessage request, ref string content)
        {
            // The body must be a JSON object with a "value" array, and each entry must carry a
            // string "name". A missing "value" or "name" yields null and throws below.
            JObject objectSummaries = JObject.Parse(content);
            List<JToken> summariesToBeRemoved = new List<JToken>();

            foreach (JToken token in objectSummaries["value"])
            {
                string entityName = (string)token["name"];
                // This is an exact, case-insensitive name match, unlike the substring match used
                // for XML.
                if (entityName.Equals(DailySummaries, StringComparison.InvariantCultureIgnoreCase) ||
                    entityName.Equals(HourlySummaries, StringComparison.InvariantCultureIgnoreCase) ||
                    entityName.Equals(MinutelySummaries, StringComparison.InvariantCultureIgnoreCase))
                {
                    summariesToBeRemoved.Add(token);
                }
            }

            // Removal happens in a second pass because removing tokens from the array while the
            // first loop enumerates it would break that enumeration.
            foreach (JToken token in summariesToBeRemoved)
            {
                token.Remove();
            }

            // JToken.ToString() re-serializes with indentation, so the output text differs from
            // the input even when nothing is removed.
            content = objectSummaries.ToString();
            return content;
        }

        /// <summary>
        /// Add the custom tag values to the response header
        /// </summary>        
        /// <param name="request">the request message</param>
        /// <param name="response">the response message</param>
        public static void AddTagCustomHeader(HttpRequestMessage request, HttpResponseMessage response)
        {
            // If there is a custom tag source, add this to the response header
            if (request.Properties.ContainsKey("X-Tag-CommonSource"))
            {
                // The header goes on the content headers, so response.Content must be non-null.
                // Add appends, so a value already present is not replaced.
                response.Content.Headers.Add("X-Tag-CommonSource", request.Properties["X-Tag-CommonSource"] as string);
            }

            // If there is a common stem/prefix, add this to the response header
            if (request.Properties.ContainsKey("X-Tag-CommonPrefix"))
            {
                response.Content.Headers.Add("X-Tag-CommonPrefix", request.Properties["X-Tag-CommonPrefix"] as string);
            }

            // If there is a common suffix, add this to the response header
            if (request.Properties.ContainsKey("X-Tag-CommonSuffix"))
            {
                response.Content.Headers.Add("X-Tag-CommonSuffix", request.Properties["X-Tag-CommonSuffix"] as string);
            }           
        }

        #endregion        
    }
}
