/*
 * Provides one cache interface with two ICache backends: an in-process IMemoryCache and a shared
 * Redis database. WebCacheWrapper appends "_" plus the type's short name to every typed key, so
 * the same key used for different types maps to separate entries. Entries expire after 5 minutes
 * by default. Redis stores strings, numbers, bools and byte arrays as native values and everything
 * else as JSON using the shared serializer settings.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NPOI.SS.Formula.Functions;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EsWeb.Utility
{
    public class WebCacheWrapper
    {
        ICache Cache;
        public WebCacheWrapper(ICache cache)
        {
            Cache= cache;
        }

        public ICache Inner { get
            {
                return Cache;
            }
        }
        public IMemoryCache InnerMemoryCache { get {
               // Throws NullReferenceException when the backend is Redis, because the cast yields
               // null.
               return (Cache as MemoryCache).Inner;
            } }
        public RedisCache InnerRedisCache { get {
               // Returns null when the backend is the in-memory cache.
               return Cache as RedisCache;
            } }


        public T Get<T>(string key = "")
        {
            key =key + "_" + typeof(T).GetShortName();
            return Cache.Get<T>(key);
        }

        public void Set<T>(T obj)
        {
            Set<T>("",obj);
        }

        public void Set<T>(string key, T obj, double minutes=5)
        {
            key = key + "_" + typeof(T).GetShortName();
            Cache.Set(key, obj, minutes);
        }

        public void Remove<T>(string key = "")
        {
            // Must use the same suffix as Get and Set, or the entry is not found.
            Cache.Remove( key  +"_"+ typeof(T).GetShortName());
        }

        public void Remove(string key)
        {
            // Uses the key exactly as given, so the caller must already include the type suffix,
            // as UserCache does.
            Cache.Remove(key);
        }
    }

    public class MemoryCache : ICache
    {
        IMemoryCache Cache;
        public MemoryCache(IMemoryCache cache)
        {
            Cache = cache;
        }
        public IMemoryCache Inner { get {
                return Cache;
            } }


        public T Get<T>(string key)
        {              
            return Cache.Get<T>(key);
        }
              

        public void Set(string key, object obj, double minutes = 5)
        {
            // Minutes become whole seconds, truncated; for example, 0.5 gives 30 seconds and 0.01
            // gives 0.
            Cache.Set(key, obj, new TimeSpan(0,0,(int)(minutes*60)));
        }
             

        public void Remove(string key)
        {
            Cache.Remove(key);
        }
    }

    public class RedisCache : ICache
    {
        /// <summary>
        /// Database -1 lets the multiplexer use the default database from its configuration.
        /// </summary>
        private int DefaultDB = -1;
        /// <summary>
        /// Static, so constructing another RedisCache switches every instance to the new
        /// connection.
        /// </summary>
        private static IDatabase _database;

        private static JsonSerializerSettings JsonSetting
        {
            get
            {
                return JsonSerializeObj.JsonSetting;
            }
        }

        public RedisCache(string configuration)
        {
            _database = ConnectionMultiplexer.Connect(configuration).GetDatabase(DefaultDB);
        }


        public T Get<T>(string key)
        {
            var value = _database.StringGet(key);
            return ConvertVal<T>(value);
        }

        private T ConvertVal<T>(RedisValue val)
        {
            // A missing key returns default(T).
            if (!val.HasValue) return default(T);
            var tp = typeof(T);
            // Types that ConvertVal stores natively are read back with ChangeType; anything else
            // is deserialized from JSON.
            if (types.Contains(tp)) return (T)Convert.ChangeType(val, tp);
            return JsonConvert.DeserializeObject<T>(val, JsonSetting);
        }

        public static T ConvertToObj<T>(byte[] bytes)
        {
            // Strings are returned as raw UTF-8 text, and all other types are decoded from JSON.
            if (typeof(T) == typeof(string))
            {
                return (T)(object)(System.Text.Encoding.UTF8.GetString(bytes));
            }
            return JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(bytes), JsonSetting);
        }


        public void Set(string key, object obj, double minutes = 5)
        {
            // Zero minutes stores the value without expiry, and 1.5 minutes becomes 90 seconds.
            TimeSpan? ts = minutes == 0 ? null : ((TimeSpan?)new TimeSpan(0, 0, (int)(minutes * 60)));
            var val = ConvertVal(obj);
            _database.StringSet(key, val, ts);
        }

        private RedisValue ConvertVal(object obj)
        {
            // These native cases mirror the types list, so Get<T> reads each value back the same
            // way it was stored.
            if (obj is string) return (string)obj;
            if (obj is double) return (double)obj;
            if (obj is int) return (int)obj;
            if (obj is long) return (long)obj;
            if (obj is bool) return (bool)obj;
            if (obj is byte[]) return (byte[])obj;

            return JsonConvert.SerializeObject(obj, JsonSetting);
        }


        public static byte[] ConvertToBytes(object obj)
        {
            // Mirror of ConvertToObj: strings are stored as raw UTF-8 and everything else as UTF-8
            // JSON.
            if (obj is string) return System.Text.Encoding.UTF8.GetBytes((string)obj);
            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj, JsonSetting));
        }

        public void Remove(string key)
        {
           _database.KeyDelete(key);
        }

        public bool KeyExists(string key)
        {
            return _database.KeyExists(key);
        }

        /// <summary>
        /// Types stored as native Redis values and read back with ChangeType rather than JSON.
        /// </summary>
        static List<Type> types = new List<Type>() { typeof(string), typeof(double), typeof(int), typeof(long), typeof(bool), typeof(byte[]) };
    }
}
