/*
 * Stores MbListItem rows in ES_MbListItem, together with their grid columns through a second
 * repository. For constant picture items it also keeps an image file under the chart subfolder of
 * MainTable's source path. GetAll reads rows and attaches each item's grid columns. Save inserts a
 * row and then its grid columns using the new ListItemId. Delete removes the row and its grid
 * columns in one transaction. Image file names always pass through _CombineInSourcePath, which
 * rejects names that resolve outside the source folder.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;

public class MbListItemRepository : BOSet
{
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbListItem");
        // ListItemId carries the SysIdMbListItemId system-id source; Save reads its value back
        // after Add2DB.
        MainTable.AddField("ListItemId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbListItemId, false, "", "", 0, false, true, "");
        MainTable.AddField("ListId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("FldIndex", ESDataTypes.Int);
        MainTable.AddField("Mode", ESDataTypes.Int);
        MainTable.AddField("TabId", ESDataTypes.Int);
        MainTable.AddField("FldId", ESDataTypes.Int);
        MainTable.AddField("SysVar", ESDataTypes.String);
        MainTable.AddField("ConstContent", ESDataTypes.String);
        MainTable.AddField("PreviewContent", ESDataTypes.String);
        MainTable.AddField("CustomContent", ESDataTypes.String);
        MainTable.AddField("CustomContentInnerSpec", ESDataTypes.String);
        MainTable.AddField("X", ESDataTypes.Int);
        MainTable.AddField("Y", ESDataTypes.Int);
        MainTable.AddField("W", ESDataTypes.Int);
        MainTable.AddField("H", ESDataTypes.Int);
        MainTable.AddField("Color", ESDataTypes.String);
        MainTable.AddField("FontSize", ESDataTypes.Int);
        // ShowTitle, GridTitleBold and AutoHeight are stored as ints: they are written as 1 or 0
        // and read back as true only when the value is exactly 1.
        MainTable.AddField("ShowTitle", ESDataTypes.Int);
        MainTable.AddField("Title", ESDataTypes.String);
        // The ItemType column backs the ShowType property.
        MainTable.AddField("ItemType", ESDataTypes.Int);
        // Img is a picture field whose content moves through a file: _SetBO passes a file path,
        // and _GetBO reads from GetFldSource.
        MainTable.AddField("Img", ESDataTypes.Pic);
        MainTable.AddField("GridTitleBold", ESDataTypes.Int);
        MainTable.AddField("GridTitleColor", ESDataTypes.String);
        MainTable.AddField("GridTitleBgColor", ESDataTypes.String);
        MainTable.AddField("GridContentColor", ESDataTypes.String);
        MainTable.AddField("GridContentBgColor", ESDataTypes.String);
        MainTable.AddField("GridColsW", ESDataTypes.String);
        MainTable.AddField("AutoHeight", ESDataTypes.Int);
        MainTable.AddField("UpdTime", ESDataTypes.DateTimeStamp);
    }

    /// <summary>
    /// Child repository for MbListItemGrid rows. Only the CESTypeConnState constructor connects it,
    /// and Delete joins it to this repository's transaction.
    /// </summary>
    private MbListItemGridRepository m_oMbListItemGridRep = new MbListItemGridRepository();

    public MbListItemRepository() : base() 
    {
        Init_();
    }
    public MbListItemRepository(CESTypeConnState st) : this()
    {
        Connect(st, "", "");
        m_oMbListItemGridRep.Connect(st, "", "");

        // Moves file work into a chart subfolder; for example, a source path of /data/files/
        // becomes /data/files/chart/. The Contains check stops the folder being added a second
        // time when the path already includes it.
        if (!MainTable.SourceFilePath.Contains($@"{Path.DirectorySeparatorChar}chart{Path.DirectorySeparatorChar}"))
        {
            MainTable.SourceFilePath += $@"chart{Path.DirectorySeparatorChar}";
        }
    }

    private MbListItem _GetBO(int i = 0)
    {
        var o = new MbListItem();
        o.ListItemId = MainTable.GetFldValue<int>("ListItemId", i);
        o.ListId = MainTable.GetFldValue<int>("ListId", i);
        o.FldIndex = MainTable.GetFldValue<int>("FldIndex", i);
        o.Mode = MainTable.GetFldValue<Enum_MbListItemMode>("Mode", i);
        o.TabId = MainTable.GetFldValue<int>("TabId", i);
        o.FldId = MainTable.GetFldValue<int>("FldId", i);
        o.SysVar = MainTable.GetFldValue<string>("SysVar", i);
        o.ConstContent = MainTable.GetFldValue<string>("ConstContent", i);
        o.PreviewContent = MainTable.GetFldValue<string>("PreviewContent", i);
        o.CustomContent = MainTable.GetFldValue<string>("CustomContent", i);
        o.CustomContentInnerSpec = MainTable.GetFldValue<string>("CustomContentInnerSpec", i);
        o.X = MainTable.GetFldValue<int>("X", i);
        o.Y = MainTable.GetFldValue<int>("Y", i);
        o.W = MainTable.GetFldValue<int>("W", i);
        o.H = MainTable.GetFldValue<int>("H", i);
        o.Color = MainTable.GetFldValue<string>("Color", i);
        o.FontSize = MainTable.GetFldValue<int>("FontSize", i);
        o.ShowTitle = MainTable.GetFldValue<int>("ShowTitle", i) == 1;
        o.Title = MainTable.GetFldValue<string>("Title", i);
        o.ShowType = MainTable.GetFldValue<Enum_ListItemType>("ItemType", i);
        // For constant picture items, reading has a file side effect. The picture file from
        // GetFldSource is copied over any existing file named by ConstContent inside the source
        // folder, and then the source file is deleted. The delete happens even when ConstContent
        // resolves outside the folder and no copy is made. File errors here are not caught and
        // reach the caller of GetAll.
        if (o.ShowType == Enum_ListItemType.pic && o.Mode == Enum_MbListItemMode.Const)
        {
            var fi = MainTable.GetFldSource("Img", i);
            var target = _CombineInSourcePath(o.ConstContent);
            if (target != null)
            {
                File.Copy(fi, target, true);
            }
            File.Delete(fi);
        }
        o.GridTitleBold = MainTable.GetFldValue<int>("GridTitleBold", i) == 1;
        o.GridTitleColor = MainTable.GetFldValue<string>("GridTitleColor", i);
        o.GridTitleBgColor = MainTable.GetFldValue<string>("GridTitleBgColor", i);
        o.GridContentColor = MainTable.GetFldValue<string>("GridContentColor", i);
        o.GridContentBgColor = MainTable.GetFldValue<string>("GridContentBgColor", i);
        o.GridColsW = MainTable.GetFldValue<string>("GridColsW", i);
        o.AutoHeight = MainTable.GetFldValue<int>("AutoHeight", i) == 1;

        return o;
    }
    /// <summary>
    /// Fills record i for an insert or update; enums are passed as they are and booleans as 1 or 0.
    /// </summary>
    private void _SetBO(MbListItem x, int i = 0)
    {
        MainTable.SetFldValue("ListItemId", x.ListItemId, i);
        MainTable.SetFldValue("ListId", x.ListId, i);
        MainTable.SetFldValue("FldIndex", x.FldIndex, i);
        MainTable.SetFldValue("Mode", x.Mode, i);
        MainTable.SetFldValue("TabId", x.TabId, i);
        MainTable.SetFldValue("FldId", x.FldId, i);
        MainTable.SetFldValue("SysVar", x.SysVar, i);
        MainTable.SetFldValue("ConstContent", x.ConstContent, i);
        MainTable.SetFldValue("PreviewContent", x.PreviewContent, i);
        MainTable.SetFldValue("CustomContent", x.CustomContent, i);
        MainTable.SetFldValue("CustomContentInnerSpec", x.CustomContentInnerSpec, i);
        MainTable.SetFldValue("X", x.X, i);
        MainTable.SetFldValue("Y", x.Y, i);
        MainTable.SetFldValue("W", x.W, i);
        MainTable.SetFldValue("H", x.H, i);
        MainTable.SetFldValue("Color", x.Color, i);
        MainTable.SetFldValue("FontSize", x.FontSize, i);
        MainTable.SetFldValue("ShowTitle", x.ShowTitle ? 1 : 0, i);
        MainTable.SetFldValue("Title", x.Title, i);
        MainTable.SetFldValue("ItemType", x.ShowType, i);
        MainTable.SetFldValue("GridTitleBold", x.GridTitleBold ? 1 : 0, i);
        MainTable.SetFldValue("GridTitleColor", x.GridTitleColor, i);
        MainTable.SetFldValue("GridTitleBgColor", x.GridTitleBgColor, i);
        MainTable.SetFldValue("GridContentColor", x.GridContentColor, i);
        MainTable.SetFldValue("GridContentBgColor", x.GridContentBgColor, i);
        MainTable.SetFldValue("GridColsW", x.GridColsW, i);
        MainTable.SetFldValue("AutoHeight", x.AutoHeight ? 1 : 0, i);



        var fn = "";
        // A constant picture item must name an image inside the source folder. The resolved full
        // path is passed with the Img field, and any other item passes an empty path. An escaping
        // name throws, which Save and UpdateContent turn into a false return. On save the name
        // comes from Img, while _GetBO writes the file back under ConstContent.
        if (x.ShowType == Enum_ListItemType.pic && x.Mode == Enum_MbListItemMode.Const)
        {
            fn = _CombineInSourcePath(x.Img);
            if (fn == null)
            {
                throw new ArgumentException("Invalid image file name: " + x.Img);
            }
        }
        MainTable.SetFldValue("Img", "", i, false, fn);
    }

    /// <summary>
    /// Returns the absolute path of name inside SourceFilePath (or inside the current directory if
    /// that is empty), or null if it resolves outside. GetFullPath collapses .. segments before the
    /// prefix test, and the separator added to root stops a sibling such as chart2 from matching
    /// root chart. Example with root /data/chart/: logo.png gives /data/chart/logo.png, while
    /// ../x.png resolves to /data/x.png and gives null. The comparison is ordinal, so case must
    /// match. A null name makes Path.Combine throw.
    /// </summary>
    private string _CombineInSourcePath(string name)
    {
        var baseDir = MainTable.SourceFilePath;
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(root, name));
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    public List<MbListItem> GetAll(int listId, int LinkType=0)
    {
        List<MbListItem> oBOSet = new List<MbListItem>();

        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId);

        // Returns null with the error set if the item query fails. Otherwise grid columns are
        // fetched per item through the child repository, with LinkType passed along.
        if (!MainTable.GetList()) { SetErr(MainTable.ErrInfo); return null; }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            var o = new MbListItem();
            o = _GetBO(i);
            List<MbListItemGrid> grids = m_oMbListItemGridRep.GetAll(o.ListItemId, LinkType);
            o.GridCols = grids;
            oBOSet.Add(o);
        }
        return oBOSet;
    }

    /// <summary>
    /// Updates an existing row. _SetBO fills every field, so a constant picture item with an
    /// out-of-folder Img fails here too. ListItemId is then set again through the four-argument
    /// overload before Update2DB, which receives the column list PreviewContent,CustomContent.
    /// </summary>
    internal bool UpdateContent(MbListItem x)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);
            ClearValuesAndFilter();

            _SetBO(x);
            MainTable.SetFldValue("ListItemId", x.ListItemId, (object)x.ListItemId, 0);
            if (!MainTable.Update2DB(-1, "", "PreviewContent,CustomContent"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Save: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }
    public bool Save(MbListItem x)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);

            ClearValuesAndFilter();

            _SetBO(x);

            // On insert failure the error comes from MainTable, and EndTrans deals with the open
            // transaction.
            if (!MainTable.Add2DB()) { SetErr(MainTable.ErrInfo); return false; }

            if (x.ShowType == Enum_ListItemType.Grid)
            {
                // The id is read back after Add2DB so that each grid column points at the inserted
                // row. This also updates x.ListItemId, but only for Grid items.
                x.ListItemId = MainTable.GetFldValue<int>("ListItemId");
                foreach (MbListItemGrid grid in x.GridCols)
                {
                    grid.ListItemId = x.ListItemId;
                    m_oMbListItemGridRep.Save(grid);

                }
            }
            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Save: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }
    public bool Delete(MbListItem item)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);

            ClearValuesAndFilter();
            MainTable.SetFilter("ListItemId", item.ListItemId);

            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // The child repository joins this transaction before its deletes, so the grid
            // deletions and the item delete commit or roll back together.
            m_oMbListItemGridRep.JoinTrans(dba);
            var items = m_oMbListItemGridRep.GetAll(item.ListItemId);

            // A null result from the grid query is treated as nothing to delete. The first grid
            // delete that fails returns false with the child's error.
            if (items != null)
            {
                foreach (var i in items)
                {
                    if (!m_oMbListItemGridRep.Delete(i))
                    {
                        SetErr(m_oMbListItemGridRep.ErrInfo);
                        return false;
                    }
                }
            }
            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }

    /// <summary>
    /// Left empty because mapping is done by _GetBO and _SetBO.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
