/*
 * Describes one column for the table layer and stores its values row by row. BOFld keeps four
 * parallel lists indexed by row: current value, original value, Blob source and value state.
 * AddValues, InsertValues, RemoveValues and ClearValues grow or shrink them together, so one row
 * index addresses the same row in each. SetValue writes one row and pads missing rows first.
 * Readers such as Text, Value and Source fall back to a type default or null for rows past the
 * end. BOFilter holds one filter condition per field, set with SetFilter and extended with
 * AddValue2Filter.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

namespace createdb20
{
    /// <summary>
    /// One filter condition: op is the operator, val1 and val2 are the operands, and vals holds
    /// extra values appended after SetFilter has emptied it; ClearFilter leaves an empty op.
    /// </summary>
    public class BOFilter
    {
        public string op { get; set; }
        public object val1 { get; set; }
        public object val2 { get; set; }

        public List<object> vals
        {
            get { return m_lVals; }
            set { m_lVals = value; }
        }
        /// <summary>
        /// Starts empty, so AddValue2Filter can append without a prior SetFilter.
        /// </summary>
        private List<object> m_lVals = new List<object>();

        public bool plainText { get; set; }
    }

    public class BOFld
    {
        /// <summary>
        /// 数据类型与默认数据的映射。
        /// </summary>
        private static Dictionary<ESDataTypes, string> dict =
            new Dictionary<ESDataTypes, string>()
        {
            {ESDataTypes.DATypeText, string.Empty },
            { ESDataTypes.DATypeBlob, string.Empty },

            { ESDataTypes.DATypeInteger, 0.ToString() },
            { ESDataTypes.DATypeDecimal, decimal.Zero.ToString() },
            { ESDataTypes.DATypeDateTime, default(DateTime).ToString() },
        };






        public string Collate = "";
        public bool NoRead = false;

        public string TableName { get; set; }
        public string FldName { get; set; } //字段名
        public string FldNameDisp { get; set; } //字段名别名

        public string FldAlias { get; set; } //字段在select命令中的别名

        public string FldExpr { get; set; } //算数表达式
        public ESDataTypes DataType { get; set; } //字段类型

        public bool BlobIsFile { get; set; } = false; //如果该字段是Blob类型的，表示Blob是否是文件类型
        public string DftBlobFileName { get; set; } = null; //从服务器下载的blob类型默认文件名，BlobIsFile为true时用
        public string BlobFileExt { get; set; } = null; //blob类型文件后缀

        public int Len { get; set; } // 类型Text时，输入编辑的字串长度，；类型Integer时，不等于0表示要确认输入
        public bool ReadOnly { get; set; } // 只读

        public bool IsIdentity = false;  // just used in MS SQL Server   

        public bool UseDefaultWhenNull = true; //指示在表格中添加空行时，将用dft字段的默认值来填充
        public bool Asterisk = false; //指示该字段为可选时，是否在表格中该字段前显示*号。
        public bool Encrypted = false;

        public CESEnum_SysId SysIdName { get; set; } //系统标识类型：建议，1 主键；2操作员；3操作机构；4流水号；5建表文件sys_if_match（0或其他，表字段）；
        public bool IsPk { get; set; } //是否主键
        /// <summary>
        /// 0: not AK
        /// Not 0: is AK，is the same key word means that they compose a AK.
        /// 用于保存新数据后拿回键值。
        /// 规则为：主键为流水号，且还存在其他键值
        /// 则根据主键和相应的AK到T_logcontrol中查出**key***对应的ID和AK。
        /// 如果存在则拿出相应流水号的其他记录（MaxLogId AND *** = ID_Value AND AK是什么）
        /// </summary>
        public short AkId { get; set; } //是否可为键，列用

        ///用于记录是否为*号虚拟字段，*号虚拟字段
        public bool IsAbstractFld { get; set; } // note:注意和Asterisk 有区别！！

        public int Dec { get; set; } // 类型Decimal时，输入编辑的字串长度；若大于此长度。其他类型均被置0
        public string InnerType { get; set; } // DotNetCLI上的enum类型，或者子类定义的内部类型

        public int ColIndexInRs { get; set; } // 一般情况下，是其他在表中的次序0，1，，，...; -1 表示该字段不在这个rs中。 note: jj_amount 的值就是个例子

        // 和值存储相关的。值存储两个list, m_lValues是实际值；m_lValues0 相应的 是初始值，用来做为记录集的原始值


        public void SetFilter(object v,
                              string op = "=",
                              object v1 = null,
                              bool plainText = false)
        {
            // Replacing the condition also empties vals, so values from AddValue2Filter belong
            // only to the condition set last; v becomes val1 and v1 becomes val2.
            m_oFilter.op = op; m_oFilter.val1 = v; m_oFilter.val2 = v1; m_oFilter.vals.Clear();
            m_oFilter.plainText = plainText; //表达式原样显示
        }

        public void AddValue2Filter(object v)
        {
            // Appends to the current condition without changing op, val1 or val2.
            m_oFilter.vals.Add(v);
        }

        public void ClearFilter()
        {
            // Only op is blanked; the operands and vals are kept until the next SetFilter.
            m_oFilter.op = "";
        }

        public BOFilter Filter
        {
            get { return m_oFilter; }
        }

        /// <summary>
        /// TryGetValue leaves df null on a miss, so it is set back to empty; a type not in dict
        /// reads as an empty string.
        /// </summary>
        private string _DftText()
        {
            string df = string.Empty;
            if (!dict.TryGetValue(this.DataType, out df))
            {
                df = string.Empty;
            }
            return df;
        }

        /// <summary>
        /// The default comes from DBHelper.DftValue for DataType. Integer and Decimal defaults are
        /// returned as they are, and any other type is wrapped in single quotes when withQuotes is
        /// set.
        /// </summary>
        public object DftValue(bool withQuotes = false)
        {
            object v = _DftValue();
            if (DataType != ESDataTypes.DATypeInteger && DataType != ESDataTypes.DATypeDecimal)
                if (withQuotes)
                    v = "'" + v.ToString() + "'";
            return v;
        }
        private List<Object> m_lValues = new List<Object>(); //用来保存最终要 保存到数据库中的值列表
        /// <summary>
        /// 用于保存从数据库读出的原始数据(当对此字段进行编辑时不改变，可用于表格显示。)
        /// </summary>
        private List<Object> m_lValues0 = new List<Object>();
        /// <summary>
        /// 用于保存BLOB类型的真实值的来源。
        /// </summary>
        private List<Object> m_lSources = new List<Object>();
        /// <summary>
        /// Holds one state per row; IsNull and IsPlainText read it, and SetValue overwrites the
        /// state that AddValues gave.
        /// </summary>
        private List<Enum_FldValueState> m_lValueState = new List<Enum_FldValueState>();
        private BOFilter m_oFilter = new BOFilter();

        /// <summary>
        /// Returns row i's current value as text. A row past the end yields the dict default for
        /// the type, e.g. "0" for an Integer field with no rows; a stored null yields an empty
        /// string.
        /// </summary>
        public string Text(int i = 0)
        {
            string text = _DftText();
            if (i < m_lValues.Count) text = m_lValues[i] == null ? string.Empty : m_lValues[i].ToString();
            return text;
        }

        /// <summary>
        /// Get value of specifed index.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="oldValue">True - Get value from db; False - hasn't change.</param>
        /// <returns></returns>
        public object Value(int i, bool oldValue = false)
        {
            // Rows past the end give the type default from DBHelper rather than throwing. oldValue
            // reads the original list, which holds null for rows not added with fromDB.
            if (i > m_lValues.Count - 1) return _DftValue();
            else if (oldValue) return m_lValues0[i];
            else return m_lValues[i];
        }
        /// <summary>
        /// 只在UI上有实际作用，用于获取blob类型的字段的源数据。
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public object Source(int i)
        {
            // Returns null for rows past the end; for Blob fields AddValues puts the value here
            // instead of in the value lists.
            if (i > m_lSources.Count - 1) return null;
            else return m_lSources[i];
        }

        private object _DftValue()
        {
            return DBHelper.DftValue(this.DataType);
        }

        /// <summary>
        /// Unlike Value, there is no range check: i must be an existing row, or the list indexer
        /// throws.
        /// </summary>
        public bool IsNull(int i)
        {
            return m_lValueState[i] == Enum_FldValueState.isNull;
        }

        public bool IsPlainText(int i)
        {
            return m_lValueState[i] == Enum_FldValueState.plainText;
        }

        public void AddValues(object v = null, bool fromDB = false, int num = 1)
        {
            object v2;
            // With UseDefaultWhenNull off, a null v is stored as null and the row state becomes
            // isNull.
            if (v == null && this.UseDefaultWhenNull) v2 = _DftValue();
            else v2 = v;
            for (int i = 0; i < num; i++)
            {
                // Blob rows keep null in both value lists and the given value as their source.
                // Other types store it as the current value, and as the original only when fromDB
                // is true.
                if (DataType != ESDataTypes.DATypeBlob)
                {
                    m_lValues.Add(v2);
                    m_lValues0.Add(fromDB ? v2 : null);
                    m_lSources.Add(null);
                }
                else//blob
                {
                    m_lValues.Add(null);
                    m_lValues0.Add(null);
                    m_lSources.Add(v2);
                }

                // The state follows v2 after the default is applied, so a null counts as isNull
                // only when no default replaced it.
                m_lValueState.Add(v2 == null ? Enum_FldValueState.isNull : Enum_FldValueState.normal);
            }
        }

        public void InsertValues(int at, object v = null, bool before = true, int num = 1)
        {
            object v2;
            // Here a null v always takes the type default, whatever UseDefaultWhenNull says. The
            // append branch below passes the original v to AddValues, which applies
            // UseDefaultWhenNull instead.
            if (v == null) v2 = _DftValue();
            else v2 = v;

            // With 3 rows, at 2 and before false gives 3, which is past the end, so the rows are
            // appended.
            int itsAt = before ? at : at + 1;  //实际插入位置
            if (!(itsAt < m_lValues.Count))          //不存在要插入的位置，则直接添加
            {
                AddValues(v, false, num);
                return;
            }

            // All num copies go in at the same position. Inserted rows get a null original and
            // normal state, and the value goes into the value list for Blob fields too.
            for (int i = 0; i < num; i++)
            {
                m_lValues.Insert(itsAt, v2);
                m_lValues0.Insert(itsAt, null);
                if (itsAt <= m_lSources.Count) m_lSources.Insert(itsAt, null);
                m_lValueState.Insert(itsAt, Enum_FldValueState.normal);
            }

        }

        public void RemoveValues(int at, int num = 1)
        {
            int totalCount = m_lValues.Count;
            // Ranges that do not fit inside the current rows are ignored without error.
            if (at >= 0 && at + num <= totalCount)
            {
                // Removing from the highest index down keeps the remaining targets in place; e.g.
                // at 1 and num 2 removes row 2, then row 1.
                for (int i = num - 1; i >= 0; i--)
                {
                    m_lValues.RemoveAt(at + i);
                    m_lValues0.RemoveAt(at + i);
                    if (at + i < m_lSources.Count) m_lSources.RemoveAt(at + i);
                    m_lValueState.RemoveAt(at + i);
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

        public void SetValue(object v, int index = 0, bool fromDB = false, object source = null,
                      Enum_FldValueState valueState = Enum_FldValueState.normal)
        {
            // With fromDB the value also becomes its own original; otherwise the original is
            // cleared to null.
            object oldV = fromDB ? v : null;
            SetValue(v, oldV, index, source, valueState);
        }

        /// <summary>
        /// 检查要赋的值带不带入字段。针对非文本型。
        /// </summary>
        private void _CheckValueTypeMatch(object v)
        {
            // Null and empty values are accepted without conversion. Anything else must convert to
            // the field's type, or the display name and the value go into an ESProgException.
            if (v == null) return;
            if (string.IsNullOrEmpty(v.ToString())) return;

            {
                try
                {
                    // The converted values are discarded; only whether the conversion throws
                    // matters.
                    switch (DataType)
                    {
                        case ESDataTypes.DATypeInteger:
                            int i = Convert.ToInt32(v);
                            break;
                        case ESDataTypes.DATypeDecimal:
                            decimal d;
                            // Convert.ToDecimal on a string does not accept an exponent, so text
                            // with E or e is parsed with NumberStyles.Float; e.g. "1.5E3" reads as
                            // 1500.
                            if (v.ToString().Contains("E") || v.ToString().Contains("e"))
                            {
                                d = decimal.Parse(v.ToString(), System.Globalization.NumberStyles.Float);
                            }
                            else
                            {
                                d = Convert.ToDecimal(v);
                            }
                            break;
                        case ESDataTypes.DATypeDateTime:
                            DateTime dt = Convert.ToDateTime(v);
                            break;
                    }
                }
                catch
                {
                    throw (new ESProgException(string.Format("字段 [{0}] 不能被赋值为 [{1}]", FldNameDisp, v.ToString())));
                }

            }
        }

        public void SetValue(object v, object oldV,
                      int index = 0,
                      object source = null,
                      Enum_FldValueState valueState = Enum_FldValueState.normal,
                      bool checkValueType = true)
        {
            // The type check runs only for normal state with checkValueType set, and only for
            // Integer, Decimal and DateTime; both the new and the original value must convert.
            if (valueState == Enum_FldValueState.normal && checkValueType)
            {
                if ((DataType == ESDataTypes.DATypeInteger || DataType == ESDataTypes.DATypeDecimal) ||
                     DataType == ESDataTypes.DATypeDateTime)
                {
                    _CheckValueTypeMatch(v);
                    _CheckValueTypeMatch(oldV);
                }
            }
            // Padding adds index - (Count - 1) rows. With 2 rows and index 4 it adds 3, giving 5
            // rows so that row 4 exists; padded rows get values as AddValues decides.
            if (m_lValues.Count < index + 1) //不存在，则新增,需要补齐之前的序号
                AddValues(null, false, index - (m_lValues.Count - 1));
            m_lValues[index] = v;
            m_lValues0[index] = oldV;

            //如果valuestate=isnull,同时source为null,则赋值""保证值不作为null存在。
            if (source != null)
            {
                // A source is replaced only when one is given, so a plain SetValue keeps the row's
                // existing Blob source.
                m_lSources[index] = source;
            }
            else
            {
                if (valueState == Enum_FldValueState.isNull)
                {
                    m_lSources[index] = "";
                }
            }

            m_lValueState[index] = valueState;

        }

        public void Refresh(int index = 0)   //做本函数的目的是避免重新加载
        {
            // Copies the current value over the original, making it the new baseline; rows that do
            // not exist are ignored.
            if (m_lValues.Count > index && m_lValues0.Count > index)
            {
                m_lValues0[index] = m_lValues[index];
            }
        }

        /// <summary>
        /// 这儿是为了显示友好，不要挪到Refresh或其他函数中
        /// </summary>
        public void CheckLen()
        {
            // Only Text fields with a nonzero Len are checked. Null values are skipped, and the
            // first value longer than Len throws; e.g. Len 5 and "abcdef" fails with error 53145.
            if (DataType != ESDataTypes.DATypeText) return;

            if (Len == 0) return;
            int c = m_lValues.Count;
            for (int i = 0; i < c; i++)
            {
                if (m_lValues[i] == null)
                    continue;
                else if (m_lValues[i].ToString().Length > Len)
                {
                    //field length [{0}] [{1}] [{2}] [{3}] error
                    throw (new ESProgException(ResourceExternal.ErrMsg(53145,this.TableName, this.FldNameDisp, this.Len.ToString(), m_lValues[i].ToString())));
                }
            }
        }
        public bool IsHierarchyid = false;
    }

}
