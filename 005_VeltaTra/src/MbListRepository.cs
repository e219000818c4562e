/*
 * Stores list layouts as ES_MbList rows, with their items and the grid columns of those items.
 * Every operation reuses the single MainTable buffer inherited from BOSet, so each one clears its
 * values and filter first. GetOne loads a list row, then its items through MbListItemRepository,
 * and works out the largest item Y and H. SaveFormList and SaveDetailList write the row and then
 * its items inside one transaction; SaveFormList also links a function record to the list and
 * records the data references the list uses. FromXml parses a layout element, resolves
 * "Table.Field" names to ids, and saves through SaveDetailList. UpdateFldSpec rewrites item
 * content after tables or fields are renamed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using CLDBCommon;

public class MbListRepository : BOSet {
    #region 变量定义

    /// <summary>
    /// The item repository is created only in the connection-state constructor, so any method that
    /// reads or writes items needs an instance built that way.
    /// </summary>
    private MbListItemRepository m_oMbListItemRep;
    /// <summary>
    /// Function-info repository; SaveFormList sets its FormList field to the saved list's id.
    /// </summary>
    private MbFuncInfoRepository m_oMbFuncInfoRep = new MbFuncInfoRepository();
    /// <summary>
    /// Writes the data-reference records for a list; it is connected through this repository's
    /// m_oDba.
    /// </summary>
    private ESDataRef m_oDataRef = new ESDataRef();

    #endregion 变量定义

    #region functions

    #region base

    public MbListRepository() {
        Init_();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the table fields exist before Connect, then
    /// connects each helper with the same state.
    /// </summary>
    public MbListRepository(CESTypeConnState st) : this() {
        Connect(st);
        m_oMbFuncInfoRep.Connect(st);
        m_oMbListItemRep = new MbListItemRepository(st);
        m_oDataRef.Connect(m_oDba);
    }

    /// <summary>
    /// ListId is the only field given extra arguments, including CESEnum_SysId.SysIdMbListId; after
    /// an Add2DB, the save methods read ListId back to learn the new row's id.
    /// </summary>
    protected override void Init_() {
        MainTable.SetTableName("ES_MbList");
        MainTable.AddField("ListId", ESDataTypes.ftInt, "", "", 0, true, CESEnum_SysId.SysIdMbListId);
        MainTable.AddField("ApplyTo", ESDataTypes.ftInt);
        MainTable.AddField("ListItemMaxHeight", ESDataTypes.ftInt);
        MainTable.AddField("ShowType", ESDataTypes.ftInt);
        MainTable.AddField("State", ESDataTypes.ftInt);
        MainTable.AddField("UpdTime", ESDataTypes.ftDateTime);
    }

    /// <summary>
    /// Builds an MbList from row i of the last query. UpdTime is not read, and Items, MaxH and MaxY
    /// are left for the caller to fill.
    /// </summary>
    private MbList _GetBO(int i = 0) {
        var x = new MbList {
            ListId = MainTable.GetFldValue<int>("ListId", i),
            ApplyTo = MainTable.GetFldValue<Enum_ListApplyTo>("ApplyTo", i),
            ListItemMaxHeight = MainTable.GetFldValue<int>("ListItemMaxHeight", i),
            State = MainTable.GetFldValue<int>("State", i),
            ShowType = MainTable.GetFldValue<int>("ShowType", i)
        };

        return x;
    }
    #endregion base

    #region query
    /// <summary>
    /// Returns null for listId 0 without setting an error, and null with MainTable's error when the
    /// row is not found. LinkType is passed through unchanged to the item query.
    /// </summary>
    public MbList GetOne(int listId,int LinkType=0) {
        ClearErr();
        if (listId == 0) return null;
        var item = new MbList();

        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId);

        if (!MainTable.GetOne()) { SetErr(MainTable.ErrInfo); return null; }

        item = this._GetBO();
        var items = m_oMbListItemRep.GetAll(item.ListId, LinkType);
        item.Items = items;

        var maxY = 0;
        var maxH = 0;
        // For example, items at Y 10 and 40 with H 30 and 20 give MaxY 40 and MaxH 30; the two
        // maxima may come from different items.
        GetLocationMaxValue(items, ref maxY, ref maxH);
        item.MaxH = maxH;    //最大像素
        item.MaxY = maxY;    //最大坐标
        

        return item;
    }

    /// <summary>
    /// Both outputs are reset to 0 first, so a null or empty list yields 0 and 0, and negative
    /// coordinates can never become a maximum.
    /// </summary>
    private void GetLocationMaxValue(List<MbListItem> items,ref int maxY,ref int maxH) {
        maxY = 0;
        maxH = 0;
        if (items == null) return;

        foreach (var item in items){
            if (item.Y > maxY) maxY = item.Y;
            if (item.H > maxH) maxH = item.H;
        }
    }

    #endregion query

    /// <summary>
    /// Copies x into row i. UpdTime and the items are not written here.
    /// </summary>
    private void _SetBO(MbList x, int i = 0) {
        MainTable.SetFldValue("ListId", x.ListId, x.ListId, i);
        MainTable.SetFldValue("ApplyTo", x.ApplyTo, i);
        MainTable.SetFldValue("ListItemMaxHeight", x.ListItemMaxHeight, i);
        MainTable.SetFldValue("ShowType", x.ShowType, i);
        MainTable.SetFldValue("State", x.State, i);
    }

    /// <summary>
    /// Runs in one transaction: it inserts or updates the list, points funcId's function info at
    /// it, saves each item under the list id, and records references when LinkType is 0. Any
    /// failure or exception returns false with the error set, and EndTrans in finally runs on every
    /// return path.
    /// </summary>
    public bool SaveFormList(MbList x,int funcId) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            _SetBO(x);
            //save ES_MbList
            if (x.ListId == 0) {
                if (!MainTable.Add2DB(-1, "", true)) { SetErr(MainTable.ErrInfo); return false; }
                x.ListId = MainTable.GetFldValue<int>("ListId");
            }
            else {
                if (!MainTable.Update2DB()) { SetErr(MainTable.ErrInfo); return false; }
            }

            //update es_mbfuncinfo for funcId
            var item = m_oMbFuncInfoRep.GetOne(funcId, false);
            
            // Assumes GetOne returns a record for funcId; item is dereferenced without a check.
            item.FormList = x.ListId;
            if (!m_oMbFuncInfoRep.Save(ref item, false)) { SetErr(m_oMbFuncInfoRep.ErrInfo); return false; }

            //save es_mblistitem and listitemgrid
            foreach (var listitem in x.Items) {
                // Each item is stamped with the list id before saving, which a new list needs
                // because its id only exists after the insert above.
                listitem.ListId = x.ListId;
                if (!m_oMbListItemRep.Save(listitem)) { SetErr(m_oMbListItemRep.ErrInfo); return false; }
            }

            // References are recorded only for LinkType 0. Nothing is written when no table or
            // field ids were collected.
            if (item.LinkType == 0) {
                //update ref
                var rela = this.GetRef(x);
                if(!string.IsNullOrEmpty(rela.RelaRtts) || !string.IsNullOrEmpty(rela.RelaRtfs)) {
                    // Fills in data-table and data-field ids, derived from the link id's rt
                    // tables, before SetDataRef stores all four id lists.
                    ChangeRefRt2Dt(rela, item.LinkId);
                    if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInMbList, x.ListId.ToString(), rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields)) { SetErr(m_oDataRef.ErrInfo); return false; }
                }
            }

            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListRepository.SaveFormList: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }

    /// <summary>
    /// Maps each comma-separated rt table id to that table's DtId, and each rt field id to its
    /// BaseFldId, appending them to RelaDataTables and RelaDataFields. A non-numeric entry makes
    /// int.Parse throw, and SaveFormList's catch turns that into an error.
    /// </summary>
    private void ChangeRefRt2Dt(ESType_RuleRelation rela,string rtId) {
        var repo = new ESRtTableRepo();
        repo.Connect(st);
        var rtts = repo.GetRtTablesOnRt(rtId);
        if (!string.IsNullOrEmpty(rela.RelaRtts)) {
            foreach(var rttId in rela.RelaRtts.Split(',')) {
                Pubfunc.f_appItemToList(rtts.ItemById(int.Parse(rttId)).DtId.ToString(),ref rela.RelaDataTables);
            }
        }
        if (!string.IsNullOrEmpty(rela.RelaRtfs)) {
            foreach (var rtfId in rela.RelaRtfs.Split(',')) {
                Pubfunc.f_appItemToList(rtts.FindFld(int.Parse(rtfId)).BaseFldId.ToString(), ref rela.RelaDataFields);
            }
        }
    }

    /// <summary>
    /// TableField items contribute their TabId and FldId. Custom items contribute every numeric
    /// "{tab.fld}" pair in CustomContentInnerSpec; for example, "{12.7}+{12.8}" adds 12 to RelaRtts
    /// and 7 and 8 to RelaRtfs. Other modes contribute nothing.
    /// </summary>
    private ESType_RuleRelation GetRef(MbList x) {
        var rela = new ESType_RuleRelation();
        foreach (var item in x.Items) {
            if (item.Mode == Enum_MbListItemMode.TableField) {
                Pubfunc.f_appItemToList(item.TabId.ToString(), ref rela.RelaRtts);
                Pubfunc.f_appItemToList(item.FldId.ToString(), ref rela.RelaRtfs);
            }else if(item.Mode == Enum_MbListItemMode.Custom) {
                foreach (Match m in Regex.Matches(item.CustomContentInnerSpec, @"\{(?<tab>\d+)\.(?<fld>\d+)\}")) {
                    Pubfunc.f_appItemToList(m.Result("${tab}"), ref rela.RelaRtts);
                    Pubfunc.f_appItemToList(m.Result("${fld}"), ref rela.RelaRtfs);
                }
            }
        }
        return rela;
    }

    /// <summary>
    /// tableNamePair has the form "old:new", and fldNamePairs is a comma-separated list of
    /// "tbl.old:new" entries. Without brace, exp must be exactly "tbl.fld" to change; with brace,
    /// every "{tbl.fld}" inside exp is examined.
    /// </summary>
    private string ReplaceTblFldName(string exp, string tableNamePair, string fldNamePairs,bool brace=false) {
        if (!string.IsNullOrEmpty(tableNamePair)) {
            // The lazy groups split at the first colon, so "A:B" gives old A and new B.
            var tPair = Regex.Match(tableNamePair, @"^(?<old>.*?):(?<new>.*?)$");
            if (tPair.Success) {
                if (!brace) {
                    var ex = Regex.Match(exp, @"^(?<tbl>.*?)\.(?<fld>.*?)$");
                    // For example, "A.x" with the pair "A:B" becomes "B.x", while "C.x" is left as
                    // it is.
                    if (ex.Success && ex.Result("${tbl}") == tPair.Result("${old}")) {
                        exp = tPair.Result("${new}") + "." + ex.Result("${fld}");
                    }
                }
                else {
                    // For example, "{A.x}+{A.y}" with "A:B" becomes "{B.x}+{B.y}". Replace changes
                    // every occurrence of the matched text, not only the matched position.
                    var ms = Regex.Matches(exp, @"\{(?<tbl>.*?)\.(?<fld>.*?)\}");
                    foreach (Match m in ms) {
                        if (m.Result("${tbl}") == tPair.Result("${old}")) {
                            exp = exp.Replace(m.Value, "{" + tPair.Result("${new}") + "." + m.Result("${fld}") + "}");
                        }
                    }
                }
                
            }
        }
        // Field pairs run after the table rename, so their tbl part must name the new table. For
        // example, table pair "A:B" with field pair "B.x:z" turns "A.x" into "B.z".
        if (!string.IsNullOrEmpty(fldNamePairs)) {
            var items = fldNamePairs.Split(',');
            foreach (var item in items) {
                // Splits at the first dot and the first colon after it, so "B.x:z" gives tbl B,
                // old x and new z; an entry without both separators is ignored.
                var fPair = Regex.Match(item, @"^(?<tbl>.*?)\.(?<old>.*?):(?<new>.*?)$");
                if (fPair.Success) {
                    if (!brace) {
                        var fld = Regex.Match(exp, @"^(?<tbl>.*?)\.(?<fld>.*?)$");
                        if (fld.Success && fld.Result("${tbl}") == fPair.Result("${tbl}") && fld.Result("${fld}") == fPair.Result("${old}")) {
                            exp = fPair.Result("${tbl}") + "." + fPair.Result("${new}");
                        }
                    }
                    else {
                        var ms = Regex.Matches(exp, @"\{(?<tbl>.*?)\.(?<fld>.*?)\}");
                        foreach (Match m in ms) {
                            if (m.Result("${tbl}") == fPair.Result("${tbl}") && m.Result("${fld}") == fPair.Result("${old}")) {
                                exp = exp.Replace(m.Value, "{" + fPair.Result("${tbl}") + "." + fPair.Result("${new}") + "}");
                            }
                        }
                    }
                }
            }
        }

        return exp;
    }

    /// <summary>
    /// Grid items are skipped. TableField items have only PreviewContent rewritten, in plain form;
    /// Custom items have both PreviewContent and CustomContent rewritten, in brace form. Only items
    /// whose text actually changed are written back through UpdateContent.
    /// </summary>
    internal void UpdateFldSpec(MbList x, string tableNamePair, string fldNamePairs) {
        foreach(var item in x.Items) {
            if (item.ShowType == Enum_ListItemType.Grid) continue;
            if (item.Mode == Enum_MbListItemMode.TableField) {
                //update previewcontent
                var old = item.PreviewContent;
                item.PreviewContent = ReplaceTblFldName(item.PreviewContent, tableNamePair, fldNamePairs);
                //save to db
                if (old != item.PreviewContent) {
                    m_oMbListItemRep.UpdateContent(item);
                }
            }else if (item.Mode == Enum_MbListItemMode.Custom) {
                //update previewCOntent and customcontent 
                var oldPre = item.PreviewContent;
                item.PreviewContent = ReplaceTblFldName(item.PreviewContent, tableNamePair, fldNamePairs, true);
                var oldCus = item.CustomContent;
                item.CustomContent = ReplaceTblFldName(item.CustomContent, tableNamePair, fldNamePairs, true);
                if (oldPre != item.PreviewContent || oldCus != item.CustomContent) {
                    m_oMbListItemRep.UpdateContent(item);
                }
            }
        }
    }

    /// <summary>
    /// Each comma-separated entry is parsed and passed to GetOne as a list id. Non-numeric entries,
    /// 0, and ids with no list are skipped.
    /// </summary>
    internal void UpdateFldSpec(string sRtfIds,string tableNamePair,string fldNamePairs) {
        var id = 0;
        foreach(var s in sRtfIds.Split(',')) {
            if(int.TryParse(s,out id)){
                var x = GetOne(id);
                if (x != null) UpdateFldSpec(x, tableNamePair, fldNamePairs);
            }
        }
    }

    /// <summary>
    /// Always inserts a new row, whatever x.ListId holds, then copies the generated id into x and
    /// each item before saving them. Because x is passed by ref, the caller sees the new id.
    /// </summary>
    public bool SaveDetailList(ref MbList x) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            _SetBO(x);
            //save ES_MbList
            if (!MainTable.Add2DB(-1, "",false)) { SetErr(MainTable.ErrInfo); return false; }
            x.ListId = MainTable.GetFldValue<int>("ListId");
            //after save listid
            foreach (var item in x.Items) {
                item.ListId = x.ListId;
                //save es_mblistitem and listitemgrid
                m_oMbListItemRep.Save(item);
            }
            
            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListRepository.SaveDetailList: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }

    /// <summary>
    /// Deletes the row for x.ListId and then only the items held in x.Items, all in one
    /// transaction.
    /// </summary>
    public bool Delete(MbList x) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            MainTable.SetFilter("ListId", x.ListId);
            if (!MainTable.Delete(true)) {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!DeleteListLayoutItems(x.Items)) { return false; }

            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }

    /// <summary>
    /// 删除视图项
    /// </summary>
    /// <param name="items"></param>
    /// <returns></returns>
    public bool DeleteListLayoutItems(List<MbListItem> items) {
        foreach (var layoutItem in items) {
            if (!m_oMbListItemRep.Delete(layoutItem)) {
                SetErr(m_oMbListItemRep.ErrInfo);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Unlike the MbList overload, it reloads the items from the database with LinkType 0 after
    /// JoinTrans puts the item repository into this transaction. A null result is treated as having
    /// no items to delete.
    /// </summary>
    public bool Delete(int ListId) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            MainTable.SetFilter("ListId", ListId);
            if (!MainTable.Delete(true)) {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            m_oMbListItemRep.JoinTrans(dba);
            var items = m_oMbListItemRep.GetAll(ListId, 0);
            if (items != null) {
                foreach (var item in items) {
                    if (!m_oMbListItemRep.Delete(item)) {
                        SetErr(m_oMbListItemRep.ErrInfo);
                        return false;
                    }
                }
            }
            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }
    /// <summary>
    /// Left empty because mapping goes through the typed _GetBO and _SetBO helpers.
    /// </summary>
    protected override void GetBO_() {
    }

    protected override void SetBO_() {
    }

    #region 从服务器挪来然后修改以适配新的PC端单据内容绑定格式

    /// <summary>
    /// A null node returns true without saving and leaves listId unchanged. A missing or
    /// non-numeric required attribute makes int.Parse throw, and that exception is not caught here.
    /// On success, listId receives the id created by SaveDetailList.
    /// </summary>
    public bool FromXml(XmlElement node,ESRtTables rtts,ref int listId) {
        if (node == null) return true;

        //layout
        MbList layout = new MbList {
            ListId = 0,
            ApplyTo = (Enum_ListApplyTo)int.Parse(node.GetAttribute("ApplyTo")),
            ListItemMaxHeight = int.Parse(node.GetAttribute("ListItemMaxHeight")),
            ShowType = int.Parse(node.GetAttribute("ShowType")),
            State = int.Parse(node.GetAttribute("State"))
        };

        int tabId;
        int fldId;
        string fullName;
        string base64Img;

        MbListItem item;
        MbListItemGrid grid;
        // Only child nodes named MbListItem become items; other names are skipped.
        XmlElement items = (XmlElement)node.SelectSingleNode("MbListItems");
        if (items != null) {
            foreach (var itemN in items.ChildNodes) {
                var xmlItem = ((XmlElement)itemN);
                if (xmlItem.Name != "MbListItem") continue;

                item = new MbListItem();

                fullName = xmlItem.GetAttribute("FullName");
                tabId = 0;
                fldId = 0;
                if (!string.IsNullOrEmpty(fullName)) {
                    // FullName must contain a dot; only the parts before and after the first dot
                    // are used to look up the table id and field id.
                    rtts.FindRtfsByFullName(fullName.Split('.')[0], fullName.Split('.')[1], ref tabId, ref fldId);
                }
                // An unresolved field leaves the item out of layout.Items.
                if (tabId == 0 || fldId == 0) continue;
                // The item is added to the list before its fields are filled; this works because
                // the list holds the same object that is filled in below.
                layout.Items.Add(item);

                item.ListItemId = 0;
                item.ListId = 0;
                item.FldIndex = int.Parse(xmlItem.GetAttribute("FldIndex"));
                item.Mode = (Enum_MbListItemMode)int.Parse(xmlItem.GetAttribute("Mode"));
                item.TabId = tabId;
                item.FldId = fldId;
                item.SysVar = xmlItem.GetAttribute("SysVar");
                item.ConstContent = xmlItem.GetAttribute("ConstContent");
                item.PreviewContent = xmlItem.GetAttribute("PreviewContent");
                item.CustomContent = xmlItem.GetAttribute("CustomContent");
                // Converts named references into the "{tabId.fldId}" form that GetRef later
                // parses.
                item.CustomContentInnerSpec = GetCustomContentInnerSpec(item.CustomContent,rtts);
                item.X = int.Parse(xmlItem.GetAttribute("X"));
                item.Y = int.Parse(xmlItem.GetAttribute("Y"));
                item.W = int.Parse(xmlItem.GetAttribute("W"));
                item.H = int.Parse(xmlItem.GetAttribute("H"));
                item.Color = xmlItem.GetAttribute("Color");
                item.FontSize = int.Parse(xmlItem.GetAttribute("FontSize"));
                item.ShowType = (Enum_ListItemType)int.Parse(xmlItem.GetAttribute("ItemType"));
                item.ShowTitle = int.Parse(xmlItem.GetAttribute("ShowTitle")) == 1;
                item.Title = xmlItem.GetAttribute("Title");
                if (xmlItem.HasAttribute("GridTitleBold")) { item.GridTitleBold = int.Parse(xmlItem.GetAttribute("GridTitleBold")) == 1; }
                if (xmlItem.HasAttribute("GridTitleColor")) { item.GridTitleColor = xmlItem.GetAttribute("GridTitleColor"); }
                if (xmlItem.HasAttribute("GridTitleBgColor")) { item.GridTitleBgColor = xmlItem.GetAttribute("GridTitleBgColor"); }
                if (xmlItem.HasAttribute("GridContentColor")) { item.GridContentColor = xmlItem.GetAttribute("GridContentColor"); }
                if (xmlItem.HasAttribute("GridContentBgColor")) { item.GridContentBgColor = xmlItem.GetAttribute("GridContentBgColor"); }
                if (xmlItem.HasAttribute("AutoHeight")) { item.AutoHeight = int.Parse(xmlItem.GetAttribute("AutoHeight")) == 1; }
                if (xmlItem.HasAttribute("GridColsW")) { item.GridColsW = xmlItem.GetAttribute("GridColsW"); }
                // A non-empty Img attribute is decoded into a randomly named .jpg under
                // workDir\extmp, and item.Img then holds that file path rather than the encoded
                // data.
                base64Img = xmlItem.GetAttribute("Img");
                if (!string.IsNullOrEmpty(base64Img)) {
                    item.Img = $"{st.loginInfo.workDir}\\extmp\\ListItemSaveImg{Pubfunc.RandomNumber(6)}.jpg";
                    Pubfunc.Base642File(base64Img, item.Img);
                }

                var grids = (XmlElement)xmlItem.SelectSingleNode("MbListItemGrids");
                if (grids != null) {
                    foreach (var gridN in grids.ChildNodes) {
                        var xmlGrid = ((XmlElement)gridN);
                        if (xmlGrid.Name != "MbListItemGrid") continue;
                        grid = new MbListItemGrid();

                        fullName = xmlGrid.GetAttribute("FullName");
                        tabId = 0;
                        fldId = 0;
                        if (!string.IsNullOrEmpty(fullName)) {
                            rtts.FindRtfsByFullName(fullName.Split('.')[0], fullName.Split('.')[1], ref tabId, ref fldId);
                        }
                        // As with items, an unresolved grid column is left out of GridCols.
                        if (tabId == 0 || fldId == 0) continue;
                        item.GridCols.Add(grid);

                        grid.ListItemId = 0;
                        grid.FldIndex = int.Parse(xmlGrid.GetAttribute("FldIndex"));
                        grid.TabId = tabId;
                        grid.FldId = fldId;
                    }
                }
            }
        }
        // The whole parsed layout is saved in one transaction, and an empty Items list still
        // creates the list row.
        bool rt = SaveDetailList(ref layout);
        listId = layout.ListId;
        return rt;
    }

    /// <summary>
    /// Each "{RealName.FieldName}" becomes "{tableId.fieldId}"; for example, table Order with Id 3
    /// and field Amount with Id 9 turns "{Order.Amount}" into "{3.9}". Null or empty content
    /// returns "".
    /// </summary>
    private string GetCustomContentInnerSpec(string content,ESRtTables rtts) {
        if (string.IsNullOrEmpty(content)) return "";
        string keyText,exp;
        int rttId;
        foreach (ESRtTable tbl in rtts) {
            keyText = tbl.RealName;
            rttId = tbl.Id;
            foreach(ESRtField fld in tbl.Fields) {
                exp = "{" + keyText + "." + fld.Name + "}";
                var s = "{" + rttId.ToString() + "." + fld.Id.ToString() + "}";
                content = content.Replace(exp, s);
            }
        }

        // The two arrays are paired by index, so each display name is replaced by the sysVar name
        // at the same position; both must keep the same length and order.
        string[] names = "系统变量.表单摘要;系统变量.填报日期;系统变量.填报时间".Split(';');
        string[] vars = "sysVar.SysRcDesc;sysVar.SysFillDay;sysVar.SysFillTime".Split(';');
        for (var i=0;i<names.Length;i++) {
            content = content.Replace(names[i], vars[i]);
        }

        return content;
    }
    #endregion 从服务器挪来然后修改以适配新的PC端单据内容绑定格式

    #endregion functions
}

/// <summary>
/// Stores the grid columns of a list item in ES_MbListItemGrid, with FldName available only from
/// the read view. Rows are keyed by ListItemId and read in FldIndex order.
/// </summary>
public class MbListItemGridRepository : BOSet {
    #region functions
    #region base

    protected override void Init_() {
        MainTable.SetTableName("ES_MbListItemGrid", "ES_v_MbListItemGrid");
        MainTable.AddField("ListItemId", ESDataTypes.ftInt, "", "", 0, true);
        MainTable.AddField("FldIndex", ESDataTypes.ftInt);
        MainTable.AddField("TabId", ESDataTypes.ftInt, "", "", 0, true);
        MainTable.AddField("FldId", ESDataTypes.ftInt, "", "", 0, true);
        // FldName is never set by _SetBO, so it only comes back from queries.
        MainTable.AddField("FldName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("UpdTime", ESDataTypes.ftDateTime);
    }

    /// <summary>
    /// Switches the read source to ES_v_MbListItemGridForQry while keeping the same fields.
    /// </summary>
    private void InitForQry() {
        MainTable.SetTableName("ES_MbListItemGrid", "ES_v_MbListItemGridForQry");
        MainTable.AddField("ListItemId", ESDataTypes.ftInt, "", "", 0, true);
        MainTable.AddField("FldIndex", ESDataTypes.ftInt);
        MainTable.AddField("TabId", ESDataTypes.ftInt, "", "", 0, true);
        MainTable.AddField("FldId", ESDataTypes.ftInt, "", "", 0, true);
        MainTable.AddField("FldName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("UpdTime", ESDataTypes.ftDateTime);
    }

    public MbListItemGridRepository() {
        Init_();
    }

    public MbListItemGridRepository(CESTypeConnState st) : this() {
        Connect(st);
    }

    private MbListItemGrid _GetBO(int i = 0) {
        var x = new MbListItemGrid {
            ListItemId = MainTable.GetFldValue<int>("ListItemId", i),
            FldIndex = MainTable.GetFldValue<int>("FldIndex", i),
            TabId = MainTable.GetFldValue<int>("TabId", i),
            FldId = MainTable.GetFldValue<int>("FldId", i),
            FldName = MainTable.GetFldValue<string>("FldName", i),
        };

        return x;
    }

    private void _SetBO(MbListItemGrid x, int i = 0) {
        MainTable.SetFldValue("ListItemId", x.ListItemId, i);
        MainTable.SetFldValue("FldIndex", x.FldIndex, i);
        MainTable.SetFldValue("TabId", x.TabId, i);
        MainTable.SetFldValue("FldId", x.FldId, i);
    }
    #endregion base

    #region query

    /// <summary>
    /// LinkType 1 switches this instance to the query view, and the switch stays in effect for
    /// later calls on the same instance. Returns null on a query failure and an empty list when the
    /// item has no columns.
    /// </summary>
    public List<MbListItemGrid> GetAll(int listItemId,int LinkType = 0) {
        if (LinkType == 1) InitForQry();

        var lstRT = new List<MbListItemGrid>();

        ClearValuesAndFilter();
        MainTable.SetFilter("ListItemId", listItemId);
        if (!MainTable.GetList(false, "", "FldIndex")) { SetErr(MainTable.ErrInfo); return null; }
        for (int i = 0; i < MainTable.RecordNum; i++) {
            lstRT.Add(this._GetBO(i));
        }

        return lstRT;
    }
    #endregion query

    /// <summary>
    /// Always adds a new row; there is no update path.
    /// </summary>
    public bool Save(MbListItemGrid x) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            _SetBO(x);
            //save ES_MbListItemGrid
            if (!MainTable.Add2DB(-1, "", true)) { SetErr(MainTable.ErrInfo); return false; }

            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListItemGridRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }

    /// <summary>
    /// Removes every grid row for the item's ListItemId, not a single column. For example, deleting
    /// any column of item 5 clears all of item 5's columns.
    /// </summary>
    public bool Delete(MbListItemGrid item) {
        bool oTrans = false;
        try {
            BeginTrans(ref oTrans);
            ClearValuesAndFilter();
            //删除外键表
            MainTable.SetFilter("ListItemId", item.ListItemId);
            if (!MainTable.Delete(true)) {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref oTrans);
        } catch (Exception ex) {
            SetErr("Error in MbListItemGridRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        } finally {
            EndTrans(oTrans);
        }
    }

    protected override void GetBO_() {
    }

    protected override void SetBO_() {
    }
    #endregion functions
}
