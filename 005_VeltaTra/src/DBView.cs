/*
 * Builds the SQL text of a view object from its stored definition and writes that definition out
 * as XML. ESDBView holds one of three kinds of definition, chosen by DefineType: a normal one
 * (base tables, join condition, filter and field expressions), a union one kept in UnionDefine, or
 * direct SQL. GetSpec_ feeds the definition into one or more cRuleQry objects, gathers the SQL
 * they produce and their relation sets, fills in date placeholders, stores the text in SelectStmt,
 * and only then renames tables and fields inside the stored definition. ESDBViews gathers each
 * view's XML under one Views element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Xml;


/// <summary>
/// Holds the member tables of a union-type view, in the order their SELECTs are joined.
/// </summary>
public class UnionDefine
{
    public List<UnionDefineTab> Tables = new List<UnionDefineTab>();

    /// <summary>
    /// Joins the table names with commas through Pubfunc.f_appItemToList, so tables "A" and "B"
    /// give "A,B". A null list gives an empty string.
    /// </summary>
    public string TableNames
    {
        get
        {
            if (Tables == null)
            {
                return "";
            }

            string rs = "";
            for (int i = 0; i < Tables.Count; i++)
            {
                Pubfunc.f_appItemToList(Tables[i].Name, ref rs, ",");
            }
            return rs;
        }
    }

    /// <summary>
    /// Returns the first table whose name matches exactly, using case-sensitive string equality.
    /// Returns null when the list is null, empty or has no match.
    /// </summary>
    public UnionDefineTab GetTab(string name)
    {
        if (Tables == null || Tables.Count == 0)
        {
            return null;
        }

        for (int i = 0; i < Tables.Count; i++)
        {
            if (Tables[i].Name == name)
            {
                return Tables[i];
            }
        }
        return null;
    }
}

public class UnionDefineTab
{
    public string Name { get; set; }        //表对象名称
    public string Filter { get; set; }      //用于过滤某一张表
    public List<UnionDefineFld> Flds = new List<UnionDefineFld>();  //表达式数组
}

public class UnionDefineFld
{
    /// <summary>
    /// Its position in Flds pairs it with the view field at the same index, whose Name becomes the
    /// output column name in GetSpec_.
    /// </summary>
    public string Exp { get; set; }         //字段出现在SQL表达式中的形式
    public string Alias { get; set; }  
    public CESEnum_BaseType BaseType { get; set; }   
}


/// <summary>
/// 视图对象类
/// </summary>
public class ESDBView:cPureDt
{

    public string Description { get; set; }
    public string CreateStmt { get; internal set; }

    /// <summary>
    /// The getter joins the user ids of Acl with commas, so two entries with ids 3 and 7 give
    /// "3,7".
    /// </summary>
    public string AuthDesigners
    {
        get
        {
            string _myAC = "";
            for (int i = 0; i < this.Acl.Count; i++)
            {
                if (i > 0)
                {
                    _myAC += ",";
                }
                _myAC += this.Acl[i].UserId.ToString();
            }
            return _myAC;
        }

        // Setting the value replaces the whole list. Each comma-separated item is read with
        // int.Parse, so a non-numeric item throws. Every new entry gets Qry set to true.
        set
        {
            Acl.Clear();

            if (!string.IsNullOrEmpty(value))
            {
                string[] ids = value.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    CESType_DtDesignerACI _aci = new CESType_DtDesignerACI();
                    _aci.UserId = int.Parse(ids[i]);
                    _aci.Qry = true;
                    Acl.Add(_aci);
                }
            }
        }
    }

    public bool UseIsNull = false;      //true 反应使用空值比较，将命令标识中的 = 和 <> 改为 is 和 is not
    /// <summary>
    /// Comma-separated table list, handed to the query as its Dts in a normal definition.
    /// </summary>
    public string BaseTables = "";
    /// <summary>
    /// Join condition in XML form; _ReplaceNameInContent edits it through ReplaceNameInJoinCondXml.
    /// </summary>
    public string JoinCond = "";
    public string Filter = "";
    /// <summary>
    /// Set by GetSpec_; stays unchanged for a DirectSql definition.
    /// </summary>
    public string SelectStmt = "";
    public CESEnum_ViewDefineType DefineType = CESEnum_ViewDefineType.Normal;
    public UnionDefine UnionDefine = new UnionDefine();
    public string DefineData = "";
    public bool IsDistinct = false;     //供向导创建的视图对象有用。true: 标识distinct
    public bool NotAddRcIdRel = false;   //供向导创建的视图对象有用。true: 不自动引入rc_id关系
    public int ClassId = 0;
    public string ClassFullName = "";
    public string Path = "";
    public string Remark = "";


    public ESDBView()
    {
        IsView = true;
        BuiltIn = false;
        ReadOnly = false;
        return;
    }

    /// <summary>
    /// Renames tables and fields in the stored definition after GetSpec_ has built the SQL. A
    /// non-empty replaceDtName must have the form "source:destination", because parts[1] is read
    /// without a check. If both arguments are empty nothing is changed.
    /// </summary>
    private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName)
            && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        // BaseTables is only renamed when a table mapping is given; field-only renames go through
        // the expression helpers below.
        if (!string.IsNullOrEmpty(replaceDtName) && !string.IsNullOrEmpty(this.BaseTables))
        {
            string[] parts = replaceDtName.Split(':');
            string srcDtName = parts[0];
            string destDtName = parts[1];
            Pubfunc.f_replaceItemInList(srcDtName, destDtName, ref this.BaseTables, ",");
        }

        if (!string.IsNullOrEmpty(this.Filter))
        {
            this.Filter = RulePubFunc.ReplaceNameInExpr(this.Filter, replaceDtName, replaceFldNames);
        }

        for (int i = 0; i < this.Fields.Count; i++)
        {
            ESDBField fld = this.Fields[i];
            fld.Expr = RulePubFunc.ReplaceNameInExpr(fld.Expr, replaceDtName, replaceFldNames);
        }

        RulePubFunc.ReplaceNameInJoinCondXml(ref this.JoinCond, replaceDtName, replaceFldNames);

        // A union definition keeps its own table names, filters and field expressions, so these
        // are renamed as well. A table is renamed only if its name equals the source name.
        if (this.DefineType == CESEnum_ViewDefineType.Union)
        {
            string srcDtName = "";
            string destDtName = "";

            if (!string.IsNullOrEmpty(replaceDtName))
            {
                string[] parts = replaceDtName.Split(':');
                srcDtName = parts[0];
                destDtName = parts[1];
            }

            foreach (UnionDefineTab unionTab in this.UnionDefine.Tables)
            {
                if (!string.IsNullOrEmpty(replaceDtName) && srcDtName == unionTab.Name)
                {
                    unionTab.Name = destDtName;
                    
                };
                unionTab.Filter = RulePubFunc.ReplaceNameInExpr(unionTab.Filter, replaceDtName, replaceFldNames);
                
                for (int i = 0; i < unionTab.Flds.Count; i++)
                {
                    UnionDefineFld fld = unionTab.Flds[i];
                    fld.Exp = RulePubFunc.ReplaceNameInExpr(fld.Exp, replaceDtName, replaceFldNames);
                }
            }
        }

    }

    /// <summary>
    /// Returns true on success. On failure it returns false and records the error through SetErr. A
    /// DirectSql definition returns at once, leaving SelectStmt and rela unchanged.
    /// </summary>
    internal bool GetSpec_(CESTypeConnState st, ref ESType_RuleRelation rela,
        string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            if (this.DefineType == CESEnum_ViewDefineType.DirectSql)
            {
                return true;
            }

            cRuleQry qry = new cRuleQry();
            qry.RuleName = this.Name;
            qry.RuleType = Enum_RuleType.eRuleQrySimple;

            string sql = "";
            // A normal definition uses one query. Each view field becomes a fill item, keyed by
            // its index, with the field name as the column and Expr as the value.
            if (this.DefineType == CESEnum_ViewDefineType.Normal)
            {
                qry.Dts = this.BaseTables;
                qry.FilterCond = this.Filter;
                qry.JoinCond = this.JoinCond;
                qry.UseIsNull = this.UseIsNull;
                qry.IsDistinct = this.IsDistinct;
                qry.NotAddRcIdRel = this.NotAddRcIdRel;

                qry.FillManner.Clear();
                ESDBField fld = null;
                for (int i = 0; i < this.Fields.Count; i++)
                {
                    fld = this.Fields[i];
                    qry.FillManner.Add(i, fld.Name, fld.Expr, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, fld.BaseType);
                }

                // The query returns an XML spec; an empty result means it failed, and its ErrInfo
                // is passed on. The SQL text is read from the spec's sql attribute.
                string xml = qry.GetSpec_(st, replaceDtName, replaceFldNames, false);
                if (string.IsNullOrEmpty(xml))
                {
                    SetErr(qry.ErrInfo);
                    return false;
                }

                rela = qry.Rela;
                sql = Pubfunc.getNodeAttr(xml, "sql", "");

            }
            else
            {
                // A union definition builds one query per member table. The table's field
                // expressions take their column names from the view's Fields at the same index, so
                // a table with more Flds than the view has Fields throws. JoinCond and
                // NotAddRcIdRel are not set on these queries.
                UnionDefineFld fld = null;

                foreach (UnionDefineTab tab in this.UnionDefine.Tables)
                {
                    qry = new cRuleQry();
                    qry.RuleName = this.Name;
                    qry.RuleType = Enum_RuleType.eRuleQrySimple;
                    qry.Dts = tab.Name;
                    qry.FilterCond = tab.Filter;
                    qry.UseIsNull = this.UseIsNull;
                    qry.IsDistinct = this.IsDistinct;

                    qry.FillManner.Clear();
                    for (int i = 0; i < tab.Flds.Count; i++)
                    {
                        fld = tab.Flds[i];
                        qry.FillManner.Add(i, this.Fields[i].Name, fld.Exp, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, fld.BaseType);
                    }
                    string xml = qry.GetSpec_(st, replaceDtName, replaceFldNames, false);
                    if (string.IsNullOrEmpty(xml))
                    {
                        SetErr(qry.ErrInfo);
                        return false;
                    }

                    // The SQL pieces are joined with " union all ", and each table's relation sets
                    // are merged into the caller's rela. This branch therefore needs rela to be
                    // non-null with its sets created.
                    Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(xml, "sql", ""), ref sql, " union all ");

                    Pubfunc.f_mergeSet(qry.Rela.RelaRtts, ref rela.RelaRtts);
                    Pubfunc.f_mergeSet(qry.Rela.RelaRtfs, ref rela.RelaRtfs);
                    Pubfunc.f_mergeSet(qry.Rela.RelaDataTables, ref rela.RelaDataTables);
                    Pubfunc.f_mergeSet(qry.Rela.RelaDataFields, ref rela.RelaDataFields);
                }

                // Wraps the joined SELECTs as a derived table named t. With two tables SA and SB
                // and IsDistinct true, this gives "select distinct * from (SA union all SB) t".
                sql = string.Format("select {0} * from ({1}) t", this.IsDistinct ? "distinct" : "", sql);
            }

            // Replaces the {vNow} and {vDate} placeholders with the current date-time and date
            // functions of the connection's database type.
            sql = sql.Replace("{vNow}", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, st.dbmsType));
            sql = sql.Replace("{vDate}", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDate, st.dbmsType));

            this.SelectStmt = sql;

            // Renaming is done after the SQL has been built. The names are also passed to
            // qry.GetSpec_, so the SQL and the stored definition both end up with the new names.
            this._ReplaceNameInContent(replaceDtName, replaceFldNames);

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView._getSpec: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// Writes the view as a View element. Booleans become "1" or "0" and DefineType becomes its
    /// integer value. Each field's XML goes under a child flds element. Exceptions are caught,
    /// recorded with SetErr, and give false.
    /// </summary>
    public bool ToXml(ref string xml)
    {
        try
        {
            XmlDocument xd = new XmlDocument();
            XmlElement xr = xd.CreateElement("View");

            xr.SetAttribute("Name", this.Name);
            xr.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
            xr.SetAttribute("Description", this.Description);
            xr.SetAttribute("BaseTables", this.BaseTables);
            xr.SetAttribute("JoinCond", this.JoinCond);
            xr.SetAttribute("Filter", this.Filter);
            xr.SetAttribute("SelectStmt", this.SelectStmt);
            xr.SetAttribute("CreateStmt", this.CreateStmt);
            xr.SetAttribute("DefineType", ((int)this.DefineType).ToString());
            xr.SetAttribute("DefineData", this.DefineData);

            xr.SetAttribute("ClassId", this.ClassId.ToString());
            xr.SetAttribute("Remark", this.Remark);
            xr.SetAttribute("ClassFullName", this.ClassFullName);
            xr.SetAttribute("IsDistinct", this.IsDistinct ? "1" : "0");
            xr.SetAttribute("NotAddRcIdRel", this.NotAddRcIdRel ? "1" : "0");

            XmlElement xf = xd.CreateElement("flds");
            xr.AppendChild(xf);

            for (int i = 0; i < this.Fields.Count; i++)
            {
                XmlNode node = this.Fields[i].ToXml_(xd);
                xf.AppendChild(node);
            }

            xml = xr.OuterXml;
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESDBView.ToXml: " + ex.ToString(), CESEnum_ErrType.Customed, "");
            return false;
        }
    }

    /// <summary>
    /// 刷新视图定义中包含的视图等对象的定义
    /// </summary>
    /// <param name="st"></param>
    /// <returns></returns>
    public bool RefreshSpec(CESTypeConnState st)
    {
        ESType_RuleRelation rela = new ESType_RuleRelation();
        return this.GetSpec_(st, ref rela);
    }
}

public class ESDBViews : BOList<ESDBView>
{
    /// <summary>
    /// Loads each view's XML into the shared XmlDocument and moves its root element under Views.
    /// Because the element was made by the same document, AppendChild accepts it. The return value
    /// of each view's ToXml is not checked, and this method always returns true.
    /// </summary>
    public bool ToXml(ref string xml)
    {
        XmlDocument xd = new XmlDocument();
        XmlElement xr = xd.CreateElement("Views");
        string sv = "";
        for (int i = 0; i < this.Count; i++)
        {
            base[i].ToXml(ref sv);
            xd.LoadXml(sv);
            xr.AppendChild(xd.DocumentElement);
        }
        xml = xr.OuterXml;
        return true;
    }
}
