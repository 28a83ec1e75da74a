using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Tasks.DataSubscription
{
    /// <summary>
    /// The outcomes of registering a data subscription.
    /// </summary>
    public enum RegisterDataSubscriptionStatus
    {
        /// <summary>Registered.</summary>
        Success,

        /// <summary>A data subscription with the same id exists.</summary>
        RegisteredAlready,

        /// <summary>Not registered.</summary>
        Failed
    }

    /// <summary>
    /// The outcome of registering a data subscription.
    /// </summary>
    public class RegisterDataSubscriptionResult
    {
        /// <summary>Gets or sets the status.</summary>
        public RegisterDataSubscriptionStatus Status { get; set; }

        /// <summary>Gets or sets what went wrong.</summary>
        public string Message { get; set; }

        /// <summary>Gets or sets the registered data subscription.</summary>
        public Models.DataSubscription DataSubscription { get; set; }
    }

    /// <summary>
    /// Registers a data subscription unless one with its (deterministic) id exists.
    /// </summary>
    public class RegisterDataSubscriptionTask
    {
        private readonly IDataSubscriptionRepository repository;

        private readonly Models.DataSubscription dataSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterDataSubscriptionTask"/> class.
        /// </summary>
        /// <param name="repository">The data subscription repository, or null.</param>
        /// <param name="dataSubscription">The data subscription.</param>
        public RegisterDataSubscriptionTask(IDataSubscriptionRepository repository, Models.DataSubscription dataSubscription)
        {
            this.repository = repository;
            this.dataSubscription = dataSubscription;
        }

        /// <summary>
        /// Registers the data subscription.
        /// </summary>
        /// <returns>The outcome.</returns>
        public async Task<RegisterDataSubscriptionResult> ExecuteAsync()
        {
            // The constructor accepts a null repository, and that case becomes a Failed result
            // here instead of an exception.
            if (this.repository == null)
            {
                return new RegisterDataSubscriptionResult { Status = RegisterDataSubscriptionStatus.Failed, Message = "No data subscription store" };
            }

            // The lookup uses the subscription's own tenant and id. It passes
            // CancellationToken.None, so this read cannot be cancelled.
            Models.DataSubscription existing = await this.repository.GetDataSubscriptionByIdAsync(
                this.dataSubscription.TenantId.ToString(), this.dataSubscription.Id.ToString(), CancellationToken.None);
            if (existing != null)
            {
                // Nothing is written in this case. The stored subscription is returned instead of
                // the given one, so the caller sees what is actually registered.
                return new RegisterDataSubscriptionResult
                {
                    Status = RegisterDataSubscriptionStatus.RegisteredAlready,
                    Message = "Data subscription " + this.dataSubscription.Name + " is registered already",
                    DataSubscription = existing
                };
            }

            await this.repository.CreateAsync(this.dataSubscription);
            // Success hands back the instance that was passed in.
            return new RegisterDataSubscriptionResult { Status = RegisterDataSubscriptionStatus.Success, DataSubscription = this.dataSubscription };
        }
    }

    /// <summary>
    /// The outcomes of deleting a data subscription.
    /// </summary>
    public enum DeleteDataSubscriptionStatus
    {
        /// <summary>Deleted.</summary>
        Success,

        /// <summary>Not deleted.</summary>
        Failed
    }

    /// <summary>
    /// The outcome of deleting a data subscription.
    /// </summary>
    public class DeleteDataSubscriptionResult
    {
        /// <summary>Gets or sets the status.</summary>
        public DeleteDataSubscriptionStatus Status { get; set; }

        /// <summary>Gets or sets what went wrong.</summary>
        public string Message { get; set; }

        /// <summary>Gets or sets the status code of the response.</summary>
        public HttpStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// Deletes a data subscription of a tenant.
    /// </summary>
    public class DeleteDataSubscriptionTask
    {
        private readonly IDataSubscriptionRepository repository;

        private readonly string dataSubscriptionId;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteDataSubscriptionTask"/> class.
        /// </summary>
        /// <param name="repository">The data subscription repository, or null.</param>
        /// <param name="tenant">The tenant of the user asking, or null.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        public DeleteDataSubscriptionTask(IDataSubscriptionRepository repository, Models.Tenant tenant, string dataSubscriptionId)
        {
            this.repository = repository;
            // Kept as a public property so callers can read which tenant the task acts for.
            this.Tenant = tenant;
            this.dataSubscriptionId = dataSubscriptionId;
        }

        /// <summary>
        /// Gets the tenant whose data subscription is deleted.
        /// </summary>
        public Models.Tenant Tenant { get; private set; }

        /// <summary>
        /// Deletes the data subscription.
        /// </summary>
        /// <returns>The outcome.</returns>
        public async Task<DeleteDataSubscriptionResult> ExecuteAsync()
        {
            if (this.repository == null)
            {
                return new DeleteDataSubscriptionResult { Status = DeleteDataSubscriptionStatus.Failed, Message = "No data subscription store" };
            }

            // A null tenant fails here, before the store is read.
            if (this.Tenant == null)
            {
                return new DeleteDataSubscriptionResult { Status = DeleteDataSubscriptionStatus.Failed, Message = "Invalid Tenant Id" };
            }

            // The same tenant id string is used for both the lookup and the delete. This keeps the
            // delete scoped to the asking tenant, so an id belonging to another tenant is reported
            // as not found.
            string tenantId = this.Tenant.TenantId.ToString();
            // DeleteAsync is only reached for a subscription this lookup found. A missing one
            // yields Failed with its id in the message.
            if (await this.repository.GetDataSubscriptionByIdAsync(tenantId, this.dataSubscriptionId, CancellationToken.None) == null)
            {
                return new DeleteDataSubscriptionResult
                {
                    Status = DeleteDataSubscriptionStatus.Failed,
                    Message = "Data subscription " + this.dataSubscriptionId + " not found"
                };
            }

            await this.repository.DeleteAsync(tenantId, this.dataSubscriptionId);
            // Only success sets StatusCode. Every Failed result leaves it at
            // default(HttpStatusCode), which is 0.
            return new DeleteDataSubscriptionResult { Status = DeleteDataSubscriptionStatus.Success, StatusCode = HttpStatusCode.OK };
        }
    }
}
