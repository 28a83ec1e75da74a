/*
 * Runs the historian's OData service as a self-hosted Web API behind an HttpListener. Main loads
 * the data file, has UseServers build every store over that one data object and hand them to the
 * controllers' static defaults, registers the routes and a sign-in handler, and then accepts
 * connections. Each connection goes to ServeAsync on the thread pool, which turns the listener
 * request into an HttpRequestMessage, sends it through the in-memory HttpServer and copies the
 * result back.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.Stubs;
using ElleLix.Tracing;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Starts the Historian/v1 back end on an <see cref="HttpListener"/> bound to the address of the
    /// setting <c>ListenAddress</c>.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves requests until the process is stopped.
        /// </summary>
        public static void Main()
        {
            string address = ConfigurationManager.AppSettings["ListenAddress"] ?? "http://127.0.0.1:8080/";

            // The repository factory must be set before the first request, since controllers read
            // it from a static property.
            UseServers(HistorianData.Load(ResolvePath(ConfigurationManager.AppSettings["DataFile"] ?? "data/historian.json")));
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Index 0 puts the sign-in handler ahead of any handler that WebApiConfig.Register
            // added, so it sees each request first.
            config.MessageHandlers.Insert(0, new SignInHandler(ResolvePath(ConfigurationManager.AppSettings["UsersFile"] ?? "data/users.json"), ODataControllerBase.IsOnPremise));
            // Finishes building the configuration now, so route or handler errors show up at
            // start-up and not on the first request.
            config.EnsureInitialized();

            using (var server = new HttpServer(config))
            using (var invoker = new HttpMessageInvoker(server))
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(address);
                listener.Start();
                ElleLixEventSource.Log.Info("Historian/v1 listening on " + address);

                // GetContext blocks until a request arrives, and the loop ends only once the
                // listener stops.
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The task is not awaited, so requests are served concurrently and this loop
                    // goes straight back to accepting.
                    Task.Run(() => ServeAsync(invoker, context));
                }
            }
        }

        /// <summary>
        /// Hands the stand-ins of the historian's servers, over the data, to the controllers.
        /// </summary>
        /// <param name="data">The data of the servers.</param>
        public static void UseServers(HistorianData data)
        {
            // One storage object is passed for four of the factory's parameters, so those
            // repositories share its state.
            var storage = new HistorianStorage(data);
            var tenantTable = new TenantTable(data);
            ODataControllerBase.DefaultRepositoryFactory = new RepositoryFactory(
                storage,
                storage,
                storage,
                storage,
                new TagSearchService(data),
                new TagStore(data),
                new TagGroupStore(data),
                new DataSourceStore(data),
                tenantTable,
                new DataSubscriptionStore(data),
                new RuntimeDatabase(data));
            // Uses the same tenant table as the factory, so tenant changes made through this
            // service are seen by the repositories.
            ODataControllerBase.DefaultTenantManagementRequestNotification = new TenantManagementService(tenantTable);
        }

        /// <summary>
        /// Resolves a path of a setting against the folder of the program.
        /// </summary>
        /// <param name="path">The path, absolute or relative.</param>
        /// <returns>The absolute path.</returns>
        public static string ResolvePath(string path)
        {
            // If the setting is already absolute, Path.Combine returns it unchanged. For example,
            // "data/users.json" becomes the base folder plus that relative path.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>
        /// Copies a listener request into a request message, sends it through the server and copies the
        /// response back.
        /// </summary>
        /// <param name="invoker">The invoker of the server.</param>
        /// <param name="context">The listener context.</param>
        /// <returns>The task of the exchange.</returns>
        private static async Task ServeAsync(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            HttpListenerResponse listenerResponse = context.Response;
            try
            {
                HttpListenerRequest listenerRequest = context.Request;
                var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url);
                if (listenerRequest.HasEntityBody)
                {
                    request.Content = new StreamContent(listenerRequest.InputStream);
                }

                foreach (string name in listenerRequest.Headers.AllKeys)
                {
                    string[] values = listenerRequest.Headers.GetValues(name);
                    // Headers the request collection rejects, such as Content-Type, are content
                    // headers. They are kept only when a body exists to carry them.
                    if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    listenerResponse.StatusCode = (int)response.StatusCode;
                    // Transfer-Encoding is left out because the body is written below with a fixed
                    // length.
                    foreach (var header in response.Headers.Where(h => h.Key != "Transfer-Encoding"))
                    {
                        listenerResponse.AddHeader(header.Key, string.Join(", ", header.Value));
                    }

                    if (response.Content != null)
                    {
                        // The whole body is buffered so that its exact length can be set before
                        // any bytes are written.
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        // Content-Length is skipped here because ContentLength64 below sets it
                        // from the buffered body.
                        foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length"))
                        {
                            listenerResponse.AddHeader(header.Key, string.Join(", ", header.Value));
                        }

                        listenerResponse.ContentLength64 = body.Length;
                        await listenerResponse.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                ElleLixEventSource.Log.Error("Error serving " + context.Request.Url + ": " + ex);
                // A 500 status takes effect only if the response headers have not yet been sent.
                listenerResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                // Runs on success and on failure, so every listener response is closed exactly
                // once.
                listenerResponse.Close();
            }
        }
    }
}
