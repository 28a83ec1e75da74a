using System.Security.Principal;
using System.Threading.Tasks;

namespace ElleLix.Historian.Management
{
    /// <summary>
    /// The operations the tenant management service carries out on a tenant.
    /// </summary>
    public enum TenantManagementOperation
    {
        /// <summary>No operation.</summary>
        None,

        /// <summary>Renames the tenant.</summary>
        UpdateName,

        /// <summary>Disables the tenant.</summary>
        Disable,

        /// <summary>Deletes the tenant.</summary>
        Delete
    }

    /// <summary>
    /// A request to the tenant management service.
    /// </summary>
    public class TenantManagementRequest
    {
        /// <summary>Gets or sets the operation.</summary>
        public TenantManagementOperation Operation { get; set; }

        /// <summary>Gets or sets the id of the tenant.</summary>
        public string TenantId { get; set; }

        /// <summary>Gets or sets the product asking.</summary>
        public string Product { get; set; }
    }

    /// <summary>
    /// Hands tenant management requests to the tenant management service.
    /// </summary>
    public interface ITenantManagementRequestNotification
    {
        /// <summary>
        /// Notifies the tenant management service of a request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="user">The user asking.</param>
        /// <returns>True when the service took the request.</returns>
        Task<bool> NotifyAsync(TenantManagementRequest request, IPrincipal user);
    }
}
