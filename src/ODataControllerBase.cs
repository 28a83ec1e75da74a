using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using ElleLix.Historian.Management;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// The base of the Historian/v1 controllers: the services they use, the caller's identity and tenant, the
    /// request's host, and the navigation links of the entity sets.
    /// </summary>
    public abstract class ODataControllerBase : ODataController
    {
        /// <summary>
        /// Header a funnel server sends with its own base address (https://host/FunnelAPP/FunnelName).
        /// </summary>
        private const string FunnelHostHeader = "X-WWOFunnelHost";

        /// <summary>
        /// The impersonation of the caller, while it lasts.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="ODataControllerBase"/> class with the default services.
        /// </summary>
        protected ODataControllerBase()
        {
            this.RepositoryFactory = DefaultRepositoryFactory;
            this.TaskFactory = new Tasks.TaskFactory(this.RepositoryFactory);
            this.CacheFactory = DefaultCacheFactory;
            this.TenantManagementRequestNotification = DefaultTenantManagementRequestNotification;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the service runs on-premise (callers sign in with their Windows
        /// identity) rather than in the cloud; starts as the setting IsOnPremise (default false).
        /// </summary>
        public static bool IsOnPremise { get; set; } =
            bool.TryParse(ConfigurationManager.AppSettings["IsOnPremise"], out bool onPremise) && onPremise;

        /// <summary>
        /// Gets or sets the repositories every controller gets; the program sets them at start.
        /// </summary>
        public static RepositoryFactory DefaultRepositoryFactory { get; set; } = new RepositoryFactory();

        /// <summary>
        /// Gets or sets the caches every controller gets.
        /// </summary>
        public static CacheFactory DefaultCacheFactory { get; set; } = new CacheFactory();

        /// <summary>
        /// Gets or sets the tenant management notification every controller gets; null: none.
        /// </summary>
        public static ITenantManagementRequestNotification DefaultTenantManagementRequestNotification { get; set; }

        /// <summary>
        /// Gets or sets the repositories.
        /// </summary>
        public RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// Gets or sets the tasks over the repositories.
        /// </summary>
        public Tasks.TaskFactory TaskFactory { get; set; }

        /// <summary>
        /// Gets or sets the caches.
        /// </summary>
        public CacheFactory CacheFactory { get; set; }

        /// <summary>
        /// Gets or sets the tenant management notification; null: none.
        /// </summary>
        public ITenantManagementRequestNotification TenantManagementRequestNotification { get; set; }

        /// <summary>
        /// URL-decodes a key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The decoded key.</returns>
        public static string DecodeKeyValue(string key)
        {
            return Uri.UnescapeDataString(key);
        }

        /// <summary>
        /// Puts the funnel host of the request's X-WWOFunnelHost header (if any) in front of a URI's path, as
        /// CustomUrlHelper does for links.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="uri">The URI; null gives null.</param>
        /// <returns>The URI through the funnel, or the URI as it is.</returns>
        public static Uri ReplaceODataHost(HttpRequestMessage request, Uri uri)
        {
            IEnumerable<string> headerValues;
            if (uri == null || !request.Headers.TryGetValues(FunnelHostHeader, out headerValues))
            {
                return uri;
            }

            UriBuilder funnelPath = new UriBuilder(headerValues.FirstOrDefault());
            return new Uri(funnelPath.Uri, funnelPath.Path.TrimEnd('/') + uri.PathAndQuery + uri.Fragment);
        }

        /// <summary>
        /// Makes each entity of a set link its navigation properties as Set('key')/Nav.
        /// </summary>
        /// <typeparam name="T">Type of the entities.</typeparam>
        /// <param name="entitySet">The entity set.</param>
        /// <param name="keyName">The property that holds the key.</param>
        /// <param name="navigationProperties">The navigation properties.</param>
        public static void BuildNavigationLink<T>(EntitySetConfiguration<T> entitySet, string keyName, params string[] navigationProperties)
            where T : class
        {
            PropertyInfo key = typeof(T).GetProperty(keyName);
            BuildLinks(entitySet, navigationProperties, entity => ToKeyLiteral(key.GetValue(entity)), null);
        }

        /// <summary>
        /// Makes each entity of a set link its navigation properties as Set(Fixed='value',Key='key')/Nav, where
        /// the first key part has a fixed value.
        /// </summary>
        /// <typeparam name="T">Type of the entities.</typeparam>
        /// <param name="entitySet">The entity set.</param>
        /// <param name="fixedKeyName">The name of the first key part.</param>
        /// <param name="fixedKeyValue">The value of the first key part.</param>
        /// <param name="keyName">The property that holds the second key part.</param>
        /// <param name="navigationProperties">The navigation properties.</param>
        public static void BuildCompositeNavigationLink<T>(EntitySetConfiguration<T> entitySet, string fixedKeyName, string fixedKeyValue, string keyName, params string[] navigationProperties)
            where T : class
        {
            PropertyInfo key = typeof(T).GetProperty(keyName);
            BuildLinks(
                entitySet,
                navigationProperties,
                entity => fixedKeyName + "=" + ToKeyLiteral(fixedKeyValue) + "," + keyName + "=" + ToKeyLiteral(key.GetValue(entity)),
                null);
        }

        /// <summary>
        /// Makes each entity of a set link its navigation properties as Set(First='a',Second='b')/Nav followed by
        /// a query string.
        /// </summary>
        /// <typeparam name="T">Type of the entities.</typeparam>
        /// <param name="entitySet">The entity set.</param>
        /// <param name="firstKeyName">The property that holds the first key part.</param>
        /// <param name="secondKeyName">The property that holds the second key part.</param>
        /// <param name="navigationProperties">The navigation properties.</param>
        /// <param name="queryString">The query string appended to the links ("?..."), or null.</param>
        public static void BuildSearchCompositeNavigationLink<T>(EntitySetConfiguration<T> entitySet, string firstKeyName, string secondKeyName, string[] navigationProperties, string queryString = null)
            where T : class
        {
            PropertyInfo firstKey = typeof(T).GetProperty(firstKeyName);
            PropertyInfo secondKey = typeof(T).GetProperty(secondKeyName);
            BuildLinks(
                entitySet,
                navigationProperties,
                entity => firstKeyName + "=" + ToKeyLiteral(firstKey.GetValue(entity)) + "," + secondKeyName + "=" + ToKeyLiteral(secondKey.GetValue(entity)),
                queryString);
        }

        /// <summary>
        /// Sets the URL helper to one that carries the funnel host into links.
        /// </summary>
        /// <param name="controllerContext">The controller context.</param>
        protected override void Initialize(HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
            this.Url = new CustomUrlHelper(this.Request);
        }

        /// <summary>
        /// Tells whether the caller signed in.
        /// </summary>
        /// <returns>True when the request's principal is authenticated.</returns>
        protected bool IsUserAuthorized()
        {
            return this.User != null && this.User.Identity != null && this.User.Identity.IsAuthenticated;
        }

        /// <summary>
        /// Gets the tenant of a user: the one the claim "TenantId" of the principal names.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The tenant, or null.</returns>
        protected Task<Models.Tenant> GetTenantAsync(IPrincipal user)
        {
            return this.RepositoryFactory.GetUserTenantAsync(user);
        }

        /// <summary>
        /// Gets scheme://host[:port] of the request, or of the funnel host when the request came through one.
        /// </summary>
        /// <returns>The base URL, without a trailing slash.</returns>
        protected string GetBaseUrl()
        {
            Uri root = new Uri(this.Request.RequestUri.GetLeftPart(UriPartial.Authority));
            return ReplaceODataHost(this.Request, root).AbsoluteUri.TrimEnd('/');
        }

        /// <summary>
        /// Gets the port the request reached the service on.
        /// </summary>
        /// <param name="useFunnelHost">Whether the funnel host's port counts when the request came through one.</param>
        /// <returns>The port.</returns>
        protected int GetPort(bool useFunnelHost)
        {
            return (useFunnelHost ? ReplaceODataHost(this.Request, this.Request.RequestUri) : this.Request.RequestUri).Port;
        }

        /// <summary>
        /// Takes the first skip + top items: the skip itself is applied after (by EnableQuery or by the caller).
        /// </summary>
        /// <typeparam name="T">Type of the items.</typeparam>
        /// <param name="items">The items.</param>
        /// <param name="skip">The number of items that will be skipped.</param>
        /// <param name="top">The number of items wanted; 0 for no limit.</param>
        /// <returns>The items.</returns>
        protected IEnumerable<T> ApplySkipAndTop<T>(IEnumerable<T> items, int skip, int top)
        {
            return top == 0 ? items : items.Take(skip + top);
        }

        /// <summary>
        /// On-premise, impersonates the caller's Windows identity until UndoImpersonateUser; otherwise nothing.
        /// </summary>
        protected void ImpersonateUser()
        {
            WindowsIdentity identity = this.User == null ? null : this.User.Identity as WindowsIdentity;
            if (IsOnPremise && identity != null && this.impersonationContext == null)
            {
                this.impersonationContext = identity.Impersonate();
            }
        }

        /// <summary>
        /// Ends the impersonation of ImpersonateUser, if any.
        /// </summary>
        protected void UndoImpersonateUser()
        {
            if (this.impersonationContext != null)
            {
                this.impersonationContext.Undo();
                this.impersonationContext = null;
            }
        }

        /// <summary>
        /// Registers the link Set(keys)/Nav[queryString] of each navigation property named.
        /// </summary>
        private static void BuildLinks<T>(EntitySetConfiguration<T> entitySet, string[] navigationProperties, Func<T, string> keys, string queryString)
            where T : class
        {
            foreach (NavigationPropertyConfiguration navigationProperty in entitySet.EntityType.NavigationProperties.Where(n => navigationProperties.Contains(n.Name)).ToList())
            {
                entitySet.HasNavigationPropertyLink(
                    navigationProperty,
                    (context, property) =>
                    {
                        string odataPath = entitySet.Name + "(" + keys(context.EntityInstance) + ")/" + property.Name;
                        string link = context.Url.Link(context.Request.ODataProperties().RouteName, new Dictionary<string, object> { { "odataPath", odataPath } });
                        return new Uri(link + queryString);
                    },
                    false);
            }
        }

        /// <summary>
        /// Writes a key value as an OData string literal: quoted, quotes doubled, URL-escaped.
        /// </summary>
        private static string ToKeyLiteral(object value)
        {
            return "'" + Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''")) + "'";
        }
    }
}
