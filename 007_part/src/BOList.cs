/*
 * A List<T> with two side indexes: a case-insensitive key to list position, and a nonzero id to
 * key. The keyed Add, Insert and Remove shift the stored positions so each key keeps pointing at
 * its item. Items added through plain List methods get no key, and lookups by a missing key or id
 * return default(T).
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

public abstract class BOList<T> : List<T>
{
   private enum ErrCode
   {
      /// <summary>
      /// KeyDoesNotExist takes 10101, one past KeyExists.
      /// </summary>
      Undefined = -1, KeyExists = 10100, KeyDoesNotExist
   }

   private const int cstErrStart = 10100;

   /// <summary>
   /// Keys differing only in case, such as "Abc" and "ABC", count as the same key.
   /// </summary>
   private Dictionary<string, int> m_lKeyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Ids map to keys, not positions, so they need no shifting.
   /// </summary>
   private Dictionary<int, string> m_lIdIndex = new Dictionary<int, string>();
   
   /// <summary>
   /// A duplicate key throws before anything is added. Id 0 means no id; a duplicate nonzero id
   /// makes the dictionary throw after the item and key are already stored.
   /// </summary>
   public void Add(string key, T item, int id = 0)
  {
       if (m_lKeyIndex.ContainsKey(key))
      {
         throw new ESProgException(string.Format("The key {0} already exists in set", key));
      }
      Add(item);
      m_lKeyIndex.Add(key,this.Count-1);
      if (id != 0)
         m_lIdIndex.Add(id, key);
   }

   /// <summary>
   /// Ids of 0 and ids already present are ignored; the key is not checked.
   /// </summary>
   public void AddId(int id, string key)
   {
      if (id == 0) return;
      if (m_lIdIndex.ContainsKey(id)) return;
      m_lIdIndex.Add(id, key);
   }

   /// <summary>
   /// Positions above the removed one drop by one. Example: a→0, b→1, c→2; removing b leaves c→1.
   /// </summary>
   public void Remove(string key)
  {
      if (!m_lKeyIndex.ContainsKey(key)) return;
      
      var _index = m_lKeyIndex[key];
      base.RemoveAt(_index);
      m_lKeyIndex.Remove(key);
      string[] _strKeys = new string[m_lKeyIndex.Count];
      m_lKeyIndex.Keys.CopyTo(_strKeys, 0 );
      foreach (string _strKey in _strKeys)
      {
         if(m_lKeyIndex[_strKey] > _index ) m_lKeyIndex[_strKey]--;
      }

      int _id = -1;
      foreach (int _t in m_lIdIndex.Keys)
      {
         // This uses case-sensitive ==, and a negative id is not removed because of the >= 0 check
         // below.
         if( m_lIdIndex[_t] == key ) _id = _t;
      }

      if (_id >= 0)
         m_lIdIndex.Remove(_id);
   }
   
   public new void RemoveAt(int i)
   {
      // A null item returns without removing anything.
      if (base[i] == null ) return;
      string _key = "";
      foreach (KeyValuePair<string, int> _keyIndex in m_lKeyIndex)
      {
         if (_keyIndex.Value == i)
         {
            _key = _keyIndex.Key;
            break;
         }
      }
      
      // A keyed item goes through Remove so the positions shift; otherwise only the list entry is
      // removed.
      if (! string.IsNullOrEmpty(_key)) Remove(_key);
      else base.RemoveAt(i);
   }

   public void Insert(int index, T item, string key, int id = 0)
   {
      // An empty list or an index past the end appends through the keyed Add, which also checks
      // for duplicates.
      if (this.Count == 0 || index >= this.Count)
      {
         Add(key, item, id);
         return;
      }
      if (index < 0) index = 0;
      if (m_lKeyIndex.ContainsKey(key))
      {
         throw new ESProgException(string.Format("The key {0} already exists in set", key));
      }

      string[] _strKeys = new string[m_lKeyIndex.Count];
      m_lKeyIndex.Keys.CopyTo(_strKeys, 0);
      foreach (string _strKey in _strKeys)
      {
         // Example: a→0, b→1, inserting c at 1 moves b to 2 and stores c→1.
         if (m_lKeyIndex[_strKey] >= index) m_lKeyIndex[_strKey]++;
      }
      base.Insert(index, item);
      m_lKeyIndex.Add(key, index);
      if (id != 0)
         m_lIdIndex.Add(id, key);
   }
   

   public void RemoveById(int id)
   {
      if (!m_lIdIndex.ContainsKey(id)) return;
      string _key = m_lIdIndex[id];
      Remove(_key);
   }
   
   public T Item ( int i ) { return this[i]; }
   public T Item (string key)
   {
      int _i;
      if (!m_lKeyIndex.TryGetValue(key, out _i))
      {
         return default(T);
      }
      return this[_i];
   }

   public T ItemById(int id)
   {
      string _key;
      if (!m_lIdIndex.TryGetValue(id, out _key))
      {
         return default(T);
      }
      return Item ( _key );
   }

   public bool ContainsKey(string key)
   {
      return (m_lKeyIndex.ContainsKey(key));
   }
   
   public bool ContainsId(int id)
   {
      return (m_lIdIndex.ContainsKey(id));
   }
   
   /// <summary>
   /// Hides List.Clear so that both indexes are emptied as well; a call made through a
   /// List&lt;T&gt; reference reaches only base.Clear.
   /// </summary>
   public new void Clear()
   {
      base.Clear();
      m_lKeyIndex.Clear();
      m_lIdIndex.Clear();
   }

   /// <summary>
   /// Forwards to ResourceExternal.ErrMsg, which fills @ placeholders in order.
   /// </summary>
   protected string GetErrMsg(int errcode, params string [] paras)
   {
      return ResourceExternal.ErrMsg(errcode, paras);
   }
}
