/*
 * Unit tests for the request and response helpers, each calling a static helper or a delegating
 * handler directly with a hand-built HttpRequestMessage. The filter tests pass a response body by
 * ref to MessageFilterHelper.FilterSummaries and parse what comes back, so they check both which
 * entity sets are removed and which bodies are returned untouched. The format test wraps
 * ODataFormatQueryHandler around RecordingHandler inside an HttpMessageInvoker, so it can see the
 * Accept header after the handler has run. Every request comes from Get with one explicit Accept
 * value, so each test controls what the helpers see.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// The request and response helpers: the encryption of texts, the filtering of the service document and
    /// the metadata, and the Accept header that $format sets.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// Base address shared by the tests; the XML test expects its path part, /Historian/v1, to
        /// carry over into the rewritten xml:base.
        /// </summary>
        private const string Root = "http://localhost:9000/Historian/v1";

        [Fact]
        public void EncryptedTextDecryptsToTheSameText()
        {
            // The text mixes quotes, a non-ASCII degree sign and an OData datetimeoffset literal,
            // so the round trip also covers characters outside ASCII.
            const string Text = "FQN eq 'Reactor.Temp °C' and DateTime ge datetimeoffset'2020-01-01T00:00:00Z'";

            string cipher = ODataEncryptDecryptHelper.Encrypt(Text);

            // Comparing the decoded cipher with the UTF-8 bytes of the plain text checks that
            // Encrypt changes the content and does more than Base64-encode it;
            // Convert.FromBase64String also throws if the result is not Base64.
            Assert.NotEqual(Encoding.UTF8.GetBytes(Text), Convert.FromBase64String(cipher));
            Assert.Equal(Text, ODataEncryptDecryptHelper.Decrypt(cipher));
        }

        [Fact]
        public void JsonServiceDocumentLosesTheSummarySetsAndOtherResponsesStayAsTheyAre()
        {
            // Four sets: DailySummaries and the lower-case hourlysummaries are expected to be
            // dropped, while ProcessValues and the bare Summary set stay.
            string document = "{\"odata.metadata\":\"" + Root + "/$metadata\",\"value\":[{\"name\":\"ProcessValues\",\"url\":\"ProcessValues\"},"
                + "{\"name\":\"DailySummaries\",\"url\":\"DailySummaries\"},{\"name\":\"hourlysummaries\",\"url\":\"hourlysummaries\"},{\"name\":\"Summary\",\"url\":\"Summary\"}]}";
            // The request targets the service root with a JSON Accept header, which is the case
            // the filter is expected to act on.
            HttpRequestMessage request = Get(Root + "/", "application/json");

            string filtered = MessageFilterHelper.FilterSummaries(request, ref document);

            Assert.Equal(new[] { "ProcessValues", "Summary" }, JObject.Parse(filtered)["value"].Select(set => (string)set["name"]));

            // A body for any other address, here TagSearch, must come back as the very same string
            // instance, as Assert.Same checks by reference, even though it contains a Summaries
            // name.
            string feed = "{\"value\":[{\"name\":\"DailySummaries\"}]}";
            Assert.Same(feed, MessageFilterHelper.FilterSummaries(Get(Root + "/TagSearch", "application/json"), ref feed));
        }

        [Fact]
        public void XmlServiceDocumentLosesTheSummarySetsAndTakesTheFunnelHostAsBase()
        {
            XNamespace app = "http://www.w3.org/2007/app";
            // Atom service document with the app namespace as its default; HourlySummaries is in
            // mixed case here and is still expected to go.
            string document = "<service xml:base=\"" + Root + "/\" xmlns=\"http://www.w3.org/2007/app\" xmlns:atom=\"http://www.w3.org/2005/Atom\"><workspace><atom:title>Default</atom:title>"
                + "<collection href=\"ProcessValues\"><atom:title>ProcessValues</atom:title></collection>"
                + "<collection href=\"DailySummaries\"><atom:title>DailySummaries</atom:title></collection>"
                + "<collection href=\"HourlySummaries\"><atom:title>HourlySummaries</atom:title></collection></workspace></service>";
            HttpRequestMessage request = Get(Root, "application/xml");
            // With the X-WWOFunnelHost header present, xml:base is expected to become the header
            // value followed by the service path, without the trailing slash of the original base.
            request.Headers.Add("X-WWOFunnelHost", "https://funnel.example.com/tenant1");

            XDocument filtered = XDocument.Parse(MessageFilterHelper.FilterSummaries(request, ref document));

            // Collections are looked up in the app namespace, so output that lost the default
            // namespace would match none and fail.
            Assert.Equal(new[] { "ProcessValues" }, filtered.Descendants(app + "collection").Select(c => (string)c.Attribute("href")));
            Assert.Equal("https://funnel.example.com/tenant1/Historian/v1", (string)filtered.Root.Attribute(XNamespace.Xml + "base"));
        }

        [Fact]
        public void MetadataLosesTheSummarySets()
        {
            XNamespace edm = "http://schemas.microsoft.com/ado/2009/11/edm";
            // CSDL metadata with the entity sets in the EDM namespace; the last set lists
            // EntityType before Name, so removal can't depend on attribute order.
            string metadata = "<edmx:Edmx Version=\"1.0\" xmlns:edmx=\"http://schemas.microsoft.com/ado/2007/06/edmx\"><edmx:DataServices><Schema Namespace=\"Default\" xmlns=\"" + edm + "\">"
                + "<EntityContainer Name=\"Container\"><EntitySet Name=\"ProcessValues\" EntityType=\"V1.ProcessValue\" />"
                + "<EntitySet Name=\"DailySummaries\" EntityType=\"V1.Summary\" /><EntitySet EntityType=\"V1.Summary\" Name=\"MinutelySummaries\" /></EntityContainer></Schema></edmx:DataServices></edmx:Edmx>";

            XDocument filtered = XDocument.Parse(MessageFilterHelper.FilterSummaries(Get(Root + "/$metadata", "application/xml"), ref metadata));

            Assert.Equal(new[] { "ProcessValues" }, filtered.Descendants(edm + "EntitySet").Select(set => (string)set.Attribute("Name")));
            // The container itself must remain; only its summary sets are taken out.
            Assert.Single(filtered.Descendants(edm + "EntityContainer"));
        }

        /// <summary>
        /// Cases: $format=xml, json and atom map to their media types; the bare root and $metadata
        /// become application/xml without $format; any other address without $format becomes
        /// application/json.
        /// </summary>
        [Theory]
        [InlineData("/ProcessValues?$format=xml", "application/xml")]
        [InlineData("?$format=json", "application/json")]
        [InlineData("/ProcessValues?$format=atom", "application/atom+xml")]
        [InlineData("", "application/xml")]
        [InlineData("/$metadata", "application/xml")]
        [InlineData("/ProcessValues?$top=1", "application/json")]
        public void FormatQueryOptionOrTheAddressSetsTheAcceptHeader(string path, string accept)
        {
            var inner = new RecordingHandler();
            // ODataFormatQueryHandler passes the request on to RecordingHandler, so the request
            // can be inspected after the handler has changed it.
            var invoker = new HttpMessageInvoker(new ODataFormatQueryHandler { InnerHandler = inner });

            // The request starts with text/html, so any other Accept value seen afterwards was set
            // by the handler; Wait blocks because the test method is synchronous.
            invoker.SendAsync(Get(Root + path, "text/html"), CancellationToken.None).Wait();

            // Single also fails if the handler appended a value instead of replacing text/html.
            Assert.Equal(accept, inner.Request.Headers.Accept.Single().MediaType);
        }

        private static HttpRequestMessage Get(string uri, string accept)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd(accept);
            return request;
        }

        /// <summary>
        /// Keeps the request that reaches it and answers 200.
        /// </summary>
        private class RecordingHandler : HttpMessageHandler
        {
            public HttpRequestMessage Request { get; private set; }

            /// <summary>
            /// Stores the request and returns an empty response, 200 by default, with no network
            /// call.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                this.Request = request;
                return Task.FromResult(new HttpResponseMessage());
            }
        }
    }
}
