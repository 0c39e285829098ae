// Stand-in for the distributed cache library that the pages call (CacheAPI.SimpleCache, and
// MyCacheAPI.MyCache in part 002): its cache service can't be had here. Entries live in the
// application's HttpRuntime.Cache under a prefix of their own, so they outlive each instance and
// stay apart from the page's own Cache entries.
using System;
using System.Threading;
using System.Web;
using System.Web.Caching;

namespace CacheAPI
{
    public class SimpleCache
    {
        const string Prefix = "CacheAPI:";

        public object Get(string key)
        {
            return HttpRuntime.Cache.Get(Prefix + key);
        }

        public bool Exists(string key)
        {
            return Get(key) != null;
        }

        public void Remove(string key)
        {
            HttpRuntime.Cache.Remove(Prefix + key);
        }

        // An entry that is already there stays as it is. The callback gets the caller's key on a
        // thread-pool thread, as a notice from a cache server would come.
        public void Add(string key, object value, string dependencyFilePath, DateTime absoluteExpiration,
            TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
        {
            HttpRuntime.Cache.Add(Prefix + key, value, new CacheDependency(dependencyFilePath), absoluteExpiration,
                slidingExpiration, priority,
                (k, v, reason) => ThreadPool.QueueUserWorkItem(_ => onRemoveCallback(key, v, reason)));
        }
    }
}

namespace MyCacheAPI
{
    // Part 002 names the same library MyCache.
    public class MyCache : CacheAPI.SimpleCache
    {
    }
}
