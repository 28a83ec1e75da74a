using System.Configuration;
using System.Security.Principal;
using System.Threading.Tasks;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.Tasks.DataSubscription;

namespace ElleLix.Historian.Tasks
{
    /// <summary>
    /// Creates the tasks that manage tenants and data subscriptions over the repositories.
    /// </summary>
    public class TaskFactory
    {
        private readonly RepositoryFactory repositoryFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFactory"/> class.
        /// </summary>
        /// <param name="repositoryFactory">The repositories the tasks work on.</param>
        public TaskFactory(RepositoryFactory repositoryFactory)
        {
            this.repositoryFactory = repositoryFactory;
        }

        /// <summary>
        /// Gets or sets a value indicating whether tenants may be provisioned automatically; starts as the
        /// setting AutoTenantProvisioningEnabled (default false).
        /// </summary>
        public static bool AutoTenantProvisioningEnabled { get; set; } =
            bool.TryParse(ConfigurationManager.AppSettings["AutoTenantProvisioningEnabled"], out bool enabled) && enabled;

        /// <summary>
        /// Gets the task that provisions a tenant.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <returns>The task.</returns>
        public ProvisionTenantTask GetProvisionTenantTask(Models.Tenant tenant)
        {
            return new ProvisionTenantTask(this.repositoryFactory.GetTenantRepository(), tenant, AutoTenantProvisioningEnabled);
        }

        /// <summary>
        /// Gets the task that follows the deletion of a tenant.
        /// </summary>
        /// <param name="user">The user asking.</param>
        /// <param name="tenant">The tenant.</param>
        /// <returns>The task.</returns>
        public DeleteTenantTask GetDeleteTenantTask(IPrincipal user, Models.Tenant tenant)
        {
            return new DeleteTenantTask(this.repositoryFactory.GetTenantRepository(), tenant);
        }

        /// <summary>
        /// Gets the task that registers a data subscription.
        /// </summary>
        /// <param name="user">The user asking.</param>
        /// <param name="dataSubscription">The data subscription, with its tenant and id set.</param>
        /// <returns>The task.</returns>
        public async Task<RegisterDataSubscriptionTask> GetRegisterDataSubscriptionTaskAsync(IPrincipal user, Models.DataSubscription dataSubscription)
        {
            return new RegisterDataSubscriptionTask(await this.repositoryFactory.GetDataSubscriptionRepositoryAsync(), dataSubscription);
        }

        /// <summary>
        /// Gets the task that deletes a data subscription of the user's tenant.
        /// </summary>
        /// <param name="user">The user asking.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        /// <returns>The task.</returns>
        public async Task<DeleteDataSubscriptionTask> GetDeleteDataSubscriptionTaskAsync(IPrincipal user, string dataSubscriptionId)
        {
            return new DeleteDataSubscriptionTask(
                await this.repositoryFactory.GetDataSubscriptionRepositoryAsync(),
                await this.repositoryFactory.GetUserTenantAsync(user),
                dataSubscriptionId);
        }
    }
}
