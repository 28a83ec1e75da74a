using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.Repositories
{
    /// <summary>
    /// Hands the controllers the repositories of the storage services; a repository that was not given is null.
    /// </summary>
    public class RepositoryFactory
    {
        /// <summary>
        /// Type of the claim that names the user's tenant.
        /// </summary>
        public const string TenantIdClaimType = "TenantId";

        private readonly IProcessValueRepository processValueRepository;

        private readonly ISummaryRepository summaryRepository;

        private readonly IAnalogSummaryRepository analogSummaryRepository;

        private readonly IStateSummaryRepository stateSummaryRepository;

        private readonly ISearchServiceRepository searchServiceRepository;

        private readonly ITagRepository tagRepository;

        private readonly ITagGroupRepository tagGroupRepository;

        private readonly IDataSourceRepository dataSourceRepository;

        private readonly ITenantRepository tenantRepository;

        private readonly IDataSubscriptionRepository dataSubscriptionRepository;

        private readonly ISystemParameterRepository systemParameterRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryFactory"/> class over the given repositories.
        /// </summary>
        /// <param name="processValueRepository">The process value repository.</param>
        /// <param name="summaryRepository">The summary repository.</param>
        /// <param name="analogSummaryRepository">The analog summary repository.</param>
        /// <param name="stateSummaryRepository">The state summary repository.</param>
        /// <param name="searchServiceRepository">The search service repository.</param>
        /// <param name="tagRepository">The tag repository.</param>
        /// <param name="tagGroupRepository">The tag group repository.</param>
        /// <param name="dataSourceRepository">The data source repository.</param>
        /// <param name="tenantRepository">The tenant repository.</param>
        /// <param name="dataSubscriptionRepository">The data subscription repository.</param>
        /// <param name="systemParameterRepository">The system parameter repository.</param>
        public RepositoryFactory(
            IProcessValueRepository processValueRepository = null,
            ISummaryRepository summaryRepository = null,
            IAnalogSummaryRepository analogSummaryRepository = null,
            IStateSummaryRepository stateSummaryRepository = null,
            ISearchServiceRepository searchServiceRepository = null,
            ITagRepository tagRepository = null,
            ITagGroupRepository tagGroupRepository = null,
            IDataSourceRepository dataSourceRepository = null,
            ITenantRepository tenantRepository = null,
            IDataSubscriptionRepository dataSubscriptionRepository = null,
            ISystemParameterRepository systemParameterRepository = null)
        {
            this.processValueRepository = processValueRepository;
            this.summaryRepository = summaryRepository;
            this.analogSummaryRepository = analogSummaryRepository;
            this.stateSummaryRepository = stateSummaryRepository;
            this.searchServiceRepository = searchServiceRepository;
            this.tagRepository = tagRepository;
            this.tagGroupRepository = tagGroupRepository;
            this.dataSourceRepository = dataSourceRepository;
            this.tenantRepository = tenantRepository;
            this.dataSubscriptionRepository = dataSubscriptionRepository;
            this.systemParameterRepository = systemParameterRepository;
        }

        /// <summary>
        /// Gets the process value repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<IProcessValueRepository> GetProcessValueRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.processValueRepository);
        }

        /// <summary>
        /// Gets the summary repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<ISummaryRepository> GetSummaryRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.summaryRepository);
        }

        /// <summary>
        /// Gets the analog summary repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<IAnalogSummaryRepository> GetAnalogSummaryRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.analogSummaryRepository);
        }

        /// <summary>
        /// Gets the state summary repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<IStateSummaryRepository> GetStateSummaryRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.stateSummaryRepository);
        }

        /// <summary>
        /// Gets the search service repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<ISearchServiceRepository> GetSearchServiceRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.searchServiceRepository);
        }

        /// <summary>
        /// Gets the tag repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<ITagRepository> GetTagRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.tagRepository);
        }

        /// <summary>
        /// Gets the tag group repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<ITagGroupRepository> GetTagGroupRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.tagGroupRepository);
        }

        /// <summary>
        /// Gets the data source repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The repository, or null.</returns>
        public Task<IDataSourceRepository> GetDataSourceRepositoryAsync(IPrincipal user)
        {
            return Task.FromResult(this.dataSourceRepository);
        }

        /// <summary>
        /// Gets the system parameter repository of a user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="port">The port the service was reached on.</param>
        /// <returns>The repository, or null.</returns>
        public Task<ISystemParameterRepository> GetSystemParameterRepositoryAsync(IPrincipal user, int port)
        {
            return Task.FromResult(this.systemParameterRepository);
        }

        /// <summary>
        /// Gets the data subscription repository.
        /// </summary>
        /// <returns>The repository, or null.</returns>
        public Task<IDataSubscriptionRepository> GetDataSubscriptionRepositoryAsync()
        {
            return Task.FromResult(this.dataSubscriptionRepository);
        }

        /// <summary>
        /// Gets the tenant repository.
        /// </summary>
        /// <returns>The repository, or null.</returns>
        public ITenantRepository GetTenantRepository()
        {
            return this.tenantRepository;
        }

        /// <summary>
        /// Gets the tenant that a user's claim "TenantId" names.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The tenant; null when there is no such claim, tenant or tenant repository.</returns>
        public async Task<Tenant> GetUserTenantAsync(IPrincipal user)
        {
            Claim claim = (user as ClaimsPrincipal)?.FindFirst(TenantIdClaimType);
            Guid tenantId;
            if (this.tenantRepository == null || claim == null || !Guid.TryParse(claim.Value, out tenantId))
            {
                return null;
            }

            return await this.tenantRepository.GetTenantAsync(tenantId);
        }
    }
}
