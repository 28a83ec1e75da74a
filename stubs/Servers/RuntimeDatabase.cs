// Stand-in for the on-premise historian's runtime database (its table of system parameters): the system
// parameters of the shared HistorianData, filtered by the caller's $filter ("Name eq 'x'") and read by name,
// compared without regard to case as the database's collation does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The system parameters of the runtime database.
    /// </summary>
    public class RuntimeDatabase : ISystemParameterRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="RuntimeDatabase"/> class.
        /// </summary>
        /// <param name="data">The data whose system parameters are the table.</param>
        public RuntimeDatabase(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the system parameters that match a filter, by name.
        /// </summary>
        /// <param name="filter">A filter such as "Name eq 'x'"; null for all.</param>
        /// <returns>The system parameters.</returns>
        public IEnumerable<SystemParameter> GetAll(string filter)
        {
            return TableFilter.Apply(this.data.SystemParameters, filter, StringComparison.OrdinalIgnoreCase)
                .OrderBy(parameter => parameter.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Gets a system parameter by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The system parameter, or null.</returns>
        public Task<SystemParameter> GetSystemParameterByNameAsync(string name)
        {
            return Task.FromResult(this.data.SystemParameters.FirstOrDefault(parameter => string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
