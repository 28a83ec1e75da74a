// Stand-in for the tenant table of the cloud historian (a table of tenants keyed by tenant id, the row key):
// the tenants of the shared HistorianData, created, read, filtered ("RowKey eq 'id'", "TenantName eq 'n'") and
// merged (properties set by name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The tenant table.
    /// </summary>
    public class TenantTable : ITenantRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="TenantTable"/> class.
        /// </summary>
        /// <param name="data">The data whose tenants are the table.</param>
        public TenantTable(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Adds a tenant, replacing the row of the same id if there is one.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <returns>The task.</returns>
        public Task CreateAsync(Tenant tenant)
        {
            lock (this.data.Tenants)
            {
                this.data.Tenants.RemoveAll(t => t.TenantId == tenant.TenantId);
                this.data.Tenants.Add(tenant);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets a tenant by its id.
        /// </summary>
        /// <param name="tenantId">The id.</param>
        /// <returns>The tenant, or null.</returns>
        public Task<Tenant> GetTenantAsync(Guid tenantId)
        {
            lock (this.data.Tenants)
            {
                return Task.FromResult(this.data.Tenants.FirstOrDefault(t => t.TenantId == tenantId));
            }
        }

        /// <summary>
        /// Gets the tenants that match a filter, by row key, after the row key of the skip token.
        /// </summary>
        /// <param name="filter">A filter such as "RowKey eq 'id'" or "TenantName eq 'x'"; null for all.</param>
        /// <param name="skipToken">The row key the previous page ended with; null for the first page.</param>
        /// <returns>The tenants.</returns>
        public IEnumerable<Tenant> GetAll(string filter, string skipToken)
        {
            List<Tenant> tenants;
            lock (this.data.Tenants)
            {
                tenants = this.data.Tenants.ToList();
            }

            return TableFilter.Apply(tenants, filter, StringComparison.Ordinal, name => name == "RowKey" ? RowKey : TableFilter.PropertyReader<Tenant>(name))
                .Where(t => string.IsNullOrEmpty(skipToken) || string.CompareOrdinal(RowKey(t), skipToken) > 0)
                .OrderBy(RowKey, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Sets properties of a tenant by name; a value not of the property's type is converted to it.
        /// </summary>
        /// <param name="partitionKey">The partition of the tenant's row (one partition here).</param>
        /// <param name="rowKey">The row key: the tenant's id.</param>
        /// <param name="values">The values by property name.</param>
        /// <returns>The task.</returns>
        /// <exception cref="InvalidOperationException">There is no such tenant.</exception>
        /// <exception cref="ArgumentException">A tenant has no property of a name given.</exception>
        public Task MergeAsync(string partitionKey, string rowKey, IDictionary<string, object> values)
        {
            lock (this.data.Tenants)
            {
                Tenant tenant = this.data.Tenants.FirstOrDefault(t => RowKey(t) == rowKey);
                if (tenant == null)
                {
                    throw new InvalidOperationException("No tenant " + rowKey);
                }

                foreach (KeyValuePair<string, object> value in values)
                {
                    PropertyInfo property = typeof(Tenant).GetProperty(value.Key, BindingFlags.Public | BindingFlags.Instance);
                    if (property == null)
                    {
                        throw new ArgumentException("Unknown tenant property: " + value.Key);
                    }

                    property.SetValue(
                        tenant,
                        value.Value == null || property.PropertyType.IsInstanceOfType(value.Value)
                            ? value.Value
                            : Convert.ChangeType(value.Value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the row key of a tenant: its id.
        /// </summary>
        private static string RowKey(Tenant tenant)
        {
            return tenant.TenantId.ToString();
        }
    }
}
