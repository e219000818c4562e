namespace EsWeb.Utility
{
    /// <summary>The cache behind WebCacheWrapper: MemoryCache in the process or RedisCache.</summary>
    public interface ICache
    {
        T Get<T>(string key);
        void Set(string key, object obj, double minutes = 5);
        void Remove(string key);
    }
}
