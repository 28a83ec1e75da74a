// Stand-in for the sign-in service of the historian (a sign-in service is not rebuilt here): Basic credentials
// are checked against a users file that names each user's tenant (cloud), or the process's own Windows identity
// signs in (on-premise). A request without valid credentials gets 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Repositories;
using Newtonsoft.Json;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// A user of the users file.
    /// </summary>
    public class SignInUser
    {
        /// <summary>Gets or sets the user name.</summary>
        public string UserName { get; set; }

        /// <summary>Gets or sets the password.</summary>
        public string Password { get; set; }

        /// <summary>Gets or sets the id of the user's tenant.</summary>
        public string TenantId { get; set; }
    }

    /// <summary>
    /// Puts the signed-in principal on each request, or answers 401.
    /// </summary>
    public class SignInHandler : DelegatingHandler
    {
        private readonly IList<SignInUser> users;

        private readonly bool onPremise;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignInHandler"/> class.
        /// </summary>
        /// <param name="usersFile">The users file (JSON array of users); not read on-premise.</param>
        /// <param name="onPremise">Whether the process's Windows identity signs in.</param>
        public SignInHandler(string usersFile, bool onPremise)
        {
            this.onPremise = onPremise;
            this.users = onPremise ? new List<SignInUser>() : JsonConvert.DeserializeObject<List<SignInUser>>(File.ReadAllText(usersFile));
        }

        /// <summary>
        /// Signs the request in and sends it on, or answers 401.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The response.</returns>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            IPrincipal principal = this.onPremise ? new WindowsPrincipal(WindowsIdentity.GetCurrent()) : this.SignIn(request);
            if (principal == null)
            {
                var response = request.CreateResponse(HttpStatusCode.Unauthorized);
                response.Headers.WwwAuthenticate.ParseAdd("Basic realm=\"Historian\"");
                return Task.FromResult(response);
            }

            request.GetRequestContext().Principal = principal;
            Thread.CurrentPrincipal = principal;
            return base.SendAsync(request, cancellationToken);
        }

        private IPrincipal SignIn(HttpRequestMessage request)
        {
            var authorization = request.Headers.Authorization;
            if (authorization == null || !string.Equals(authorization.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || authorization.Parameter == null)
            {
                return null;
            }

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter));
            }
            catch (FormatException)
            {
                return null;
            }

            int colon = credentials.IndexOf(':');
            SignInUser user = colon < 0 ? null : this.users.FirstOrDefault(u =>
                u.UserName == credentials.Substring(0, colon) && u.Password == credentials.Substring(colon + 1));
            if (user == null)
            {
                return null;
            }

            var identity = new ClaimsIdentity(
                new[] { new Claim(ClaimTypes.Name, user.UserName), new Claim(RepositoryFactory.TenantIdClaimType, user.TenantId) },
                "Basic");
            return new ClaimsPrincipal(identity);
        }
    }
}
