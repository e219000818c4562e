/*
 * Scopes cache entries to one database, user and session by prefixing every key with
 * "db_uid_sesId_" and passing it to WebCacheWrapper. Every key set through an instance is recorded
 * in a static map under its prefix, so Clear can remove all entries for that session, including
 * those set by other instances with the same prefix.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NPOI.SS.Formula.Functions;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Utility
{
    public class UserCache
    {
        public string Pre;
        WebCacheWrapper WebCache;
        /// <summary>
        /// Prefix to full stored keys, shared by all instances and changed only under a lock on the
        /// map itself.
        /// </summary>
        static Dictionary<string, HashSet<string>> Keys = new Dictionary<string, HashSet<string>>();
        public UserCache(string db, int uid, string sesId, WebCacheWrapper webCache)
        {
            Pre = db + "_" + uid + "_" + sesId + "_";
            WebCache = webCache;
        }

        public T Get<T>()
        {
            return Get<T>("");
        }
        private void _SaveKeys(string key)
        {
            lock (Keys)
            {
                if (!Keys.ContainsKey(Pre))
                    Keys.Add(Pre, new HashSet<string>());
                if (!Keys[Pre].Contains(key))
                    Keys[Pre].Add(key);
            }
        }

        public void Clear()
        {
            lock (Keys)
            {
                // A prefix with nothing recorded has nothing to remove.
                if (!Keys.ContainsKey(Pre)) return;
                foreach(var k in Keys[Pre])
                {
                    WebCache.Remove(k);
                }
                Keys[Pre].Clear();
                // Removing the prefix entry lets a later Set start a fresh set of keys for it.
                Keys.Remove(Pre);
            }
        }

        public void Set<T>(T obj)
        {
            Set<T>("", obj);
        }

        public T Get<T>(string key)
        {
            return WebCache.Get<T>(Pre + key);
        }
        public void Set<T>(string key, T obj)
        {   
            // Records the key with the same "_" plus short type name suffix that
            // WebCacheWrapper.Set appends, so Clear can delete the exact stored key through the
            // untyped Remove.
            _SaveKeys(Pre + key + "_" + typeof(T).GetShortName());
            WebCache.Set<T>(Pre + key, obj);
        }

        public void Remove<T>(string key)
        {
            // The key stays recorded until Clear, which then removes it again.
            WebCache.Remove<T>(Pre + key);
        }

    }
}
