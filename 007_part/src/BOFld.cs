/*
 * Describes one column of a business object and holds that column's values for several rows in
 * four parallel lists: the current value, the value as read from the database, a source entry and
 * a value state. AddValues, InsertValues, RemoveValues and ClearValues change all four lists
 * together, so one index addresses the same row in each. SetValue grows the lists on demand and
 * can type-check the new value first. Text and Value return a type default when the index is past
 * the end. The field also owns a BOFilter, which SetFilter, AddValue2Filter and ClearFilter edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CLDBCommon;

public class BOFld
{
   public bool NoRead;
   public bool IsIdentity;
   public bool Asterisk;
   public bool Encrypted;
   public bool IsHierarchyid;

   public string TableName { get; set; }
   public string FldName { get; set; }
   public string FldNameDisp { get; set; }
   public string FldAlias { get; set; }
   public string FldExpr { get; set; }
   
   public ESDataTypes DataType { get; set; }
   
   public bool BlobIsFile { get; set; }
   public string DftBlobFileName { get; set; }
   public string BlobFileExt { get; set; }
   
   public int Len { get; set; }
   public bool ReadOnly { get; set; }
   public CESEnum_SysId SysIdName { get; set; }
   public bool IsPk { get; set;}
   public short AkId { get; set; }
   public bool IsAbstractFld { get; set; }
   public int Dec { get; set; }
   public string InnerType { get; set; }
   public int ColIndexInRs { get; set; }
   public string Collate = "";
   /// <summary>
   /// Read only by AddValues: when true, a null argument is replaced by the type default.
   /// InsertValues substitutes the default whatever this flag says.
   /// </summary>
   public bool UseDefaultWhenNull = true;

   /// <summary>
   /// Replaces the operator and both operands and empties the value list, so AddValue2Filter calls
   /// must come after SetFilter.
   /// </summary>
   public void SetFilter(object v, string op = "=", Object v1 = null, bool plainText = false)
   {
      m_oFilter.op = op;
      m_oFilter.val1 = v;
      m_oFilter.val2 = v1;
      m_oFilter.vals.Clear();
      m_oFilter.plainText = plainText;
   }

   public void AddValue2Filter(object v)
   {
      m_oFilter.vals.Add(v);
   }

   /// <summary>
   /// Only the operator is blanked; the operands and the value list stay until the next SetFilter.
   /// </summary>
   public void ClearFilter()
   {
      m_oFilter.op = "";
   }
   
   public BOFilter Filter { get { return m_oFilter; } }

   /// <summary>
   /// Looks the type up in dict. Types not listed there give an empty string; for example, Int
   /// gives "0".
   /// </summary>
   private string _DftText()
   {
      string _result = "";
      if (!dict.TryGetValue(DataType, out _result)) _result = "";
      return _result;
   }
   
   /// <summary>
   /// Int and Long defaults are never quoted; any other type's default is turned into text and
   /// wrapped in single quotes when withQuotes is set.
   /// </summary>
   public object DftValue(bool withQuotes = false)
   {
      var _result = _DftValue();
      if (DataType != ESDataTypes.Int && DataType != ESDataTypes.Long)
      {
         if (withQuotes) _result = "'" + _result.ToString() + "'";
      }
      return _result;
   }
   
   /// <summary>
   /// Past the end, the default text comes from dict rather than from DBHelper; a stored null gives
   /// an empty string.
   /// </summary>
   public string Text(int i=0)
   {
      string _result = _DftText();
      if (i < m_lValues.Count) _result = (m_lValues[i] == null) ? String.Empty : m_lValues[i].ToString();
      return _result;
   }
   
   /// <summary>
   /// The old value comes from m_lValues0, which holds null unless the row was loaded with fromDB,
   /// given an oldV in SetValue, or copied by Refresh.
   /// </summary>
   public object Value(int i, bool oldValue = false)
   {
      if (i > m_lValues.Count - 1) return _DftValue();
      if( oldValue ) return m_lValues0[i];
      return m_lValues[i];
   }

   /// <summary>
   /// 找到key
   /// </summary>
   /// <param name="i"></param>
   /// <returns></returns>
   public object Source(int i)
   {
      // Past the end gives null instead of throwing. Entries are filled by AddValues on
      // Source-typed fields, or through SetValue's source argument.
      if( i > m_lSources.Count-1) return null;
      return m_lSources[i];
   }

   private object _DftValue()
   {
      return DBHelper.DftValue(DataType);
   }

   /// <summary>
   /// 判断本字段的当前值是否为NULL
   /// </summary>
   /// <param name="i"></param>
   /// <returns></returns>
   public bool IsNull(int i)
   {
      // The state list is indexed directly, so an index past the end throws, unlike Value and
      // Text.
      return (m_lValueState[i] == Enum_FldValueState.isNull);
   }
   
   /// <summary>
   /// 判断本字段的当前值是否为直写的字符串
   /// </summary>
   /// <param name="i"></param>
   /// <returns></returns>
   public bool IsPlainText(int i)
   {
      return (m_lValueState[i] == Enum_FldValueState.plainText);
   }
   
   /// <summary>
   /// Appends num rows that all share one value. Example: AddValues(5, true, 2) on an Int field
   /// adds two rows, each with current and old value 5. A row is marked isNull only if the final
   /// value is null, which needs UseDefaultWhenNull off or a null default.
   /// </summary>
   public void AddValues(object v = null, bool fromDB = false, int num = 1)
   {
      object _v = null;
      if (v == null && this.UseDefaultWhenNull) _v = _DftValue();
      else _v = v;
      for (int _i = 0; _i < num; _i++)
      {
         // A Source-typed field stores the value in the source list and leaves its current and old
         // values null.
         if (DataType != ESDataTypes.Source)
         {
            m_lValues.Add(_v);
            m_lValues0.Add(fromDB? _v: null);
            m_lSources.Add( null );
         }
         else
         {
            m_lValues.Add(null);
            m_lValues0.Add(null);
            m_lSources.Add(_v);
         }
         m_lValueState.Add( ( _v == null)? Enum_FldValueState.isNull : Enum_FldValueState.normal);
      }
   }

   /// <summary>
   /// With before false the rows go after at. Example: Count 3, at 2, before false gives _at 3, so
   /// the rows are appended instead.
   /// </summary>
   public void InsertValues(int at, object v = null, bool before = true, int num = 1)
   {
      object _v;
      if (v == null) _v = _DftValue();
      else _v = v;
      
      int _at = before ? at : at + 1;
      if (_at >= m_lValues.Count)
      {
         // The original v is passed, so on this path AddValues applies UseDefaultWhenNull itself.
         AddValues(v, false, num);
         return;
      }

      // All four parallel lists are extended here; the source list gets an empty entry.
      for (int _i = 0; _i < num; _i++)
      {
         m_lValues.Insert(_at, _v);
         m_lValues0.Insert(_at, null);
         m_lSources.Insert(_at, null);
         // Inserted rows get a null old value and normal state, like rows added with fromDB false.
         m_lValueState.Insert(_at, Enum_FldValueState.normal);
      }
   }

   /// <summary>
   /// A range that does not fit inside the list is ignored without error.
   /// </summary>
   public void RemoveValues(int at, int num = 1)
   {
      int _n = m_lValues.Count;
      if (at >= 0 && at + num <= _n)
      {
         // Removing from the highest index down keeps the lower indexes valid. Example: at 1, num
         // 2 removes index 2 and then index 1.
         for (int _i = num - 1; _i >= 0; _i--)
         {
            m_lValues.RemoveAt(at + _i);
            m_lValues0.RemoveAt(at + _i);
            m_lSources.RemoveAt(at + _i);
            m_lValueState.RemoveAt(at + _i);
         }
      }
   }

   public void ClearValues()
   {
      m_lValues.Clear();
      m_lValues0.Clear();
      m_lValueState.Clear();
      m_lSources.Clear();
   }
   
   /// <summary>
   /// With fromDB set, v also becomes the old value; otherwise the old value is set to null.
   /// </summary>
   public void SetValue(object v, int index=0, bool fromDB = false, object source = null, Enum_FldValueState valueState = Enum_FldValueState.normal)
   {
      object _oldV = (fromDB ? v : null);
      SetValue(v, _oldV, index, source, valueState);
   }

   /// <summary>
   /// Null or empty-text values pass. Conversion results are thrown away; any conversion failure
   /// becomes an ESProgException that names the field's display name and the value.
   /// </summary>
   private void _CheckValueTypeMatch(object v)
   {
      if (v == null) return;
      if (string.IsNullOrEmpty(v.ToString())) return;
      try
      {
         switch (this.DataType)
         { 
            case ESDataTypes.Int:
               Convert.ToInt32(v);
               break;
            // Long is checked as a decimal, so a fractional value such as 2.5 passes here.
            case ESDataTypes.Long:
               // Exponent forms such as "1E5" need NumberStyles.Float, which Convert.ToDecimal
               // does not accept. Only text has them: an enum value's name may hold an "e".
               if (v is string && (v.ToString().Contains("E") || v.ToString().Contains("e")))
                  decimal.Parse(v.ToString(), NumberStyles.Float);
               else
                  Convert.ToDecimal(v);
               break;
            case ESDataTypes.DateTime:
               Convert.ToDateTime(v);
               break;
         }
      }
      catch
      {
         throw new ESProgException(string.Format("字段 [{0}] 不能被赋值为 [{1}]", FldNameDisp, v.ToString()));
      }
   }
   
   /// <summary>
   /// The type check runs only for normal state with checkValueType set, and only for Int, Long and
   /// DateTime fields.
   /// </summary>
   public void SetValue(object v, object oldV, int index = 0, object source = null, Enum_FldValueState valueState = Enum_FldValueState.normal, bool checkValueType = true)
   {
      if (valueState == Enum_FldValueState.normal & checkValueType)
      {
         if (this.DataType == ESDataTypes.Int || this.DataType == ESDataTypes.Long || this.DataType == ESDataTypes.DateTime)
         {
            _CheckValueTypeMatch(v);
            _CheckValueTypeMatch(oldV);
         }
      }

      // Pads with default rows up to index. Example: Count 2, index 4 gives AddValues(null, false,
      // 3), which creates rows 2, 3 and 4.
      if( m_lValues.Count < index+1) 
      {
         AddValues(null, false, index-(m_lValues.Count-1) );
      }
      m_lValues[index] = v;
      m_lValues0[index] = oldV;
      // A null source keeps the existing entry, except in isNull state, where the entry becomes an
      // empty string.
      if (source != null) m_lSources[index] = source;
      else if( valueState == Enum_FldValueState.isNull) m_lSources[index] = "";
      m_lValueState[index] = valueState;
   }

   /// <summary>
   /// Makes the old value equal the current one; an index past either list is ignored.
   /// </summary>
   public void Refresh(int index = 0)
   {
      if (m_lValues.Count > index && m_lValues0.Count > index)
         m_lValues0[index] = m_lValues[index];
   }

   /// <summary>
   /// Applies only to String fields with a nonzero Len. Null values are skipped. Example: with Len
   /// 10, an 11-character value throws with resource message 53145, filled with the table, display
   /// name, limit and value.
   /// </summary>
   public void CheckLen()
   {
      if (DataType != ESDataTypes.String) return;
      if (Len == 0) return;
      
      int _n = m_lValues.Count;
      for (int _i = 0; _i < _n; _i++)
      {
         if (m_lValues[_i] != null && m_lValues[_i].ToString().Length > Len) 
         {
            throw new ESProgException(ResourceExternal.ErrMsg(53145, TableName, FldNameDisp, Len.ToString(), m_lValues[_i].ToString()));
         }
      }
   }
   
   /// <summary>
   /// Current values, one entry per row.
   /// </summary>
   private List<object> m_lValues = new List<object>();
   /// <summary>
   /// Old or database values, index-aligned with m_lValues.
   /// </summary>
   private List<object> m_lValues0 = new List<object>();
   /// <summary>
   /// Source entries, index-aligned with m_lValues.
   /// </summary>
   private List<object> m_lSources = new List<object>();
   private List<Enum_FldValueState> m_lValueState = new List<Enum_FldValueState>();
   private BOFilter m_oFilter = new BOFilter();

   /// <summary>
   /// Default texts for Text. The DateTime entry is formatted once, with the culture current when
   /// the type is initialized.
   /// </summary>
   private static Dictionary <ESDataTypes, string> dict = new Dictionary<ESDataTypes, string>() { { ESDataTypes.String, "" }, { ESDataTypes.Int, 0.ToString() }, { ESDataTypes.Long, Decimal.Zero.ToString() }, { ESDataTypes.DateTime, DateTime.MinValue.ToString() }, { ESDataTypes.Source, "" } };
}
