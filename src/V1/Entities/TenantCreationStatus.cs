namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The provisioning status of a tenant.
    /// </summary>
    public class TenantCreationStatus
    {
        /// <summary>Gets or sets the status (a name of ElleLix.Historian.Models.TenantStatus).</summary>
        public string Status { get; set; }

        /// <summary>
        /// Makes the entity of a status.
        /// </summary>
        /// <param name="model">The status.</param>
        /// <returns>The entity.</returns>
        public static TenantCreationStatus FromModel(Models.TenantCreationStatus model)
        {
            return new TenantCreationStatus { Status = model.Status.ToString() };
        }
    }
}
