/*
 * Maps mobile inventory-list layouts between the ES_MbInventoryList table and MbInventoryList
 * objects, together with each list's two child collections, plain items and advanced items. Child
 * rows are handled by MbInventoryItemRepository and MbInventoryItemAdvRepository, which are built
 * on the same connection state and joined to this repository's transaction before any write, so a
 * header and its children commit or roll back together. Reads copy one table row into a business
 * object via _GetBO. Writes copy it back via _SetBO and then renumber and save the children.
 * FromXml rebuilds a list from an exported XML node, resolving "Table.Field" names to field ids,
 * and either saves it or returns it unsaved.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;


public class MbInventoryListRepository : BOSet
{
    /// <summary>
    /// Child repositories are created only by the connection-state constructor, so an instance made
    /// with the parameterless constructor has none and cannot load or save child items.
    /// </summary>
    MbInventoryItemRepository m_oMbListItemRep;
    MbInventoryItemAdvRepository m_oMbListItemAdvRep;

    public MbInventoryListRepository()
    {
        this.Init_();
    }

    /// <summary>
    /// Both child repositories receive the same connection state and forQry flag as this header
    /// repository.
    /// </summary>
    public MbInventoryListRepository(CESTypeConnState st, bool forQry = false)
        : this()
    {
        this.Connect(st);
        this.m_oMbListItemRep = new MbInventoryItemRepository(st, forQry);
        this.m_oMbListItemAdvRep = new MbInventoryItemAdvRepository(st, forQry);
    }

    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_MbInventoryList");
        // ListId is the key field, and its values come from the SysIdMbInventoryId system-id
        // counter when Add_ creates a new header.
        this.MainTable.AddField("ListId", ESDataTypes.eOleTypeInt, "", "", 0, true, CESEnum_SysId.SysIdMbInventoryId);
        this.MainTable.AddField("ShowType", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("TitleFldId", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("IconFldId", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("LocFldId", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("FldTitlePos", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("ColNumEachRow", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("MultiFldArrange", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("ContainTitle", ESDataTypes.eOleTypeInt, "", "", 0, false, CESEnum_SysId.none);
        this.MainTable.AddField("SysVar", ESDataTypes.eOleTypeString, "", "", 0, false, CESEnum_SysId.none);
        
    }

    /// <summary>
    /// Reads row i of the last loaded result, so it must follow a successful GetOne or GetList; the
    /// default 0 serves single-row reads.
    /// </summary>
    private MbInventoryList _GetBO(int i = 0)
    {
        MbInventoryList t = new MbInventoryList()
        {
            ListId = this.MainTable.GetFldValue<int>("ListId", i)
        };
        // ListId_0 keeps the key as loaded, and _SetBO passes it alongside ListId when writing the
        // row back.
        t.ListId_0 = t.ListId;
        t.ExistsInDB = true;
        t.ShowType = this.MainTable.GetFldValue<Enum_MbInventoryShowType>("ShowType", i);
        t.TitleFldId = this.MainTable.GetFldValue<int>("TitleFldId", i);
        t.IconFldId = this.MainTable.GetFldValue<int>("IconFldId", i);
        t.LocFldId = this.MainTable.GetFldValue<int>("LocFldId", i);
        t.FldTitlePos = (Enum_RangeFldTitlePos)this.MainTable.GetFldValue<int>("FldTitlePos", i);
        t.ColNumEachRow = this.MainTable.GetFldValue<int>("ColNumEachRow", i);
        t.SysVar = MainTable.GetFldValue<string>("SysVar", i);
        t.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)this.MainTable.GetFldValue<int>("MultiFldArrange", i);
        // ContainTitle is stored as an integer, and only 1 reads as true; 0 or any other value
        // gives false.
        t.ContainTitle = this.MainTable.GetFldValue<int>("ContainTitle", i) == 1;
        return t;
    }

    public MbInventoryList GetOne(int listId, ESRtTables rtts = null)
    {
        // A zero id means no list and returns null without setting an error, unlike a failed
        // lookup.
        if (listId == 0)
            return null;
        
        MbInventoryList t = new MbInventoryList();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ListId", listId);
        if (!this.MainTable.GetOne())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        t = _GetBO();

        // Items are loaded only after the header row is found, and a null item list fails the
        // whole call with the child repository's error.
        t.Items = m_oMbListItemRep.GetAll(t.ListId);
        if (t.Items == null)
        {
            this.SetErr(m_oMbListItemRep.ErrInfo);
            return null;
        }
        // When a runtime table set is given, items are pruned to the fields it still knows;
        // without rtts every stored item is returned.
        if (t.Items.Count > 0 && rtts!=null)
        {
            MbInventoryItem item;
            // Walks backwards so RemoveAt does not shift the indexes of items still to be visited.
            for (int i = t.Items.Count - 1; i >= 0; i--)
            {
                item = t.Items[i];
                // An item is dropped only when it has a positive FldId that rtts reports neither
                // as an existing field nor as an attached field; items with FldId 0 or less are
                // always kept.
                if (item.FldId > 0 && (!rtts.ExitsFld(item.FldId)) && rtts.FindAttchFld(item.FldId)==null)
                    t.Items.RemoveAt(i);
            }
        }

        // Advanced items get no null check and no rtts pruning, unlike the plain items above.
        t.ItemAdvs = m_oMbListItemAdvRep.GetAll(t.ListId);

        return t;

    }

    /// <summary>
    /// Returns headers only, with Items and ItemAdvs left as the new object has them; use GetOne to
    /// get children.
    /// </summary>
    public List<MbInventoryList> GetAll()
    {
        List<MbInventoryList> a = new List<MbInventoryList>();
        this.ClearValuesAndFilter();

        // A failed read returns null without calling SetErr, while a read with no rows returns an
        // empty list.
        if (!this.MainTable.GetList())
            return null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            MbInventoryList t = _GetBO(i);
            a.Add(t);
        }
        
        return a;
    }
    private void _SetBO(ref MbInventoryList x, int i = 0)
    {
        // The original key ListId_0 is written together with the current ListId.
        this.MainTable.SetFldValue("ListId", x.ListId, x.ListId_0, i);
        this.MainTable.SetFldValue("ShowType", x.ShowType, i);
        this.MainTable.SetFldValue("TitleFldId", x.TitleFldId, i);
        this.MainTable.SetFldValue("IconFldId", x.IconFldId, i);
        this.MainTable.SetFldValue("LocFldId", x.LocFldId, i);
        this.MainTable.SetFldValue("FldTitlePos", (int)x.FldTitlePos, i);
        this.MainTable.SetFldValue("ColNumEachRow", x.ColNumEachRow, i);
        this.MainTable.SetFldValue("SysVar", x.SysVar, i);
        this.MainTable.SetFldValue("MultiFldArrange", (int)x.MultiFldArrange, i);
        // Booleans are written back as 1 or 0 to match the integer test in _GetBO.
        this.MainTable.SetFldValue("ContainTitle", x.ContainTitle ? 1 : 0, i);

    }
    public bool Delete(MbInventoryList x)
    {
        Boolean b = false;
        try
        {
            // BeginTrans sets b, and the finally block hands b to EndTrans, so every exit, whether
            // an early false, an exception or a commit, ends the transaction.
            this.BeginTrans(ref b);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ListId", x.ListId);
            if (!this.MainTable.Delete())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }

            // Deletes the plain items in the passed object's Items list rather than reloading
            // them, so children the caller has not loaded stay in the table.
            if (!this.DeleteListLayoutItems(x.Items))
            {
                return false;
            }

            return this.CommitTrans(ref b);

        }
        catch (Exception e)
        {
            this.SetErr("Error in MbInventoryList.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }
    }

    /// <summary>
    /// Stops at the first child that fails to delete and copies that repository's error; an empty
    /// list returns true.
    /// </summary>
    public bool DeleteListLayoutItems(List<MbInventoryItem> items)
    {
        foreach (MbInventoryItem t in items)
        { 
            if (!this.m_oMbListItemRep.Delete(t))
            {
                this.SetErr(m_oMbListItemRep.ErrInfo);
                return false;
            }
        }
        return true;
    }
    public bool DeleteListLayoutItems(List<MbInventoryItemAdv> items)
    {
        foreach (MbInventoryItemAdv t in items)
        {
            if (!this.m_oMbListItemAdvRep.Delete(t))
            {
                this.SetErr(m_oMbListItemAdvRep.ErrInfo);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Deletes by key alone, reloading both child lists from the database inside the same
    /// transaction before removing them one by one.
    /// </summary>
    public bool Delete(int ListId)
    {
        Boolean b = false;
        try
        {
            this.BeginTrans(ref b);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ListId", ListId);
            if (!this.MainTable.Delete())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            // The child repository joins this connection's transaction before reading, so its read
            // and its deletes run inside the open transaction.
            m_oMbListItemRep.JoinTrans(this.dba);
            List<MbInventoryItem> items = m_oMbListItemRep.GetAll(ListId);
            // A null child list is treated as nothing to delete instead of as an error.
            if (items != null)
            {
                foreach (MbInventoryItem t in items)
                { 
                    if (!this.m_oMbListItemRep.Delete(t))
                    {
                        this.SetErr(m_oMbListItemRep.ErrInfo);
                        return false;
                    }
                }
            }

            this.m_oMbListItemAdvRep.JoinTrans(this.dba);
            List<MbInventoryItemAdv> itemAdvs = this.m_oMbListItemAdvRep.GetAll(ListId);
            if (itemAdvs != null)
            {
                foreach (MbInventoryItemAdv t in itemAdvs)
                {
                    if (!this.m_oMbListItemAdvRep.Delete(t))
                    {
                        this.SetErr(this.m_oMbListItemAdvRep.ErrInfo);
                        return false;
                    }
                }
            }

            return this.CommitTrans(ref b);

        }
        catch (Exception e)
        {
            this.SetErr("Error in MbInventoryList.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }
    }


    private void Add_(MbInventoryList r)
    {
        // A fresh id is drawn from the system-id counter before the row is written, so a new list
        // never keeps the id it arrived with.
        r.ListId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdMbInventoryId, 1);
        this._SetBO(ref r);
        // Failure is raised with ThrowError; within Save that ends in the catch block, which
        // records the message and returns false.
        if (!this.Add(true,"",true))
        {
            this.ThrowError(this.ErrInfo);
        }
        r.AfterSave_();
    }

    private void Update_(MbInventoryList r)
    {
        this._SetBO(ref r);
        if (!this.Update(true))
        {
            // Errors are raised through ThrowError so that Save's catch block turns them into a
            // false result.
            this.ThrowError(r.ErrInfo);
        }
    }

    /// <summary>
    /// Writes the header first, because a new list only gets its ListId in Add_ and the children
    /// need that id. Then, for each child kind in turn, it calls ResetOrdNum, saves every child
    /// with a fresh position number, and calls Clear. Any failing step returns false, and the
    /// finally block then ends the transaction.
    /// </summary>
    public bool Save(MbInventoryList x)
    {
        // Both child repositories join this repository's transaction before it begins, so their
        // saves are part of one commit.
        this.m_oMbListItemRep.JoinTrans(this);
        this.m_oMbListItemAdvRep.JoinTrans(this);
        bool b = false;
        
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref b);
            
            // ExistsInDB chooses between insert and update; _GetBO sets it to true for loaded
            // rows.
            if (!x.ExistsInDB)
            {
                Add_(x);
            }
            else
            {
                Update_(x);
            }

            if (!this.m_oMbListItemRep.ResetOrdNum(x.ListId))
            {
                this.SetErr(m_oMbListItemRep.ErrInfo);
                return false;
            }
            if (x.Items.Count > 0)
            {
                // Children are renumbered from their position in the list, so three items are
                // saved with OrdNum 1, 2 and 3 whatever OrdNum they held before.
                int itemOrdNum = 1;
                foreach (MbInventoryItem t in x.Items)
                {
                    t.OrdNum = itemOrdNum;
                    // Each child takes the header's ListId, which for a new list was assigned
                    // moments earlier in Add_.
                    t.ListId = x.ListId;
                    if (!m_oMbListItemRep.Save(t))
                    {
                        this.SetErr(m_oMbListItemRep.ErrInfo);
                        return false;
                    }
                    itemOrdNum = itemOrdNum + 1;
                }
            }

            // Clear runs only after every current child has been saved with its new number.
            if (!this.m_oMbListItemRep.Clear(x.ListId))
            {
                this.SetErr(this.m_oMbListItemRep.ErrInfo);
                return false;
            }



            // Advanced items follow the same reset, renumber and clear order as the plain items.
            if (!this.m_oMbListItemAdvRep.ResetOrdNum(x.ListId))
            {
                this.SetErr(m_oMbListItemAdvRep.ErrInfo);
                return false;
            }
            if (x.ItemAdvs.Count > 0)
            {
                int itemOrdNum = 1;
                foreach (MbInventoryItemAdv t in x.ItemAdvs)
                {
                    t.OrdNum = itemOrdNum;
                    t.ListId = x.ListId;
                    if (!m_oMbListItemAdvRep.Save(t))
                    {
                        this.SetErr(m_oMbListItemAdvRep.ErrInfo);
                        return false;
                    }
                    itemOrdNum = itemOrdNum + 1;
                }
            }

            if (!this.m_oMbListItemAdvRep.Clear(x.ListId))
            {
                this.SetErr(this.m_oMbListItemAdvRep.ErrInfo);
                return false;
            }


            return this.CommitTrans(ref b);
        }
        catch (Exception e)
        {
            this.SetErr("Error in MbInventoryList.Save:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }

    }

    //override GetBO_ and SetBO_ as they are useless here below;
    protected override void GetBO_()
    {
        // Rows are mapped through _GetBO and _SetBO with an explicit row index, so the base
        // class's parameterless hooks are made to throw if called.
        throw new NotSupportedException();
    }

    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a new list from an exported XML element, saves it through Save, and on success writes
    /// the new id into listId. A null node returns true and leaves listId as it was.
    /// </summary>
    public bool FromXml(XmlElement node, ESRtTables rtts,ref int listId)
    {
        if (node == null)
            return true;
        
        int dtId, fldId;
        string sFullName;

        MbInventoryList list = new MbInventoryList();
        // ListId 0 marks the list as new; Save's Add_ replaces it with a generated id.
        list.ListId = 0;
        list.ShowType = (Enum_MbInventoryShowType)int.Parse(node.GetAttribute("ShowType"));

        sFullName = node.GetAttribute("TitleFldFullName");
        fldId = 0;
        dtId = 0;
        // A field full name has the form "Table.Field". It is split on the dot and resolved
        // through rtts, and a name that is empty or unresolved leaves the field id 0.
        if (!String.IsNullOrEmpty(sFullName))
            rtts.FindRtfsByFullName(sFullName.Split('.')[0], sFullName.Split('.')[1], ref dtId, ref fldId);
        list.TitleFldId = fldId;

        sFullName = node.GetAttribute("IconFldFullName");
        fldId = 0;
        dtId = 0;
        if (!String.IsNullOrEmpty(sFullName))
            rtts.FindRtfsByFullName(sFullName.Split('.')[0], sFullName.Split('.')[1], ref dtId, ref fldId);
        list.IconFldId = fldId;

        sFullName = node.GetAttribute("LocFldFullName");
        fldId = 0;
        dtId = 0;
        if (!String.IsNullOrEmpty(sFullName))
            rtts.FindRtfsByFullName(sFullName.Split('.')[0], sFullName.Split('.')[1], ref dtId, ref fldId);
        list.LocFldId = fldId;

        // These attributes are optional, so a missing one leaves the property as the new object
        // has it, while ShowType above is required and int.Parse throws without it.
        if (node.HasAttribute("FldTitlePos"))
        {
            list.FldTitlePos = (Enum_RangeFldTitlePos)int.Parse(node.GetAttribute("FldTitlePos"));
        }

        if (node.HasAttribute("ColNumEachRow"))
        {
            list.ColNumEachRow = int.Parse(node.GetAttribute("ColNumEachRow"));
        }
        if (node.HasAttribute("MultiFldArrange"))
        {
            list.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)int.Parse(node.GetAttribute("MultiFldArrange"));
        }
        if (node.HasAttribute("ContainTitle"))
        {
            list.ContainTitle = int.Parse(node.GetAttribute("ContainTitle")) == 1;
        }


        list.Items = new List<MbInventoryItem>();
        MbInventoryItem listItem;
        // Only direct children named MbInventoryItem are used; other elements under
        // MbInventoryItems are skipped.
        System.Xml.XmlElement nodeItems = (XmlElement)node.SelectSingleNode("MbInventoryItems");
        if (nodeItems != null)
        {
            foreach (System.Xml.XmlElement e in nodeItems.ChildNodes)
            {
                if (e.Name != "MbInventoryItem")
                    continue;
                listItem = new MbInventoryItem();
                list.Items.Add(listItem);

                sFullName = e.GetAttribute("FullName");
                dtId = 0;
                fldId = 0;
                if (!String.IsNullOrEmpty(sFullName))
                    rtts.FindRtfsByFullName(sFullName.Split('.')[0], sFullName.Split('.')[1], ref dtId, ref fldId);
                // An item counts as resolved only when both the table id and the field id were
                // found; otherwise its field values are not filled.
                if (dtId == 0 || fldId == 0)
                    continue;

                listItem.ItemId = 0;
                listItem.ListId = 0;
                listItem.FldId = fldId;
                // The OrdNum read here is replaced by Save, which renumbers items by their
                // position in the list.
                listItem.OrdNum = int.Parse(e.GetAttribute("OrdNum"));
                listItem.SysVar = e.GetAttribute("SysVar");
                listItem.UseType = !String.IsNullOrEmpty(e.GetAttribute("UseType")) ? (Enum_MbFldUseType)int.Parse(e.GetAttribute("UseType")) : default(Enum_MbFldUseType);
            }
        }


        list.ItemAdvs = new List<MbInventoryItemAdv>();
        MbInventoryItemAdv listItemAdv;
        System.Xml.XmlElement nodeItemAdvs = (XmlElement)node.SelectSingleNode("MbInventoryItemAdvs");
        if (nodeItemAdvs != null)
        {
            foreach (System.Xml.XmlElement e in nodeItemAdvs.ChildNodes)
            {
                if (e.Name != "MbInventoryItemAdv")
                    continue;
                listItemAdv = new MbInventoryItemAdv();
                list.ItemAdvs.Add(listItemAdv);

                sFullName = e.GetAttribute("FullName");
                dtId = 0;
                fldId = 0;
                if (!String.IsNullOrEmpty(sFullName))
                    rtts.FindRtfsByFullName(sFullName.Split('.')[0], sFullName.Split('.')[1], ref dtId, ref fldId);
                if (dtId == 0 || fldId == 0)
                    continue;

                listItemAdv.ItemId = 0;
                listItemAdv.ListId = 0;
                listItemAdv.FldId = fldId;
                // For advanced items OrdNum, ShowType, FontSize, ColSpan and HideLabel are parsed
                // with int.Parse, so each must be present and numeric or the call throws.
                listItemAdv.OrdNum = int.Parse(e.GetAttribute("OrdNum"));
                listItemAdv.ShowType = (Enum_MbInventoryItemAdvShowType)int.Parse(e.GetAttribute("ShowType"));
                listItemAdv.Title = e.GetAttribute("Title");
                listItemAdv.FontSize = int.Parse(e.GetAttribute("FontSize"));
                listItemAdv.ColSpan = int.Parse(e.GetAttribute("ColSpan"));
                listItemAdv.HideLabel = int.Parse(e.GetAttribute("HideLabel"));
                listItemAdv.Align = e.GetAttribute("Align");
                listItemAdv.SysVar = e.GetAttribute("SysVar");
                listItemAdv.Style = e.GetAttribute("Style");
            }
        }

        // listId changes only when the save succeeds; on failure the reason is in this
        // repository's error info.
        bool b = this.Save(list);
        if (b)
            listId = list.ListId;
        return b;
    }

    /// <summary>
    /// Builds a list from XML against a standard list's field set and returns it without saving.
    /// Full names are matched exactly against FldName, and numeric attributes are read with
    /// Pubfunc.GetAttrInt.
    /// </summary>
    public MbInventoryList FromXml(XmlElement node, ESStdList stdList)
    {
        MbInventoryList list = new MbInventoryList();
        list.ShowType = (Enum_MbInventoryShowType)Pubfunc.GetAttrInt(node, "ShowType");

        string sFullName;
        sFullName = node.GetAttribute("TitleFldFullName");
        if (!String.IsNullOrEmpty(sFullName))
        {
            // A title field name with no match in stdList.Flds leaves TitleFldId unchanged.
            var titleFld = stdList.Flds.Find(t => t.FldName == sFullName);
            if (titleFld != null)
                list.TitleFldId = titleFld.FldId;
        }

        list.FldTitlePos = (Enum_RangeFldTitlePos)Pubfunc.GetAttrInt(node, "FldTitlePos");
        list.ColNumEachRow = Pubfunc.GetAttrInt(node, "ColNumEachRow");

        list.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)Pubfunc.GetAttrInt(node, "MultiFldArrange");

        list.ContainTitle = Pubfunc.GetAttrInt(node, "ContainTitle") == 1;


        System.Xml.XmlElement nodeItems = (XmlElement)node.SelectSingleNode("MbInventoryItems");
        if (nodeItems != null)
        {
            foreach (System.Xml.XmlElement e in nodeItems.ChildNodes)
            {
                if (e.Name != "MbInventoryItem")
                    continue;

                MbInventoryItem listItem = new MbInventoryItem();
                list.Items.Add(listItem);

                sFullName = e.GetAttribute("FullName");
                // Field properties are filled only when a field with the exact same name is found;
                // OrdNum is still parsed with int.Parse in that case.
                var fld = stdList.Flds.Find(t => t.FldName == sFullName);
                if (fld != null)
                {
                    listItem.FldId = fld.FldId;
                    listItem.OrdNum = int.Parse(e.GetAttribute("OrdNum"));
                    listItem.SysVar = e.GetAttribute("SysVar");
                    listItem.UseType = (Enum_MbFldUseType)Pubfunc.GetAttrInt(e, "UseType");
                }
            }
        }

        return list;
    }

}
