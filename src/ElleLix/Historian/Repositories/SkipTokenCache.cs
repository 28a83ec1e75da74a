using System.Collections.Concurrent;

namespace ElleLix.Historian.Repositories
{
    /// <summary>
    /// Keeps the storage service's skip tokens under the ids that the next-page links carry.
    /// </summary>
    public interface ISkipTokenCache
    {
        /// <summary>
        /// Stores a skip token under an id, replacing what was there.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="skipToken">The skip token.</param>
        void StoreSkipToken(string id, string skipToken);

        /// <summary>
        /// Gets the skip token stored under an id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>The skip token, or null.</returns>
        string RetrieveSkipToken(string id);

        /// <summary>
        /// Removes the skip token stored under an id; nothing when the id is null or unknown.
        /// </summary>
        /// <param name="id">The id.</param>
        void RemoveSkipToken(string id);
    }

    /// <summary>
    /// A skip token cache in the memory of the process.
    /// </summary>
    public class InMemorySkipTokenCache : ISkipTokenCache
    {
        private readonly ConcurrentDictionary<string, string> skipTokens = new ConcurrentDictionary<string, string>();

        /// <inheritdoc/>
        public void StoreSkipToken(string id, string skipToken)
        {
            this.skipTokens[id] = skipToken;
        }

        /// <inheritdoc/>
        public string RetrieveSkipToken(string id)
        {
            string skipToken;
            return this.skipTokens.TryGetValue(id, out skipToken) ? skipToken : null;
        }

        /// <inheritdoc/>
        public void RemoveSkipToken(string id)
        {
            string skipToken;
            if (id != null)
            {
                this.skipTokens.TryRemove(id, out skipToken);
            }
        }
    }

    /// <summary>
    /// Hands out the caches.
    /// </summary>
    public class CacheFactory
    {
        private readonly ISkipTokenCache skipTokenCache = new InMemorySkipTokenCache();

        /// <summary>
        /// Gets the skip token cache.
        /// </summary>
        /// <returns>The skip token cache.</returns>
        public ISkipTokenCache GetSkipTokenCache()
        {
            return this.skipTokenCache;
        }
    }
}
