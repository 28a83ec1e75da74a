// Stand-in for the historian's data subscription store (the subscriptions of each tenant, keyed by tenant id and
// subscription id): the data subscriptions of the shared HistorianData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Models.DataSubscriptionManagement;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The data subscription store.
    /// </summary>
    public class DataSubscriptionStore : IDataSubscriptionRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSubscriptionStore"/> class.
        /// </summary>
        /// <param name="data">The data whose data subscriptions are the store.</param>
        public DataSubscriptionStore(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the data subscriptions of a tenant.
        /// </summary>
        /// <param name="queryParameter">The tenant.</param>
        /// <returns>The data subscriptions.</returns>
        public Task<IEnumerable<DataSubscription>> GetAllForTenantAsync(DataSubscriptionQueryParameter queryParameter)
        {
            lock (this.data.DataSubscriptions)
            {
                return Task.FromResult<IEnumerable<DataSubscription>>(
                    this.data.DataSubscriptions.Where(s => Matches(s.TenantId, queryParameter.TenantId)).ToList());
            }
        }

        /// <summary>
        /// Gets a data subscription of a tenant.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        /// <param name="cancellationToken">Not used: the read does not wait.</param>
        /// <returns>The data subscription, or null.</returns>
        public Task<DataSubscription> GetDataSubscriptionByIdAsync(string tenantId, string dataSubscriptionId, CancellationToken cancellationToken)
        {
            lock (this.data.DataSubscriptions)
            {
                return Task.FromResult(this.data.DataSubscriptions.FirstOrDefault(s => Matches(s.TenantId, tenantId) && Matches(s.Id, dataSubscriptionId)));
            }
        }

        /// <summary>
        /// Stores a data subscription.
        /// </summary>
        /// <param name="dataSubscription">The data subscription.</param>
        /// <returns>The task.</returns>
        public Task CreateAsync(DataSubscription dataSubscription)
        {
            lock (this.data.DataSubscriptions)
            {
                this.data.DataSubscriptions.Add(dataSubscription);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes a data subscription of a tenant.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        /// <returns>The task.</returns>
        public Task DeleteAsync(string tenantId, string dataSubscriptionId)
        {
            lock (this.data.DataSubscriptions)
            {
                this.data.DataSubscriptions.RemoveAll(s => Matches(s.TenantId, tenantId) && Matches(s.Id, dataSubscriptionId));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Tells whether an id is the one a text names.
        /// </summary>
        private static bool Matches(Guid id, string text)
        {
            Guid parsed;
            return Guid.TryParse(text, out parsed) && parsed == id;
        }
    }
}
