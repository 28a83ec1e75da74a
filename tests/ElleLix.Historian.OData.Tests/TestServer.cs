/*
 * Runs the program's own Web API configuration in memory for tests. The constructor writes a
 * HistorianData set to a temporary JSON file, loads it back with HistorianData.Load and passes the
 * result to the static Program.UseServers. It then registers WebApiConfig on a new
 * HttpConfiguration and wraps an HttpServer in an invoker. A handler placed first in the pipeline
 * copies the server's mutable Principal onto every request, so a test can change identity between
 * calls. Send and its helpers build requests under the Historian/v1 base and block until the
 * response arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Http;
using ElleLix.Historian.Models;
using ElleLix.Historian.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// Reads the settings that the program keeps in static fields before a test runs: under Mono, System.Web's
    /// first query-string parse in the tests' application domain leaves ConfigurationManager.AppSettings empty.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// A module initializer runs when the module loads, before any test code touches the
        /// helper.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Read()
        {
            // This forces the helper's static constructor to run now, so its static fields are
            // filled at load time. The runtime runs a class constructor at most once, so a later
            // first use does not run it again.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ODataEncryptDecryptHelper).TypeHandle);
        }
    }

    /// <summary>
    /// The program's own configuration served in memory, with a signed-in principal on each request.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// The same value goes into CreateData's provisioned tenant and into the default
        /// principal's TenantId claim, so tenant-scoped requests find that tenant.
        /// </summary>
        public const string TenantId = "0a8b5c7e-3d2f-4e1a-9b6c-1d2e3f4a5b6c";

        private readonly HttpMessageInvoker invoker;

        public TestServer(HistorianData data = null)
        {
            string file = Path.GetTempFileName();
            // The data goes through a file because HistorianData.Load takes a path. The file is
            // deleted only after Load returns.
            File.WriteAllText(file, JsonConvert.SerializeObject(data ?? CreateData()));
            Program.UseServers(HistorianData.Load(file));
            File.Delete(file);

            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Index 0 puts this handler ahead of every handler that WebApiConfig.Register added.
            config.MessageHandlers.Insert(0, new PrincipalHandler(this));
            this.invoker = new HttpMessageInvoker(new HttpServer(config));
            // A non-empty authentication type ("Basic") makes the identity count as authenticated.
            this.Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "operator"), new Claim("TenantId", TenantId) }, "Basic"));
        }

        /// <summary>
        /// The handler reads this property on each request, so a new value takes effect from the
        /// next Send.
        /// </summary>
        public IPrincipal Principal { get; set; }

        public HttpResponseMessage Send(HttpMethod method, string pathAndQuery, string json = null, string funnelHost = null)
        {
            var request = new HttpRequestMessage(method, new Uri(new Uri("http://localhost/Historian/v1/"), pathAndQuery));
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            if (funnelHost != null)
            {
                // The header is sent only when a host is given.
                request.Headers.Add("X-WWOFunnelHost", funnelHost);
            }

            // Blocking on Result surfaces failures as an AggregateException.
            return this.invoker.SendAsync(request, CancellationToken.None).Result;
        }

        public HttpResponseMessage Get(string pathAndQuery)
        {
            return this.Send(HttpMethod.Get, pathAndQuery);
        }

        public JObject GetJson(string pathAndQuery)
        {
            // Parsing throws if the body is not a JSON object.
            return JObject.Parse(this.Read(this.Get(pathAndQuery)));
        }

        /// <summary>
        /// Tags A (analog, every 15 minutes on 2020-03-28 from 00:00 to 02:00 UTC: 0, 1, 2, ...), B (analog) and
        /// S (state: 0 until 01:00, then 1), in the sources Reactor (A, B) and Utilities (S); the groups Reactor,
        /// Utilities and Cooling (under Reactor); the test's tenant; two system parameters.
        /// </summary>
        public static HistorianData CreateData()
        {
            // The nine A values fall at 15*i minutes for i = 0..8, so they run from 00:00 (value
            // 0) to 02:00 (value 8).
            var start = new DateTimeOffset(2020, 3, 28, 0, 0, 0, TimeSpan.Zero);
            var data = new HistorianData
            {
                Tenants = { new Tenant { TenantId = Guid.Parse(TenantId), TenantName = "Plant", Status = new TenantCreationStatus { Status = TenantStatus.Provisioned } } },
                Tags =
                {
                    new Tag { FQN = "A", Source = "Reactor", TagName = "Temperature", Description = "Core temperature" },
                    new Tag { FQN = "B", Source = "Reactor", TagName = "Flow", Description = "Coolant flow" },
                    new Tag { FQN = "S", Source = "Utilities", TagName = "Pump", Description = "Pump state" }
                },
                Values = Enumerable.Range(0, 9).Select(i => new DataValue { FQN = "A", DateTime = start.AddMinutes(15 * i), Value = i, OpcQuality = 192 }).ToList(),
                TagGroups =
                {
                    new TagGroup { GroupID = "Reactor", GroupName = "Reactor" },
                    new TagGroup { GroupID = "Utilities", GroupName = "Utilities" },
                    new TagGroup { GroupID = "Cooling", GroupName = "Cooling", ParentID = "Reactor" }
                },
                DataSources = { new DataSource { DataSourceName = "Reactor" }, new DataSource { DataSourceName = "Utilities" } },
                SystemParameters = { new SystemParameter { Name = "AutoStart", Value = "1" }, new SystemParameter { Name = "HistoryCacheSize", Value = "64" } }
            };
            data.Values.Add(new DataValue { FQN = "B", DateTime = start, Value = 10, OpcQuality = 192 });
            // S holds 0 at the start and 1 from 01:00, which gives it two points. B has a single
            // point.
            data.Values.Add(new DataValue { FQN = "S", DateTime = start, Value = 0, OpcQuality = 192 });
            data.Values.Add(new DataValue { FQN = "S", DateTime = start.AddHours(1), Value = 1, OpcQuality = 192 });
            return data;
        }

        public string Read(HttpResponseMessage response)
        {
            // A response with no content reads as an empty string.
            return response.Content == null ? string.Empty : response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            this.invoker.Dispose();
        }

        /// <summary>
        /// Puts the test's principal on each request, where the host's sign-in puts the signed-in one.
        /// </summary>
        private sealed class PrincipalHandler : DelegatingHandler
        {
            private readonly TestServer server;

            public PrincipalHandler(TestServer server)
            {
                this.server = server;
            }

            protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // This replaces whatever principal the request context already had.
                request.GetRequestContext().Principal = this.server.Principal;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a module initializer (C# 9), which net48 does not declare itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
