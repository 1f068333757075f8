/*
 * Keeps key-value pairs in one static dictionary shared by every instance, with each operation
 * done under a lock. Set overwrites any value already stored for the key, and Get casts the stored
 * object back to the requested type.
 */
using System.Collections.Generic;

namespace QuikSharp
{
    public class InMemoryStorage : IPersistentStorage
    {
        private static readonly IDictionary<string, object> Dic = new Dictionary<string, object>();
        private static IDictionary<string, object> Storage => Dic;

        private static readonly object syncRoot = new object();

        public void Set<T>(string key, T value)
        {
            lock (syncRoot)
            {
                Dic[key] = value;
            }
        }

        public T Get<T>(string key)
        {
            lock (syncRoot)
            {
                // Throws if the key is absent or the stored value is not a T, so call Contains
                // first when the key may be missing.
                return (T)Dic[key];
            }
        }

        public bool Contains(string key)
        {
            lock (syncRoot)
            {
                if (Dic.ContainsKey(key)) return true;

                return false;
            }
        }

        public bool Remove(string key)
        {
            lock (syncRoot)
            {
                return Dic.Remove(key);
            }
        }
    }
}
