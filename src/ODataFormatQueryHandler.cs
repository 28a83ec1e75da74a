using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Handles the $format parameter in the query URL
    /// </summary>
    public class ODataFormatQueryHandler : DelegatingHandler
    {
        /// <summary>
        /// Sends the incoming request message asynchronously to the inner handler 
        /// after handling the $format parameter in the query URL
        /// </summary>       
        /// <param name="request">the request message</param>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>The task object representing the asynchronous operation</returns>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A missing $format yields null. The value is URL-decoded.
            string format = System.Net.Http.UriExtensions.ParseQueryString(request.RequestUri)["$format"];

    
            // in case format is not specified in the URL query
            if (string.IsNullOrEmpty(format))
            {
                // get the default format based on the request URL
                format = GetDefaultFormat(request);
            }

            // set the accept header based upon the value of $format parameter in the query 
            switch (format)
            {
                // The format names are case-sensitive. "XML" goes to the default branch, fails to
                // parse as a media type, and gets a 400 response.
                case "xml":
                    {
                        // Accept is cleared in every branch, so $format overrides whatever the
                        // client sent.
                        request.Headers.Accept.Clear();
                        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/xml"));
                        break;
                    }

                case "json":
                case null:
                    {
                        request.Headers.Accept.Clear();
                        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
                        break;
                    }

                case "atom":
                    {
                        request.Headers.Accept.Clear();
                        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/atom+xml"));
                        break;
                    }

                case "slimevent":
                    {
                        request.Headers.Accept.Clear();
                        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/x-slimevent"));
                        request.Properties["$optimized"] = true;
                        break;
                    }

                // Any other value must be a full media type, for example
                // "application/json;odata=verbose".
                default:
                    {
                        MediaTypeWithQualityHeaderValue mediaType;
                        if (!MediaTypeWithQualityHeaderValue.TryParse(format, out mediaType))
                        {
                            // The response is returned directly and the inner handler never runs.
                            return Task.FromResult(request.CreateErrorResponse(HttpStatusCode.BadRequest, "Invalid $format '" + format + "'"));
                        }

                        request.Headers.Accept.Clear();
                        request.Headers.Accept.Add(mediaType);
                        break;
                    }
            }

            return base.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Gets the default format based on the request URL.
        /// </summary>
        /// <param name="request">the request message</param>
        /// <returns>Default format as XML/ json</returns>
        private static string GetDefaultFormat(HttpRequestMessage request)
        {
            if (request.RequestUri.Segments.Length > 0)
            {
                // The v1 root defaults to XML and the v2 root to JSON, using the same root test as
                // MessageFilterHelper.
                if (request.RequestUri.LocalPath.ToUpperInvariant().TrimEnd('/').EndsWith("Historian/v1".ToUpperInvariant()))
                {
                    return "xml";
                }
                else if (request.RequestUri.LocalPath.ToUpperInvariant().TrimEnd('/').EndsWith("Historian/v2".ToUpperInvariant()))
                {
                    return "json";
                }
                else
                {
                    foreach (string segment in request.RequestUri.Segments)
                    {
                        // Segments are raw, so an encoded "%24metadata" is decoded before
                        // comparing. This comparison is case-sensitive.
                        if (HttpUtility.UrlDecode(segment).Contains("$metadata"))
                        {
                            return "xml";
                        }
                    }
                }
            }

            // All other paths default to JSON, so the default never returns null or an empty
            // string.
            return "json";
        }
    }
}
