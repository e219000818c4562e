/*
 * Keeps a List<T> together with two lookups: a case-insensitive key-to-position map and an
 * id-to-key map, so items can be found or removed by key, by nonzero id or by position. The key
 * map holds list indexes rather than item references, so every keyed insert or removal must shift
 * the stored positions of later items. Remove, RemoveAt and Insert do this by walking a copy of
 * the keys. Ids resolve through their key, and Remove also drops an id found pointing at the
 * removed key.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

namespace createdb20
{ //封装List，可以更好的支持查找，删除等其他泛型List无法实现的功能
    public abstract class BOList<T> : List<T>
    {
        private const int cstErrStart = 10100;
        /// <summary>
        /// KeyDoesNotExist takes the next value after KeyExists, so the codes are 10100 and 10101.
        /// </summary>
        private enum ErrCode
        {
            Undefined = -1,
            KeyExists = cstErrStart,
            KeyDoesNotExist
        };


        /// <summary>
        /// Keys compare with StringComparer.OrdinalIgnoreCase, so "Name" and "NAME" count as the
        /// same key.
        /// </summary>
        private Dictionary<string, int> m_lKeyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Add, AddId and Insert skip id 0, so 0 stands for no id.
        /// </summary>
        private Dictionary<int, string> m_lIdIndex = new Dictionary<int, string>();

        public void Add(string key, T item, int id = 0)
        {
            // A repeated key throws before the list changes.
            if (m_lKeyIndex.ContainsKey(key))
            {
                throw (new ESProgException(string.Format("The key {0} already exists in set", key)));
            }

            base.Add(item);
            // The new item is last, so its position is Count - 1.
            m_lKeyIndex.Add(key, this.Count - 1);
            if (id != 0)
            {
                m_lIdIndex.Add(id, key);
            }
        }

        public void AddId(int id, string key)
        {
            // An id already present keeps its old key, and the key itself is not checked against
            // the list.
            if (id == 0) return;
            if (m_lIdIndex.ContainsKey(id)) return;
            m_lIdIndex.Add(id, key);
        }

        public void Remove(string key)
        {
            if (!m_lKeyIndex.ContainsKey(key)) return;

            int i = m_lKeyIndex[key];

            base.RemoveAt(i);
            m_lKeyIndex.Remove(key);//至此，已经完成删除操作，之后就是更新index相关内容

            //Key-index对
            string[] rgKey = new string[m_lKeyIndex.Count];
            // The keys are copied first so the dictionary is not changed while its own key
            // collection is being enumerated. With a at 0, b at 1 and c at 2, removing b moves c
            // to 1.
            m_lKeyIndex.Keys.CopyTo(rgKey, 0);
            foreach (var k in rgKey)
            {
                if (m_lKeyIndex[k] > i)
                    m_lKeyIndex[k] -= 1;
            }

            //id-Key对
            int id0 = -1;
            // id0 stays -1 when no id refers to the removed key.
            foreach (var k in m_lIdIndex.Keys)
            {
                if (m_lIdIndex[k] == key)
                    id0 = k;
            }

            if (id0 < 0) return;
            m_lIdIndex.Remove(id0);
        }

        public void RemoveAt(int i)
        {
            T t = base[i];
            // A null item returns without removing anything.
            if (t == null) return;

            string key = "";
            // The key is found by scanning for the stored position i.
            foreach (KeyValuePair<string, int> kvp in this.m_lKeyIndex)
            {
                if (kvp.Value == i)
                {
                    key = kvp.Key;
                    break;
                }
            }

            // Items added without a key are removed directly from the list, and the stored
            // positions of later keyed items are shifted down by one.
            if (key != "")
                this.Remove(key);
            else
            {
                base.RemoveAt(i);
                string[] rgKey = new string[m_lKeyIndex.Count];
                m_lKeyIndex.Keys.CopyTo(rgKey, 0);
                foreach (var k in rgKey)
                {
                    if (m_lKeyIndex[k] > i)
                        m_lKeyIndex[k] -= 1;
                }
            }
        }

        /// <summary>
        /// 根据id删除List中对应的元素
        /// </summary>
        /// <param name="id"></param>
        public void RemoveById(int id)
        {
            if (!m_lIdIndex.ContainsKey(id)) return;
            string key = m_lIdIndex[id];
            this.Remove(key);
        }

        public T Item(int i)
        {
            T t = base[i];
            return t;
        }

        public T Item(string key)
        {
            // A missing key gives default(T) rather than throwing; Item(int) goes through the List
            // indexer and throws on a bad index.
            if (!m_lKeyIndex.TryGetValue(key, out var i))
            {
                return default(T);
            }

            T t = base[i];
            return t;
        }

        public T ItemById(int id)
        {
            if (!m_lIdIndex.TryGetValue(id, out var key))
            {
                return default(T);
            }
            
            return Item(key);
        }

        public bool ContainsKey(string key)
        {
            return m_lKeyIndex.ContainsKey(key);
        }

        public bool ContainsId(int id)
        {
            return m_lIdIndex.ContainsKey(id);
        }

        /// <summary>
        /// Hides List.Clear so the key and id maps are emptied along with the items.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            m_lKeyIndex.Clear();
            m_lIdIndex.Clear();
        }
        protected string GetErrMsg(int errcode, params string[] paras)
        {
            return ResourceExternal.ErrMsg(errcode, paras);
        }

        public void Insert(int index, T item, string key, int id = 0)
        {
            // An empty list, or an index at or past the end, appends through Add, which does its
            // own duplicate check; a negative index is treated as 0.
            if (this.Count == 0 || index >= Count)
            {
                Add(key, item, id);
            }
            else
            {
                if (index < 0)
                    index = 0;
                if (m_lKeyIndex.ContainsKey(key))
                {
                    throw (new ESProgException(string.Format("The key {0} already exists in set", key)));
                }
                string[] rgKey = new string[m_lKeyIndex.Count];
                m_lKeyIndex.Keys.CopyTo(rgKey, 0);
                // Every stored position at or after index moves up by one. With a at 0 and b at 1,
                // inserting x at 1 leaves a at 0, x at 1 and b at 2.
                foreach (var k in rgKey)
                {
                    if(m_lKeyIndex[k]>=index) //index此时最大值不会超过Count-1,是不局限于某种数据库的实现方法
                        m_lKeyIndex[k] += 1;
                }

                base.Insert(index, item);
                m_lKeyIndex.Add(key, index);
                if (id != 0) m_lIdIndex.Add(id, key);
            }
        }

    }
}
