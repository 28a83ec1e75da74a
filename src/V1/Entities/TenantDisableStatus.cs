namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The disable status of a tenant.
    /// </summary>
    public class TenantDisableStatus
    {
        /// <summary>Gets or sets the status (a name of ElleLix.Historian.Models.TenantStatus).</summary>
        public string Status { get; set; }

        /// <summary>
        /// Makes the entity of a status.
        /// </summary>
        /// <param name="model">The status.</param>
        /// <returns>The entity.</returns>
        public static TenantDisableStatus FromModel(Models.TenantDisableStatus model)
        {
            return new TenantDisableStatus { Status = model.Status.ToString() };
        }
    }
}
