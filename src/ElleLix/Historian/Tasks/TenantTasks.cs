using System.Collections.Generic;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Tasks
{
    /// <summary>
    /// Provisions a tenant: tells its status and marks it provisioned.
    /// </summary>
    public class ProvisionTenantTask
    {
        private readonly ITenantRepository tenantRepository;

        private readonly Tenant tenant;

        private readonly bool autoTenantProvisioningEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisionTenantTask"/> class.
        /// </summary>
        /// <param name="tenantRepository">The tenant repository.</param>
        /// <param name="tenant">The tenant.</param>
        /// <param name="autoTenantProvisioningEnabled">Whether tenants may be provisioned automatically.</param>
        public ProvisionTenantTask(ITenantRepository tenantRepository, Tenant tenant, bool autoTenantProvisioningEnabled)
        {
            this.tenantRepository = tenantRepository;
            this.tenant = tenant;
            this.autoTenantProvisioningEnabled = autoTenantProvisioningEnabled;
        }

        /// <summary>
        /// Tells whether tenants may be provisioned automatically.
        /// </summary>
        /// <returns>True when they may.</returns>
        public bool AutoTenantProvisionEnabled()
        {
            return this.autoTenantProvisioningEnabled;
        }

        /// <summary>
        /// Gets the provisioning status of the tenant.
        /// </summary>
        /// <returns>The stored tenant's status; None when there is no such tenant.</returns>
        public async Task<TenantCreationStatus> GetTenantStatus()
        {
            Tenant stored = await this.tenantRepository.GetTenantAsync(this.tenant.TenantId);
            return stored?.Status ?? new TenantCreationStatus { Status = TenantStatus.None };
        }

        /// <summary>
        /// Marks the stored tenant provisioned.
        /// </summary>
        /// <returns>The task.</returns>
        public Task ExecuteAsync()
        {
            var values = new Dictionary<string, object>
            {
                { "Status", new TenantCreationStatus { Status = TenantStatus.Provisioned } }
            };

            return this.tenantRepository.MergeAsync(string.Empty, this.tenant.TenantId.ToString(), values);
        }
    }

    /// <summary>
    /// Follows the deletion of a tenant.
    /// </summary>
    public class DeleteTenantTask
    {
        private readonly ITenantRepository tenantRepository;

        private readonly Tenant tenant;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteTenantTask"/> class.
        /// </summary>
        /// <param name="tenantRepository">The tenant repository.</param>
        /// <param name="tenant">The tenant.</param>
        public DeleteTenantTask(ITenantRepository tenantRepository, Tenant tenant)
        {
            this.tenantRepository = tenantRepository;
            this.tenant = tenant;
        }

        /// <summary>
        /// Gets the deletion status of the tenant.
        /// </summary>
        /// <returns>
        /// MarkedForDeletion while it is being deleted; None when there is no such tenant (any more); otherwise the
        /// stored tenant's provisioning status.
        /// </returns>
        public async Task<TenantDeletionStatus> GetDeleteTenantStatus()
        {
            Tenant stored = await this.tenantRepository.GetTenantAsync(this.tenant.TenantId);
            TenantStatus status = stored == null ? TenantStatus.None
                : stored.MarkedForDeletion ? TenantStatus.MarkedForDeletion
                : stored.Status?.Status ?? TenantStatus.None;
            return new TenantDeletionStatus { Status = status };
        }
    }
}
