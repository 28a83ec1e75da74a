using System;

namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The states of a tenant's provisioning, deletion or disabling.
    /// </summary>
    public enum TenantStatus
    {
        /// <summary>No such tenant, or nothing going on.</summary>
        None,

        /// <summary>Being provisioned (or, for a deletion, being deleted).</summary>
        Provisioning,

        /// <summary>Provisioned.</summary>
        Provisioned,

        /// <summary>Marked for deletion.</summary>
        MarkedForDeletion,

        /// <summary>Disabled.</summary>
        Disabled,

        /// <summary>Enabled.</summary>
        Enabled
    }

    /// <summary>
    /// The provisioning status of a tenant.
    /// </summary>
    public class TenantCreationStatus
    {
        /// <summary>Gets or sets the status.</summary>
        public TenantStatus Status { get; set; }
    }

    /// <summary>
    /// The deletion status of a tenant.
    /// </summary>
    public class TenantDeletionStatus
    {
        /// <summary>Gets or sets the status.</summary>
        public TenantStatus Status { get; set; }
    }

    /// <summary>
    /// The disable status of a tenant.
    /// </summary>
    public class TenantDisableStatus
    {
        /// <summary>Gets or sets the status.</summary>
        public TenantStatus Status { get; set; }
    }

    /// <summary>
    /// Where and how a tenant's events are stored.
    /// </summary>
    public class EventConfiguration
    {
    }

    /// <summary>
    /// A tenant (account) of the cloud historian and its storage.
    /// </summary>
    public class Tenant
    {
        /// <summary>Gets or sets the id of the tenant.</summary>
        public Guid TenantId { get; set; }

        /// <summary>Gets or sets the name of the tenant.</summary>
        public string TenantName { get; set; }

        /// <summary>Gets or sets the provisioning status.</summary>
        public TenantCreationStatus Status { get; set; }

        /// <summary>Gets or sets a value indicating whether the tenant is disabled.</summary>
        public bool Disabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the tenant is marked for deletion.</summary>
        public bool MarkedForDeletion { get; set; }

        /// <summary>Gets or sets the id of the tenant's group.</summary>
        public int TenantGroupId { get; set; }

        /// <summary>Gets or sets the most tags the tenant may have.</summary>
        public int TagCountLimt { get; set; }

        /// <summary>Gets or sets the most tags with history the tenant may have.</summary>
        public int HistoryTagCountLimt { get; set; }

        /// <summary>Gets or sets the most auto-summarized tags the tenant may have.</summary>
        public int AutoSummarizationTagCountLimt { get; set; }

        /// <summary>Gets or sets the event storage configuration.</summary>
        public EventConfiguration EventStorage { get; set; }

        /// <summary>Gets or sets the thumbprint of the authorization certificate.</summary>
        public string AuthorizationCertificateThumbprint { get; set; }

        /// <summary>Gets or sets a value indicating whether values are summarized automatically.</summary>
        public bool AutoSummarization { get; set; }

        /// <summary>Gets or sets the configuration store.</summary>
        public string ConfigurationStore { get; set; }

        /// <summary>Gets or sets the document collection name.</summary>
        public string DocumentDBCollectionName { get; set; }

        /// <summary>Gets or sets the event store.</summary>
        public string EventStore { get; set; }

        /// <summary>Gets or sets the analytics store.</summary>
        public string AnalyticsStore { get; set; }

        /// <summary>Gets or sets the raw data store.</summary>
        public string RawDataStore { get; set; }

        /// <summary>Gets or sets the kind of metadata storage.</summary>
        public string MetadataStorageType { get; set; }

        /// <summary>Gets or sets the metadata store.</summary>
        public string MetadataStore { get; set; }

        /// <summary>Gets or sets a value indicating whether retrieval is enabled.</summary>
        public bool RetrievalEnabled { get; set; }

        /// <summary>Gets or sets the secured encryption key.</summary>
        public string SecuredEncryptionKey { get; set; }

        /// <summary>Gets or sets the endpoint of the storage API.</summary>
        public string StorageApiEndpoint { get; set; }

        /// <summary>Gets or sets the value store.</summary>
        public string ValueStore { get; set; }

        /// <summary>Gets or sets the name of the search service.</summary>
        public string SearchServiceName { get; set; }

        /// <summary>Gets or sets the key of the search service.</summary>
        public string SearchServiceKey { get; set; }

        /// <summary>Gets or sets the status of the search index migration.</summary>
        public string SearchIndexMigrationStatus { get; set; }

        /// <summary>Gets or sets the trace flags.</summary>
        public int TraceFlags { get; set; }
    }

    /// <summary>
    /// A tenant being deleted, kept until it expires.
    /// </summary>
    public class DeletedTenant : Tenant
    {
        /// <summary>Gets or sets the deletion status.</summary>
        public TenantDeletionStatus DeleteStatus { get; set; }

        /// <summary>Gets or sets a value indicating whether the tenant can still be recovered.</summary>
        public bool Recoverable { get; set; }

        /// <summary>Gets or sets when the deleted tenant expires; null: not set.</summary>
        public DateTimeOffset? ExpiresOn { get; set; }
    }
}
