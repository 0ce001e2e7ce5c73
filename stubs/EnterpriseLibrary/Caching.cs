// Stand-in for Microsoft Enterprise Library's Caching block (not served by NuGet for this
// project): an in-process cache whose items expire at an absolute time.
using System;
using System.Collections.Concurrent;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    /// <summary>
    /// One in-memory cache per name: each item expires at the earliest of its absolute times and is
    /// dropped when read after that.
    /// </summary>
    public enum CacheItemPriority { None, Low, Normal, High, NotRemovable }

    public interface ICacheItemRefreshAction
    {
        void Refresh(string removedKey, object expiredValue);
    }

    public interface ICacheManager
    {
        void Add(string key, object value, CacheItemPriority priority, ICacheItemRefreshAction refreshAction, params AbsoluteTime[] expirations);
        object GetData(string key);
        void Remove(string key);
    }

    public static class CacheFactory
    {
        private static readonly ConcurrentDictionary<string, ICacheManager> managers = new ConcurrentDictionary<string, ICacheManager>();

        public static ICacheManager GetCacheManager(string name)
        {
            return managers.GetOrAdd(name, n => new CacheManager());
        }

        private class CacheManager : ICacheManager
        {
            private readonly ConcurrentDictionary<string, Tuple<object, DateTime>> items = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

            /// <summary>
            /// Unlike Enterprise Library, this stub ignores the priority and never calls the
            /// refresh action.
            /// </summary>
            public void Add(string key, object value, CacheItemPriority priority, ICacheItemRefreshAction refreshAction, params AbsoluteTime[] expirations)
            {
                DateTime expires = DateTime.MaxValue;
                foreach (AbsoluteTime expiration in expirations)
                    if (expiration.Expires < expires) expires = expiration.Expires;
                items[key] = Tuple.Create(value, expires);
            }

            public object GetData(string key)
            {
                Tuple<object, DateTime> item;
                if (!items.TryGetValue(key, out item)) return null;
                if (item.Item2 > DateTime.UtcNow) return item.Item1;
                Remove(key);
                return null;
            }

            public void Remove(string key)
            {
                Tuple<object, DateTime> removed;
                items.TryRemove(key, out removed);
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    public class AbsoluteTime
    {
        public DateTime Expires { get; }

        public AbsoluteTime(TimeSpan timeFromNow)
        {
            Expires = DateTime.UtcNow + timeFromNow;
        }
    }
}
