using System;
using System.Collections.Concurrent;

namespace Torvoza.Kingshop.Commons
{
    public static class CacheHelper
    {
        private class Entry
        {
            public object Value;
            public DateTime Expires;
            public TimeSpan Sliding;
        }

        private static readonly ConcurrentDictionary<string, Entry> cache = new ConcurrentDictionary<string, Entry>();

        public static object GetCache(string key)
        {
            if (!cache.TryGetValue(key, out Entry entry))
                return null;
            if (entry.Expires <= DateTime.Now)
            {
                cache.TryRemove(key, out entry);
                return null;
            }
            if (entry.Sliding > TimeSpan.Zero)
                entry.Expires = DateTime.Now + entry.Sliding;
            return entry.Value;
        }

        public static T GetCache<T>(string key)
        {
            object value = GetCache(key);
            return value is T ? (T)value : default(T);
        }

        // Returns the cached value, or loads, caches (without expiry) and returns it.
        public static object GetCache(string key, Func<object> load)
        {
            object value = GetCache(key);
            if (value == null)
            {
                value = load();
                cache[key] = new Entry { Value = value, Expires = DateTime.MaxValue };
            }
            return value;
        }

        public static void SetCacheSliding(string key, object value, int seconds)
        {
            TimeSpan sliding = TimeSpan.FromSeconds(seconds);
            cache[key] = new Entry { Value = value, Expires = DateTime.Now + sliding, Sliding = sliding };
        }

        public static void SetCacheAbsolute(string key, object value, TimeSpan expiresIn)
        {
            cache[key] = new Entry { Value = value, Expires = DateTime.Now + expiresIn };
        }
    }
}
