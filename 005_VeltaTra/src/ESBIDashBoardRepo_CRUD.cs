/*
 * Moves BI dashboards between business objects and the sub tables declared in Init_, and imports
 * dashboards from an exported XML package. The _SetBO_ methods copy one object into a numbered
 * sub-table row, and the _GetBO_ methods rebuild object trees by scanning loaded rows for matching
 * parent ids. GetOne, GetAll and the GetDepend methods read boards and what they rely on. FromXml
 * imports BI tables first, then each board with its theme and components, reading every new id
 * back with GetMaxId. Finally the Update passes replace ids copied from the XML, using the _0
 * properties as old ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CLDBCommon;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Web.Services.Description;
using System.Net;
using Newtonsoft.Json;

public partial class ESBIDashBoardRepo
{
    #region 保存
    /// <summary>
    /// Fills the main object row through _SetBO0 and row 0 of ES_BIDashBoard from the same object.
    /// FromXml_DashBoard calls this right before Add writes the board. Booleans are stored through
    /// Convert.ToInt32, so Status true becomes 1, and _GetBO_DashBoard reverses this by testing for
    /// non-zero.
    /// </summary>
    private void _SetBO_DashBoard(ESBIDashBoard x)
    {
        // to save to maintable/subtable
        cBO vBO = (cBO)x;
        this._SetBO0(ref vBO, true);

        // Only row 0 is written, matching the One2One relation between the main row and
        // ES_BIDashBoard.
        int i = 0;
#pragma warning disable CS0219
        // bProcNull is false in every _SetBO_ method and is passed unchanged to each SetFldValue
        // call that takes it.
        bool bProcNull = false;
#pragma warning restore CS0219
        {
            BOTable vTable = this.SubTable("ES_BIDashBoard");
            vTable.SetFldValue("ObjId", x.ObjId, i, bProcNull);
            vTable.SetFldValue("BoardName", x.BoardName, i, bProcNull);
            vTable.SetFldValue("ClassId", x.ClassId, i, bProcNull);
            vTable.SetFldValue("Status", Convert.ToInt32(x.Status), i, bProcNull);
            vTable.SetFldValue("SharePublish", Convert.ToInt32(x.SharePublish), i, bProcNull);
            vTable.SetFldValue("SharePublishUrl", x.SharePublishUrl, i, bProcNull);
            vTable.SetFldValue("OnlinePublish", Convert.ToInt32(x.OnlinePublish), i, bProcNull);
            vTable.SetFldValue("OnlineRefreshSpan", x.OnlineRefreshSpan, i, bProcNull);
            vTable.SetFldValue("ReportPublish", Convert.ToInt32(x.ReportPublish), i, bProcNull);
            vTable.SetFldValue("CreateUser", x.CreateUser, i, bProcNull);
            vTable.SetFldValue("CreateTime", x.CreateTime, i, bProcNull);
            vTable.SetFldValue("CreateUserId", x.CreateUserId, i, bProcNull);
            vTable.SetFldValue("ThemeId", x.ThemeId, i, bProcNull);
        }
    }

    /// <summary>
    /// Writes row 0 of ES_BITheme without ThemeId, so FromXml_Theme can insert a new theme and then
    /// learn its id with GetMaxId. Unlike _SetBO_DashBoard, it does not touch the main object row.
    /// </summary>
    private void _SetBO_Theme(ESBITheme x)
    {
        int i = 0;
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        {
            BOTable vTable = this.SubTable("ES_BITheme");
            vTable.SetFldValue("BuiltIn", Convert.ToInt32(x.BuiltIn), i, bProcNull);
            vTable.SetFldValue("ThemeName", x.ThemeName, i, bProcNull);
            vTable.SetFldValue("PreviewPic", x.PreviewPic, i, bProcNull);
            vTable.SetFldValue("TopStyle", x.TopStyle, i, bProcNull);
            vTable.SetFldValue("LeftNavStyle", x.LeftNavStyle, i, bProcNull);
            vTable.SetFldValue("PanelStyle", x.PanelStyle, i, bProcNull);
            vTable.SetFldValue("WorkZoneStyle", x.WorkZoneStyle, i, bProcNull);
            vTable.SetFldValue("BGPic", x.BGPic, i, bProcNull);
            vTable.SetFldValue("ComponentTitleStyle", x.ComponentTitleStyle, i, bProcNull);
            vTable.SetFldValue("ComponentContentStyle", x.ComponentContentStyle, i, bProcNull);
            vTable.SetFldValue("ComponentBGPic", x.ComponentBGPic, i, bProcNull);
            vTable.SetFldValue("IsDefault", x.IsDefault, i, bProcNull);
            vTable.SetFldValue("Styles", x.Styles, i, bProcNull);
        }
    }

    /// <summary>
    /// Writes component x into row i of ES_BIComponent. FromXml_Component uses row 0 for a single
    /// insert. UpdateComponent writes one row per changed component and then updates only ParentCId
    /// and ChartColor, so the other columns set here are not stored by that update.
    /// </summary>
    private void _SetBO_Component(ESBIComponent x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BIComponent");
        vTable.SetFldValue("BGColor", x.BGColor, i, bProcNull);
        vTable.SetFldValue("ChartColor", x.ChartColor, i, bProcNull);
        vTable.SetFldValue("ChartFontColor", x.ChartFontColor, i, bProcNull);
        vTable.SetFldValue("ChartSize", x.ChartSize, i, bProcNull);
        vTable.SetFldValue("ChartStyle", x.ChartStyle, i, bProcNull);
        vTable.SetFldValue("ChartType", x.ChartType, i, bProcNull);
        // Key columns go through the four-argument SetFldValue form, with the same value twice
        // here. During import CId is still 0 at this point, and the stored id is read back with
        // GetMaxId after the insert.
        vTable.SetFldValue("CId", x.CId, x.CId, i);
        vTable.SetFldValue("DTFullData", Convert.ToInt32(x.DTFullData), i, bProcNull);
        vTable.SetFldValue("FillterMultiSelect", Convert.ToInt32(x.FillterMultiSelect), i, bProcNull);
        vTable.SetFldValue("FilterCond", x.FilterCond, i, bProcNull);
        vTable.SetFldValue("FilterTableFldIds", x.FilterTableFldIds, i, bProcNull);
        vTable.SetFldValue("FilterOrderByFlds", x.FilterOrderByFlds, i, bProcNull);
        vTable.SetFldValue("FilterTableId", x.FilterTableId, i, bProcNull);
        vTable.SetFldValue("FilterType", x.FilterType, i, bProcNull);
        vTable.SetFldValue("HintStyle", x.HintStyle, i, bProcNull);
        vTable.SetFldValue("Interval", x.Interval, i, bProcNull);
        vTable.SetFldValue("Margin", x.Margin, i, bProcNull);
        vTable.SetFldValue("ObjId", x.ObjId, i, bProcNull);
        vTable.SetFldValue("ParentCId", x.ParentCId, i, bProcNull);
        vTable.SetFldValue("ShowTitle", Convert.ToInt32(x.ShowTitle), i, bProcNull);
        vTable.SetFldValue("SQLTxt", x.SQLTxt, i, bProcNull);
        vTable.SetFldValue("StaticButtonClick", x.StaticButtonClick, i, bProcNull);
        vTable.SetFldValue("StaticButtonJumpParam", Convert.ToInt32(x.StaticButtonJumpParam), i, bProcNull);
        vTable.SetFldValue("StaticButtonJumpUrl", x.StaticButtonJumpUrl, i, bProcNull);
        vTable.SetFldValue("StaticButtonJumpWin", Convert.ToInt32(x.StaticButtonJumpWin), i, bProcNull);
        vTable.SetFldValue("StaticButtonPic", x.StaticButtonPic, i, bProcNull);
        vTable.SetFldValue("StaticButtonTheme", x.StaticButtonTheme, i, bProcNull);
        vTable.SetFldValue("StaticButtonType", x.StaticButtonType, i, bProcNull);
        vTable.SetFldValue("StaticPageURL", x.StaticPageURL, i, bProcNull);
        vTable.SetFldValue("StaticPic", x.StaticPic, i, bProcNull);
        vTable.SetFldValue("StaticPicJump", x.StaticPicJump, i, bProcNull);
        vTable.SetFldValue("StaticTxt", x.StaticTxt, i, bProcNull);
        vTable.SetFldValue("StaticType", x.StaticType, i, bProcNull);
        vTable.SetFldValue("Styles", x.Styles, i, bProcNull);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
        vTable.SetFldValue("Title", x.Title, i, bProcNull);
        vTable.SetFldValue("TitleHtml", x.TitleHtml, i, bProcNull);
        vTable.SetFldValue("Type", x.Type, i, bProcNull);
        vTable.SetFldValue("DefaultVal", x.DefaultVal, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BIComponentJump. The key columns CId and FilterCId use the four-argument
    /// form. For FilterCId the extra value is FilterCId_0, the id recorded in the XML, while the
    /// first value is the current one, which UpdateComponentJump replaces after remapping.
    /// </summary>
    private void _SetBO_ComponentJump(ESBIComponentJump x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BIComponentJump");
        vTable.SetFldValue("CId", x.CId, x.CId, i);
        vTable.SetFldValue("FilterCId", x.FilterCId, x.FilterCId_0, i);
        vTable.SetFldValue("DesCId", x.DesCId, i, bProcNull);
        vTable.SetFldValue("DesBoardId", x.DesBoardId, i, bProcNull);
    }

    /// <summary>
    /// Writes row i of ES_BILinkage. DesCId uses the four-argument form with DesCId_0 because it
    /// belongs to the key CId,DesCId, which UpdateLinkage uses when it rewrites DesCId.
    /// </summary>
    private void _SetBO_Linkage(ESBILinkage x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BILinkage");
        vTable.SetFldValue("CId", x.CId, x.CId, i);
        vTable.SetFldValue("DesCId", x.DesCId, x.DesCId_0, i);
        vTable.SetFldValue("Auto", Convert.ToInt32(x.Auto), i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BILinkAgeManual. ManualId goes through the key form; on first insert it
    /// is still 0, and FromXml_LinkAgeManual_ reads the stored id back. UpdateLinkAgeManual calls
    /// this again and then stores only ActionAFId, DesCId and DesChildCId on rows keyed by
    /// ManualId.
    /// </summary>
    private void _SetBO_LinkAgeManual(ESBILinkAgeManual x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BILinkAgeManual");
        vTable.SetFldValue("ManualId", x.ManualId, x.ManualId, i);
        vTable.SetFldValue("ManualName", x.ManualName, i, bProcNull);
        vTable.SetFldValue("ActionType", x.ActionType, i, bProcNull);
        vTable.SetFldValue("ActionAFId", x.ActionAFId, i, bProcNull);
        vTable.SetFldValue("DesCId", x.DesCId, i, bProcNull);
        vTable.SetFldValue("DesChildCId", x.DesChildCId, i, bProcNull);
        vTable.SetFldValue("CId", x.CId, i, bProcNull);
    }
    /// <summary>
    /// All three columns use the four-argument form with their _0 counterparts. The table has no id
    /// column, so these values are the only thing that identifies a row.
    /// </summary>
    private void _SetBO_LinkAgeManualFld(ESBILinkAgeManualFld x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BILinkAgeManualFld");
        vTable.SetFldValue("ManualId", x.ManualId, x.ManualId_0, i);
        vTable.SetFldValue("TableFldId", x.TableFldId, x.TableFldId_0, i);
        vTable.SetFldValue("DesTableFldId", x.DesTableFldId, x.DesTableFldId_0, i);
    }

    /// <summary>
    /// Plain copy of the three filter columns into row i; filters carry no ids that need remapping.
    /// </summary>
    private void _SetBO_AnalyseFilter(ESBIAnalyseFilter x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BIAnalyseFilter");
        vTable.SetFldValue("CId", x.CId, i, bProcNull);
        vTable.SetFldValue("FilterCond", x.FilterCond, i, bProcNull);
        vTable.SetFldValue("RuleSpec", x.RuleSpec, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BIAnalyseDrill. DrillId uses the key form. StdName and StdType are not
    /// written; they are only read back, alongside the view name given for this sub table in Init_.
    /// </summary>
    private void _SetBO_AnalyseDrill(ESBIAnalyseDrill x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BIAnalyseDrill");
        vTable.SetFldValue("DrillId", x.DrillId, x.DrillId, i);
        vTable.SetFldValue("CId", x.CId, i, bProcNull);
        vTable.SetFldValue("Name", x.Name, i, bProcNull);
        vTable.SetFldValue("Type", x.Type, i, bProcNull);
        vTable.SetFldValue("Level1TableFldId", x.Level1TableFldId, i, bProcNull);
        vTable.SetFldValue("Level2TableFldId", x.Level2TableFldId, i, bProcNull);
        vTable.SetFldValue("Level3TableFldId", x.Level3TableFldId, i, bProcNull);
        vTable.SetFldValue("Level4TableFldId", x.Level4TableFldId, i, bProcNull);
        vTable.SetFldValue("CodeTableFldId", x.CodeTableFldId, i, bProcNull);
        vTable.SetFldValue("CodeRange", x.CodeRange, i, bProcNull);
        vTable.SetFldValue("CodeShowTableFldId", x.CodeShowTableFldId, i, bProcNull);
        vTable.SetFldValue("KeyTableFldId", x.KeyTableFldId, i, bProcNull);
        vTable.SetFldValue("KeyParentTableFldId", x.KeyParentTableFldId, i, bProcNull);
        vTable.SetFldValue("KeyShowTableFldId", x.KeyShowTableFldId, i, bProcNull);
        vTable.SetFldValue("Auto", Convert.ToInt32(x.Auto), i, bProcNull);
        vTable.SetFldValue("StdId", x.StdId, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BIAnalyseFld. AFId uses the key form, and ThousandSymbol is stored as 0
    /// or 1.
    /// </summary>
    private void _SetBO_AnalyseFld(ESBIAnalyseFld x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BIAnalyseFld");
        vTable.SetFldValue("AFId", x.AFId, x.AFId, i);
        vTable.SetFldValue("DrillId", x.DrillId, i, bProcNull);
        vTable.SetFldValue("TableFldId", x.TableFldId, i, bProcNull);
        vTable.SetFldValue("CId", x.CId, i, bProcNull);
        vTable.SetFldValue("OrderType", x.OrderType, i, bProcNull);
        vTable.SetFldValue("Rename", x.Rename, i, bProcNull);
        vTable.SetFldValue("DateGroupType", x.DateGroupType, i, bProcNull);
        vTable.SetFldValue("SumMode", x.SumMode, i, bProcNull);
        vTable.SetFldValue("FastCalMode", x.FastCalMode, i, bProcNull);
        vTable.SetFldValue("Axis", x.Axis, i, bProcNull);
        vTable.SetFldValue("FormatType", x.FormatType, i, bProcNull);
        vTable.SetFldValue("FormatNum", x.FormatNum, i, bProcNull);
        vTable.SetFldValue("FormatUnit", x.FormatUnit, i, bProcNull);
        vTable.SetFldValue("FormatPrefix", x.FormatPrefix, i, bProcNull);
        vTable.SetFldValue("FormatSuffix", x.FormatSuffix, i, bProcNull);
        vTable.SetFldValue("ThousandSymbol", Convert.ToInt32(x.ThousandSymbol), i, bProcNull);
        vTable.SetFldValue("OrderNum", x.OrderNum, i, bProcNull);
        vTable.SetFldValue("Status", x.Status, i, bProcNull);
        vTable.SetFldValue("Styles", x.Styles, i, bProcNull);
    }

    /// <summary>
    /// Writes row i of ES_BITable without TableId, so an insert leaves the id to be assigned and
    /// FromXml_BITable_ reads it back with GetMaxId. FullName is not written either.
    /// </summary>
    private void _SetBO_BITable(ESBITable x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITable");
        vTable.SetFldValue("TableName", x.TableName, i, bProcNull);
        vTable.SetFldValue("ClassId", x.ClassId, i, bProcNull);
        vTable.SetFldValue("BuiltIn", x.BuiltIn, i, bProcNull);
        vTable.SetFldValue("DtId", x.DtId, i, bProcNull);
        vTable.SetFldValue("ObjId", x.ObjId, i, bProcNull);
        vTable.SetFldValue("GenDataView", Convert.ToInt32(x.GenDataView), i, bProcNull);
        vTable.SetFldValue("DataView", x.DataView, i, bProcNull);
        vTable.SetFldValue("FilterCond", x.FilterCond, i, bProcNull);
        vTable.SetFldValue("RuleSpec", x.RuleSpec, i, bProcNull);
        vTable.SetFldValue("DBType", x.DBType, i, bProcNull);
        vTable.SetFldValue("CreateTime", x.CreateTime, i, bProcNull);
        vTable.SetFldValue("CreateUserId", x.CreateUserId, i, bProcNull);
        vTable.SetFldValue("CreateUser", x.CreateUser, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BITableField. DtName and FldName are held on the object but not written
    /// here. UpdateBITableField reuses this per field and then stores only SrcTableFldId and
    /// SrcReNodeId on rows keyed by TableFldId.
    /// </summary>
    private void _SetBO_BITableField(ESBITableField x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableField");
        vTable.SetFldValue("TableFldId", x.TableFldId, x.TableFldId, i);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
        vTable.SetFldValue("FldId", x.FldId, i, bProcNull);
        vTable.SetFldValue("Rename", x.Rename, i, bProcNull);
        vTable.SetFldValue("CalFormula", x.CalFormula, i, bProcNull);
        vTable.SetFldValue("SumMode", x.SumMode, i, bProcNull);
        vTable.SetFldValue("OrderNum", x.OrderNum, i, bProcNull);
        vTable.SetFldValue("GeoType", x.GeoType, i, bProcNull);
        vTable.SetFldValue("SrcTableFldId", x.SrcTableFldId, i, bProcNull);
        vTable.SetFldValue("SrcReNodeId", x.SrcReNodeId, i, bProcNull);
        
    }
    /// <summary>
    /// TableFldId and UserGeoName use the ordinary form here, unlike key columns elsewhere; geo
    /// rows are inserted by this class but not updated by key.
    /// </summary>
    private void _SetBO_BITableGeoMatch(ESBITableGeoMatch x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableGeoMatch");
        vTable.SetFldValue("TableFldId", x.TableFldId , i, bProcNull);
        vTable.SetFldValue("UserGeoName", x.UserGeoName, i, bProcNull);
        vTable.SetFldValue("GeoId", x.GeoId, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BITableLogic. SrcTableId and DesTableId are whatever the object holds:
    /// raw XML values at insert time, and ids from GetNewTableId when UpdateLogic calls this again.
    /// </summary>
    private void _SetBO_Logic(ESBITableLogic x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableLogic");
        vTable.SetFldValue("LogicId", x.LogicId, x.LogicId, i);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
        vTable.SetFldValue("SrcTableId", x.SrcTableId, i, bProcNull);
        vTable.SetFldValue("DesTableId", x.DesTableId, i, bProcNull);
    }
    /// <summary>
    /// SrcTableFldId pairs with SrcTableFldId_0 in the key form because it is part of the key
    /// LogicId,SrcTableFldId that UpdateLogicFld updates by.
    /// </summary>
    private void _SetBO_LogicFld(ESBITableLogicFld x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableLogicFld");
        vTable.SetFldValue("LogicId", x.LogicId, x.LogicId, i);
        vTable.SetFldValue("SrcTableFldId", x.SrcTableFldId, x.SrcTableFldId_0, i);
        vTable.SetFldValue("DesTableFldId", x.DesTableFldId, i, bProcNull);
    }
    /// <summary>
    /// Groups are written once during import and are not updated afterwards; their GroupId is read
    /// back with GetMaxId.
    /// </summary>
    private void _SetBO_ReGroup(ESBITableReGroup x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableReGroup");
        vTable.SetFldValue("GroupId", x.GroupId, x.GroupId, i);
        vTable.SetFldValue("FilterCond", x.FilterCond, i, bProcNull);
        vTable.SetFldValue("Margin", x.Margin, i, bProcNull);
        vTable.SetFldValue("RuleSpec", x.RuleSpec, i, bProcNull);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BITableReNode. UpdateReNode calls this again after remapping GroupId and
    /// NodeTableId, keyed by NodeId.
    /// </summary>
    private void _SetBO_ReNode(ESBITableReNode x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableReNode");
        vTable.SetFldValue("NodeId", x.NodeId, x.NodeId, i);
        vTable.SetFldValue("GroupId", x.GroupId, i, bProcNull);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
        vTable.SetFldValue("NodeTableId", x.NodeTableId, i, bProcNull);
        vTable.SetFldValue("Margin", x.Margin, i, bProcNull);
    }
    /// <summary>
    /// Writes row i of ES_BITableRelation. UpdateRelation calls this again after remapping the four
    /// group and node ids, keyed by ReId.
    /// </summary>
    private void _SetBO_Relation(ESBITableRelation x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableRelation");
        vTable.SetFldValue("ReId", x.ReId, x.ReId, i);
        vTable.SetFldValue("TableId", x.TableId, i, bProcNull);
        vTable.SetFldValue("LGroupId", x.LGroupId, i, bProcNull);
        vTable.SetFldValue("LNodeId", x.LNodeId, i, bProcNull);
        vTable.SetFldValue("ReType", x.ReType, i, bProcNull);
        vTable.SetFldValue("RGroupId", x.RGroupId, i, bProcNull);
        vTable.SetFldValue("RNodeId", x.RNodeId, i, bProcNull);
    }
    /// <summary>
    /// LTableFldId uses the key form with LTableFldId_0 because UpdateReFld finds rows by
    /// ReId,LTableFldId.
    /// </summary>
    private void _SetBO_ReFld(ESBITableReFld x, int i = 0)
    {
#pragma warning disable CS0219
        bool bProcNull = false;
#pragma warning restore CS0219
        BOTable vTable = this.SubTable("ES_BITableReFld");
        vTable.SetFldValue("ReId", x.ReId, x.ReId, i);
        vTable.SetFldValue("LTableFldId", x.LTableFldId, x.LTableFldId_0, i);
        vTable.SetFldValue("RTableFldId", x.RTableFldId, i, bProcNull);
    }
    #endregion
    #region 获取
    /// <summary>
    /// Builds the board at main-table row index. _GetBO0 fills the base object fields from the main
    /// row, and _GetBO_DashBoard adds the ES_BIDashBoard columns by matching ObjId. Only when
    /// getMoreInfo2Export is set are the theme and the component tree read, which needs those sub
    /// tables loaded beforehand, as GetOne does through SubTablesToGet_().
    /// </summary>
    private ESBIDashBoard _GetBO(int index = 0, bool getMoreInfo2Export = false)
    {
        ESBIDashBoard dashBoard = new ESBIDashBoard();
        cBO vBO = dashBoard;
        this._GetBO0(ref vBO, index, false, false);
        this._GetBO_DashBoard(ref dashBoard);
        if (getMoreInfo2Export)
        {
            this._GetBO_Theme(ref dashBoard);
            this._GetBO_Component(ref dashBoard);
        }
        return dashBoard;
    }

    /// <summary>
    /// Scans all loaded ES_BIDashBoard rows for the one whose ObjId equals the id set by _GetBO0,
    /// and stops at the first match; with no match, x keeps its defaults. Matching by id rather
    /// than by row index lets GetAll read many boards whose sub rows need not follow the main-table
    /// order.
    /// </summary>
    private void _GetBO_DashBoard(ref ESBIDashBoard x)
    {
        BOTable vTable = this.SubTable("ES_BIDashBoard");
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.ObjId != vTable.GetFldValue<int>("ObjId", i))
            {
                continue;
            }
            x.BoardName = vTable.GetFldValue<string>("BoardName", i);
            x.ClassId = vTable.GetFldValue<int>("ClassId", i);
            x.CreateTime = vTable.GetFldValue<DateTime>("CreateTime", i);
            x.CreateUser = vTable.GetFldValue<string>("CreateUser", i);
            x.CreateUserId = vTable.GetFldValue<int>("CreateUserId", i);
            x.OnlinePublish = vTable.GetFldValue<int>("OnlinePublish", i) != 0;
            x.OnlineRefreshSpan = vTable.GetFldValue<int>("OnlineRefreshSpan", i);
            x.ReportPublish = vTable.GetFldValue<int>("ReportPublish", i) != 0;
            x.SharePublish = vTable.GetFldValue<int>("SharePublish", i) != 0;
            x.SharePublishUrl = vTable.GetFldValue<string>("SharePublishUrl", i);
            x.Status = vTable.GetFldValue<int>("Status", i) != 0;
            x.ThemeId = vTable.GetFldValue<int>("ThemeId", i);
            return;
        }
    }

    /// <summary>
    /// BITheme is replaced by a new empty theme first, so a board whose ThemeId has no loaded row
    /// still gets a theme object, just an empty one.
    /// </summary>
    private void _GetBO_Theme(ref ESBIDashBoard x)
    {
        BOTable vTable = this.SubTable("ES_BITheme");
        x.BITheme = new ESBITheme();
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.ThemeId != vTable.GetFldValue<int>("ThemeId", i))
            {
                continue;
            }
            var theme = x.BITheme;
            theme.BGPic = vTable.GetFldValue<string>("BGPic", i);
            theme.BuiltIn = vTable.GetFldValue<int>("BuiltIn", i) != 0;
            theme.ComponentBGPic = vTable.GetFldValue<string>("ComponentBGPic", i);
            theme.ComponentContentStyle = vTable.GetFldValue<string>("ComponentContentStyle", i);
            theme.ComponentTitleStyle = vTable.GetFldValue<string>("ComponentTitleStyle", i);
            theme.IsDefault = vTable.GetFldValue<int>("IsDefault", i);
            theme.LeftNavStyle = vTable.GetFldValue<string>("LeftNavStyle", i);
            theme.PanelStyle = vTable.GetFldValue<string>("PanelStyle", i);
            theme.PreviewPic = vTable.GetFldValue<string>("PreviewPic", i);
            theme.Styles = vTable.GetFldValue<string>("Styles", i);
            theme.ThemeId = vTable.GetFldValue<int>("ThemeId", i);
            theme.ThemeName = vTable.GetFldValue<string>("ThemeName", i);
            theme.TopStyle = vTable.GetFldValue<string>("TopStyle", i);
            theme.WorkZoneStyle = vTable.GetFldValue<string>("WorkZoneStyle", i);
            return;
        }
    }

    /// <summary>
    /// For each loaded component row of this board, this builds the component and fills all of its
    /// children from the other loaded sub tables. ComponentList is recreated first, so repeated
    /// calls do not accumulate components.
    /// </summary>
    private void _GetBO_Component(ref ESBIDashBoard x)
    {
        BOTable vTable = this.SubTable("ES_BIComponent");
        x.ComponentList = new ESBIComponents();
        ESBIComponent component;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.ObjId != vTable.GetFldValue<int>("ObjId", i))
            {
                continue;
            }
            component = new ESBIComponent();
            component.BGColor = vTable.GetFldValue<string>("BGColor", i);
            component.ChartColor = vTable.GetFldValue<string>("ChartColor", i);
            component.ChartFontColor = vTable.GetFldValue<string>("ChartFontColor", i);
            component.ChartSize = vTable.GetFldValue<string>("ChartSize", i);
            component.ChartStyle = vTable.GetFldValue<int>("ChartStyle", i);
            component.ChartType = vTable.GetFldValue<int>("ChartType", i);
            component.CId = vTable.GetFldValue<int>("CId", i);
            component.DTFullData = vTable.GetFldValue<int>("DTFullData", i) != 0;
            component.FillterMultiSelect = vTable.GetFldValue<int>("FillterMultiSelect", i) != 0;
            component.FilterCond = vTable.GetFldValue<string>("FilterCond", i);
            component.FilterTableFldIds = vTable.GetFldValue<string>("FilterTableFldIds", i);
            component.FilterOrderByFlds = vTable.GetFldValue<string>("FilterOrderByFlds", i);
            component.FilterTableId = vTable.GetFldValue<int>("FilterTableId", i);
            component.FilterType = vTable.GetFldValue<int>("FilterType", i);
            component.HintStyle = vTable.GetFldValue<string>("HintStyle", i);
            component.Interval = vTable.GetFldValue<int>("Interval", i);
            component.Margin = vTable.GetFldValue<string>("Margin", i);
            component.ObjId = vTable.GetFldValue<int>("ObjId", i);
            component.ParentCId = vTable.GetFldValue<int>("ParentCId", i);
            component.ShowTitle = vTable.GetFldValue<int>("ShowTitle", i) != 0;
            component.SQLTxt = vTable.GetFldValue<string>("SQLTxt", i);
            component.StaticButtonClick = vTable.GetFldValue<int>("StaticButtonClick", i);
            component.StaticButtonJumpParam = vTable.GetFldValue<int>("StaticButtonJumpParam", i) != 0;
            component.StaticButtonJumpUrl = vTable.GetFldValue<string>("StaticButtonJumpUrl", i);
            component.StaticButtonJumpWin = vTable.GetFldValue<int>("StaticButtonJumpWin", i) != 0;
            component.StaticButtonPic = vTable.GetFldValue<string>("StaticButtonPic", i);
            component.StaticButtonTheme = vTable.GetFldValue<int>("StaticButtonTheme", i);
            component.StaticButtonType = vTable.GetFldValue<int>("StaticButtonType", i);
            component.StaticPageURL = vTable.GetFldValue<string>("StaticPageURL", i);
            component.StaticPic = vTable.GetFldValue<string>("StaticPic", i);
            component.StaticPicJump = vTable.GetFldValue<string>("StaticPicJump", i);
            component.StaticTxt = vTable.GetFldValue<string>("StaticTxt", i);
            component.StaticType = vTable.GetFldValue<int>("StaticType", i);
            component.Styles = vTable.GetFldValue<string>("Styles", i);
            component.TableId = vTable.GetFldValue<int>("TableId", i);
            component.Title = vTable.GetFldValue<string>("Title", i);
            component.TitleHtml = vTable.GetFldValue<string>("TitleHtml", i);
            component.Type = vTable.GetFldValue<int>("Type", i);
            component.DefaultVal = vTable.GetFldValue<string>("DefaultVal", i);
            // The child readers run after CId is set, because each filters its own sub table by
            // this component's CId.
            this._GetBO_ComponentJump(ref component);
            this._GetBO_Linkage(ref component);
            this._GetBO_AnalyseFilter(ref component);
            this._GetBO_AnalyseDrill(ref component);
            this._GetBO_AnalyseFld(ref component);
            this._GetBO_BITable(ref component);
            // Components are keyed by CId as text, for example "57", with the number as their id.
            x.ComponentList.Add(component.CId.ToString(), component, component.CId);
        }
    }

    /// <summary>
    /// Collects every loaded jump row with this component's CId, in row order, into an unkeyed
    /// list.
    /// </summary>
    private void _GetBO_ComponentJump(ref ESBIComponent x)
    {
        BOTable vTable = this.SubTable("ES_BIComponentJump");
        x.JumpList = new ESBIComponentJumps();
        ESBIComponentJump jump;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i))
            {
                continue;
            }
            jump = new ESBIComponentJump();
            jump.CId = vTable.GetFldValue<int>("CId", i);
            jump.DesBoardId = vTable.GetFldValue<int>("DesBoardId", i);
            jump.DesCId = vTable.GetFldValue<int>("DesCId", i);
            jump.FilterCId = vTable.GetFldValue<int>("FilterCId", i);
            x.JumpList.Add(jump);
        }
    }

    /// <summary>
    /// Collects every linkage whose CId matches; DesCId identifies the target component of each.
    /// </summary>
    private void _GetBO_Linkage(ref ESBIComponent x)
    {
        BOTable vTable = this.SubTable("ES_BILinkage");
        x.LinkageList = new ESBILinkages();
        ESBILinkage linkage;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i))
            {
                continue;
            }
            linkage = new ESBILinkage();
            linkage.CId = vTable.GetFldValue<int>("CId", i);
            linkage.DesCId = vTable.GetFldValue<int>("DesCId", i);
            linkage.Auto = vTable.GetFldValue<int>("Auto", i) != 0;
            // Manual rules are read only for non-automatic linkages; for automatic ones ManualList
            // keeps the value a new linkage object starts with.
            if (!linkage.Auto)
            {
                this._GetBO_LinkAgeManual(ref linkage);
            }
            x.LinkageList.Add(linkage);
        }
    }

    /// <summary>
    /// Rows must match both CId and DesCId, the composite key that links manual rules to their
    /// linkage.
    /// </summary>
    private void _GetBO_LinkAgeManual(ref ESBILinkage x)
    {
        BOTable vTable = this.SubTable("ES_BILinkAgeManual");
        x.ManualList = new ESBILinkAgeManuals();
        ESBILinkAgeManual manual;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i) || x.DesCId != vTable.GetFldValue<int>("DesCId", i))
            {
                continue;
            }
            manual = new ESBILinkAgeManual();
            manual.CId = vTable.GetFldValue<int>("CId", i);
            manual.DesCId = vTable.GetFldValue<int>("DesCId", i);
            manual.ActionAFId = vTable.GetFldValue<int>("ActionAFId", i);
            manual.ActionType = vTable.GetFldValue<int>("ActionType", i);
            manual.DesChildCId = vTable.GetFldValue<int>("DesChildCId", i);
            manual.ManualId = vTable.GetFldValue<int>("ManualId", i);
            manual.ManualName = vTable.GetFldValue<string>("ManualName", i);
            this._GetBO_LinkAgeManualFld(ref manual);
            // Rules are keyed by ManualId as text, and each one's field pairs are read before it
            // is added.
            x.ManualList.Add(manual.ManualId.ToString(), manual, manual.ManualId);
        }
    }

    /// <summary>
    /// Collects the field pairs of one manual rule by ManualId, unkeyed and in row order.
    /// </summary>
    private void _GetBO_LinkAgeManualFld(ref ESBILinkAgeManual x)
    {
        BOTable vTable = this.SubTable("ES_BILinkAgeManualFld");
        x.FldList = new ESBILinkAgeManualFlds();
        ESBILinkAgeManualFld fld;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.ManualId != vTable.GetFldValue<int>("ManualId", i))
            {
                continue;
            }
            fld = new ESBILinkAgeManualFld();
            fld.ManualId = vTable.GetFldValue<int>("ManualId", i);
            fld.DesTableFldId = vTable.GetFldValue<int>("DesTableFldId", i);
            fld.TableFldId = vTable.GetFldValue<int>("TableFldId", i);
            x.FldList.Add(fld);
        }
    }

    /// <summary>
    /// AnalyseFilter is assigned only when a row matches; otherwise the component keeps whatever
    /// value it had.
    /// </summary>
    private void _GetBO_AnalyseFilter(ref ESBIComponent x)
    {
        BOTable vTable = this.SubTable("ES_BIAnalyseFilter");
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i))
            {
                continue;
            }
            x.AnalyseFilter = new ESBIAnalyseFilter();
            x.AnalyseFilter.CId = vTable.GetFldValue<int>("CId", i);
            x.AnalyseFilter.FilterCond = vTable.GetFldValue<string>("FilterCond", i);
            x.AnalyseFilter.RuleSpec = vTable.GetFldValue<string>("RuleSpec", i);
            return;
        }
    }

    /// <summary>
    /// Collects drills by CId and keys them by DrillId. StdType is stored as an integer and cast
    /// back to CESEnum_StdType.
    /// </summary>
    private void _GetBO_AnalyseDrill(ref ESBIComponent x)
    {
        BOTable vTable = this.SubTable("ES_BIAnalyseDrill");
        x.AnalyseDrillList = new ESBIAnalyseDrills();
        ESBIAnalyseDrill drill;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i))
            {
                continue;
            }
            drill = new ESBIAnalyseDrill();
            drill.Auto = vTable.GetFldValue<int>("Auto", i) != 0;
            drill.CId = vTable.GetFldValue<int>("CId", i);
            drill.CodeRange = vTable.GetFldValue<string>("CodeRange", i);
            drill.CodeShowTableFldId = vTable.GetFldValue<int>("CodeShowTableFldId", i);
            drill.CodeTableFldId = vTable.GetFldValue<int>("CodeTableFldId", i);
            drill.DrillId = vTable.GetFldValue<int>("DrillId", i);
            drill.KeyParentTableFldId = vTable.GetFldValue<int>("KeyParentTableFldId", i);
            drill.KeyShowTableFldId = vTable.GetFldValue<int>("KeyShowTableFldId", i);
            drill.KeyTableFldId = vTable.GetFldValue<int>("KeyTableFldId", i);
            drill.Level1TableFldId = vTable.GetFldValue<int>("Level1TableFldId", i);
            drill.Level2TableFldId = vTable.GetFldValue<int>("Level2TableFldId", i);
            drill.Level3TableFldId = vTable.GetFldValue<int>("Level3TableFldId", i);
            drill.Level4TableFldId = vTable.GetFldValue<int>("Level4TableFldId", i);
            drill.Name = vTable.GetFldValue<string>("Name", i);
            drill.StdId = vTable.GetFldValue<int>("StdId", i);
            drill.StdName = vTable.GetFldValue<string>("StdName", i);
            drill.StdType = (CESEnum_StdType)vTable.GetFldValue<int>("StdType", i);
            drill.Type = vTable.GetFldValue<int>("Type", i);
            x.AnalyseDrillList.Add(drill.DrillId.ToString(), drill, drill.DrillId);
        }
    }

    /// <summary>
    /// Collects analysed fields by CId, keyed by AFId as text. ThousandSymbol becomes true for any
    /// non-zero value.
    /// </summary>
    private void _GetBO_AnalyseFld(ref ESBIComponent x)
    {
        BOTable vTable = this.SubTable("ES_BIAnalyseFld");
        x.AnalyseFldList = new ESBIAnalyseFlds();
        ESBIAnalyseFld fld;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.CId != vTable.GetFldValue<int>("CId", i))
            {
                continue;
            }
            fld = new ESBIAnalyseFld();
            fld.AFId = vTable.GetFldValue<int>("AFId", i);
            fld.Axis = vTable.GetFldValue<int>("Axis", i);
            fld.CId = vTable.GetFldValue<int>("CId", i);
            fld.DateGroupType = vTable.GetFldValue<int>("DateGroupType", i);
            fld.DrillId = vTable.GetFldValue<int>("DrillId", i);
            fld.FastCalMode = vTable.GetFldValue<int>("FastCalMode", i);
            fld.FormatNum = vTable.GetFldValue<int>("FormatNum", i);
            fld.FormatPrefix = vTable.GetFldValue<string>("FormatPrefix", i);
            fld.FormatSuffix = vTable.GetFldValue<string>("FormatSuffix", i);
            fld.FormatType = vTable.GetFldValue<int>("FormatType", i);
            fld.FormatUnit = vTable.GetFldValue<string>("FormatUnit", i);
            fld.OrderNum = vTable.GetFldValue<int>("OrderNum", i);
            fld.OrderType = vTable.GetFldValue<int>("OrderType", i);
            fld.Rename = vTable.GetFldValue<string>("Rename", i);
            fld.Status = vTable.GetFldValue<int>("Status", i);
            fld.Styles = vTable.GetFldValue<string>("Styles", i);
            fld.SumMode = vTable.GetFldValue<int>("SumMode", i);
            fld.TableFldId = vTable.GetFldValue<int>("TableFldId", i);
            fld.ThousandSymbol = vTable.GetFldValue<int>("ThousandSymbol", i) != 0;
            x.AnalyseFldList.Add(fld.AFId.ToString(), fld, fld.AFId);
        }
    }

    /// <summary>
    /// A TableId of 0 means the component has no BI table, and Table is left unset. On a match, all
    /// columns are copied and the table's children are read from the loaded sub tables.
    /// </summary>
    private void _GetBO_BITable(ref ESBIComponent x)
    {
        if (x.TableId == 0)
        {
            return;
        }
        BOTable vTable = this.SubTable("ES_BITable");
        ESBITable biTable = new ESBITable();
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            biTable.BuiltIn = vTable.GetFldValue<int>("BuiltIn", i);
            biTable.ClassId = vTable.GetFldValue<int>("ClassId", i);
            biTable.CreateTime = vTable.GetFldValue<DateTime>("CreateTime", i);
            biTable.CreateUser = vTable.GetFldValue<string>("CreateUser", i);
            biTable.CreateUserId = vTable.GetFldValue<int>("CreateUserId", i);
            biTable.DataView = vTable.GetFldValue<string>("DataView", i);
            biTable.DBType = vTable.GetFldValue<int>("DBType", i);
            biTable.DtId = vTable.GetFldValue<int>("DtId", i);
            biTable.FilterCond = vTable.GetFldValue<string>("FilterCond", i);
            biTable.GenDataView = vTable.GetFldValue<int>("GenDataView", i) != 0;
            biTable.ObjId = vTable.GetFldValue<int>("ObjId", i);
            biTable.RuleSpec = vTable.GetFldValue<string>("RuleSpec", i);
            biTable.TableId = vTable.GetFldValue<int>("TableId", i);
            biTable.TableName = vTable.GetFldValue<string>("TableName", i);
            biTable.ClassFullName = vTable.GetFldValue<string>("FullName", i);
            // ExistsInDB marks data read from the database. UpdateReNode, UpdateRelation and
            // UpdateReFld skip tables marked this way.
            biTable.ExistsInDB = true;
            this._GetBO_BITableField(ref biTable);
            this._GetBO_Logic(ref biTable);
            this._GetBO_ReGroup(ref biTable);
            this._GetBO_ReNode(ref biTable);
            this._GetBO_Relation(ref biTable);
            x.Table = biTable;
            return;
        }
    }

    /// <summary>
    /// Same as the component overload but fills the table passed in, which must already carry its
    /// TableId. GetBITables calls it once per loaded table row after loading every table-level sub
    /// table for the requested ids.
    /// </summary>
    private void _GetBO_BITable(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITable");
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            x.BuiltIn = vTable.GetFldValue<int>("BuiltIn", i);
            x.ClassId = vTable.GetFldValue<int>("ClassId", i);
            x.CreateTime = vTable.GetFldValue<DateTime>("CreateTime", i);
            x.CreateUser = vTable.GetFldValue<string>("CreateUser", i);
            x.CreateUserId = vTable.GetFldValue<int>("CreateUserId", i);
            x.DataView = vTable.GetFldValue<string>("DataView", i);
            x.DBType = vTable.GetFldValue<int>("DBType", i);
            x.DtId = vTable.GetFldValue<int>("DtId", i);
            x.FilterCond = vTable.GetFldValue<string>("FilterCond", i);
            x.GenDataView = vTable.GetFldValue<int>("GenDataView", i) != 0;
            x.ObjId = vTable.GetFldValue<int>("ObjId", i);
            x.RuleSpec = vTable.GetFldValue<string>("RuleSpec", i);
            x.TableId = vTable.GetFldValue<int>("TableId", i);
            x.TableName = vTable.GetFldValue<string>("TableName", i);
            x.ClassFullName = vTable.GetFldValue<string>("FullName", i);
            x.ExistsInDB = true;
            this._GetBO_BITableField(ref x);
            this._GetBO_Logic(ref x);
            this._GetBO_ReGroup(ref x);
            this._GetBO_ReNode(ref x);
            this._GetBO_Relation(ref x);
            return;
        }
    }

    /// <summary>
    /// Collects the fields of table x by TableId. The key chosen below is how callers find a field
    /// by name, while TableFldId is passed as the collection id.
    /// </summary>
    private void _GetBO_BITableField(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITableField");
        x.FieldList = new ESBITableFields();
        ESBITableField field;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            field = new ESBITableField();
            field.CalFormula = vTable.GetFldValue<string>("CalFormula", i);
            field.FldId = vTable.GetFldValue<int>("FldId", i);
            field.GeoType = vTable.GetFldValue<int>("GeoType", i);
            field.OrderNum = vTable.GetFldValue<int>("OrderNum", i);
            field.Rename = vTable.GetFldValue<string>("Rename", i);
            field.SrcReNodeId = vTable.GetFldValue<int>("SrcReNodeId", i);
            field.SrcTableFldId = vTable.GetFldValue<int>("SrcTableFldId", i);
            field.SumMode = vTable.GetFldValue<int>("SumMode", i);
            field.TableFldId = vTable.GetFldValue<int>("TableFldId", i);
            field.TableId = vTable.GetFldValue<int>("TableId", i);
            field.DtName = vTable.GetFldValue<string>("DtName", i);
            field.FldName = vTable.GetFldValue<string>("FldName", i);
            // Geo matches are attached to the field before the field is added to the list.
            this._GetBO_BITableGeoMatch(ref field);
            //计算字段没有数据表字段，以重命名作为键
            if (x.BuiltIn == 3 && field.FldId == 0)
            {
                x.FieldList.Add(field.Rename, field, field.TableFldId);
            }
            else
            {
                // Ordinary fields are keyed by table and field name joined with a dot, for example
                // "Orders.Amount".
                x.FieldList.Add(field.DtName + "." + field.FldName, field, field.TableFldId);
            }
        }
    }

    /// <summary>
    /// Collects groups by TableId, keyed by GroupId as text.
    /// </summary>
    private void _GetBO_ReGroup(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITableReGroup");
        x.ReGroupsList = new ESBITableReGroups();
        ESBITableReGroup reGroup;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            reGroup = new ESBITableReGroup();
            reGroup.FilterCond = vTable.GetFldValue<string>("FilterCond", i);
            reGroup.GroupId = vTable.GetFldValue<int>("GroupId", i);
            reGroup.Margin = vTable.GetFldValue<string>("Margin", i);
            reGroup.RuleSpec = vTable.GetFldValue<string>("RuleSpec", i);
            reGroup.TableId = vTable.GetFldValue<int>("TableId", i);
            x.ReGroupsList.Add(reGroup.GroupId.ToString(), reGroup, reGroup.GroupId);
        }
    }

    /// <summary>
    /// Collects nodes by TableId, keyed by NodeId as text.
    /// </summary>
    private void _GetBO_ReNode(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITableReNode");
        x.ReNodesList = new ESBITableReNodes();
        ESBITableReNode reNode;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            reNode = new ESBITableReNode();
            reNode.GroupId = vTable.GetFldValue<int>("GroupId", i);
            reNode.Margin = vTable.GetFldValue<string>("Margin", i);
            reNode.NodeId = vTable.GetFldValue<int>("NodeId", i);
            reNode.NodeTableId = vTable.GetFldValue<int>("NodeTableId", i);
            reNode.TableId = vTable.GetFldValue<int>("TableId", i);
            x.ReNodesList.Add(reNode.NodeId.ToString(), reNode, reNode.NodeId);
        }
    }

    /// <summary>
    /// Collects relations by TableId, keyed by ReId as text, each with its field pairs read first.
    /// </summary>
    private void _GetBO_Relation(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITableRelation");
        x.RelationsList = new ESBITableRelations();
        ESBITableRelation relation;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            relation = new ESBITableRelation();
            relation.LGroupId = vTable.GetFldValue<int>("LGroupId", i);
            relation.LNodeId = vTable.GetFldValue<int>("LNodeId", i);
            relation.ReId = vTable.GetFldValue<int>("ReId", i);
            relation.ReType = vTable.GetFldValue<int>("ReType", i);
            relation.RGroupId = vTable.GetFldValue<int>("RGroupId", i);
            relation.RNodeId = vTable.GetFldValue<int>("RNodeId", i);
            relation.TableId = vTable.GetFldValue<int>("TableId", i);
            this._GetBO_ReFld(ref relation);
            x.RelationsList.Add(relation.ReId.ToString(), relation, relation.ReId);
        }
    }

    /// <summary>
    /// Collects the field pairs of one relation by ReId, unkeyed.
    /// </summary>
    private void _GetBO_ReFld(ref ESBITableRelation x)
    {
        BOTable vTable = this.SubTable("ES_BITableReFld");
        x.ReFldList = new ESBITableReFlds();
        ESBITableReFld reFld;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.ReId != vTable.GetFldValue<int>("ReId", i))
            {
                continue;
            }
            reFld = new ESBITableReFld();
            reFld.LTableFldId = vTable.GetFldValue<int>("LTableFldId", i);
            reFld.ReId = vTable.GetFldValue<int>("ReId", i);
            reFld.RTableFldId = vTable.GetFldValue<int>("RTableFldId", i);
            x.ReFldList.Add(reFld);
        }
    }

    /// <summary>
    /// Collects logic links by TableId, keyed by LogicId as text, each with its field pairs.
    /// </summary>
    private void _GetBO_Logic(ref ESBITable x)
    {
        BOTable vTable = this.SubTable("ES_BITableLogic");
        x.LogicsList = new ESBITableLogics();
        ESBITableLogic logic;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableId != vTable.GetFldValue<int>("TableId", i))
            {
                continue;
            }
            logic = new ESBITableLogic();
            logic.DesTableId = vTable.GetFldValue<int>("DesTableId", i);
            logic.LogicId = vTable.GetFldValue<int>("LogicId", i);
            logic.SrcTableId = vTable.GetFldValue<int>("SrcTableId", i);
            logic.TableId = vTable.GetFldValue<int>("TableId", i);
            this._GetBO_LogicFld(ref logic);
            x.LogicsList.Add(logic.LogicId.ToString(), logic, logic.LogicId);
        }
    }

    /// <summary>
    /// Collects the field pairs of one logic link by LogicId, unkeyed.
    /// </summary>
    private void _GetBO_LogicFld(ref ESBITableLogic x)
    {
        BOTable vTable = this.SubTable("ES_BITableLogicFld");
        x.FldList = new ESBITableLogicFlds();
        ESBITableLogicFld fld;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.LogicId != vTable.GetFldValue<int>("LogicId", i))
            {
                continue;
            }
            fld = new ESBITableLogicFld();
            fld.DesTableFldId = vTable.GetFldValue<int>("DesTableFldId", i);
            fld.LogicId = vTable.GetFldValue<int>("LogicId", i);
            fld.SrcTableFldId = vTable.GetFldValue<int>("SrcTableFldId", i);
            x.FldList.Add(fld);
        }
    }

    /// <summary>
    /// Collects the geo matches of one field by TableFldId, unkeyed.
    /// </summary>
    private void _GetBO_BITableGeoMatch(ref ESBITableField x)
    {
        BOTable vTable = this.SubTable("ES_BITableGeoMatch");
        x.BITableGeoMatchList = new ESBITableGeoMatchs();
        ESBITableGeoMatch geo;
        for (int i = 0; i < vTable.RecordNum; i++)
        {
            if (x.TableFldId != vTable.GetFldValue<int>("TableFldId", i))
            {
                continue;
            }
            geo = new ESBITableGeoMatch();
            geo.GeoId = vTable.GetFldValue<int>("GeoId", i);
            geo.TableFldId = vTable.GetFldValue<int>("TableFldId", i);
            geo.UserGeoName = vTable.GetFldValue<string>("UserGeoName", i);
            x.BITableGeoMatchList.Add(geo);
        }
    }

    /// <summary>
    /// Loads one board by ObjId. Without getMoreInfo2Export only ES_BIDashBoard is requested as a
    /// sub table; with it, SubTablesToGet_() supplies the list so the full export tree can be
    /// built. Returns null when the load fails or finds no main row. It also returns null when
    /// dependent tables are requested but cannot be read, even though the board itself was found.
    /// </summary>
    public ESBIDashBoard GetOne(int objId, bool getMoreInfo2Export=false, bool withDependTables=false)
    {
        // The repository object is reused across calls, and GetBITables also changes sub-table
        // filters, so earlier values and filters are cleared first.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ObjId", objId);
        string subTables = "ES_BIDashBoard";
        if (getMoreInfo2Export)
        {
            subTables = SubTablesToGet_();
        }
        if (!this.GetOne(false, subTables))
        {
            return null;
        }
        // A successful load can still find no board with that ObjId, and that case also yields
        // null.
        if (this.MainTable.RecordNum == 0)
        {
            return null;
        }
        var dashBoard = this._GetBO(0, getMoreInfo2Export);

        // Dependent tables are read after the board is built, because GetDependTables reloads sub
        // tables, and a failure there discards the board.
        if (withDependTables)
        {
            ESBITables dependTables = null;
            if (!GetDependTables(dashBoard.ObjId, ref dependTables))
            {
                return null;
            }
            dashBoard.DependTables = dependTables;
        }
        return dashBoard;
    }
    /// <summary>
    /// Finds BI tables that the board's own tables rely on but that none of its components use
    /// directly: targets of logic links (DesTableId) and node source tables (NodeTableId). Returns
    /// true with an empty collection when there are none, and false with the error set when the
    /// query or GetBITables fails.
    /// </summary>
    private bool GetDependTables(int objId, ref ESBITables dependTables)
    {
        dependTables = new ESBITables();
        cESParams vParams = new cESParams();
        IESRecordset rs = null;
        try
        {
            string sql = "";
            sql += "select DesTableId as DependTableId from ES_BITableLogic ";
            sql += "where TableId in (select TableId from ES_BIComponent where ObjId=?) and DesTableId not in (select TableId from ES_BIComponent where ObjId=?) ";
            sql += "union ";
            sql += "select NodeTableId as DependTableId from ES_BITableReNode ";
            sql += "where TableId in (select TableId from ES_BIComponent where ObjId=?) and NodeTableId not in (select TableId from ES_BIComponent where ObjId=?)";

            // The SQL has four ? markers, filled in the order the parameters are added, so all
            // four carry the same objId. Their names do not matter, but their count must match the
            // markers.
            DBHelper.SetCol(ref vParams, "ObjId1", objId, ESDataTypes.Int);
            DBHelper.SetCol(ref vParams, "ObjId2", objId, ESDataTypes.Int);
            DBHelper.SetCol(ref vParams, "ObjId3", objId, ESDataTypes.Int);
            DBHelper.SetCol(ref vParams, "ObjId4", objId, ESDataTypes.Int);

            var dependTableIds = "";
            rs = this.m_oDba.ExecQuery(sql, vParams);
            while (!rs.eof)
            {
                // The union already removes duplicate ids. The ids are joined into a comma list,
                // such as "12,15", for GetBITables.
                Pubfunc.f_appItemToList(rs.get_fieldsInt("DependTableId").ToString(), ref dependTableIds, ",");
                rs.MoveNext();
            }

            if (string.IsNullOrEmpty(dependTableIds))
            {
                return true;
            }
            dependTables = GetBITables(dependTableIds);
            if (dependTables == null)
            {
                return false;
            }
            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESBI.GetDependTables: " + ex.Message);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Dispose();
        }
    }
    /// <summary>
    /// Loads complete BI tables for a comma-separated id list with one query per sub table. Each
    /// filter starts with the first id and an "in" operator, then adds the rest, so "12,15" selects
    /// TableId in (12, 15). Logic fields and relation fields are filtered by the LogicId and ReId
    /// values of the rows just loaded. Returns an empty collection for an empty list and null with
    /// the error set when a load fails; a non-numeric item makes int.Parse throw to the caller.
    /// </summary>
    private ESBITables GetBITables(string sTableIds)
    {
        ESBITables obiTables = new ESBITables();
        if (string.IsNullOrEmpty(sTableIds))
        {
            return obiTables;
        }
        // Clears the whole repository's values and filters before the sub tables below are
        // reloaded, so rows from an earlier load do not mix in.
        this.ClearValuesAndFilter();
        var tableIds = sTableIds.Split(',');
        BOTable tableBiTable = this.SubTable("ES_BITable");
        tableBiTable.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTable.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }

        if (!tableBiTable.GetList(false))
        {
            this.SetErr(tableBiTable.ErrInfo);
            return null;
        }
        
        BOTable tableBiTableField = this.SubTable("ES_BITableField");
        tableBiTableField.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTableField.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }
        if (!tableBiTableField.GetList(false))
        {
            this.SetErr(tableBiTableField.ErrInfo);
            return null;
        }
        
     
        BOTable tableBiTableLogic = this.SubTable("ES_BITableLogic");
        tableBiTableLogic.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTableLogic.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }
        if (!tableBiTableLogic.GetList(false))
        {
            this.SetErr(tableBiTableLogic.ErrInfo);
            return null;
        }
            
        // LinkFldValue joins the loaded LogicId values with commas. When it returns an empty
        // string, Split yields one empty item and the logic-field query is skipped.
        var logicIds = tableBiTableLogic.LinkFldValue("LogicId", "", ",").Split(',');
        if (logicIds.Length > 0 && logicIds[0] != "") 
        {
            BOTable tableBiTableLogicFld = this.SubTable("ES_BITableLogicFld");
            tableBiTableLogicFld.SetFilter("LogicId", int.Parse(logicIds[0]), "in");
            for (int x = 1; x < logicIds.Length; x++)
            {
                tableBiTableLogicFld.AddValue2Filter("LogicId", int.Parse(logicIds[x]));
            }
            if (!tableBiTableLogicFld.GetList(false))
            {
                this.SetErr(tableBiTableLogicFld.ErrInfo);
                return null;
            }
        }

        BOTable tableBiTableReGroup = this.SubTable("ES_BITableReGroup");
        tableBiTableReGroup.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTableReGroup.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }
        if (!tableBiTableReGroup.GetList(false))
        {
            this.SetErr(tableBiTableReGroup.ErrInfo);
            return null;
        }
        BOTable tableBiTableReNode = this.SubTable("ES_BITableReNode");
        tableBiTableReNode.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTableReNode.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }
        if (!tableBiTableReNode.GetList(false))
        {
            this.SetErr(tableBiTableReNode.ErrInfo);
            return null;
        }
       
        BOTable tableBiTableRelation = this.SubTable("ES_BITableRelation");
        tableBiTableRelation.SetFilter("TableId", int.Parse(tableIds[0]), "in");
        for (int i = 1; i < tableIds.Length; i++)
        {
            tableBiTableRelation.AddValue2Filter("TableId", int.Parse(tableIds[i]));
        }
        if (!tableBiTableRelation.GetList(false))
        {
            this.SetErr(tableBiTableRelation.ErrInfo);
            return null;
        }
        
        // Same guard as for logics: relation fields are queried only when at least one relation
        // row was loaded.
        var reIds = tableBiTableRelation.LinkFldValue("ReId", "", ",").Split(',');
        if (reIds.Length > 0 && reIds[0] != "")
        {
            BOTable tableBiTableReFld = this.SubTable("ES_BITableReFld");
            tableBiTableReFld.SetFilter("ReId", int.Parse(reIds[0]), "in");
            for (int x = 1; x < reIds.Length; x++)
            {
                tableBiTableReFld.AddValue2Filter("ReId", int.Parse(reIds[x]));
            }
            if (!tableBiTableReFld.GetList(false))
            {
                this.SetErr(tableBiTableReFld.ErrInfo);
                return null;
            }
        }
        // Tables are assembled from the rows now in memory, and the collection is keyed by TableId
        // as text.
        for (int i = 0; i < tableBiTable.RecordNum; i++)
        {
            var biTable = new ESBITable();
            biTable.TableId = tableBiTable.GetFldValue<int>("TableId", i);
            this._GetBO_BITable(ref biTable);
            obiTables.Add(biTable.TableId.ToString(),biTable,biTable.TableId);
        }
        return obiTables;
    }

    /// <summary>
    /// Reads every object of dashboard type and builds each board from main-table row i, without
    /// theme or components. The collection is keyed by ObjId as text, and the method returns null
    /// if the list query fails.
    /// </summary>
    public ESBIDashBoards GetAll()
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ObjType", (int)CESEnum_objType.objDashBoard);
        if (!this.GetList(true))
        {
            return null;
        }
        ESBIDashBoards dashBoards = new ESBIDashBoards();
        ESBIDashBoard dashBoard = null;
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            dashBoard = this._GetBO(i);
            dashBoards.Add(dashBoard.ObjId.ToString(), dashBoard, dashBoard.ObjId);
        }
        return dashBoards;
    }
    /// <summary>
    /// Lists the boards this board jumps to: each distinct DesBoardId with its BoardName, taken
    /// from the jump rows of the board's components. Results are appended to whatever dashBoardIds
    /// and dashBoardNames already hold, so callers who want only this board's list pass empty
    /// strings.
    /// </summary>
    public bool GetDependDashBoard(int objId, ref string dashBoardIds, ref string dashBoardNames)
    {
        IESRecordset rs = null;
        try
        {
            string sql = "";
            sql += "select distinct b.DesBoardId, c.BoardName from ES_BIComponent a, ES_BIComponentJump b, ES_BIDashBoard c ";
            sql += "where a.CId = b.CId and b.DesBoardId = c.ObjId and a.ObjId = ? ";

            cESParams vParams = new cESParams();
            DBHelper.SetCol(ref vParams, "ObjId", objId, ESDataTypes.Int);

            rs = this.m_oDba.ExecQuery(sql, vParams);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsInt("DesBoardId").ToString(), ref dashBoardIds, ",");
                Pubfunc.f_appItemToList(rs.get_fieldsText("BoardName"), ref dashBoardNames, ",");
                rs.MoveNext();
            }
            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESBI.GetDependTables: " + ex.Message);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Dispose();
        }
    }

    /// <summary>
    /// Collects RtId and RtName from ES_Tmp for the BI tables a board uses, counting both its
    /// components' tables and the tables those depend on. Tables with BuiltIn 1 or 3 reach ES_Tmp
    /// through ObjId and ES_BO, and tables with BuiltIn 10 through DtId and ES_Rtts. Views found by
    /// GetDependViews add their own entries. Results are appended to the ref strings, and any
    /// exception gives false with the error set.
    /// </summary>
    public bool GetDependTmps(ESBIDashBoard dashBoard, ref string rtIds, ref string rtNames)
    {
        IESRecordset rs = null;
        try
        {
            // The same union as in GetDependTables, but with {0} in place of ? so it can be nested
            // twice into the query below and filled in one step.
            string dependTables = "select DesTableId as DependTableId from ES_BITableLogic ";
            dependTables += "where TableId in (select TableId from ES_BIComponent where ObjId={0}) and DesTableId not in (select TableId from ES_BIComponent where ObjId={0}) ";
            dependTables += "union ";
            dependTables += "select NodeTableId as DependTableId from ES_BITableReNode ";
            dependTables += "where TableId in (select TableId from ES_BIComponent where ObjId={0}) and NodeTableId not in (select TableId from ES_BIComponent where ObjId={0})";

            string sql = "";
            sql = "select tmp.RtId, tmp.RtName from ES_BITable t, ES_BO bo, ES_Tmp tmp";
            sql += " where (t.BuiltIn=1 or t.BuiltIn=3) and t.ObjId=bo.objId and bo.objId=tmp.objId and (t.TableId in (select tableId from ES_BIComponent where ObjId={0}) or t.TableId in ("+ dependTables+"))";
            sql += " union ";
            sql += "select tmp.RtId, tmp.RtName from ES_BITable t, ES_Rtts rtt, ES_Tmp tmp";
            sql += " where t.BuiltIn=10 and t.DtId=rtt.DtId and rtt.RtId=tmp.RtId and (t.TableId in (select tableId from ES_BIComponent where ObjId={0}) or t.TableId in (" + dependTables + "))";
            cESParams vParams = new cESParams();
            // string.Format fills every {0} with the board's ObjId. Any other brace added to this
            // SQL would have to be escaped for Format to accept it.
            sql = string.Format(sql, dashBoard.ObjId);
            rs = this.m_oDba.ExecQuery(sql, vParams);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText("rtId"), ref rtIds, ",");
                Pubfunc.f_appItemToList(rs.get_fieldsText("rtName"), ref rtNames, ",");
                rs.MoveNext();
            }

            //因为子视图，也可能需要依赖树形表单/列表
            var dependViews = GetDependViews(dashBoard);
            // dependViews is a comma list of view DtIds, ordered so that base views come before
            // the views built on them.
            if (!string.IsNullOrEmpty(dependViews))
            {
                var dIds = dependViews.Split(',');
                // A separate ESDBViewRepo is created and connected for these lookups, and each
                // call appends to the same rtIds and rtNames.
                var pubViewRepo = new ESDBViewRepo();
                pubViewRepo.Connect(st, "", "");
                for (int i = 0; i < dIds.Length; i++)
                {
                    pubViewRepo.GetDependTmps(int.Parse(dIds[i]),ref rtIds, ref rtNames);
                }
            }
            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESBI.GetDependTmps: " + ex.Message);
            return false;
        }
        finally
        {
            if (rs != null)
                rs.Dispose();
        }
    }

    /// <summary>
    /// 获取视图链接的其他子视图
    /// </summary>
    /// <param name="dashBoard"></param>
    /// <returns></returns>
    public string GetDependViews(ESBIDashBoard dashBoard)
    {
        // Seeds the list with DtIds of BuiltIn 11 tables used by components and by DependTables.
        // ComponentList is filled only when the board was read with getMoreInfo2Export, and
        // DependTables only with withDependTables.
        var viewIds = "";
        if (dashBoard.ComponentList!=null)
        {
            foreach (var com in dashBoard.ComponentList)
            {
                if (com.TableId != 0 && com.Table!=null && com.Table.BuiltIn == 11)
                {
                    Pubfunc.f_appItemToList(com.Table.DtId.ToString(), ref viewIds);
                }
            }
        }
        //解决数据可能分享给其他看板用了的情况 (data share)
        if (dashBoard.DependTables != null)
        {
            foreach (var table in dashBoard.DependTables)
            {
                if (table==null)
                {
                    continue;
                }
                if(table.BuiltIn == 11)
                {
                    Pubfunc.f_appItemToList(table.DtId.ToString(), ref viewIds);
                }
            }
        }
        if (string.IsNullOrEmpty(viewIds))
        {
            return "";
        }
        // Each seed id is pushed, and then every view it is built on, recursively. Popping then
        // yields the deepest first: if view 5 is built on 7 and 7 on 9, the pushes are 5, 7, 9 and
        // the result is "9,7,5", with base views ahead of the views that use them.
        var vids = viewIds.Split(',');
        var totalViewIds = "";
        var stack = new Stack<int>();
        for (int i = 0; i < vids.Length; i++)
        {
            stack.Push(int.Parse(vids[i]));
            GetViewDependViews(int.Parse(vids[i]), stack);
        }
        while (stack.Count > 0)
        {
            Pubfunc.f_appItemToList(stack.Pop().ToString(), ref totalViewIds);
        }
        return totalViewIds;
    }

    /// <summary>
    /// Pushes each view named in the BaseTables list of view dtId and recurses into it. Both the
    /// name and the list are wrapped in commas so only whole items match: with BaseTables
    /// "v_a,v_ab", the string ",v_a," is found in ",v_a,v_ab," but ",v_b," is not. Names containing
    /// sys_ are left out.
    /// </summary>
    private void GetViewDependViews(int dtId, Stack<int> stack)
    {
        //'+'表示ACCESS的字符串连接符，其他数据库用'||'
        string sql = string.Format(@"select DtId from ES_DataTable 
  dt where IsView = 1 and 
CharIndex( ',' {1} DtName {1} ',',(select ',' {1} BaseTables {1} ',' from ES_ViewTable where DtId = '{0}')) > 0 
and CharIndex('sys_',dtName) = 0", dtId, m_oDba.DBMSType == DBMSTypes.ACCESS ? "+" : "||");
        // The query is written with CharIndex, and for Oracle and Cache the function name is
        // swapped by plain text replacement over the whole query string.
        if (m_oDba.DBMSType == DBMSTypes.ORACLE)
        {
            sql = sql.Replace("CharIndex", "position");
        }
        else if (m_oDba.DBMSType == DBMSTypes.Cache)
        {
            sql = sql.Replace("CharIndex", "fcharindex");
        }

        cESParams vParams = new cESParams();
        // The loop walks this recordset while each recursive call opens another one, one per
        // nesting level of views.
        var rs = this.m_oDba.ExecQuery(sql, vParams);
        while (!rs.eof)
        {
            stack.Push(rs.get_fieldsInt(0));
            GetViewDependViews(rs.get_fieldsInt(0), stack);
            rs.MoveNext();
        }
    }

    #endregion

    #region 转换
    #region FromXml
    /// <summary>
    /// Imports every child of rootNode carrying dashBoard="1" and appends each imported board's
    /// name to dashBoardNames. path is the folder the package was unpacked into, used to find
    /// pictures. BI tables are imported first because component and drill settings are remapped
    /// against m_oBITables as they are read. Any exception ends in the catch, which sets the
    /// message and returns false.
    /// </summary>
    public bool FromXml(XmlElement rootNode,ref string dashBoardNames,string path)
    {
        ClearErr();
        try
        {
            // For example "C:\pkg\" becomes "C:\pkg", and FromXml_Pic then appends each picture
            // path straight to it.
            this.m_sPath = path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path.Substring(0, path.Length - 1) : path;

            var cnt = rootNode.ChildNodes.Count;
            if (cnt == 0)
            {
                this.SetErr("not found dashBoard", CESEnum_ErrType.Customed);
                return false;
            }
            if(!FromXml_BITable(rootNode))
            {
                return false;
            }
            
            var m_oRepoRole = new ESRoleRepo();
            m_oRepoRole.Connect(st, "", "");
            // The DataAnalysis role is granted read access on every imported board in
            // FromXml_DashBoard, so it is looked up once here.
            var role = m_oRepoRole.GetOne("DataAnalysis", false);
            if (role == null)
            {
                this.ThrowError(m_oRepoRole.ErrInfo);
            }

            var filter = new CESType_FilterDropdown();
            // Fill standards are loaded once so GetStdId can match drill settings by name and type
            // without further queries.
            this.m_oFillStds = m_oFillStdRepo.GetAll(filter);
            
            this.m_oDashBoards = new ESBIDashBoards();
            ESBIDashBoard dashBoard;
            XmlNode node;
            // Children are walked from last to first. Each board is added to m_oDashBoards as soon
            // as it is created, and references between boards are resolved only by the update pass
            // after the loop.
            for (int i = cnt - 1; i >= 0; i--)
            {
                node = rootNode.ChildNodes.Item(i);
                if(Pubfunc.getNodeAttr(node, "dashBoard", "") != "1")
                {
                    continue;
                }
                dashBoard = this.FromXml_DashBoard((XmlElement)node,role);
                this.m_oDashBoards.Add(dashBoard);
                Pubfunc.f_appItemToList(dashBoard.BoardName, ref dashBoardNames,",");
            }
            //解决可能看板先于父看板解析出来的情况，所以需要最后再更新是否有相关新增外键值情况
            this.UpdateComponentNewId();
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESBIDashBoardRepo.FromXml: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Creates one board from a child element: resolves or creates its theme, takes a new ObjId
    /// from the system id counter, writes the main and ES_BIDashBoard rows, then imports each
    /// component. The old ObjId is kept in ObjId_0 so that jumps from other boards can be pointed
    /// at this one by GetNewDesBoardId.
    /// </summary>
    private ESBIDashBoard FromXml_DashBoard(XmlElement node, ESRole role)
    {
        //主题
        var themeNode = (XmlElement)node.SelectSingleNode("TmpProp/Theme");
        var themeId = FromXml_Theme(themeNode);

        var dashBoard = new ESBIDashBoard();
        var tmpPropNode = (XmlElement)node.SelectSingleNode("TmpProp");
        dashBoard.BoardName = Pubfunc.getNodeAttr(tmpPropNode, "BoardName", "");
        dashBoard.OnlinePublish = Pubfunc.getNodeAttr(tmpPropNode, "OnlinePublish", 0) == 1;
        dashBoard.OnlineRefreshSpan = Pubfunc.getNodeAttr(tmpPropNode, "OnlineRefreshSpan", 0);
        dashBoard.ReportPublish = Pubfunc.getNodeAttr(tmpPropNode, "ReportPublish", 0) == 1;
        dashBoard.SharePublish = Pubfunc.getNodeAttr(tmpPropNode, "SharePublish", 0) == 1;
        dashBoard.SharePublishUrl = Pubfunc.getNodeAttr(tmpPropNode, "SharePublishUrl", "");
        dashBoard.Status = Pubfunc.getNodeAttr(tmpPropNode, "Status", 0) == 1;
        dashBoard.ClassFullName = Pubfunc.getNodeAttr(tmpPropNode, "ClassFullName", "");

        dashBoard.ObjId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdObjId, 1);
        dashBoard.CreateUserId = st.loginInfo.userId;
        dashBoard.CreateUser = st.loginInfo.userLogin;
        dashBoard.CreateTime = DateTime.Now;
        dashBoard.ThemeId = themeId;
        
        dashBoard.ObjType = CESEnum_objType.objDashBoard;
        // Name, No and BoardName all become the XML name followed by the new ObjId; "Sales" with
        // ObjId 120 gives "Sales120". This way a board imported again does not take the same name
        // as an earlier import of it.
        dashBoard.Name = dashBoard.BoardName + dashBoard.ObjId.ToString();
        dashBoard.No = dashBoard.BoardName + dashBoard.ObjId.ToString();
        dashBoard.BoardName = dashBoard.Name;
        dashBoard.OpType = CESEnum_opType.opOperator;

        // One access entry gives the DataAnalysis role read rights on the new board.
        var aci = new cBOAci();
        aci.AuthBy = 1;
        aci.UserId = 1;
        aci.RoleId = role.Id;
        aci.R = true;
        dashBoard.Acl.Add(aci);

        int classId = 0;
        if (!string.IsNullOrEmpty(dashBoard.ClassFullName))
        {
            // An empty ClassFullName leaves ClassId at its default instead of importing a class.
            classId = m_oRtClassRepo.Import_(dashBoard.ClassFullName);
            dashBoard.ClassId = classId;
        }
        this._SetBO_DashBoard(dashBoard);
        // The board row has to exist before its components are written, because they carry its
        // ObjId.
        if (!this.Add(true, "ES_BIDashBoard"))
        {
            this.ThrowError(this.ErrInfo);
        }
        // Set after the board is added, so it reaches no row and serves only the in-memory id
        // mapping.
        dashBoard.ObjId_0 = Pubfunc.getNodeAttr(tmpPropNode, "ObjId_0", 0);

        dashBoard.ComponentList = new ESBIComponents();

        foreach (XmlElement compNode in node.SelectNodes("TmpProp/Components/Component"))
        {
            this.FromXml_Component(compNode, ref dashBoard);
        }
        return dashBoard;
    }
    /// <summary>
    /// 该函数返回ThemeId
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private int FromXml_Theme(XmlElement node)
    {
        //builtIn : no create 
        if(Pubfunc.getNodeAttr(node, "BuiltIn", 0) == 1)
        {
            // A built-in theme is not imported, and the board is given theme id 1.
            return 1;
        }
        // For a custom theme, an existing row with the same ThemeName is reused, so importing the
        // same package twice keeps one theme. Only a new name leads to an insert, the picture
        // copies and a GetMaxId call.
        var theme = new ESBITheme();
        theme.BGPic = Pubfunc.getNodeAttr(node, "BGPic", "");
        theme.BuiltIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0) == 1;
        theme.ComponentBGPic = Pubfunc.getNodeAttr(node, "ComponentBGPic", "");
        theme.ComponentContentStyle = Pubfunc.getNodeAttr(node, "ComponentContentStyle", "");
        theme.ComponentTitleStyle = Pubfunc.getNodeAttr(node, "ComponentTitleStyle", "");
        theme.IsDefault = Pubfunc.getNodeAttr(node, "IsDefault", 0);
        theme.LeftNavStyle = Pubfunc.getNodeAttr(node, "LeftNavStyle", "");
        theme.PanelStyle = Pubfunc.getNodeAttr(node, "PanelStyle", "");
        theme.PreviewPic = Pubfunc.getNodeAttr(node, "PreviewPic", "");
        theme.Styles = Pubfunc.getNodeAttr(node, "Styles", "");
        theme.ThemeName = Pubfunc.getNodeAttr(node, "ThemeName", "");
        theme.TopStyle = Pubfunc.getNodeAttr(node, "TopStyle", "");
        theme.WorkZoneStyle = Pubfunc.getNodeAttr(node, "WorkZoneStyle", "");
        var table = this.SubTable("ES_BITheme");
        table.ClearValuesAndFilter();
        table.SetFilter("ThemeName", theme.ThemeName);
        // The lookup fetches ThemeId only, and RecordNum then tells whether a theme with that name
        // exists.
        if (!table.GetOne("ThemeId"))
        {
            this.ThrowError(table.ErrInfo);
        }
        if (table.RecordNum != 0)
        {
            return table.GetFldValue<int>("ThemeId", 0);
        }
        // Cleared again so the filter and the row found by the lookup do not go into the insert.
        table.ClearValuesAndFilter();
        this._SetBO_Theme(theme);
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
        this.FromXml_Pic(theme.ComponentBGPic);
        this.FromXml_Pic(theme.PreviewPic);
        this.FromXml_Pic(theme.BGPic);
        // The new theme's id is taken as the highest ThemeId right after the insert.
        theme.ThemeId = GetMaxId("ES_BITheme","ThemeId");
        return theme.ThemeId;
    }
    /// <summary>
    /// 从源目录copy到本地目录下
    /// </summary>
    /// <param name="picName"></param>
    private void FromXml_Pic(string picName)
    {
        // Empty names are skipped, and a picture named in the XML but missing from the package is
        // not copied and raises no error.
        if (string.IsNullOrEmpty(picName) )
        {
            return;
        }
        if (Path.DirectorySeparatorChar.ToString() != "/")
        {
            // Paths in the XML use '/'. Where the local separator differs they are converted, for
            // example "/img/bg.png" becomes "\img\bg.png", before being appended to the package
            // folder and to the ESBI folder under the application path.
            picName = picName.Replace('/', Path.DirectorySeparatorChar);
        }
        var esPath = Pubfunc.FileSpec(Pubfunc.GetESAppPath(), "ESBI");
        var sourcePath = m_sPath + picName;
        var desPath = esPath + picName;
        var pureName = "";
        Pubfunc.GetPureFileName(desPath, ref pureName);
        // The folder derived from the destination by GetPureFileName is created first, and the
        // copy overwrites any existing file of the same name.
        if (!Directory.Exists(pureName))
        {
            Directory.CreateDirectory(pureName);
        }
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, desPath, true);
        }
    }
    /// <summary>
    /// Reads one component, writes it, reads back its new CId, then imports its child rows, which
    /// all need that CId. References to BI tables and fields are remapped at once through their _0
    /// attributes, because all BI tables were imported before any board. References to other
    /// components, such as ParentCId and jump or linkage targets, are stored as read and remapped
    /// later by UpdateComponentNewId.
    /// </summary>
    private void FromXml_Component(XmlElement node, ref ESBIDashBoard x)
    {
        var component = new ESBIComponent();
        component.BGColor = Pubfunc.getNodeAttr(node, "BGColor", "");
        component.ChartColor = Pubfunc.getNodeAttr(node, "ChartColor", "");
        component.ChartFontColor = Pubfunc.getNodeAttr(node, "ChartFontColor", "");
        component.ChartSize = Pubfunc.getNodeAttr(node, "ChartSize", "");
        component.ChartStyle = Pubfunc.getNodeAttr(node, "ChartStyle", 0);
        component.ChartType = Pubfunc.getNodeAttr(node, "ChartType", 0);
        component.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
        component.DTFullData = Pubfunc.getNodeAttr(node, "DTFullData", 0) == 1;
        component.FillterMultiSelect = Pubfunc.getNodeAttr(node, "FillterMultiSelect", 0) == 1;
        component.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond", "");
        // Comma lists of field ids are remapped item by item, and items with no match are dropped;
        // see GetNewTableFieldIds.
        component.FilterTableFldIds = this.GetNewTableFieldIds(Pubfunc.getNodeAttr(node, "FilterTableFldIds", ""));
        component.FilterTableFldIds_0 = Pubfunc.getNodeAttr(node, "FilterTableFldIds_0", "");
        component.FilterOrderByFlds = this.GetNewTableFieldIds(Pubfunc.getNodeAttr(node, "FilterOrderByFlds", ""));
        component.FilterOrderByFlds_0 = Pubfunc.getNodeAttr(node, "FilterOrderByFlds_0", "");
        // The new table id comes from the FilterTableId_0 attribute, not from FilterTableId; an
        // unmatched old id gives 0.
        component.FilterTableId = this.GetNewTableId(Pubfunc.getNodeAttr(node, "FilterTableId_0", 0));
        component.FilterTableId_0 = Pubfunc.getNodeAttr(node, "FilterTableId_0", 0);
        component.FilterType = Pubfunc.getNodeAttr(node, "FilterType", 0);
        component.HintStyle = Pubfunc.getNodeAttr(node, "HintStyle", "");
        component.Interval = Pubfunc.getNodeAttr(node, "Interval", 0);
        component.Margin = Pubfunc.getNodeAttr(node, "Margin", "");
        component.ObjId = x.ObjId;
        component.ParentCId = Pubfunc.getNodeAttr(node, "ParentCId", 0);
        component.ParentCId_0 = Pubfunc.getNodeAttr(node, "ParentCId_0", 0);
        component.ShowTitle = Pubfunc.getNodeAttr(node, "ShowTitle", 0) == 1;
        component.SQLTxt = Pubfunc.getNodeAttr(node, "SQLTxt", "");
        component.StaticButtonClick = Pubfunc.getNodeAttr(node, "StaticButtonClick", 0);
        component.StaticButtonJumpParam = Pubfunc.getNodeAttr(node, "StaticButtonJumpParam", 0) == 1;
        component.StaticButtonJumpUrl = Pubfunc.getNodeAttr(node, "StaticButtonJumpUrl", "");
        component.StaticButtonJumpWin = Pubfunc.getNodeAttr(node, "StaticButtonJumpWin", 0) == 1;
        component.StaticButtonPic = Pubfunc.getNodeAttr(node, "StaticButtonPic", "");
        component.StaticButtonTheme = Pubfunc.getNodeAttr(node, "StaticButtonTheme", 0);
        component.StaticButtonType = Pubfunc.getNodeAttr(node, "StaticButtonType", 0);
        component.StaticPageURL = Pubfunc.getNodeAttr(node, "StaticPageURL", "");
        component.StaticPic = Pubfunc.getNodeAttr(node, "StaticPic", "");
        component.StaticPicJump = Pubfunc.getNodeAttr(node, "StaticPicJump", "");
        component.StaticTxt = Pubfunc.getNodeAttr(node, "StaticTxt", "");
        component.StaticType = Pubfunc.getNodeAttr(node, "StaticType", 0);
        component.Styles = Pubfunc.getNodeAttr(node, "Styles", "");
        component.TableId = this.GetNewTableId(Pubfunc.getNodeAttr(node, "TableId_0", 0));
        component.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);
        component.Title = Pubfunc.getNodeAttr(node, "Title", "");
        component.TitleHtml = Pubfunc.getNodeAttr(node, "TitleHtml", "");
        component.Type = Pubfunc.getNodeAttr(node, "Type", 0);
        component.DefaultVal = Pubfunc.getNodeAttr(node, "DefaultVal", "");

        // Clearing first makes this component the only row queued, in row 0, for the insert.
        var table = this.SubTable("ES_BIComponent");
        table.ClearValuesAndFilter();
        this._SetBO_Component(component);
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
        // The component's id is taken as the highest CId right after its insert; every child
        // import below depends on it.
        component.CId = GetMaxId("ES_BIComponent", "CId");
        this.FromXml_Pic(component.StaticButtonPic);
        this.FromXml_Pic(component.StaticPic);
        // The component joins the board's list, keyed by its new CId, before its children are
        // imported.
        x.ComponentList.Add(component.CId.ToString(),component,component.CId);
        this.FromXml_ComponentJump_(node.SelectNodes("ComponentJumps/ComponentJump"), ref component);
        this.FromXml_Linkage_(node.SelectNodes("Linkages/Linkage"), ref component);
        this.FromXml_AnalyseFilter_((XmlElement)node.SelectSingleNode("AnalyseFilter"),ref component);
        this.FromXml_AnalyseDrill_(node.SelectNodes("AnalyseDrills/AnalyseDrill"), ref component);
        this.FromXml_AnalyseFld_(node.SelectNodes("AnalyseFlds/AnalyseFld"), ref component);
    }

    /// <summary>
    /// Jump rows need no generated id, so all of them go into rows 0 to n-1 and are written by one
    /// Add2DB. Their FilterCId, DesCId and DesBoardId are the raw XML values until
    /// UpdateComponentJump replaces them once every board exists.
    /// </summary>
    private void FromXml_ComponentJump_(XmlNodeList nodeList,ref ESBIComponent c)
    {
        if (nodeList==null || nodeList.Count == 0 )
        {
            return;
        }
        c.JumpList = new ESBIComponentJumps();
        var i = 0;
        ESBIComponentJump componentJump;
        var table = this.SubTable("ES_BIComponentJump");
        table.ClearValuesAndFilter();
        foreach (XmlElement node in nodeList)
        {
            componentJump = new ESBIComponentJump();
            componentJump.CId = c.CId;
            componentJump.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
            componentJump.FilterCId = Pubfunc.getNodeAttr(node, "FilterCId", 0);
            componentJump.FilterCId_0 = Pubfunc.getNodeAttr(node, "FilterCId_0", 0);
            componentJump.DesCId = Pubfunc.getNodeAttr(node, "DesCId", 0);
            componentJump.DesCId_0 = Pubfunc.getNodeAttr(node, "DesCId_0", 0);
            componentJump.DesBoardId = Pubfunc.getNodeAttr(node, "DesBoardId", 0);
            componentJump.DesBoardId_0 = Pubfunc.getNodeAttr(node, "DesBoardId_0", 0);
            this._SetBO_ComponentJump(componentJump,i);
            c.JumpList.Add(componentJump);
            i++;
        }
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
    }

    /// <summary>
    /// Linkages are inserted one at a time because the manual rules of a non-automatic linkage are
    /// inserted right after it, into another sub table. DesCId is stored as read and remapped later
    /// by UpdateLinkage.
    /// </summary>
    private void FromXml_Linkage_(XmlNodeList nodeList, ref ESBIComponent c)
    {
        if (nodeList == null || nodeList.Count==0)
        {
            return;
        }
        c.LinkageList = new ESBILinkages();
        ESBILinkage linkage;
        var table = this.SubTable("ES_BILinkage");
        foreach (XmlElement node in nodeList)
        {
            linkage = new ESBILinkage();
            linkage.CId = c.CId;
            linkage.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
            linkage.DesCId = Pubfunc.getNodeAttr(node, "DesCId", 0);
            linkage.DesCId_0 = Pubfunc.getNodeAttr(node, "DesCId_0", 0);
            linkage.Auto = Pubfunc.getNodeAttr(node, "Auto", 0) == 1;
            table.ClearValuesAndFilter();
            this._SetBO_Linkage(linkage);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            if (!linkage.Auto)
            {
                this.FromXml_LinkAgeManual_(node.SelectNodes("LinkAgeManuals/LinkAgeManual"), ref linkage);
            }
            c.LinkageList.Add(linkage);
        }
    }
    /// <summary>
    /// Each rule is inserted on its own, and its ManualId is read back because its field rows need
    /// it. ActionAFId, DesCId and DesChildCId are stored as read and remapped by
    /// UpdateLinkAgeManual.
    /// </summary>
    private void FromXml_LinkAgeManual_(XmlNodeList nodeList, ref ESBILinkage l)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        l.ManualList = new ESBILinkAgeManuals();
        ESBILinkAgeManual linkAgeManual;
        var table = this.SubTable("ES_BILinkAgeManual");
        foreach (XmlElement node in nodeList)
        {
            linkAgeManual = new ESBILinkAgeManual();
            linkAgeManual.ManualName = Pubfunc.getNodeAttr(node, "ManualName", "");
            linkAgeManual.ActionType = Pubfunc.getNodeAttr(node, "ActionType", 0);
            linkAgeManual.ActionAFId = Pubfunc.getNodeAttr(node, "ActionAFId", 0);
            linkAgeManual.ActionAFId_0 = Pubfunc.getNodeAttr(node, "ActionAFId_0", 0);
            linkAgeManual.DesCId = Pubfunc.getNodeAttr(node, "DesCId", 0);
            linkAgeManual.DesCId_0 = Pubfunc.getNodeAttr(node, "DesCId_0", 0);
            linkAgeManual.DesChildCId = Pubfunc.getNodeAttr(node, "DesChildCId", 0);
            linkAgeManual.DesChildCId_0 = Pubfunc.getNodeAttr(node, "DesChildCId_0", 0);
            linkAgeManual.CId = l.CId;
            linkAgeManual.ManualId_0 = Pubfunc.getNodeAttr(node, "ManualId_0", 0);
            table.ClearValuesAndFilter();
            this._SetBO_LinkAgeManual(linkAgeManual);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            linkAgeManual.ManualId = this.GetMaxId("ES_BILinkAgeManual", "ManualId");
            this.FromXml_LinkAgeManualFld_(node.SelectNodes("LinkAgeManualFlds/LinkAgeManualFld"), ref linkAgeManual);
            l.ManualList.Add(linkAgeManual);
        }
    }
    /// <summary>
    /// TableFldId and DesTableFldId are remapped immediately from their _0 attributes, because
    /// every BI field has been imported by now.
    /// </summary>
    private void FromXml_LinkAgeManualFld_(XmlNodeList nodeList,ref ESBILinkAgeManual m)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        m.FldList = new ESBILinkAgeManualFlds();
        ESBILinkAgeManualFld fld;
        var table = this.SubTable("ES_BILinkAgeManualFld");
        foreach (XmlElement node in nodeList)
        {
            fld = new ESBILinkAgeManualFld();
            fld.ManualId = m.ManualId;
            fld.ManualId_0 = Pubfunc.getNodeAttr(node, "ManualId_0", 0);
            fld.TableFldId = GetNewTableFieldId(Pubfunc.getNodeAttr(node, "TableFldId_0", 0));
            fld.TableFldId_0 = Pubfunc.getNodeAttr(node, "TableFldId_0", 0);
            fld.DesTableFldId = GetNewTableFieldId(Pubfunc.getNodeAttr(node, "DesTableFldId_0", 0));
            fld.DesTableFldId_0 = Pubfunc.getNodeAttr(node, "DesTableFldId_0", 0);
            table.ClearValuesAndFilter();
            this._SetBO_LinkAgeManualFld(fld);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            m.FldList.Add(fld);
        }
    }

    /// <summary>
    /// A component without an AnalyseFilter element gets no filter row and keeps its AnalyseFilter
    /// unchanged.
    /// </summary>
    private void FromXml_AnalyseFilter_(XmlElement node,ref ESBIComponent c)
    {
        if (node==null)
        {
            return;
        }
        ESBIAnalyseFilter analyseFilter;
        var table = this.SubTable("ES_BIAnalyseFilter");
        analyseFilter = new ESBIAnalyseFilter();
        analyseFilter.CId = c.CId;
        analyseFilter.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
        analyseFilter.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond", "");
        analyseFilter.RuleSpec = Pubfunc.getNodeAttr(node, "RuleSpec", "");
        table.ClearValuesAndFilter();
        this._SetBO_AnalyseFilter(analyseFilter);
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
        c.AnalyseFilter = analyseFilter;
    }

    /// <summary>
    /// Field ids are remapped from the plain attributes such as Level1TableFldId, while the _0
    /// attributes are only stored. StdId is looked up by StdName and StdType among the loaded fill
    /// standards and is 0 when none matches. DrillId is read back after each insert because
    /// analysed fields refer to drills.
    /// </summary>
    private void FromXml_AnalyseDrill_(XmlNodeList nodeList, ref ESBIComponent c)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        c.AnalyseDrillList = new ESBIAnalyseDrills();
        ESBIAnalyseDrill analyseDrill;
        var table = this.SubTable("ES_BIAnalyseDrill");
        foreach (XmlElement node in nodeList)
        {
            analyseDrill = new ESBIAnalyseDrill();
            analyseDrill.DrillId_0 = Pubfunc.getNodeAttr(node, "DrillId_0", 0);
            analyseDrill.CId = c.CId;
            analyseDrill.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
            analyseDrill.Name = Pubfunc.getNodeAttr(node, "Name", "");
            analyseDrill.Type = Pubfunc.getNodeAttr(node, "Type", 0);
            analyseDrill.Level1TableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "Level1TableFldId", 0));
            analyseDrill.Level1TableFldId_0 = Pubfunc.getNodeAttr(node, "Level1TableFldId_0", 0);
            analyseDrill.Level2TableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "Level2TableFldId", 0));
            analyseDrill.Level2TableFldId_0 = Pubfunc.getNodeAttr(node, "Level2TableFldId_0", 0);
            analyseDrill.Level3TableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "Level3TableFldId", 0));
            analyseDrill.Level3TableFldId_0 = Pubfunc.getNodeAttr(node, "Level3TableFldId_0", 0);
            analyseDrill.Level4TableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "Level4TableFldId", 0));
            analyseDrill.Level4TableFldId_0 = Pubfunc.getNodeAttr(node, "Level4TableFldId_0", 0);
            analyseDrill.CodeTableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "CodeTableFldId", 0));
            analyseDrill.CodeTableFldId_0 = Pubfunc.getNodeAttr(node, "CodeTableFldId_0", 0);
            analyseDrill.CodeRange = Pubfunc.getNodeAttr(node, "CodeRange", "");
            analyseDrill.CodeShowTableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "CodeShowTableFldId", 0));
            analyseDrill.CodeShowTableFldId_0 = Pubfunc.getNodeAttr(node, "CodeShowTableFldId_0", 0);
            analyseDrill.KeyTableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "KeyTableFldId", 0));
            analyseDrill.KeyTableFldId_0 = Pubfunc.getNodeAttr(node, "KeyTableFldId_0", 0);
            analyseDrill.KeyParentTableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "KeyParentTableFldId", 0));
            analyseDrill.KeyParentTableFldId_0 = Pubfunc.getNodeAttr(node, "KeyParentTableFldId_0", 0);
            analyseDrill.KeyShowTableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "KeyShowTableFldId", 0));
            analyseDrill.KeyShowTableFldId_0 = Pubfunc.getNodeAttr(node, "KeyShowTableFldId_0", 0);
            analyseDrill.Auto = Pubfunc.getNodeAttr(node, "Auto", 0) == 1;
            analyseDrill.StdName = Pubfunc.getNodeAttr(node, "StdName", "");
            analyseDrill.StdType = (CESEnum_StdType)Pubfunc.getNodeAttr(node, "StdType", 0);
            analyseDrill.StdId = this.GetStdId(analyseDrill.StdName, analyseDrill.StdType);
            analyseDrill.StdId_0 = Pubfunc.getNodeAttr(node, "StdId_0", 0);
            table.ClearValuesAndFilter();
            this._SetBO_AnalyseDrill(analyseDrill);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            analyseDrill.DrillId = GetMaxId("ES_BIAnalyseDrill", "DrillId");
            c.AnalyseDrillList.Add(analyseDrill);
        }
    }

    /// <summary>
    /// DrillId is mapped with GetNewDrillId, which searches the components of boards already in
    /// m_oDashBoards and returns 0 when no drill has that old id. TableFldId is mapped from
    /// TableFldId_0.
    /// </summary>
    private void FromXml_AnalyseFld_(XmlNodeList nodeList, ref ESBIComponent c)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        c.AnalyseFldList = new ESBIAnalyseFlds();
        ESBIAnalyseFld analyseDrill;
        var table = this.SubTable("ES_BIAnalyseFld");
        foreach (XmlElement node in nodeList)
        {
            analyseDrill = new ESBIAnalyseFld();
            analyseDrill.AFId_0 = Pubfunc.getNodeAttr(node, "AFId_0", 0);
            analyseDrill.DrillId = this.GetNewDrillId(Pubfunc.getNodeAttr(node, "DrillId_0", 0));
            analyseDrill.DrillId_0 = Pubfunc.getNodeAttr(node, "DrillId_0", 0);
            analyseDrill.TableFldId = this.GetNewTableFieldId(Pubfunc.getNodeAttr(node, "TableFldId_0", 0));
            analyseDrill.TableFldId_0 = Pubfunc.getNodeAttr(node, "TableFldId_0", 0);
            analyseDrill.CId = c.CId;
            analyseDrill.CId_0 = Pubfunc.getNodeAttr(node, "CId_0", 0);
            analyseDrill.OrderType = Pubfunc.getNodeAttr(node, "OrderType", 0);
            analyseDrill.Rename = Pubfunc.getNodeAttr(node, "Rename", "");
            analyseDrill.DateGroupType = Pubfunc.getNodeAttr(node, "DateGroupType", 0);
            analyseDrill.SumMode = Pubfunc.getNodeAttr(node, "SumMode", 0);
            analyseDrill.FastCalMode = Pubfunc.getNodeAttr(node, "FastCalMode", 0);
            analyseDrill.Axis = Pubfunc.getNodeAttr(node, "Axis", 0);
            analyseDrill.FormatType = Pubfunc.getNodeAttr(node, "FormatType", 0);
            analyseDrill.FormatNum = Pubfunc.getNodeAttr(node, "FormatNum", 0);
            analyseDrill.FormatUnit = Pubfunc.getNodeAttr(node, "FormatUnit", "");
            analyseDrill.FormatPrefix = Pubfunc.getNodeAttr(node, "FormatPrefix", "");
            analyseDrill.FormatSuffix = Pubfunc.getNodeAttr(node, "FormatSuffix", "");
            analyseDrill.ThousandSymbol = Pubfunc.getNodeAttr(node, "ThousandSymbol", 0) == 1;
            analyseDrill.OrderNum = Pubfunc.getNodeAttr(node, "OrderNum", 0);
            analyseDrill.Status = Pubfunc.getNodeAttr(node, "Status", 0);
            analyseDrill.Styles = Pubfunc.getNodeAttr(node, "Styles", "");
            table.ClearValuesAndFilter();
            this._SetBO_AnalyseFld(analyseDrill);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            // AFId is read back so that UpdateComponent can rewrite ChartColor entries and
            // UpdateLinkAgeManual can resolve ActionAFId.
            analyseDrill.AFId = GetMaxId("ES_BIAnalyseFld", "AFId");
            c.AnalyseFldList.Add(analyseDrill);
        }
    }

    /// <summary>
    /// Prepares and imports every BI table in the package. It requires BI to be enabled in the home
    /// settings, asks the BI service to sync, loads all existing BI tables into m_oBITables, and
    /// tags those that match package tables with their old ids. It then imports the new BuiltIn 0
    /// tables, handles tables with other BuiltIn values against existing ones, and finally remaps
    /// ids among the new rows. Any failure returns false with the error set.
    /// </summary>
    private bool FromXml_BITable(XmlElement root)
    {
        try
        {
            var m_oRepoHome = new ESHomeRepo();
            m_oRepoHome.Connect(st, "", "");

            var home = m_oRepoHome.GetOne();
            if (!home.UseBI)
            {
                this.SetErr(ResourceExternal.LoadResString("R70501", ""), CESEnum_ErrType.Customed);
                return false;
            }
            
            // The sync request is a POST with an empty body, and the token goes in the query
            // string.
            string url = home.GetBIUrl(this.st.server) + "/api/Prepare/Sync?QZToken=" + st.loginInfo.authToken;
            string msg = "";
            if (!this.Call(url, "",ref msg))
            {
                this.SetErr(msg, CESEnum_ErrType.Customed);
                return false;
            }

            // The reply is JSON with status and msg fields; any status other than 100 stops the
            // import with msg as the error.
            BIMSG bimsg = JsonConvert.DeserializeObject<BIMSG>(msg);
            if (bimsg.status != 100)
            {
                this.SetErr(bimsg.msg, CESEnum_ErrType.Customed);
                return false;
            }

            var table = this.SubTable("ES_BITable");
            table.ClearValuesAndFilter();

            if (!table.GetList(false,"TableId"))
            {
                this.SetErr(table.ErrInfo);
                return false;
            }

            //主体系统已存在的数据表
            this.m_oBITables = this.GetBITables(table.LinkFldValue("TableId", "", ","));
            if (this.m_oBITables==null)
            {
                return false;
            }

            // This has to run before the imports below. It gives matching existing tables and
            // fields their old ids, which GetNewTableId and GetNewTableFieldId then resolve.
            this.RefreshBITableOldId(root);

            var filterTable = new CESType_FilterTable();
            filterTable.simpleInfo = true;
            // All data tables of this database are loaded once, so package fields can be matched
            // by table and field name.
            this.m_oDBTables = this.m_oESDBTableRepo.GetAll(filterTable,true);
           

            //let others to validate case BITable[@BuiltIn=0] because BITable[@BuiltIn=3] can depend on it
            var addedBITableIds = "";
            // Tables are taken both from components and from the shared BITables list. The same
            // addedBITableIds list is used for both, so a table that appears in both places is
            // imported once.
            var tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/Component/BITable[@BuiltIn=0]");
            this.FromXml_BITable_(tablesNodeList, ref addedBITableIds);

            tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/BITables/BITable[@BuiltIn=0]");
            this.FromXml_BITable_(tablesNodeList, ref addedBITableIds);
            
            // Reset because the second pair of passes keeps its own list of handled old ids.
            addedBITableIds = "";
            tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/Component/BITable[@BuiltIn!=0]");
            this.FromXml_BITable_More(tablesNodeList, ref addedBITableIds);

            tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/BITables/BITable[@BuiltIn!=0]");
            this.FromXml_BITable_More(tablesNodeList, ref addedBITableIds);

            // Runs only after every table and its child rows have been inserted, so that each old
            // id can find its new row.
            this.UpdateBITableNewId();

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
        }
        return false;
    }
    
    
    /// <summary>
    /// Imports each BuiltIn 0 table not yet in addedTableId. It creates or updates the table's view
    /// when GenDataView is set, inserts the table row, reads back TableId, registers the table in
    /// m_oBITables, and imports its fields, logics, groups, nodes and relations. Ids inside those
    /// children are stored raw and remapped by UpdateBITableNewId.
    /// </summary>
    private void FromXml_BITable_(XmlNodeList nodeList, ref string addedTableId)
    {
        var table = this.SubTable("ES_BITable");
        ESDBView dbView;
        string crSql;
        int classId = 0;
        ESBITable bitable;
        foreach (XmlElement node in nodeList)
        {
            // TableId_0 is compared as text against the comma list, so "12" is skipped when the
            // list is "5,12".
            if (Pubfunc.f_itemExists(Pubfunc.getNodeAttr(node, "TableId_0", ""), addedTableId, ","))
            {
                continue;
            }
            bitable = new ESBITable();
            bitable.BuiltIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0);
            bitable.DataView = Pubfunc.getNodeAttr(node, "DataView", "");
            bitable.DBType = Pubfunc.getNodeAttr(node, "DBType", 0);
            bitable.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond", "");
            bitable.GenDataView = Pubfunc.getNodeAttr(node, "GenDataView", 0) == 1;
            bitable.RuleSpec = Pubfunc.getNodeAttr(node, "RuleSpec", "");
            bitable.TableName = Pubfunc.getNodeAttr(node, "TableName", "");
            bitable.ClassFullName = Pubfunc.getNodeAttr(node, "ClassFullName", "");
            bitable.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);

            bitable.ObjId = 0;
            bitable.CreateUserId = st.loginInfo.userId;
            bitable.CreateUser = st.loginInfo.userLogin;
            bitable.CreateTime = DateTime.Now;
            bitable.ExistsInDB = false;
            classId = 0;
            if (!string.IsNullOrEmpty(bitable.ClassFullName))
            {
                classId = m_oRtClassRepo.Import_(bitable.ClassFullName);
                bitable.ClassId = classId;
            }

            if (bitable.GenDataView)
            {
                // The view statement is built from the XML's TableName and DataView. If a view of
                // that name already exists, it is updated rather than created.
                crSql = "create view  " + bitable.TableName + " AS " + bitable.DataView;
                dbView = m_oESDBViewRepo.GetOne(bitable.TableName);
                //没找到就创建
                if (dbView == null)
                {
                    dbView = new ESDBView();
                }
                dbView.DefineType =  CESEnum_ViewDefineType.DirectSql;
                dbView.Remark = "勤哲BI生成的静态视图";
                dbView.SelectStmt = bitable.DataView;
                dbView.CreateStmt = crSql;
                dbView.Name = bitable.TableName;
                dbView.ClassId = classId;
                dbView.AuthDesigners = this.st.loginInfo.userId.ToString();
                if (!m_oCESM.SaveView(ref dbView))
                {
                    this.ThrowError(m_oCESM.ErrInfo);
                }
                //解决和原程序生成视图的DtId不一致的情况
                bitable.DtId = dbView.Id;
            }
            else
            {
                //无视图数据生成
                bitable.DtId = 0;
            }

            // Clearing first makes the new table the only row queued for the insert.
            table.ClearValuesAndFilter();
            this._SetBO_BITable(bitable);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            bitable.TableId = GetMaxId("ES_BITable", "TableId");
            // Adding the table to m_oBITables at once makes it visible to GetNewTableId for
            // components read later.
            m_oBITables.Add(bitable.TableId.ToString(),bitable,bitable.TableId);
            Pubfunc.f_appItemToList(bitable.TableId_0.ToString(), ref addedTableId);
            this.FromXml_BITableField_(node.SelectNodes("BITableFields/BITableField"), ref bitable);
            this.FromXml_Logic_(node.SelectNodes("BITableLogics/BITableLogic"), ref bitable);
            this.FromXml_ReGroup_(node.SelectNodes("BITableReGroups/BITableReGroup"), ref bitable);
            this.FromXml_ReNode_(node.SelectNodes("BITableReNodes/BITableReNode"), ref bitable);
            this.FromXml_Relation_(node.SelectNodes("BITableRelations/BITableRelation"), ref bitable);
        }
    }
    /// <summary>
    /// No new table row is inserted for tables with a non-zero BuiltIn; each old id is mapped to an
    /// existing table tagged by RefreshBITableOldId. When one is found, geo matches for each of its
    /// fields and the package's logics for that table are imported. Tables with no match are
    /// skipped.
    /// </summary>
    private void FromXml_BITable_More(XmlNodeList nodeList, ref string addedTableId)
    {
        var table = this.SubTable("ES_BITable");
        int newTableId, oldTableId;
        ESBITable biTable;
        ESBITableField tableField;
        foreach (XmlElement node in nodeList)
        {
            //防止一个看板内部有多个相同的表
            if (Pubfunc.f_itemExists(Pubfunc.getNodeAttr(node, "TableId_0", ""), addedTableId, ","))
            {
                continue;
            }
            oldTableId = Pubfunc.getNodeAttr(node, "TableId_0", 0);
            Pubfunc.f_appItemToList(oldTableId.ToString(), ref addedTableId);
            newTableId = this.GetNewTableId(oldTableId);
            biTable = this.m_oBITables.ContainsId(newTableId) ? this.m_oBITables.ItemById(newTableId) : null;
            //如果存在表则更新地字段Id与表信息
            if (biTable != null)
            {
                Pubfunc.f_appItemToList(biTable.TableId_0.ToString(), ref addedTableId);
               
                for (int i = 0; i < biTable.FieldList.Count; i++)
                {
                    tableField = biTable.FieldList.Item(i);
                    // Selects the XML geo nodes whose TableFldId_0 equals this field's old id, for
                    // example BITableGeoMatch[@TableFldId_0=57], and stores them under the field's
                    // current id.
                    this.FromXml_BITableGeoMatch_(node.SelectNodes("BITableFields/BITableField/BITableGeoMatchs/BITableGeoMatch[@TableFldId_0="+ tableField.TableFldId_0 + "]"), tableField.TableFldId);
                }
                // FromXml_Logic_ replaces the table's LogicsList with the logics imported here,
                // and UpdateLogic then remaps them with the rest.
                this.FromXml_Logic_(node.SelectNodes("BITableLogics/BITableLogic"), ref biTable);
            }
        }
    }
    /// <summary>
    /// A field tied to a database field (FldId not 0) is imported only if m_oDBTables has a field
    /// with the same table and field names, and its FldId becomes that field's id in this database.
    /// Calculated fields with FldId 0 are kept without that check. A skipped field gets no new id,
    /// so later lookups of its old id give 0. The table's FieldList is replaced by the imported
    /// fields.
    /// </summary>
    private void FromXml_BITableField_(XmlNodeList nodeList, ref ESBITable tab)
    {
        int fldId;
        string dtName, fldName;
        ESDBField dbField;
        ESBITableFields fields = new ESBITableFields();
        ESBITableField field;
        var table = this.SubTable("ES_BITableField");
        foreach (XmlElement node in nodeList)
        {
            dtName = Pubfunc.getNodeAttr(node, "DtName", "");
            fldName = Pubfunc.getNodeAttr(node, "FldName", "");
            fldId = Pubfunc.getNodeAttr(node, "FldId", 0);
            
            if (fldId != 0)
            {
                dbField = this.m_oDBTables.FindFld(dtName, fldName);
                //在主体系统不存在字段匹配
                if (dbField == null)
                {
                    continue;
                }
                fldId = dbField.Id;
            }
            field = new ESBITableField();
            field.CalFormula = Pubfunc.getNodeAttr(node, "CalFormula", "");
            field.FldId = fldId;
            field.FldId_0 = Pubfunc.getNodeAttr(node, "FldId_0", 0);
            field.GeoType = Pubfunc.getNodeAttr(node, "GeoType", 0);
            field.OrderNum= Pubfunc.getNodeAttr(node, "OrderNum", 0);
            field.Rename = Pubfunc.getNodeAttr(node, "Rename", "");
            field.SrcReNodeId = Pubfunc.getNodeAttr(node, "SrcReNodeId", 0);
            field.SrcReNodeId_0 = Pubfunc.getNodeAttr(node, "SrcReNodeId_0", 0);
            field.SrcTableFldId = Pubfunc.getNodeAttr(node, "SrcTableFldId", 0);
            field.SrcTableFldId_0 = Pubfunc.getNodeAttr(node, "SrcTableFldId_0", 0);
            field.SumMode = Pubfunc.getNodeAttr(node, "SumMode", 0);
            field.TableFldId_0 = Pubfunc.getNodeAttr(node, "TableFldId_0", 0);
            field.TableId = tab.TableId;
            field.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);
            field.DtName = dtName;
            field.FldName = fldName;


            table.ClearValuesAndFilter();
            this._SetBO_BITableField(field);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            // The new field id is read back at once, because geo matches and every later field
            // lookup need it.
            field.TableFldId = GetMaxId("ES_BITableField", "TableFldId");
            fields.Add(dtName+"." +fldName, field,field.TableFldId);

            this.FromXml_BITableGeoMatch_(node.SelectNodes("BITableGeoMatchs/BITableGeoMatch"),field.TableFldId);
        }
        tab.FieldList = fields;
    }

    /// <summary>
    /// Inserts geo rows one at a time under the field's new id, since each row is checked for
    /// uniqueness before it is written.
    /// </summary>
    private void FromXml_BITableGeoMatch_(XmlNodeList nodeList, int biTableFieldId )
    {
        if (nodeList==null || nodeList.Count==0)
        {
            return;
        }
        ESBITableGeoMatch geo;
        var table = this.SubTable("ES_BITableGeoMatch");
        foreach (XmlElement node in nodeList)
        {
            geo = new ESBITableGeoMatch();
            geo.TableFldId = biTableFieldId;
            geo.TableFldId_0 = Pubfunc.getNodeAttr(node, "TableFldId_0", 0);
            geo.UserGeoName = Pubfunc.getNodeAttr(node, "UserGeoName", "");
            geo.GeoId = Pubfunc.getNodeAttr(node, "GeoId", 0);
            table.ClearValuesAndFilter();
            this._SetBO_BITableGeoMatch(geo);
            //存在
            if (table.CheckUnique() == false)
            {
                continue;
            }
            if (!table.Add2DB(-1, "", false, -1, false, true))
            {

                this.ThrowError(table.ErrInfo);
            }
        }
    }

    /// <summary>
    /// Inserts logics one at a time so each LogicId can be read back for its field pairs.
    /// SrcTableId and DesTableId are stored as read and remapped later by UpdateLogic.
    /// </summary>
    private void FromXml_Logic_(XmlNodeList nodeList, ref ESBITable tab)
    {
        if (nodeList==null || nodeList.Count==0)
        {
            return;
        }
        ESBITableLogics logics = new ESBITableLogics();
        ESBITableLogic logic;
        var table = this.SubTable("ES_BITableLogic");
        foreach (XmlElement node in nodeList)
        {
            logic = new ESBITableLogic();
            logic.DesTableId = Pubfunc.getNodeAttr(node, "DesTableId", 0);
            logic.DesTableId_0 = Pubfunc.getNodeAttr(node, "DesTableId_0", 0);
            logic.LogicId_0 = Pubfunc.getNodeAttr(node, "LogicId_0", 0);
            logic.SrcTableId = Pubfunc.getNodeAttr(node, "SrcTableId", 0);
            logic.SrcTableId_0 = Pubfunc.getNodeAttr(node, "SrcTableId_0", 0);
            logic.TableId = tab.TableId;
            logic.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);
            
            table.ClearValuesAndFilter();
            this._SetBO_Logic(logic);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            logic.LogicId = GetMaxId("ES_BITableLogic", "LogicId");
            this.FromXml_LogicFld_(node.SelectNodes("BITableLogicFlds/BITableLogicFld"),ref logic);
            logics.Add(logic.LogicId.ToString(),logic,logic.LogicId);
        }
        tab.LogicsList = logics;
    }
    /// <summary>
    /// Logic field pairs need no generated id, so all of them go into rows 0 to n-1 and are written
    /// by one Add2DB under the logic's new id.
    /// </summary>
    private void FromXml_LogicFld_(XmlNodeList nodeList,ref ESBITableLogic logic)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        var i = 0;
        ESBITableLogicFlds fields = new ESBITableLogicFlds();
        ESBITableLogicFld field;
        var table = this.SubTable("ES_BITableLogicFld");
        table.ClearValuesAndFilter();
        foreach (XmlElement node in nodeList)
        {
            field = new ESBITableLogicFld();
            field.LogicId = logic.LogicId;
            field.LogicId_0 = Pubfunc.getNodeAttr(node, "LogicId_0", 0);
            field.SrcTableFldId = Pubfunc.getNodeAttr(node, "SrcTableFldId", 0);
            field.SrcTableFldId_0 = Pubfunc.getNodeAttr(node, "SrcTableFldId_0", 0);
            field.DesTableFldId = Pubfunc.getNodeAttr(node, "DesTableFldId", 0);
            field.DesTableFldId_0 = Pubfunc.getNodeAttr(node, "DesTableFldId_0", 0);
            this._SetBO_LogicFld(field,i);
            fields.Add(field);
            i++;
        }

        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
        logic.FldList = fields;
    }

    /// <summary>
    /// Inserts groups one at a time and reads back each GroupId, which GetNewTableGroupId later
    /// uses to map old group ids.
    /// </summary>
    private void FromXml_ReGroup_(XmlNodeList nodeList, ref ESBITable tab)
    {
        if (nodeList==null || nodeList.Count==0)
        {
            return;
        }
        ESBITableReGroups reGroups = new ESBITableReGroups();
        ESBITableReGroup reGroup;
        var table = this.SubTable("ES_BITableReGroup");
        foreach (XmlElement node in nodeList)
        {
            reGroup = new ESBITableReGroup();
            reGroup.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond", "");
            reGroup.GroupId_0 = Pubfunc.getNodeAttr(node, "GroupId_0", 0);
            reGroup.Margin = Pubfunc.getNodeAttr(node, "Margin", "");
            reGroup.RuleSpec = Pubfunc.getNodeAttr(node, "RuleSpec", "");
            reGroup.TableId = tab.TableId;
            reGroup.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);

            table.ClearValuesAndFilter();
            this._SetBO_ReGroup(reGroup);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            reGroup.GroupId = GetMaxId("ES_BITableReGroup", "GroupId");
            reGroups.Add(reGroup.GroupId.ToString(), reGroup, reGroup.GroupId);
        }
        tab.ReGroupsList = reGroups;
    }
    /// <summary>
    /// Inserts nodes one at a time and reads back each NodeId. GroupId and NodeTableId are stored
    /// as read and remapped by UpdateReNode from GroupId_0 and NodeTableId_0.
    /// </summary>
    private void FromXml_ReNode_(XmlNodeList nodeList, ref ESBITable tab)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        ESBITableReNodes reNodes = new ESBITableReNodes();
        ESBITableReNode reNode;
        var table = this.SubTable("ES_BITableReNode");
        foreach (XmlElement node in nodeList)
        {
            reNode = new ESBITableReNode();
            reNode.NodeId_0 = Pubfunc.getNodeAttr(node, "NodeId_0", 0);
            reNode.GroupId = Pubfunc.getNodeAttr(node, "GroupId", 0);
            reNode.GroupId_0 = Pubfunc.getNodeAttr(node, "GroupId_0", 0);
            reNode.TableId = tab.TableId;
            reNode.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);
            reNode.NodeTableId = Pubfunc.getNodeAttr(node, "NodeTableId", 0);
            reNode.NodeTableId_0 = Pubfunc.getNodeAttr(node, "NodeTableId_0", 0);
            reNode.Margin = Pubfunc.getNodeAttr(node, "Margin", "");

            table.ClearValuesAndFilter();
            this._SetBO_ReNode(reNode);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            reNode.NodeId = GetMaxId("ES_BITableReNode", "NodeId");
            reNodes.Add(reNode.NodeId.ToString(), reNode, reNode.NodeId);
        }
        tab.ReNodesList = reNodes;
    }
    /// <summary>
    /// Inserts relations one at a time so each ReId can be read back for its field pairs. All group
    /// and node ids are stored as read and remapped by UpdateRelation.
    /// </summary>
    private void FromXml_Relation_(XmlNodeList nodeList, ref ESBITable tab)
    {
        if (nodeList==null || nodeList.Count==0)
        {
            return;
        }
        ESBITableRelations relations = new ESBITableRelations();
        ESBITableRelation relation;
        var table = this.SubTable("ES_BITableRelation");
        foreach (XmlElement node in nodeList)
        {
            relation = new ESBITableRelation();
            relation.LGroupId = Pubfunc.getNodeAttr(node, "LGroupId", 0);
            relation.LGroupId_0 = Pubfunc.getNodeAttr(node, "LGroupId_0", 0);
            relation.LNodeId = Pubfunc.getNodeAttr(node, "LNodeId", 0);
            relation.LNodeId_0 = Pubfunc.getNodeAttr(node, "LNodeId_0", 0);
            relation.ReId_0 = Pubfunc.getNodeAttr(node, "ReId_0", 0);
            relation.ReType = Pubfunc.getNodeAttr(node, "ReType", 0);
            relation.RGroupId = Pubfunc.getNodeAttr(node, "RGroupId", 0);
            relation.RGroupId_0 = Pubfunc.getNodeAttr(node, "RGroupId_0", 0);
            relation.RNodeId = Pubfunc.getNodeAttr(node, "RNodeId", 0);
            relation.RNodeId_0 = Pubfunc.getNodeAttr(node, "RNodeId_0", 0);
            relation.TableId = tab.TableId;
            relation.TableId_0 = Pubfunc.getNodeAttr(node, "TableId_0", 0);

            table.ClearValuesAndFilter();
            this._SetBO_Relation(relation);
            if (!table.Add2DB(-1, "", true, -1, false, true))
            {
                this.ThrowError(table.ErrInfo);
            }
            relation.ReId = GetMaxId("ES_BITableRelation", "ReId");
            this.FromXml_ReFld_(node.SelectNodes("BITableReFlds/BITableReFld"), ref relation);
            relations.Add(relation.ReId.ToString(), relation, relation.ReId);
        }
        tab.RelationsList = relations;
    }
    /// <summary>
    /// Relation field pairs need no generated id and are written in one batch under the relation's
    /// new id. Both field ids are remapped later by UpdateReFld.
    /// </summary>
    private void FromXml_ReFld_(XmlNodeList nodeList, ref ESBITableRelation re)
    {
        if (nodeList == null || nodeList.Count == 0)
        {
            return;
        }
        var i = 0;
        ESBITableReFlds fields = new ESBITableReFlds();
        ESBITableReFld field;
        var table = this.SubTable("ES_BITableReFld");
        table.ClearValuesAndFilter();
        foreach (XmlElement node in nodeList)
        {
            field = new ESBITableReFld();
            field.ReId = re.ReId;
            field.ReId_0 = Pubfunc.getNodeAttr(node, "ReId_0", 0);
            field.LTableFldId = Pubfunc.getNodeAttr(node, "LTableFldId", 0);
            field.LTableFldId_0 = Pubfunc.getNodeAttr(node, "LTableFldId_0", 0);
            field.RTableFldId = Pubfunc.getNodeAttr(node, "RTableFldId", 0);
            field.RTableFldId_0 = Pubfunc.getNodeAttr(node, "RTableFldId_0", 0);
            this._SetBO_ReFld(field,i);
            fields.Add(field);
            i++;
        }
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(table.ErrInfo);
        }
        re.ReFldList = fields;
    }
    #endregion
    #region UpdateNewId
    /// <summary>
    /// Each step gathers the rows it changes into its sub table, starting at row 0. It then writes
    /// them with one Update2DB that sets only the listed columns on rows found by the key columns,
    /// and it skips the database call when nothing changed.
    /// </summary>
    private void UpdateBITableNewId()
    {
        this.UpdateBITableField();
        this.UpdateLogic();
        this.UpdateLogicFld();
        this.UpdateReNode();
        this.UpdateRelation();
        this.UpdateReFld();
    }
    /// <summary>
    /// Only fields of BuiltIn 0 tables that refer to another field or node are rewritten. For
    /// example, a field with SrcTableFldId_0 44 whose source was imported as field 310 gets
    /// SrcTableFldId 310. The row counter i runs across all tables.
    /// </summary>
    private void UpdateBITableField()
    {
        var table = this.SubTable("ES_BITableField");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableField field;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.BuiltIn != 0)
            {
                continue;
            }
            for (int m = 0; m < tab.FieldList.Count; m++)
            {
                field = tab.FieldList.Item(m);
                if(field.SrcReNodeId_0 == 0 && field.SrcTableFldId_0 == 0)
                {
                    continue;
                }
                field.SrcReNodeId = GetNewTableNodeId(field.SrcReNodeId_0);
                field.SrcTableFldId = GetNewTableFieldId(field.SrcTableFldId_0);
                this._SetBO_BITableField(field,i);
                i++;
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "TableFldId", "SrcTableFldId,SrcReNodeId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// Covers every table that has logics, including existing tables whose logics were added by
    /// FromXml_BITable_More. Logics whose two _0 table ids are both 0 keep their stored values.
    /// </summary>
    private void UpdateLogic()
    {
        var table = this.SubTable("ES_BITableLogic");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableLogic l;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.LogicsList == null)
            {
                continue;
            }
            for (int m = 0; m < tab.LogicsList.Count; m++)
            {
                l = tab.LogicsList.Item(m);
                if (l.SrcTableId_0 == 0 && l.DesTableId_0 == 0)
                {
                    continue;
                }
                l.SrcTableId = GetNewTableId(l.SrcTableId_0);
                l.DesTableId = GetNewTableId(l.DesTableId_0);
                this._SetBO_Logic(l, i);
                i++;
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "LogicId", "SrcTableId,DesTableId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// There is no skip test here: every field pair of every listed logic is remapped and queued,
    /// then found by LogicId,SrcTableFldId.
    /// </summary>
    private void UpdateLogicFld()
    {
        var table = this.SubTable("ES_BITableLogicFld");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableLogicFld f;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.LogicsList==null)
            {
                continue;
            }
            foreach (ESBITableLogic l in tab.LogicsList)
            {
                if (l.FldList==null)
                {
                    continue;
                }
                for (int m = 0; m < l.FldList.Count; m++)
                {
                    f = l.FldList.Item(m);
                    f.SrcTableFldId = GetNewTableFieldId(f.SrcTableFldId_0);
                    f.DesTableFldId = GetNewTableFieldId(f.DesTableFldId_0);
                    this._SetBO_LogicFld(f, i);
                    i++;
                }
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "LogicId,SrcTableFldId", "SrcTableFldId,DesTableFldId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    
    /// <summary>
    /// Only tables created by this import, with BuiltIn 0 and not ExistsInDB, have their nodes
    /// remapped.
    /// </summary>
    private void UpdateReNode()
    {
        var table = this.SubTable("ES_BITableReNode");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableReNode r;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.BuiltIn != 0)
            {
                continue;
            }

            //存在的不更新
            if (tab.ExistsInDB)
            {
                continue;
            }
            if (tab.ReNodesList == null)
            {
                continue;
            }
            for (int m = 0; m < tab.ReNodesList.Count; m++)
            {
                r = tab.ReNodesList.Item(m);
                r.GroupId = GetNewTableGroupId(r.GroupId_0);
                r.NodeTableId = GetNewTableId(r.NodeTableId_0);
                this._SetBO_ReNode(r,i);
                i++;
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "NodeId", "GroupId,NodeTableId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// Only relations of tables created by this import are touched; all four group and node ids are
    /// remapped together, and any without a match become 0.
    /// </summary>
    private void UpdateRelation()
    {
        var table = this.SubTable("ES_BITableRelation");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableRelation r;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.BuiltIn != 0)
            {
                continue;
            }

            //存在的不更新
            if (tab.ExistsInDB)
            {
                continue;
            }
            if (tab.RelationsList == null)
            {
                continue;
            }
            for (int m = 0; m < tab.RelationsList.Count; m++)
            {
                r = tab.RelationsList.Item(m);
                r.LGroupId = GetNewTableGroupId(r.LGroupId_0);
                r.LNodeId = GetNewTableNodeId(r.LNodeId_0);
                r.RGroupId = GetNewTableGroupId(r.RGroupId_0);
                r.RNodeId = GetNewTableNodeId(r.RNodeId_0);
                this._SetBO_Relation(r,i);
                i++;
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "ReId", "LGroupId,LNodeId,RGroupId,RNodeId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// Only relation field pairs of tables created by this import are remapped, and they are found
    /// by ReId,LTableFldId.
    /// </summary>
    private void UpdateReFld()
    {
        var table = this.SubTable("ES_BITableReFld");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBITableReFld f;
        foreach (ESBITable tab in this.m_oBITables)
        {
            if (tab.BuiltIn != 0)
            {
                continue;
            }

            //存在的不更新
            if (tab.ExistsInDB)
            {
                continue;
            }
            if (tab.RelationsList==null)
            {
                continue;
            }
            foreach (ESBITableRelation re in tab.RelationsList)
            {
                if (re.ReFldList == null)
                {
                    continue;
                }
                for (int m = 0; m < re.ReFldList.Count; m++)
                {
                    f = re.ReFldList.Item(m);
                    f.LTableFldId = GetNewTableFieldId(f.LTableFldId_0);
                    f.RTableFldId = GetNewTableFieldId(f.RTableFldId_0);
                    this._SetBO_ReFld(f,i);
                    i++;
                }
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "ReId,LTableFldId", "LTableFldId,RTableFldId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// The component-level counterpart of UpdateBITableNewId. It runs once after all boards are
    /// created, so references between boards resolve.
    /// </summary>
    private void UpdateComponentNewId()
    {
        this.UpdateComponentJump();
        this.UpdateComponent();
        this.UpdateLinkage();
        this.UpdateLinkAgeManual();
    }
    /// <summary>
    /// A jump is rewritten when any of its old ids is set. A DesCId_0 of -1 leaves DesCId as read
    /// from the XML, while FilterCId and DesBoardId are still remapped. An old id with no match
    /// becomes 0.
    /// </summary>
    private void UpdateComponentJump()
    {
        var table = this.SubTable("ES_BIComponentJump");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBIComponentJump j;
        foreach (ESBIDashBoard dash in this.m_oDashBoards)
        {
            if (dash.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in dash.ComponentList)
            {
                if (com.JumpList == null)
                {
                    continue;
                }
                for (int m = 0; m < com.JumpList.Count; m++)
                {
                    j = com.JumpList.Item(m);
                    if (j.FilterCId_0 != 0 || j.DesCId_0 != -1 || j.DesBoardId_0 != 0)
                    {
                        j.FilterCId = GetNewCId(j.FilterCId_0);
                        if (j.DesCId_0 != -1)
                        {
                            j.DesCId = GetNewCId(j.DesCId_0);
                        }
                        j.DesBoardId = GetNewDesBoardId(j.DesBoardId_0);
                        this._SetBO_ComponentJump(j, i);
                        i++;
                    }
                }
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "CId,FilterCId", "FilterCId,DesCId,DesBoardId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// Remaps ParentCId and the AFId entries inside ChartColor. For example, a color entry with
    /// AFId 12, on a component whose analysed field was imported with AFId_0 12 and new AFId 340,
    /// becomes 340. Entries with no match keep their value. A component is queued whenever it has a
    /// parent or has both ChartColor and analysed fields.
    /// </summary>
    private void UpdateComponent()
    {
        var table = this.SubTable("ES_BIComponent");
        table.ClearValuesAndFilter();
        ESBIChartColors chartColors;
        ESBIChartColor chartColor;
        bool hasUpdate;
        var i = 0;
        foreach (ESBIDashBoard dash in this.m_oDashBoards)
        {
            if (dash.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in dash.ComponentList)
            {
                hasUpdate = false;
                if (com.ParentCId_0 != 0)
                {
                    com.ParentCId = GetNewCId(com.ParentCId_0);
                    hasUpdate = true;
                }
                if (!string.IsNullOrEmpty(com.ChartColor) && com.AnalyseFldList != null)
                {
                    // ChartColor is parsed as a JSON list of ESBIChartColor and written back with
                    // SerializeObject after the AFIds are replaced.
                    chartColors = JsonConvert.DeserializeObject<ESBIChartColors>(com.ChartColor);
                    for (int m = 0; m < chartColors.Count; m++)
                    {
                        chartColor = chartColors.Item(m);
                        foreach (ESBIAnalyseFld fld in com.AnalyseFldList)
                        {
                            if (fld.AFId_0 == chartColor.AFId)
                            {
                                chartColor.AFId = fld.AFId;
                                break;
                            }
                        }
                    }
                    com.ChartColor = JsonConvert.SerializeObject(chartColors);
                    hasUpdate = true;
                }
                if (hasUpdate)
                {
                    this._SetBO_Component(com, i);
                    i++;
                }
            }
        }
        if (i==0)
        {
            return;
        }
        if (!table.Update2DB(-1, "CId", "ParentCId,ChartColor"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// Only linkages with a non-zero DesCId_0 are rewritten, and rows are found by CId,DesCId.
    /// </summary>
    private void UpdateLinkage()
    {
        var table = this.SubTable("ES_BILinkage");
        table.ClearValuesAndFilter();
        var i = 0;
        ESBILinkage l;
        foreach (ESBIDashBoard dash in this.m_oDashBoards)
        {
            if (dash.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in dash.ComponentList)
            {
                if (com.LinkageList == null)
                {
                    continue;
                }
                for (int m = 0; m < com.LinkageList.Count; m++)
                {
                    l = com.LinkageList.Item(m);
                    if (l.DesCId_0 != 0)
                    {
                        l.DesCId = GetNewCId(l.DesCId_0);
                        this._SetBO_Linkage(l, i);
                        i++;
                    }
                }
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "CId,DesCId", "DesCId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    /// <summary>
    /// A rule is skipped only when all three old ids are 0; otherwise all three are remapped, and
    /// any without a match becomes 0.
    /// </summary>
    private void UpdateLinkAgeManual()
    {
        var table = this.SubTable("ES_BILinkAgeManual");
        table.ClearValuesAndFilter();
        var i = 0;
        foreach (ESBIDashBoard dash in this.m_oDashBoards)
        {
            if (dash.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in dash.ComponentList)
            {
                if (com.LinkageList == null)
                {
                    continue;
                }
                foreach (ESBILinkage l in com.LinkageList)
                {
                    if (l.ManualList==null)
                    {
                        continue;
                    }
                    foreach (ESBILinkAgeManual m in l.ManualList)
                    {
                        if (m.ActionAFId_0 == 0 && m.DesCId_0 == 0 && m.DesChildCId_0 == 0)
                        {
                            continue;
                        }
                        m.ActionAFId = this.GetNewActionAFId(m.ActionAFId_0);
                        m.DesCId = this.GetNewCId(m.DesCId_0);
                        m.DesChildCId = this.GetNewCId(m.DesChildCId_0);
                        this._SetBO_LinkAgeManual(m, i);
                        i++;
                    }
                }
            }
        }
        if (i == 0)
        {
            return;
        }
        if (!table.Update2DB(-1, "ManualId", "ActionAFId,DesCId,DesChildCId"))
        {
            this.ThrowError(table.ErrInfo);
        }
    }
    #endregion
    /// <summary>
    /// Links package tables with a non-zero BuiltIn to existing tables in m_oBITables by giving
    /// those tables and their fields the old ids from the XML. Component tables are handled first,
    /// then the shared list, with one shared list of handled ids.
    /// </summary>
    private void RefreshBITableOldId(XmlElement root)
    {
        string dealTableId = "";
        var tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/Component/BITable[@BuiltIn!=0]");
        this.RefreshBITableOldId_(tablesNodeList, ref dealTableId);
        tablesNodeList = root.SelectNodes("Tmp/TmpProp/Components/BITables/BITable[@BuiltIn!=0]");
        this.RefreshBITableOldId_(tablesNodeList, ref dealTableId);
    }
    /// <summary>
    /// Tables match on BuiltIn and TableName. Each field node matches existing fields by Rename
    /// when its FldId is 0, and by DtName and FldName otherwise, and every match gets the node's
    /// TableFldId_0. dealTableId ensures each old table id is handled once.
    /// </summary>
    private void RefreshBITableOldId_(XmlNodeList nodeList, ref string dealTableId)
    {
        string tableName, dtName, fldName, rename;
        int builtIn, tableId, tableFldId,fldId;
        
        foreach (XmlElement node in nodeList)
        {
            tableId = Pubfunc.getNodeAttr(node, "TableId_0", 0);
            if (Pubfunc.f_itemExists(tableId.ToString(), dealTableId, ","))
            {
                continue;
            }
            tableName = Pubfunc.getNodeAttr(node, "TableName", "");
            builtIn = Pubfunc.getNodeAttr(node, "BuiltIn", 0);
            foreach (ESBITable table in this.m_oBITables)
            {
                if (table.BuiltIn != builtIn || table.TableName != tableName)
                {
                    continue;
                }
                table.TableId_0 = tableId;
                foreach (XmlElement fieldNode in node.SelectNodes("BITableFields/BITableField"))
                {
                    dtName = Pubfunc.getNodeAttr(fieldNode, "DtName", "");
                    fldName = Pubfunc.getNodeAttr(fieldNode, "FldName", "");
                    rename = Pubfunc.getNodeAttr(fieldNode, "Rename", "");
                    tableFldId = Pubfunc.getNodeAttr(fieldNode, "TableFldId_0", 0);
                    fldId = Pubfunc.getNodeAttr(fieldNode, "FldId", 0);
                    foreach (ESBITableField field in table.FieldList)
                    {
                        if (fldId == 0)
                        {
                            if (field.Rename != rename)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (field.DtName != dtName || field.FldName != fldName)
                            {
                                continue;
                            } 
                        }
                        field.TableFldId_0 = tableFldId;
                    }
                }
            }
            Pubfunc.f_appItemToList(tableId.ToString(), ref dealTableId,",");
        }
    }

    /// <summary>
    /// 将老的表ID装换成现在的表ID
    /// </summary>
    /// <param name="oldId"></param>
    /// <returns></returns>
    private  int GetNewTableId(int oldId)
    {
        // Linear search of m_oBITables by TableId_0, where the first match wins. An input of 0, a
        // missing collection or no match all return 0.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oBITables == null)
        {
            return 0;
        }
        foreach (ESBITable x in this.m_oBITables)
        {
            if (x.TableId_0 == oldId)
            {
                return x.TableId;
            }
        }
        return 0;
    }
    /// <summary>
    /// 将老的字段ID转换为现有的
    /// </summary>
    /// <param name="oldFId"></param>
    /// <returns></returns>
    private int GetNewTableFieldId(int oldFId)
    {
        // The null check comes before the sign check, so with no tables loaded even -1 gives 0.
        // Otherwise zero and negative ids come back unchanged, so -1 stays -1. Positive ids are
        // looked up across the fields of all tables by TableFldId_0 and give 0 when not found.
        if (this.m_oBITables == null)
        {
            return 0;
        }
        if (oldFId <= 0)
        {
            return oldFId;
        }

        foreach (ESBITable x in this.m_oBITables)
        {
            if (x.FieldList == null)
            {
                continue;
            }
            foreach (ESBITableField field in x.FieldList)
            {
                if (field.TableFldId_0 == oldFId)
                {
                    return field.TableFldId;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// 将已老的字段集合装换为现有的字段集合
    /// </summary>
    /// <param name="oldFIds"></param>
    /// <returns></returns>
    private string GetNewTableFieldIds(string oldFIds)
    {
        // Maps a comma list item by item and drops items that map to 0. With 5 mapped to 101, 9
        // unmatched and 13 mapped to 107, "5,9,13" becomes "101,107". Negative items pass through
        // unchanged, and a non-numeric item makes int.Parse throw.
        if (string.IsNullOrEmpty(oldFIds))
        {
            return "";
        }
        int newField;
        string newFields = "";
        var oldFlds = oldFIds.Split(',');
        for (int i = 0; i < oldFlds.Length; i++)
        {
            newField = this.GetNewTableFieldId(int.Parse(oldFlds[i]));
            if (newField != 0)
            {
                Pubfunc.f_appItemToList(newField.ToString(), ref newFields,",");
            }
        }
        return newFields;
    }
    private int GetNewTableGroupId(int oldId)
    {
        // Searches the groups of every table in m_oBITables by GroupId_0. An input of 0 or no
        // match gives 0.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oBITables == null)
        {
            return 0;
        }
        foreach (ESBITable x in this.m_oBITables)
        {
            if (x.ReGroupsList == null)
            {
                continue;
            }
            foreach (ESBITableReGroup r in x.ReGroupsList)
            {
                if (r.GroupId_0 == oldId)
                {
                    return r.GroupId;
                }
            }
        }
        return 0;
    }
    private int GetNewTableNodeId(int oldId)
    {
        // Searches the nodes of every table in m_oBITables by NodeId_0. An input of 0 or no match
        // gives 0.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oBITables == null)
        {
            return 0;
        }
        foreach (ESBITable x in this.m_oBITables)
        {
            if (x.ReNodesList == null)
            {
                continue;
            }
            foreach (ESBITableReNode r in x.ReNodesList)
            {
                if (r.NodeId_0 == oldId)
                {
                    return r.NodeId;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// 需要注意只能synAdd之后才能调用
    /// </summary>
    /// <param name="oldId"></param>
    /// <returns></returns>
    private int GetNewCId(int oldId)
    {
        // Searches the components of every board in m_oDashBoards by CId_0. A component of a board
        // not yet added there cannot be found, and the result is 0.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oDashBoards == null)
        {
            return 0;
        }
        foreach (ESBIDashBoard d in this.m_oDashBoards)
        {
            if (d.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in d.ComponentList)
            {
                if (com.CId_0 == oldId)
                {
                    return com.CId;
                }
            }
        }
        return 0;
    }

    private int GetNewDesBoardId(int oldId)
    {
        // Maps an old board id to the new ObjId through ObjId_0, which FromXml_DashBoard sets
        // after writing each board.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oDashBoards == null)
        {
            return 0;
        }
        foreach (ESBIDashBoard d in this.m_oDashBoards)
        {
            if (d.ObjId_0 == oldId)
            {
                return d.ObjId;
            }
        }
        return 0;
    }

    private int GetNewDrillId(int oldId)
    {
        // Searches the drills of every component in m_oDashBoards by DrillId_0. An input of 0 or
        // no match gives 0.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oDashBoards == null)
        {
            return 0;
        }
        foreach (ESBIDashBoard d in this.m_oDashBoards)
        {
            if (d.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in d.ComponentList)
            {
                if (com.AnalyseDrillList == null)
                {
                    continue;
                }
                foreach (ESBIAnalyseDrill drill in com.AnalyseDrillList)
                {
                    if (drill.DrillId_0 == oldId)
                    {
                        return drill.DrillId;
                    }
                }
            }
        }
        return 0;
    }

    private int GetNewActionAFId(int oldId)
    {
        // Searches the analysed fields of every component in m_oDashBoards by AFId_0; this is how
        // manual rules find the field their action targets.
        if (oldId == 0)
        {
            return 0;
        }
        if (this.m_oDashBoards == null)
        {
            return 0;
        }
        foreach (ESBIDashBoard d in this.m_oDashBoards)
        {
            if (d.ComponentList == null)
            {
                continue;
            }
            foreach (ESBIComponent com in d.ComponentList)
            {
                if (com.AnalyseFldList == null)
                {
                    continue;
                }
                foreach (ESBIAnalyseFld fld in com.AnalyseFldList)
                {
                    if (fld.AFId_0 == oldId)
                    {
                        return fld.AFId;
                    }
                }
            }
        }
        return 0;
    }

    private int GetStdId(string stdName,CESEnum_StdType stdType)
    {
        // Both type and name must match. The first matching fill standard's Id is returned, and 0
        // when none matches or none were loaded.
        if (this.m_oFillStds == null)
        {
            return 0;
        }
        foreach (StdBase fillStd in this.m_oFillStds)
        {
            if (fillStd.StdType == stdType && fillStd.Name == stdName)
            {
                return fillStd.Id;
            }
        }
        return 0;
    }
    #region 私有函数
    /// <summary>
    /// Returns the largest value of fld in the sub table by loading one row ordered by fld
    /// descending, and 0 when the table is empty. Callers use it right after Add2DB as the id of
    /// the row they just added. It clears the sub table first, so rows queued there are dropped.
    /// </summary>
    private int GetMaxId(string table,string fld)
    {
        var dash = this.SubTable(table);
        dash.ClearValuesAndFilter();
        if (!dash.GetList(false, fld, fld + " desc", false, 1))
        {
            this.ThrowError(dash.ErrInfo);
        }
        if (dash.RecordNum==0)
        {
            return 0;
        }
        return dash.GetFldValue<int>(fld, 0);
    }
    /// <summary>
    /// Sends json to url with the given method, POST by default, and returns the response body in
    /// msg. For every method except GET the UTF-8 body is written with its length, which is 0 for
    /// an empty json. Any failure, including an error status that makes GetResponse throw a
    /// WebException, returns false with the exception message in msg.
    /// </summary>
    private bool Call(string url,string json,ref string msg,string type = "post")
    {
        try
        {
            Encoding encoding = Encoding.UTF8;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Accept = "text/html,application/xhtml+xml,*/*";
            request.ContentType = "application/json";
            request.Method = type.ToUpper().ToString();
            byte[] buffer = encoding.GetBytes(json);
           
            if (type.ToUpper() != "GET")
            {
                request.ContentLength = buffer.Length;
                request.GetRequestStream().Write(buffer, 0, buffer.Length);
            }
            using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
            {
                msg = sr.ReadToEnd();
            }
            return true;
        }
        catch (System.Exception ex)
        {
            msg = ex.Message;
            return false;
        }
    }
    #endregion
    #endregion
}
