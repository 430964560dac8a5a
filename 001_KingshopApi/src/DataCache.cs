/*
 * Keeps a string-keyed cache in which each key gets an expiry time when first added, and an
 * optional background thread evicts expired keys about once a minute. Every member locks _data,
 * and that lock also guards the expiry map _dataClear. Re-adding a key replaces its value but
 * keeps its first expiry; only Remove or RemoveAll resets it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Kingshop.Api
{
    public class DataCache<T>
    {
        private readonly SortedDictionary<string, T> _data = new SortedDictionary<string, T>();
        private readonly SortedDictionary<string, DateTime> _dataClear = new SortedDictionary<string, DateTime>();
        private readonly Thread _cacheClearThread;     //缓存清除线程
        /// <summary>
        /// Changing CacheTimeOut only affects keys added afterwards, because the expiry is computed
        /// once inside Add.
        /// </summary>
        private TimeSpan _cacheTimeOut = TimeSpan.FromMinutes(30);

        public DataCache(bool isAutoClear)
        {
            // Without auto clear, nothing ever removes entries by time, because GetValue does not
            // compare against the expiry.
            if (isAutoClear)
            {
                // A background thread so it does not keep the process alive; it loops forever and
                // has no stop signal.
                _cacheClearThread = new Thread(RemoveTimed);
                _cacheClearThread.IsBackground = true;
                _cacheClearThread.Start();
            }
        }

        public TimeSpan CacheTimeOut
        {
            get { return _cacheTimeOut; }
            set { _cacheTimeOut = value; }
        }

        /// <summary>
        /// Returns default(T) for a missing or already evicted key.
        /// </summary>
        public T GetValue(string key)
        {
            T result;
            lock (_data)
            {
                _data.TryGetValue(key, out result);
            }
            return result;
        }

        public void Add(string key, T value)
        {
            lock (_data)
            {
                _data[key] = value;
                if (!_dataClear.ContainsKey(key))
                {
                    // Example: a key added at 10:00 with the 30-minute default expires at 10:30,
                    // and re-adding it at 10:20 still leaves 10:30.
                    _dataClear[key] = DateTime.Now.Add(CacheTimeOut);
                }
            }
        }

        public void Remove(string key)
        {
            lock (_data)
            {
                _data.Remove(key);
                _dataClear.Remove(key);
            }
        }

        public void RemoveAll()
        {
            lock (_data)
            {
                _data.Clear();
                _dataClear.Clear();
            }
        }

        private void RemoveTimed()
        {
            var removeKeyList = new List<string>();
            while (true)
            {
                var timeNow = DateTime.Now;
                lock (_data)
                {
                    // Keys are collected first and removed in a second loop because a
                    // SortedDictionary cannot be changed while it is being enumerated.
                    foreach (var kv in _dataClear)
                    {
                        if (kv.Value > timeNow)
                        {
                            continue;
                        }
                        removeKeyList.Add(kv.Key);
                    }

                    foreach (var key in removeKeyList)
                    {
                        _data.Remove(key);
                        _dataClear.Remove(key);
                    }
                }
                removeKeyList.Clear();
                // Eviction can run up to about a minute after the expiry time.
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }
        }
    }
}
