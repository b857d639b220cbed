// Stand-in for the maker's Galralin framework (not served by any registry): a typed cache kept as
// JSON in Microsoft's IDistributedCache.
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Ixtetor.Galralin.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    /// <summary>Null when the key is missing or has expired.</summary>
    Task<TCacheItem?> GetAsync(TCacheKey key);

    Task SetAsync(TCacheKey key, TCacheItem item, DistributedCacheEntryOptions options);
}

public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    private readonly IDistributedCache _cache;

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<TCacheItem?> GetAsync(TCacheKey key)
    {
        var json = await _cache.GetStringAsync(CacheKey(key));
        return json == null ? null : JsonSerializer.Deserialize<TCacheItem>(json);
    }

    public Task SetAsync(TCacheKey key, TCacheItem item, DistributedCacheEntryOptions options)
    {
        return _cache.SetStringAsync(CacheKey(key), JsonSerializer.Serialize(item), options);
    }

    // Items of different types never share a key.
    private static string CacheKey(TCacheKey key) => typeof(TCacheItem).FullName + ":" + key;
}
