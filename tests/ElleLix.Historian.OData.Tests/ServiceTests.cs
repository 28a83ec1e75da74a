/*
 * End-to-end tests that send HTTP requests through TestServer, which hosts the service's
 * configuration over data from TestServer.CreateData, and then check status codes and parsed JSON
 * or XML bodies. Tests that need more rows take the default data, append generated values or tags,
 * and pass it to a new TestServer; each using block disposes its server at the end. Some tests
 * change shared static state, ODataControllerBase.IsOnPremise and
 * TaskFactory.AutoTenantProvisioningEnabled, or the server's Principal, between requests, so the
 * order of calls inside a test matters. Paging is checked by feeding the odata.nextLink of a first
 * response back into GetJson.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Xml.Linq;
using ElleLix.Historian.Models;
using ElleLix.Historian.Tasks;
using ElleLix.Historian.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// One test for each resource and request of the service, through the program's own configuration and the server stand-ins.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Appended after a tag condition, so it starts with and; it limits value queries to one
        /// hour.
        /// </summary>
        private const string Range = " and DateTime ge datetimeoffset'2020-03-28T00:00:00Z' and DateTime le datetimeoffset'2020-03-28T01:00:00Z'";

        /// <summary>
        /// Two-hour range for the summary sets, which filter on StartDateTime and EndDateTime
        /// instead of DateTime.
        /// </summary>
        private const string SummaryRange = " and StartDateTime ge datetimeoffset'2020-03-28T00:00:00Z' and EndDateTime le datetimeoffset'2020-03-28T02:00:00Z'";

        [Fact]
        public void ServiceDocumentListsTheEntitySetsInXmlAndJsonAndMetadataIsCsdl()
        {
            using (var server = new TestServer())
            {
                var xml = XDocument.Parse(server.Read(server.Get("")));
                var json = server.GetJson("?$format=json");
                var metadata = XDocument.Parse(server.Read(server.Get("$metadata")));

                // After summary filtering, the XML service document is expected to list 11 sets.
                Assert.Equal(11, xml.Descendants(XName.Get("collection", "http://www.w3.org/2007/app")).Count());
                Assert.Contains("TagSuggest", json["value"].Select(v => (string)v["name"]));
                Assert.Equal("Edmx", metadata.Root.Name.LocalName);
            }
        }

        [Fact]
        public void ProcessValuesByFilterPageByNextLinkAndNeedAFilter()
        {
            var data = TestServer.CreateData();
            // 5001 values one second apart exceed the page size of 5000 seen below, so exactly one
            // row falls on a second page.
            data.Values.AddRange(Enumerable.Range(0, 5001).Select(i => new DataValue { FQN = "P", DateTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(i), Value = i }));
            using (var server = new TestServer(data))
            {
                // Combines an or of tags, $select, a descending $orderby and $inlinecount; the
                // count covers all six matching rows.
                var values = server.GetJson("ProcessValues?$filter=(FQN eq 'A' or FQN eq 'B')" + Range + "&$select=FQN,Value&$orderby=DateTime desc&$inlinecount=allpages");
                var first = server.GetJson("ProcessValues?$filter=FQN eq 'P'");
                var next = server.GetJson((string)first["odata.nextLink"]);

                // The stable sort moves A rows first while keeping their returned order, so the
                // check needs descending times within A but ignores how A and B interleave.
                Assert.Equal(new[] { "A:4", "A:3", "A:2", "A:1", "A:0", "B:10" }, values["value"].Select(v => v["FQN"] + ":" + v["Value"]).OrderByDescending(v => v[0] == 'A').ToArray());
                Assert.Equal("6", (string)values["odata.count"]);
                // DateTime was not in $select, so the property is absent.
                Assert.Null(values["value"][0]["DateTime"]);
                Assert.Equal(5000, first["value"].Count());
                // The second page holds only the last value, 5000, and carries no further link.
                Assert.Equal(5000, (int)next["value"].Single()["Value"]);
                Assert.Null(next["odata.nextLink"]);
                // With no filter at all the answer is 204, while a comparison with the literal on
                // the left is accepted.
                Assert.Equal(HttpStatusCode.NoContent, server.Get("ProcessValues").StatusCode);
                Assert.Equal(HttpStatusCode.OK, server.Get("ProcessValues?$filter='A' eq FQN" + Range).StatusCode);
            }
        }

        [Fact]
        public void ProcessValuesBySqlSelectTheColumnsOfTheStatement()
        {
            using (var server = new TestServer())
            {
                // Statements address the History table; the response is expected to carry only the
                // selected columns, in the order of the SELECT list.
                var values = server.GetJson("ProcessValues?SQL=SELECT FQN, Value FROM History WHERE FQN = 'A' AND DateTime > '2020-03-28T01:30:00'");
                // A negative literal in the WHERE clause must not break the conversion, and the
                // same three rows come back.
                var negative = server.GetJson("ProcessValues?SQL=SELECT FQN, Value FROM History WHERE FQN = 'A' AND Value > -1 AND DateTime > '2020-03-28T01:30:00'");
                // UNION is refused with an error that names the single-SELECT rule.
                var union = server.Get("ProcessValues?SQL=SELECT FQN FROM History WHERE FQN = 'A' UNION SELECT FQN FROM History WHERE FQN = 'B'");

                Assert.Equal(new[] { 6.0, 7, 8 }, values["value"].Select(v => (double)v["Value"]));
                Assert.Equal(new[] { "FQN", "Value" }, ((JObject)values["value"][0]).Properties().Select(p => p.Name));
                Assert.Equal(3, negative["value"].Count());
                Assert.Contains("Only a single SELECT statement is supported", server.Read(union));
                Assert.Equal(HttpStatusCode.OK, server.Get("ProcessValues?SQL=SELECT FQN FROM History WHERE 'A' = FQN").StatusCode);
            }
        }

        [Fact]
        public void ProcessValuesByPostBodyAreValidated()
        {
            using (var server = new TestServer())
            {
                // The body gives FQN as an array, ISO times and Top 2; the first two values of A
                // in that hour are expected.
                var response = server.Send(HttpMethod.Post, "ProcessValues", "{\"FQN\":[\"A\"],\"StartDateTime\":\"2020-03-28T01:00:00Z\",\"EndDateTime\":\"2020-03-28T02:00:00Z\",\"Top\":2}");
                // A body without FQN is answered with 400, and the message names the missing
                // field.
                var invalid = server.Send(HttpMethod.Post, "ProcessValues", "{\"StartDateTime\":\"2020-03-28T01:00:00Z\"}");

                Assert.Equal(new[] { 4.0, 5 }, JObject.Parse(server.Read(response))["value"].Select(v => (double)v["Value"]));
                Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
                Assert.Contains("FQN", server.Read(invalid));
            }
        }

        [Fact]
        public void SummaryComputesAnalogStatisticsAndExpandsAndLinksRawValues()
        {
            using (var server = new TestServer())
            {
                // $select=Analog limits the summary to analog statistics, and $expand=Raw adds the
                // raw values inline.
                var summary = server.GetJson("Summary?$filter=FQN eq 'A'" + SummaryRange + "&$select=Analog&$expand=Raw").SelectToken("value[0]");
                // Addressing by key reads a single property, the Raw navigation set, and the
                // $links form that returns only addresses.
                var fqn = server.GetJson("Summary('A')/FQN");
                var raw = server.GetJson("Summary('A')/Raw");
                var links = server.GetJson("Summary('A')/$links/Raw");
                // The posted body asks for one hour, half of SummaryRange, so a lower average is
                // expected.
                var posted = JObject.Parse(server.Read(server.Send(HttpMethod.Post, "Summary", "{\"FQN\":[\"A\"],\"StartDateTime\":\"2020-03-28T00:00:00Z\",\"EndDateTime\":\"2020-03-28T01:00:00Z\",\"Select\":\"Analog\"}")));
                // With two tags, each summary gets its own raw values: nine for A and one for B.
                var both = server.GetJson("Summary?$filter=(FQN eq 'A' or FQN eq 'B')" + SummaryRange + "&$expand=Raw")["value"];

                Assert.Equal(3.5, (double)summary["Analog"]["Average"]);
                Assert.Equal(7.0, (double)summary["Analog"]["Maximum"]);
                Assert.Equal(9, summary["Raw"].Count());
                Assert.Equal("A", (string)fqn["value"]);
                Assert.Equal(9, raw["value"].Count());
                Assert.Equal("http://localhost/Historian/v1/Summary('A')/Raw('A')", (string)links["value"][0]);
                Assert.Equal(1.5, (double)posted.SelectToken("value[0].Analog.Average"));
                Assert.Equal(new[] { "A:9", "B:1" }, both.Select(s => s["FQN"] + ":" + s["Raw"].Count()));
            }
        }

        [Fact]
        public void AnalogSummaryPerResolutionAndDailyAcrossDaylightSavingTime()
        {
            // Sets the Mono registry location to a folder beside the test binaries before the CET
            // time zone is looked up.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            var data = TestServer.CreateData();
            // 72 hourly values of 1 for D, starting at 23:00 UTC, span three CET days around the
            // change to summer time.
            data.Values.AddRange(Enumerable.Range(0, 72).Select(i => new DataValue { FQN = "D", DateTime = new DateTimeOffset(2020, 3, 27, 23, 0, 0, TimeSpan.Zero).AddHours(i), Value = 1, OpcQuality = 192 }));
            // 10002 values alternate between P and Q, two per second, so each tag gets 5001 points
            // within the range.
            data.Values.AddRange(Enumerable.Range(0, 10002).Select(i => new DataValue { FQN = i % 2 == 0 ? "P" : "Q", DateTime = new DateTimeOffset(2020, 3, 28, 0, 0, 0, TimeSpan.Zero).AddSeconds(i / 2), Value = 1 }));
            using (var server = new TestServer(data))
            {
                // Resolution 3600000 splits the two-hour range into two hourly averages.
                var hourly = server.GetJson("AnalogSummary?$filter=FQN eq 'A'" + SummaryRange + "&Resolution=3600000");
                // Resolution 1000 over two hours gives 7200 intervals; the second page is expected
                // to hold 2200 of them, so the first held 5000.
                var next = server.GetJson((string)server.GetJson("AnalogSummary?$filter=FQN eq 'A'" + SummaryRange + "&Resolution=1000&$expand=Raw")["odata.nextLink"]);
                var both = server.GetJson("AnalogSummary?$filter=(FQN eq 'P' or FQN eq 'Q')" + SummaryRange + "&$expand=Raw");
                // Daily summaries in CET: the day with the change to summer time counts 23 hourly
                // values, and it ends at local midnight, which is 22:00 UTC once the offset is
                // +02:00.
                var daily = JObject.Parse(server.Read(server.Send(HttpMethod.Post, "AnalogSummary", "{\"FQN\":[\"D\"],\"StartDateTime\":\"2020-03-27T23:00:00Z\",\"EndDateTime\":\"2020-03-30T22:00:00Z\",\"PredefinedSummary\":\"Daily\",\"TimeZone\":\"CET\"}")));

                Assert.Equal(new[] { 1.5, 5.5 }, hourly["value"].Select(v => (double)v["Average"]));
                Assert.Equal(new[] { 24, 23, 24 }, daily["value"].Select(v => (int)v["Count"]));
                Assert.Equal(new DateTimeOffset(2020, 3, 29, 22, 0, 0, TimeSpan.Zero), (DateTimeOffset)daily.SelectToken("value[1].EndDateTime"));
                Assert.Equal(new[] { 2200, 9 }, new[] { next["value"].Count(), next["value"][0]["Raw"].Count() });
                // The expanded Raw values stop at 5000 per tag here, and this does not produce a
                // next link.
                Assert.Equal(new[] { 5000, 5000 }, both["value"].Select(v => v["Raw"].Count()));
                Assert.Null(both["odata.nextLink"]);
            }
        }

        [Fact]
        public void StateSummaryGivesTheTimeInEachState()
        {
            var data = TestServer.CreateData();
            data.Values.AddRange(Enumerable.Range(0, 10002).Select(i => new DataValue { FQN = i % 2 == 0 ? "P" : "Q", DateTime = new DateTimeOffset(2020, 3, 28, 0, 0, 0, TimeSpan.Zero).AddSeconds(i / 2), Value = 1 }));
            using (var server = new TestServer(data))
            {
                var states = server.GetJson("StateSummary?$filter=FQN eq 'S'" + SummaryRange)["value"];
                var next = server.GetJson((string)server.GetJson("StateSummary?$filter=FQN eq 'S'" + SummaryRange + "&Resolution=1000&$expand=Raw")["odata.nextLink"]);
                var both = server.GetJson("StateSummary?$filter=(FQN eq 'P' or FQN eq 'Q')" + SummaryRange + "&$expand=Raw");

                // Over the two hours the state tag S spends half its time at 0 and half at 1, and
                // state 0 has one fully contained period.
                Assert.Equal(new[] { "0:50", "1:50" }, states.Select(s => s["Value"] + ":" + s["Percent"]).OrderBy(s => s));
                Assert.Equal(1, (int)states.Single(s => (double)s["Value"] == 0)["CountContained"]);
                // As for analog summaries, 7200 one-second intervals split into a first page of
                // 5000 and a second of 2200.
                Assert.Equal(new[] { 2200, 2 }, new[] { next["value"].Count(), next["value"][0]["Raw"].Count() });
                Assert.Equal(new[] { 5000, 5000 }, both["value"].Select(v => v["Raw"].Count()));
                Assert.Null(both["odata.nextLink"]);
            }
        }

        [Fact]
        public void TagSearchRanksMatchesPagesByNextLinkAndGivesTheTag()
        {
            var data = TestServer.CreateData();
            // 160 bulk tags are more than one 150-row page, which leaves ten for the next link.
            data.Tags.AddRange(Enumerable.Range(0, 160).Select(i => new Tag { FQN = "Bulk." + i.ToString("000"), Source = "Bulk", TagName = "T" + i }));
            using (var server = new TestServer(data))
            {
                var search = server.GetJson("TagSearch?q=Flow");
                // q=* matches any tag, while kn and kv restrict the results by the Source
                // property.
                var first = server.GetJson("TagSearch?q=*&kn=Source&kv=Bulk&$top=150");
                var next = server.GetJson((string)first["odata.nextLink"]);
                var tag = server.GetJson("TagSearch('B')/Tag");

                Assert.Equal("B", (string)search["value"].Single()["FQN"]);
                Assert.Equal(150, first["value"].Count());
                Assert.Equal(Enumerable.Range(150, 10).Select(i => "Bulk." + i), next["value"].Select(v => (string)v["FQN"]));
                Assert.Equal("Coolant flow", (string)tag["value"].Single()["Description"]);
            }
        }

        [Fact]
        public void TagSuggestSuggestsFieldValuesAndLeadsToTheirSearchAndTags()
        {
            using (var server = new TestServer())
            {
                var suggest = server.GetJson("TagSuggest?q=Reac&searchFields=Source")["value"].Single();
                var search = server.GetJson("TagSuggest(FieldName='Source',Value='Reactor')/Search");
                var tags = server.GetJson("TagSuggest(FieldName='Source',Value='Utilities')/Tags");

                Assert.Equal("Reactor", (string)suggest["Value"]);
                // Each suggestion carries a link to its Search results ordered by SearchRanking,
                // with the space encoded as %20.
                Assert.EndsWith("TagSuggest(FieldName='Source',Value='Reactor')/Search?$orderby=SearchRanking%20desc", (string)suggest["Search@odata.navigationLinkUrl"]);
                Assert.Equal(new[] { "A", "B" }, search["value"].Select(v => (string)v["FQN"]).OrderBy(f => f));
                Assert.Equal("S", (string)tags["value"].Single()["FQN"]);
            }
        }

        [Fact]
        public void TagGroupsExpandTheirTagsAndGroupsInTheCloudAndOnPremise()
        {
            using (var server = new TestServer())
            {
                var reactor = server.GetJson("TagGroups?$expand=Tags,Groups")["value"].Single(g => (string)g["GroupID"] == "Reactor");
                var groups = server.GetJson("TagGroups('Reactor')/Groups");
                var paged = server.GetJson("TagGroups?$expand=Tags,Groups&$skip=1&$top=1")["value"].Single();
                var selected = server.GetJson("TagGroups('Reactor')?$select=GroupName")["value"].Single();
                // IsOnPremise is static and shared by all controllers, so finally resets it to
                // keep later requests and tests on the cloud path.
                ODataControllerBase.IsOnPremise = true;
                try
                {
                    var tags = server.GetJson("TagGroups('Reactor')/Tags");
                    var page = server.GetJson("TagGroups?$top=2");
                    var groupLinks = server.GetJson("TagGroups('Reactor')/$links/Groups");

                    Assert.Equal(new[] { "A", "B" }, tags["value"].Select(v => (string)v["FQN"]));
                    Assert.Equal(2, page["value"].Count());
                    Assert.EndsWith("Groups('Cooling')", (string)groupLinks["value"].Single());
                }
                finally
                {
                    ODataControllerBase.IsOnPremise = false;
                }

                Assert.Equal(new[] { "A", "B" }, reactor["Tags"].Select(v => (string)v["FQN"]));
                Assert.Equal("Cooling", (string)reactor["Groups"].Single()["GroupName"]);
                Assert.Equal("Cooling", (string)groups["value"].Single()["GroupID"]);
                Assert.Equal("Reactor", (string)selected["GroupName"]);
                // $skip=1&$top=1 is expected to pick Reactor, with both expansions still in place.
                Assert.Equal("Reactor:A,B:Cooling", paged["GroupID"] + ":" + string.Join(",", paged["Tags"].Select(v => (string)v["FQN"])) + ":" + paged["Groups"].Single()["GroupID"]);
                // An identity with an empty name is not authenticated, and the $links request must
                // then answer 401.
                server.Principal = new GenericPrincipal(new GenericIdentity(string.Empty), null);
                Assert.Equal(HttpStatusCode.Unauthorized, server.Get("TagGroups('Reactor')/$links/Tags").StatusCode);
            }
        }

        [Fact]
        public void TagPropertyValuesListSourcesWithTheirTags()
        {
            using (var server = new TestServer())
            {
                var values = server.GetJson("TagPropertyValues");
                var source = server.GetJson("TagPropertyValues(Name='Source',Value='Utilities')");
                var tags = server.GetJson("TagPropertyValues(Name='Source',Value='Reactor')/Tags");
                var name = server.GetJson("TagPropertyValues('Reactor')/Name");

                Assert.Equal(new[] { "Reactor", "Utilities" }, values["value"].Select(v => (string)v["Value"]));
                Assert.Equal("Utilities", (string)source["Value"]);
                Assert.Equal(new[] { "A", "B" }, tags["value"].Select(v => (string)v["FQN"]));
                Assert.Equal("Reactor", (string)name["value"]);
                // Cooling is not among the listed property values, so the answer is 404.
                Assert.Equal(HttpStatusCode.NotFound, server.Get("TagPropertyValues('Cooling')/Value").StatusCode);
                server.Principal = new GenericPrincipal(new GenericIdentity(string.Empty), null);
                Assert.Equal(HttpStatusCode.Unauthorized, server.Get("TagPropertyValues(Name='Source',Value='Reactor')/$links/Tags").StatusCode);
            }
        }

        [Fact]
        public void SystemParametersAreReadUnderTheCallersWindowsIdentity()
        {
            using (var server = new TestServer())
            {
                // The default principal already lists two parameters; the rest of the test runs as
                // the current Windows identity.
                Assert.Equal(2, server.GetJson("SystemParameters")["value"].Count());
                server.Principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

                var filtered = server.GetJson("SystemParameters?$filter=Name eq 'HistoryCacheSize'");
                var one = server.GetJson("SystemParameters('AutoStart')");

                // Parameter values come back as strings, numeric ones included.
                Assert.Equal("64", (string)filtered["value"].Single()["Value"]);
                Assert.Equal("1", (string)one["Value"]);
                Assert.Equal(HttpStatusCode.NotFound, server.Get("SystemParameters('Missing')").StatusCode);
            }
        }

        [Fact]
        public void DataSubscriptionsAreRegisteredOnceListedAndDeleted()
        {
            using (var server = new TestServer())
            {
                const string Body = "{\"DataSubscriptionName\":\"Hourly\",\"EndPoint\":\"https://example.invalid/hook\",\"DataType\":\"ValueChange\"}";
                var created = server.Send(HttpMethod.Post, "DataSubscriptions", Body);
                string id = (string)JObject.Parse(server.Read(created))["DataSubscriptionId"];

                Assert.Equal(HttpStatusCode.Created, created.StatusCode);
                // Posting the same subscription body a second time must answer 409.
                Assert.Equal(HttpStatusCode.Conflict, server.Send(HttpMethod.Post, "DataSubscriptions", Body).StatusCode);
                Assert.Equal("Hourly", (string)server.GetJson("DataSubscriptions('" + id + "')")["DataSubscriptionName"]);
                Assert.Equal(HttpStatusCode.OK, server.Send(HttpMethod.Delete, "DataSubscriptions('" + id + "')").StatusCode);
                Assert.Empty(server.GetJson("DataSubscriptions")["value"]);
                // A Basic-authenticated guest is expected to get 400, not 401.
                server.Principal = new GenericPrincipal(new GenericIdentity("guest", "Basic"), null);
                Assert.Equal(HttpStatusCode.BadRequest, server.Get("DataSubscriptions").StatusCode);
            }
        }

        [Fact]
        public void ProvisionTenantCreatesRenamesDisablesAndDeletesTenants()
        {
            using (var server = new TestServer())
            {
                const string Id = "7c1e2d3f-1111-4222-8333-944455556666";
                string body = "{\"TenantId\":\"" + Id + "\",\"TenantName\":\"Plant 7\"}";

                // AutoTenantProvisioningEnabled is a static switch; while it is off, provisioning
                // answers 403.
                TaskFactory.AutoTenantProvisioningEnabled = false;
                Assert.Equal(HttpStatusCode.Forbidden, server.Send(HttpMethod.Post, "ProvisionTenant", body).StatusCode);
                TaskFactory.AutoTenantProvisioningEnabled = true;
                Assert.Equal(HttpStatusCode.Accepted, server.Send(HttpMethod.Post, "ProvisionTenant", body).StatusCode);
                // Provisioning the same tenant again answers 409.
                Assert.Equal(HttpStatusCode.Conflict, server.Send(HttpMethod.Post, "ProvisionTenant", body).StatusCode);
                Assert.Equal("Provisioned", (string)server.GetJson("ProvisionTenant('" + Id + "')/Status")["Status"]);
                // On PUT, TenantOperation chooses the action; UpdateName and Disable are both
                // answered with 202.
                Assert.Equal(HttpStatusCode.Accepted, server.Send(HttpMethod.Put, "ProvisionTenant('" + Id + "')", "{\"TenantId\":\"" + Id + "\",\"TenantName\":\"Plant 8\",\"TenantOperation\":\"UpdateName\"}").StatusCode);
                Assert.Equal(HttpStatusCode.Accepted, server.Send(HttpMethod.Put, "ProvisionTenant('" + Id + "')", "{\"TenantId\":\"" + Id + "\",\"TenantName\":\"Plant 8\",\"TenantOperation\":\"Disable\"}").StatusCode);
                Assert.Equal("Disabled", (string)server.GetJson("ProvisionTenant('" + Id + "')/DisableStatus")["Status"]);
                // Deleting the server's own tenant answers 202, and the tenant is then reported as
                // MarkedForDeletion.
                Assert.Equal(HttpStatusCode.Accepted, server.Send(HttpMethod.Delete, "ProvisionTenant('" + TestServer.TenantId + "')").StatusCode);
                Assert.Equal("MarkedForDeletion", (string)server.GetJson("ProvisionTenant('" + TestServer.TenantId + "')/DeleteStatus")["Status"]);
            }
        }

        /// <summary>
        /// Each row sends one bad request and expects 400 with the given fragment in the body, so
        /// changing a server message can break a row; QueryTimeout=10 is below the accepted range.
        /// </summary>
        [Theory]
        [InlineData("GET", "ProcessValues?$filter=FQN eq 'A'&$top=-1", null, "Invalid $top '-1'")]
        [InlineData("GET", "ProcessValues?$filter=FQN eq 'A'&QueryTimeout=10", null, "QueryTimeout")]
        [InlineData("GET", "TagSearch?q=Flow&$skip=1", null, "Query option 'Skip' is not allowed")]
        [InlineData("GET", "ProvisionTenant('not-a-guid')/DeleteStatus", null, "Invalid tenant id")]
        [InlineData("POST", "DataSubscriptions", "{\"DataSubscriptionName\":\"\"}", "DataSubscription name) is empty")]
        [InlineData("POST", "ProvisionTenant", "{\"TenantName\":\"\"}", "TenantId")]
        public void MistakesAnswerBadRequestWithTheErrorTheCodeNames(string method, string path, string body, string error)
        {
            using (var server = new TestServer())
            {
                var response = server.Send(new HttpMethod(method), path, body);

                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains(error, server.Read(response));
            }
        }

        [Fact]
        public void LinksCarryTheFunnelHost()
        {
            using (var server = new TestServer())
            {
                // funnelHost puts the funnel header on the request, so metadata and navigation
                // links are expected to start with that host and the service path.
                var response = server.Send(HttpMethod.Get, "TagSearch?q=Flow", funnelHost: "https://funnel.example/App/F1");
                var search = JObject.Parse(server.Read(response));

                Assert.Equal("https://funnel.example/App/F1/Historian/v1/$metadata#TagSearch", (string)search["odata.metadata"]);
                Assert.Equal("https://funnel.example/App/F1/Historian/v1/TagSearch('B')/Tag", (string)search["value"][0]["Tag@odata.navigationLinkUrl"]);
            }
        }
    }
}
