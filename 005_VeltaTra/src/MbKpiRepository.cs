/*
 * Stores mobile KPI chart definitions in table ES_MbKpi (read through the view ES_v_MbKpi) via the
 * BOSet base, and turns a KPI plus a result DataTable into ECharts-style strings. Reads clear the
 * shared MainTable filter, set a filter, fetch, then copy each row into an MbKpi with _GetBO,
 * which also loads that KPI's items from m_oMbKpiItemRep. Save and Delete each run inside one
 * BeginTrans/EndTrans pair: they write the header row, then the item rows, then the data-reference
 * record. FromXml/ToXml move KPI definitions between report targets as XML, and InitEChartData and
 * the naming helpers build chart axis, series and data text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data;
using CLDBCommon;
using System.Xml;
using Newtonsoft.Json;

// 表 ES_MbKpi 的数据访问类。
public class MbKpiRepository : BOSet
{
    //数据集的名称
    //需要移动终端访问配置数据集。
    //以一个关系数据库中的表表示。

    #region //构造函数与初始化
    //构造函数===================================

    protected override void Init_()
    {
        //存储用的表信息------------------start

        
         MainTable.SetTableName("ES_MbKpi", "ES_v_MbKpi","","","");
        // KPId is the only field whose sixth argument is true, and it is tied to
        // CESEnum_SysId.SysIdMbKpi, the same sequence Add_ draws new keys from.
        MainTable.AddField("KPId",CLDBCommon.ESDataTypes.esdtInt,"","",0,true,CESEnum_SysId.SysIdMbKpi,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false); 
        MainTable.AddField("RtId",CLDBCommon.ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);   
        MainTable.AddField("Title",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);      
        MainTable.AddField("ChartType",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);
        MainTable.AddField("DataScope",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);
        MainTable.AddField("FilterDesc",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);     
        MainTable.AddField("FilterSpec",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false); 
        // RtName and IconProp are the only fields whose eighth argument is true. _GetBO reads
        // them, but _SetBO and _ToXml never write them.
        MainTable.AddField("RtName",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false); 
        MainTable.AddField("IconProp",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);  
        MainTable.AddField("Spec",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);
        MainTable.AddField("Dts",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);
        MainTable.AddField("JoinCond",ESDataTypes.esdtString,"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,false,false);
        //存储用的表信息------------------end
    }

    #endregion //构造函数与初始化

    //构造函数

    //注：数据规则的引用解析，取缺省规则。
    private ESDataRef m_oDataRef = new();
    /// <summary>
    /// The parameterless constructor leaves m_oMbKpiItemRep null and connects nothing. Anything
    /// that loads, saves or deletes items needs the CESTypeConnState constructor.
    /// </summary>
    public MbKpiRepository()
        : base()
    {
        this.Init_();
    }
    /// <summary>
    /// 构造函数1，为兼容以前的用法
    /// </summary>
    /// <param name="st"></param>
    public MbKpiRepository(CESTypeConnState st)
        : this()
    {
        this.Connect(st, "", "");
        // m_oDataRef is joined to this repository's m_oDba after Connect has set up the
        // connection, so the SetDataRef calls in Save and Delete go through the same access object
        // as the row writes.
        this.m_oDataRef.JoinTrans(this.m_oDba);
        m_oMbKpiItemRep = new MbKpiItemRepository(st);
    }

    //定义一条业务对象
    private MbKpi _GetBO(ref MbKpi x, int i = 0)
    {
        // Row index i selects the record in MainTable's current result set; GetOne relies on the
        // default 0.
        x.KPId = this.MainTable.GetFldValue<int>("KPId", i, false);
        // KPId_0 keeps the key as loaded, and _SetBO passes it next to KPId when the row is
        // written back.
        x.KPId_0 = x.KPId;
        // Marking the object as loaded from the database makes a later Save take the Update_
        // branch, not Add_.
        x.ExistsInDB = true;
        x.RtId = this.MainTable.GetFldValue<string>("RtId", i, false);
        x.Title = this.MainTable.GetFldValue<string>("Title", i, false);
        x.ChartType = this.MainTable.GetFldValue<string>("ChartType", i, false);
        x.DataScope = this.MainTable.GetFldValue<string>("DataScope", i, false);
        x.FilterDesc = this.MainTable.GetFldValue<string>("FilterDesc", i, false);
        x.FilterSpec = this.MainTable.GetFldValue<string>("FilterSpec", i, false);
        x.RtName = this.MainTable.GetFldValue<string>("RtName", i, false);
        x.Spec = this.MainTable.GetFldValue<string>("Spec", i, false);
        x.IconProp = this.MainTable.GetFldValue<string>("IconProp", i, false);
        x.Dts = this.MainTable.GetFldValue<string>("Dts", i, false);
        x.JoinCond = this.MainTable.GetFldValue<string>("JoinCond", i, false);

        // Items are fetched with one extra query per KPI, so GetAll on n rows makes n item
        // queries.
        x.Items = m_oMbKpiItemRep.GetAll(x.KPId);

        return x;
    }
    /// <summary>
    /// 定义条保存对象
    /// </summary>
    /// <param name="x"></param>
    /// <param name="i"></param>
    private void _SetBO(ref MbKpi x, int i = 0)
    {
        // Unlike the other fields, the key is written with both its current value and the loaded
        // KPId_0.
        this.MainTable.SetFldValue("KPId", x.KPId, x.KPId_0, 0, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("RtId", x.RtId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Title", x.Title, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("ChartType", x.ChartType, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("DataScope", x.DataScope, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("FilterDesc", x.FilterDesc, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("FilterSpec", x.FilterSpec, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Spec", x.Spec, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Dts", x.Dts, 0, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("JoinCond", x.JoinCond, 0, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// 获取全部数据
    /// </summary>
    /// <returns></returns>
    public List<MbKpi> GetAll(string rtId = "")
    {
        // A blank or whitespace rtId sets no filter and returns every KPI. A failed fetch returns
        // null, not an empty list, so callers must check for null.
        List<MbKpi> r = new();

        // The filter is reset first, so a filter left on MainTable by an earlier GetOne or Delete
        // does not narrow this query.
        this.ClearValuesAndFilter();
        if (!string.IsNullOrWhiteSpace(rtId))
        {
            this.MainTable.SetFilter("RtId", rtId, "=", null, false);
        }

        if (!this.MainTable.GetList())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            MbKpi aa = new();
            r.Add(this._GetBO(ref aa, i));
        }
        return r;
    }

    /// <summary>
    /// 获取指定的业务对象
    /// </summary>
    /// <returns></returns>
    public MbKpi GetOne(int kpId)
    {
        // Returns null when MainTable.GetOne fails, and the error text is copied into this
        // repository's error state.
        MbKpi r = new();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("KPId", kpId, "=", null, false);
        if (!this.MainTable.GetOne())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        r = this._GetBO(ref r);
        return r;
    }

    private void Add_(MbKpi r)
    {
        // A new key is always drawn here, so any KPId already on the object, such as the 0 set by
        // an import, is replaced before _SetBO writes it.
        r.KPId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdMbKpi);
        this._SetBO(ref r);
        // A failed insert throws, and Save's catch turns that into a false return with a prefixed
        // message.
        if (!this.Add(true))
        {
            base.ThrowError(this.ErrInfo);
        }
        r.AfterSave_();
    }

    /// <summary>
    /// 修改一条数据
    /// 调用该函数的必要前提：
    /// 1、该对象已经存在于数据库。
    /// 2、该业务对象中的Key字段应该没有变更。
    /// 否则，调用该函数会出错。
    /// </summary>
    private void Update_(MbKpi r)
    {
        // Writes every mapped field from r; the key rule in the summary matters because KPId is
        // written with its loaded value KPId_0.
        this._SetBO(ref r);
        if (!this.Update())
        {
            this.ThrowError(r.ErrInfo);
        }
    }

    /// <summary>
    /// 保存指定的业务对象。
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Save(ref MbKpi x, bool forImport = false)
    {
        this.ClearErr();
        bool bTrans = false;
        try
        {
            // BeginTrans sets bTrans, and the finally block passes it to EndTrans, so every return
            // path, failure or exception still reaches EndTrans.
            this.BeginTrans(ref bTrans);

            // The Spec is built again on an add as on an update.
            if (!x.ExistsInDB)
            {
                x.GetSpec_(st);
                this.Add_(x);
            }
            else
            {
                x.GetSpec_(st);
                this.Update_(x);
            }
            // Items are written only after the header, so a new KPI already has the key Add_ just
            // assigned. ResetOrdNum runs before the items are saved and Clear runs after, both for
            // this KPId.
            m_oMbKpiItemRep.ResetOrdNum(x.KPId);
            foreach (MbKpiItem kpi in x.Items)
            {
                // Each item is stamped with the header key here, which is what ties imported items
                // (KPId 0) to the new row.
                kpi.KPId = x.KPId;
                if (!m_oMbKpiItemRep.Save(kpi))
                {
                    this.SetErr(m_oMbKpiItemRep.ErrInfo);
                    // Returning here skips CommitTrans, and the finally block still calls
                    // EndTrans.
                    return false;
                }
            }
            m_oMbKpiItemRep.Clear(x.KPId);
            // Records which tables and fields the KPI refers to, keyed by the KPI id as text,
            // taken from x.Rela.
            this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInMbKpi, x.KPId.ToString(), x.Rela.RelaRtts, x.Rela.RelaRtfs, x.Rela.RelaDataTables, x.Rela.RelaDataFields);

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            // Exceptions thrown by Add_, Update_ or the item repository all end here as a false
            // return with a customised error.
            this.SetErr("Error in MbKpiRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 删除指定的业务对象
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Delete(MbKpi x)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            // The header row is removed first, filtered by key, before any of its items.
            this.MainTable.SetFilter("KPId", x.KPId, "=", null, false);
            if (!this.MainTable.Delete(true, 0, -1))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            
            // With no loaded items, the method commits without clearing the data references.
            if(x.Items == null)
            {
                return this.CommitTrans(ref bTrans);
            }

            // Items are deleted one at a time; the first failure returns false without committing.
            foreach (var item in x.Items)
            {
                if(!m_oMbKpiItemRep.Delete(item))
                {
                    this.SetErr(m_oMbKpiItemRep.ErrInfo);
                    return false;
                }
            }

            // Empty strings for every list set this KPI's data-reference entry to nothing.
            this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInMbKpi, x.KPId.ToString(), "", "", "", "");
            return this.CommitTrans(ref bTrans);

        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbKpiRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }

    }

    /// <summary>
    /// The mapping is done by _GetBO and _SetBO, so these base hooks are left empty.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    #region 所有的porperty和方法都放在这里
    private MbKpiItemRepository m_oMbKpiItemRep;

    /// <summary>
    /// A null item gives an empty name; otherwise its FullName is returned unchanged.
    /// </summary>
    public static string GetFldName(MbKpiItem fld)
    {
        if (fld == null) return "";
        return fld.FullName;
    }

    /// <summary>
    /// Joins the raw FullName with the suffix from the two-argument overload. The suffix is added
    /// only when FullName is blank.
    /// </summary>
    public string GetFinalFldName(MbKpiItem fld)
    {
        string fldName = GetFldName(fld);
        fldName = GetFinalFldName(fldName, fld);
        return fldName;
    }

    /// <summary>
    /// Key 19 is not in this table; GetSumModeRazorName handles 19 before it looks here.
    /// </summary>
    private static Dictionary<int, string> SumModeDict = new Dictionary<int, string>()
    {
        { 1, ResourceExternal.LoadResString("R65039","总和") },
        { 2, ResourceExternal.LoadResString("R65040","平均值") },
        { 3, ResourceExternal.LoadResString("R65041","最大值") },
        { 4, ResourceExternal.LoadResString("R65042","最大值") },
        { 5, ResourceExternal.LoadResString("R65043","中位数") },
        { 6, ResourceExternal.LoadResString("R65044","方差") },
        { 7, ResourceExternal.LoadResString("R65045","标准差") },
        { 8, ResourceExternal.LoadResString("R65046","记录数") }
    };

    /// <summary>
    /// The round trip is not symmetric: "recCount" maps to 19, and OpDicStr maps 19 back to
    /// "count", the same text as code 5.
    /// </summary>
    public static Dictionary<string, int> OpDicInt = new()
    {
        {"sum",1 },
        {"avg",2 },
        {"max",3 },
        {"min",4 },
        {"count",5 },
        {"recCount",19 }
    };
    public static Dictionary<int, string> OpDicStr = new()
    {
        {1,"sum"},
        {2,"avg"},
        {3,"max"},
        {4,"min"},
        {5,"count"},
        {19,"count"}
    };
    public static Dictionary<int, string> OpDicStrCh = new()
    {
        {1,"合计"},
        {2,"平均"},
        {3,"最大值"},
        {4,"最小值"},
        {5,"计数"},
        {19,"_记录数_"},
    };

    /// <summary>
    /// Single-letter date-group codes: d=1, m=2, y=3, q=4. GrpDicStr is the exact reverse.
    /// </summary>
    public static Dictionary<string, int> GrpDicInt = new()
    {
        {"d",1 },
        {"m",2 },
        {"y",3 },
        {"q",4 }
    };
    public static Dictionary<int, string> GrpDicStr = new()
    {
        {1,"d"},
        {2,"m"},
        {3,"y"},
        {4,"q"}
    };
    public static Dictionary<int, string> GrpDicStrCh = new()
    {
        {1,"年月日"},
        {2,"年月"},
        {3,"年"},
        {4,"季度"}
    };

    /// <summary>
    /// The codes here pair 1 with year-month-day and 2 with year-month, the same pairing as
    /// GrpDicStrCh, so the two tables should be compared before either is changed.
    /// </summary>
    public string GetDateGroupTypeRazorName(int dateGroupType)
    {
        // Any code outside 1 to 4, including 0, gives an empty string, so no suffix is added.
        switch (dateGroupType)
        {
            case 1: return "(" + ResourceExternal.LoadResString("R65459","年月日") + ")";
            case 2: return "(" + ResourceExternal.LoadResString("R65406","年月") + ")";
            case 3: return "(" + ResourceExternal.LoadResString("R65417","年") + ")";
            case 4: return "(" + ResourceExternal.LoadResString("R65460","年季度") + ")";
            default: return "";
        }
    }

    /// <summary>
    /// Code 19 and codes missing from SumModeDict give just the field name in parentheses. Codes 1
    /// to 8 put the resource label in front of the name.
    /// </summary>
    public static string GetSumModeRazorName(MbKpiItem fld)
    {
        if (fld.StaticType == 19)//记录数
        {
            return $"({GetFldName(fld)})";
        }
        else if (SumModeDict.ContainsKey(fld.StaticType))
        {
            return $"({SumModeDict[fld.StaticType] + GetFldName(fld)})";
        }
        else
        {
            return $"({GetFldName(fld)})";
        }
    }

    /// <summary>
    /// The suffix is added only when FullName is blank. Example: ItemType 1, StaticType 2, blank
    /// FullName gives "(" plus the R65040 text plus ")". ItemType 2 with GrpType 3 gives "(" plus
    /// the R65417 text plus ")".
    /// </summary>
    public string GetFinalFldName(string fldName, MbKpiItem fld)
    {
        // ItemType 2 items get a suffix only when GrpType is above 0. Any ItemType other than 1 or
        // 2 passes through unchanged.
        if (fld.ItemType == 2)//行/列
        {
            if (fld.GrpType > 0)
            {
                fldName += string.IsNullOrWhiteSpace(fld.FullName) ? GetDateGroupTypeRazorName(fld.GrpType) : "";
            }
        }
        else if (fld.ItemType == 1)
        {
            fldName += string.IsNullOrWhiteSpace(fld.FullName) ? GetSumModeRazorName(fld) : "";
        }

        return fldName;
    }

    /// <summary>
    /// 去掉字符串里的空格，回车，换行。为了构建echart时，去掉JSON格式里的非法字符
    /// </summary>
    /// <param name="inputString">原字符串</param>
    /// <returns>返回去掉空格，回车，换行的字符串</returns>
    public string ReplaceString(string inputString)
    {
        // Null, empty or whitespace-only input gives string.Empty.
        if (string.IsNullOrWhiteSpace(inputString))
        {
            return string.Empty;
        }
        // Removes CR, LF and ASCII and full-width spaces, turns commas and double quotes into
        // their full-width forms, and maps full-width digits to ASCII. Example: "１, \"a\"" becomes
        // "1，＂a＂".
        return inputString.Replace("\r", "").Replace("\n", "")
            .Replace("\r\n", "").Replace(" ", "")
            .Replace("　", "").Replace(",", "，")
            .Replace("\"", "＂").Replace(",", "，")
            .Replace("１", "1").Replace("２", "2").Replace("３", "3")
            .Replace("４", "4").Replace("５", "5").Replace("６", "6")
            .Replace("７", "7").Replace("８", "8").Replace("９", "9")
            .Replace("０", "0");
    }

    /// <summary>
    /// With no format, null gives an empty string, and anything else its ToString(). With a format,
    /// null or blank-text values give an empty string instead of a formatted one.
    /// </summary>
    public string ToString(object obj, string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return obj != null ? obj.ToString() : string.Empty;
        }
        else if (obj != null && !string.IsNullOrWhiteSpace(obj.ToString()))
        {
            return string.Format(format, obj);
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The model holds ready-made text: AsixName is the axis item names each followed by "/", and
    /// Series and Data hold single-quoted array text.
    /// </summary>
    public class EChartModel
    {
        public string AsixName = "";
        public string Series = "";
        public string Data = "";
    }

    public class Cond
    {
        public string fid = "";
        public string fname = "";
        public string op = "";
        public string v = "";
    }

    /// <summary>
    /// Builds the chart only when the KPI's item count equals the table's column count. Otherwise,
    /// or with a null table, Data and Series are both "[]".
    /// </summary>
    public EChartModel InitEChartData(MbKpi kpi, DataTable table)
    {
        EChartModel chartModel = new();
        StringBuilder sb = new();

        if (table != null)
        {
            // axisCount is the number of ItemType 2 items. The first axisCount columns are treated
            // as axis columns and the rest as value columns.
            int axisCount = kpi.Items.Where(o => o.ItemType == 2).Count();
            // The sort key is OrdNum negated for axis items, so axis items come first in
            // descending OrdNum and value items follow in ascending OrdNum. Example: axis items
            // with OrdNum 1 and 2 get keys -1 and -2, so OrdNum 2 leads. Table columns must follow
            // this same order.
            List<MbKpiItem> rcdItems = kpi.Items.OrderBy(o => (o.ItemType == 2 ? -1 : 1) * o.OrdNum).ToList();
            if (rcdItems.Count == table.Columns.Count)
            {
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    // The header row ['xData','name',...] and one Series entry per value column
                    // are produced only while handling the first row, so a table with no rows
                    // yields Data "[]".
                    if (r == 0)
                    {
                        string xDataStr = $"'xData'";
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            string fldName = this.GetFinalFldName(rcdItems[i]);

                            if (i < axisCount)
                            {
                                chartModel.AsixName += fldName + "/";
                            }
                            else
                            {
                                xDataStr += $",'" + fldName + "'";
                                chartModel.Series += "{ 'type':'" + kpi.ChartType + "'},";
                            }
                        }
                        sb.AppendFormat("[{0}],", xDataStr);
                    }

                    string seriesName = "";
                    string ser = "";
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        bool isDateTime = (table.Columns[i].DataType == typeof(DateTime));
                        // DateTime columns are formatted as yyyy-MM-dd, and every value then goes
                        // through ReplaceString, so commas and quotes cannot split the generated
                        // array text.
                        string value = this.ReplaceString(this.ToString(table.Rows[r][i], isDateTime ? "{0:yyyy-MM-dd}" : ""));
                        value = value.Replace("'", "’"); //EChart里面,'是空字符串的标记。

                        if (i < axisCount)
                        {
                            // Axis values are joined with "--" for pie charts and "###" for all
                            // others; the trailing separator is trimmed when the entry is written.
                            if (kpi.ChartType == "pie")
                            {
                                seriesName += value + "--";
                            }
                            else
                            {
                                seriesName += value + "###";
                            }
                        }
                        else
                        {
                            // In this branch i is at least axisCount, so a pie chart keeps only
                            // the first value column, while other chart types keep every value
                            // column.
                            if (kpi.ChartType != "pie" || i <= axisCount)
                            {
                                ser += "," + value;
                            }
                        }
                    }
                    if (kpi.ChartType == "pie")
                    {
                        // A pie row becomes {'name':'a--b','value':v,}, and an empty value is
                        // written as 0.
                        sb.Append("{" +
                            $"'name':'{seriesName.TrimEnd('-').TrimEnd('-')}', " +
                            $"'value':{(ser.Trim(',') == "" ? "0" : ser.Trim(','))}," +
                            "},"
                        );
                    }
                    else
                    {
                        // A non-pie row becomes, for example, ['North',10,20] for axis value North
                        // and value columns 10 and 20. Value columns are not quoted.
                        sb.AppendFormat("['{0}'{1}],",
                            seriesName.TrimEnd('#').TrimEnd('#').TrimEnd('#'),
                            ser);
                    }
                }
            }
        }
        // The trailing comma left by the last entry is trimmed before the text is wrapped in
        // brackets.
        chartModel.Data = "[" + sb.ToString().TrimEnd(',') + "]";
        chartModel.Series = "[" + chartModel.Series.TrimEnd(',') + "]";

        return chartModel;
    }

    public CLDBCommon.IESRecordset GetData(MbKpi kpi)
    {
        // A new cRuleAgent is created and connected on every call, set up for the logged-in user,
        // and the KPI's stored Spec is run through ApplySimple.
        cRuleAgent cr = new();
        cr.Connect(this.st, "", "");
        cr.InitForApp("", this.st.loginInfo.userId);
        return cr.ApplySimple(kpi.Spec);
    }

    internal void UpdateFldSpec(string sKpiIds, string tableNamePair, string fldNamePairs)
    {
        int id = 0;
        // Ids are comma-separated, and entries that do not parse as integers are skipped. Example:
        // "3,x,7" updates KPIs 3 and 7.
        string[] sKpiIdArr = sKpiIds.Split(',');
        foreach (var sKpiId in sKpiIdArr)
        {
            if (int.TryParse(sKpiId, out id))
            {
                var item = this.GetOne(id);
                this.UpdateFldSpec(item, tableNamePair, fldNamePairs);
            }
        }
    }

    private void UpdateFldSpec(MbKpi x, string tableNamePair, string fldNamePairs)
    {
        // Rebuilds Spec with the given name pairs and rewrites only the header row. Update_ throws
        // on failure, and nothing here catches it.
        x.GetSpec_(st, tableNamePair, fldNamePairs);
        this.Update_(x);
    }

    /// <summary>
    /// A null node counts as success. Only direct children named "MbKpi" are imported, and the
    /// first one that fails stops the loop with false.
    /// </summary>
    public bool FromXml(XmlElement node, ESRtTables rtts, string rtId)
    {
        if(node == null)
        {
            return true;
        }

        XmlNodeList xnl = node.ChildNodes;
        foreach (XmlElement xe in xnl)
        {
            if(xe.Name == "MbKpi")
            {
                if (!_FromXml(xe, rtts, rtId))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public bool _FromXml(XmlElement node, ESRtTables rtts, string rtId)
    {
        if (node == null)
        {
            return true;
        }

        // RtId comes from the argument, not from the RtId attribute that _ToXml writes, so
        // imported KPIs attach to the target given by the caller. KPId 0 is replaced by Add_.
        MbKpi kPModel = new()
        {
            KPId = 0,
            RtId = rtId,
            Title = node.GetAttribute("Title"),
            ChartType = node.GetAttribute("ChartType"),
            DataScope = node.GetAttribute("DataScope"),
            FilterDesc = node.GetAttribute("FilterDesc"),
            FilterSpec = node.GetAttribute("FilterSpec"),
            Spec = node.GetAttribute("Spec"),
            Dts = node.GetAttribute("Dts"),
            JoinCond = node.GetAttribute("JoinCond"),
        };
        int dtId, fldId;
        string fullName;
        XmlElement xeMbKpiItems = (XmlElement)node.SelectSingleNode("MbKpiItems");
        if (xeMbKpiItems != null)
        {
            foreach (XmlElement xe in xeMbKpiItems.ChildNodes)
            {
                if (xe.Name != "MbKpiItem") continue;
                // FullName must be "table.field". Without a dot, Split returns one part and the
                // [1] index throws.
                fullName = xe.GetAttribute("FullName");
                dtId = 0;
                fldId = 0;
                // The field id is looked up by name in the target's tables, so imported items
                // point at the target's own field ids.
                rtts.FindFldByFullName(fullName.Split('.')[0], fullName.Split('.')[1], ref dtId, ref fldId);
                var item = new MbKpiItem
                {
                    FullName = fullName,
                    ItemId = 0,
                    KPId = 0,
                    FldId = fldId,
                    ItemType = int.Parse(xe.GetAttribute("ItemType")),
                    StaticType = int.Parse(xe.GetAttribute("StaticType")),
                    GrpType = int.Parse(xe.GetAttribute("GrpType")),
                    OrdNum = int.Parse(xe.GetAttribute("OrdNum")),
                    OrdType = (CESEnum_OrdType)int.Parse(xe.GetAttribute("OrdType")),
                };
                kPModel.Items.Add(item);
            }
        }

        // Each imported KPI is saved through Save with forImport true, which builds Spec again and
        // saves the items.
        return this.Save(ref kPModel, true);
    }

    internal string ToXml(string linkId)
    {
        try
        {
            // A blank linkId exports every KPI. An empty result gives an empty string rather than
            // an empty element.
            List<MbKpi> list = this.GetAll(linkId);
            if (list.Count == 0) return "";

            XmlDocument xml = new();
            XmlElement root = null;
            XmlElement outRoot = xml.CreateElement("MbKpi");
            XmlElement rcdRoot = xml.CreateElement("MbKpis");
            outRoot.AppendChild(rcdRoot);
            foreach (MbKpi item in list)
            {
                // Each KPI string is parsed into the same XmlDocument that created outRoot, so its
                // root can be appended to rcdRoot without ImportNode.
                xml.LoadXml(this._ToXml(item));
                root = xml.DocumentElement;
                rcdRoot.AppendChild(root);
            }
            // InnerXml of the outer element is returned, so the result is the <MbKpis> element
            // holding one <MbKpi> per KPI.
            return outRoot.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private string _ToXml(MbKpi x)
    {
        XmlDocument doc = new();
        XmlElement elem = doc.CreateElement("MbKpi");

        // No KPId is exported, so an import always creates new keys. RtName and IconProp are not
        // exported either.
        elem.SetAttribute("RtId", x.RtId);
        elem.SetAttribute("Title", x.Title);
        elem.SetAttribute("ChartType", x.ChartType);
        elem.SetAttribute("DataScope", x.DataScope);
        elem.SetAttribute("FilterDesc", x.FilterDesc);
        elem.SetAttribute("FilterSpec", x.FilterSpec);
        elem.SetAttribute("Spec", x.Spec);
        elem.SetAttribute("Dts", x.Dts);
        elem.SetAttribute("JoinCond", x.JoinCond);

        MbKpiItemRepository itemRep = new(st);
        // The item XML from a new MbKpiItemRepository is placed inside the KPI element. FromXml
        // reads it back from a child named MbKpiItems.
        elem.InnerXml = itemRep.ToXml(x);
        return elem.OuterXml;
    }
    #endregion 所有的porperty和方法都放在这里
}

/// <summary>
/// One chart item of a KPI. In the code above, ItemType 2 marks an axis (row/column) item and
/// ItemType 1 a value item. StaticType selects the summary label, GrpType the date grouping, and
/// OrdNum the column order used by InitEChartData.
/// </summary>
public class MbKpiItem
{
    public int ItemId { get; set; }

    public int KPId { get; set; }

    public int FldId { get; set; }

    public int ItemType { get; set; }

    public int StaticType { get; set; }

    public int GrpType { get; set; }

    public int OrdNum { get; set; }

    public string FullName { get; set; }

    public CESEnum_OrdType OrdType { get; set; }

    public int BaseType { set; get; }

    public int DtId { get; set; }
}
