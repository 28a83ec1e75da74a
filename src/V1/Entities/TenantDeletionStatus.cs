namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The deletion status of a tenant.
    /// </summary>
    public class TenantDeletionStatus
    {
        /// <summary>Gets or sets the status (a name of ElleLix.Historian.Models.TenantStatus).</summary>
        public string Status { get; set; }

        /// <summary>
        /// Makes the entity of a status.
        /// </summary>
        /// <param name="model">The status.</param>
        /// <returns>The entity.</returns>
        public static TenantDeletionStatus FromModel(Models.TenantDeletionStatus model)
        {
            return new TenantDeletionStatus { Status = model.Status.ToString() };
        }
    }
}
