using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Runs the <see cref="MessageFilterHelper"/> on the responses: the service document and the metadata
    /// are filtered, and the custom tag headers are added.
    /// </summary>
    public class MessageFilterHandler : DelegatingHandler
    {
        /// <summary>
        /// Sends the request to the inner handler and filters its response.
        /// </summary>
        /// <param name="request">the request message</param>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>The filtered response</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            if (response.Content == null)
            {
                return response;
            }

            if (response.IsSuccessStatusCode)
            {
                string original = await response.Content.ReadAsStringAsync();
                string content = original;
                string filtered = MessageFilterHelper.FilterSummaries(request, ref content);

                // FilterSummaries hands back the very same string for a response it does not filter.
                if (!ReferenceEquals(filtered, original))
                {
                    var filteredContent = new StringContent(filtered);
                    filteredContent.Headers.ContentType = response.Content.Headers.ContentType;
                    response.Content = filteredContent;
                }
            }

            MessageFilterHelper.AddTagCustomHeader(request, response);
            return response;
        }
    }
}
