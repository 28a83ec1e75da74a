// Stand-in for the tenant management service that takes the back end's tenant requests (notifications): it
// carries them out at once on the tenant table, marking a tenant for deletion or disabling it.
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using ElleLix.Historian.Management;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The tenant management service.
    /// </summary>
    public class TenantManagementService : ITenantManagementRequestNotification
    {
        private readonly ITenantRepository tenants;

        /// <summary>
        /// Initializes a new instance of the <see cref="TenantManagementService"/> class.
        /// </summary>
        /// <param name="tenants">The tenant table the requests are carried out on.</param>
        public TenantManagementService(ITenantRepository tenants)
        {
            this.tenants = tenants;
        }

        /// <summary>
        /// Carries out a request: Delete marks the tenant for deletion, Disable disables it.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="user">The user asking.</param>
        /// <returns>True when carried out; false for an unknown tenant or another operation.</returns>
        public async Task<bool> NotifyAsync(TenantManagementRequest request, IPrincipal user)
        {
            Guid tenantId;
            if (!Guid.TryParse(request.TenantId, out tenantId))
            {
                return false;
            }

            Tenant tenant = await this.tenants.GetTenantAsync(tenantId);
            string property = request.Operation == TenantManagementOperation.Delete ? "MarkedForDeletion"
                : request.Operation == TenantManagementOperation.Disable ? "Disabled"
                : null;
            if (tenant == null || property == null)
            {
                return false;
            }

            await this.tenants.MergeAsync(string.Empty, tenant.TenantId.ToString(), new Dictionary<string, object> { { property, true } });
            return true;
        }
    }
}
