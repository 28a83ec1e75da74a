using System;
using ElleLix.Historian.Management;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A tenant to provision, or an operation on one.
    /// </summary>
    public class Tenant
    {
        /// <summary>Gets or sets the id of the tenant.</summary>
        public Guid TenantId { get; set; }

        /// <summary>Gets or sets the name of the tenant.</summary>
        public string TenantName { get; set; }

        /// <summary>Gets or sets the operation of an update.</summary>
        public TenantManagementOperation TenantOperation { get; set; }

        /// <summary>
        /// Makes the model of a tenant.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>The model.</returns>
        public static Models.Tenant ToModel(Tenant entity)
        {
            return new Models.Tenant { TenantId = entity.TenantId, TenantName = entity.TenantName };
        }
    }
}
