/*
 * Copies values derived from a cell's content (file facts, coordinates, a downloaded OCR image,
 * barcode parts, ID-card fields) into bound target fields, then triggers the rules those targets
 * fire. It also resolves a field's link option and builds link URLs and parameter sets from the
 * current values of other fields. FldPropBind and UpdateFile take 0-based sheet, row and column
 * and shift them to the 1-based cell grid of m_oXlBookData. GetVal reads values from the same
 * grid, or from the JS book data in WPS mode. SplitBarcodeText and SetIdCardInfo write straight
 * into the local tables keyed by the book's kk. Afterwards they refresh the display, recalculate
 * formulas when needed and apply the hook rules bound to the changed fields.
 */
using GaldeNix;
using CLDBCommon;
using ESCore;
using EsWeb.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace EsWeb.Utility.ESWebCore;

public partial class WebBookRepo:ESBaseObj
{
    /// <summary>
    /// 处理表字段绑定值 并且执行专项规则集
    /// </summary>
    /// <returns></returns>
    internal object FldPropBind(int sh, int r, int c, List<string> rulesOniEsweb2 = null, double latitude = 0, double longitude = 0, bool clearWhenNull = true)
    {
        // 绑定的属性可能属于多张表
        // 属性值可能不为空
        // 属性绑定的类型可能有：文件路径 文件名称 文件后缀 文件大小 文件最后修改时间 文件md5 文件base64编码后的内容
        int sheet = sh;
        int row = r;
        int col = c;

        // The caller passes 0-based indices and the cell grid is 1-based, so all three are shifted
        // by one; the shifted row and column are reused below as the target position for form and
        // column tables.
        sheet +=  1;
        row +=  1;
        col +=  1;

        cell cell1 = Util.GetCell(m_oXlBookData.cells, sheet, row, col);

        // Only cells whose fpb flag is "1" carry property bindings; any other cell ends the call
        // with null and no writes.
        if (cell1.fpb != "1")
        {
            return null;
        }
 

        int fid = int.Parse(cell1.fid);
    
        XlField fld1 = xlTables.GetFld(fid);

        bool vEmpty = string.IsNullOrEmpty(cell1.v);
        // The source file is located from the cell's relative src under the site root; every
        // file-based property below reads this one path.
        string absPath = Util.MapPath("~/" + cell1.src);
        // For a cell with bt "7", its display text is kept as a preferred file name for the name
        // property.
        string FileName = cell1.bt == "7" ? cell1.txt : "";

        //属性值不为空（埋藏文件不为空）
        List<string> bindTargetRules = new List<string>();


        // Each property binding names a target field and the kind of value to derive; targets that
        // cannot be resolved are skipped without error.
        foreach (ESRtFldPropBind propBind in fld1.PropBinds)
        {
            XlField bindTargetFld = xlTables.GetFld(propBind.BindRtfId);
            if (bindTargetFld != null)
            {
                string val = "";

               
                // Form tables grow by rows, so the target shares the source row; column tables
                // grow by columns, so the target shares the source column; otherwise the target's
                // own range start is used.
                int bindSheet = bindTargetFld.sheetId - 1;
                int bindRow = bindTargetFld.Parent.Style == CESEnum_TabStyle.emtsFormTable ? row : bindTargetFld.Rng.r1;
                int bindCol = bindTargetFld.Parent.Style == CESEnum_TabStyle.emtsColTable ? col : bindTargetFld.Rng.c1;
                
                bool renewsJsBook = false;
                var bindCell = Util.GetCell(m_oXlBookData.cells, bindSheet + 1, bindRow, bindCol);



                // A non-empty source value fills the target; an empty one clears it, but only when
                // clearWhenNull is set.
                if (!vEmpty)
                {
                    if (propBind.Type == FldPropType.ETfPath)
                    {
                        val = Path.GetExtension(absPath);
                    }
                    else if (propBind.Type == FldPropType.ETfName)
                    {
                        val = Path.GetFileName(absPath);
                        //快防修改的文件名称未包含原始名称
                        if (!Regex.IsMatch(Path.GetFileNameWithoutExtension(val), @"^(L)?\d+_$"))
                        {
                            // A numeric prefix such as "123_" or "L123_" is stripped unless the
                            // whole base name is only that prefix. Example: "L45_report.pdf"
                            // becomes "report.pdf", while "L45_.pdf" stays unchanged.
                            val = Regex.Replace(val, @"^(L)?\d+_", "");
                        }
                        // The cell's display text wins over the stored file name when it is set
                        // and differs from it; either way the extension is dropped, so
                        // "report.pdf" yields "report".
                        val = string.IsNullOrEmpty(FileName)||FileName== val? Path.GetFileNameWithoutExtension(val):Path.GetFileNameWithoutExtension(FileName);
                    }
                    else if (propBind.Type == FldPropType.ETfSize)
                    {
                        val = new FileInfo(absPath).Length.ToString();
                    }
                    else if (propBind.Type == FldPropType.ETfDate)
                    {
                        val = new FileInfo(absPath).LastWriteTime.ToString();
                    }
                    else if (propBind.Type == FldPropType.ETfMd5)
                    {
                        val = Util.ComputeMd5(absPath, fld1.SpecialBaseType == 71);

                     
                }else if(propBind.Type == FldPropType.ETfContent){
                        val = Pubfunc.File2Base64(absPath);
                      
                }
                    else if (propBind.Type == FldPropType.ETfLat)
                        val = latitude.ToString();
                    else if (propBind.Type == FldPropType.ETfLong)
                    {
                        val = longitude.ToString();

                    } else if(propBind.Type == FldPropType.ETfOcr)
                    {
                        // OCR binds never overwrite a target that already holds a value; the loop
                        // moves on without running the processing or rule queueing below.
                        if (!string.IsNullOrEmpty(bindCell.v))
                        {
                            continue;
                        }
                        try
                        {
                            // The file is fetched from the URL in the source cell into the user's
                            // work directory with a .png extension; a failure is rethrown with the
                            // URL in the message.
                            val = ESHttpHelper.DownloadFile(cell1.v, m_conn.loginInfo.workDir + Path.DirectorySeparatorChar, ".png");
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R84743", "从下载地址 @ 下载文件失败。"), cell1.v) + ex.Message);
                        }
                        
                        // UpdateFile expects 0-based coordinates, so the 1-based target position
                        // is shifted back; this replaces the target's picture record with the
                        // downloaded file.
                        UpdateFile("pic", bindSheet, bindRow - 1, bindCol - 1, Path.GetFileName(val), val, "");

                        val = Path.GetFileName(val);

                    }
                    // Writes the derived value into the target cell; when the call sets
                    // renewsJsBook, the target's field id is queued as "F"+fid to trigger rules
                    // after the loop.
                    ProcOneCell_(ref renewsJsBook,bindCell, val, bindTargetFld, CallOnOpenCase: false, bindSheet, bindRow, bindCol, false, false, "", 0, false, false, false, false, false, false, false);
                    if (renewsJsBook)
                    {
                        bindTargetRules.Add("F" + bindCell.fid);
                    }
                }
                else if (clearWhenNull)
                {
                    // Clears just the one target cell; it is queued for rules only when
                    // ClearRngVal reports a change.
                    renewsJsBook = ClearRngVal(bindTargetFld, new XlRng() { sheetIdx = bindSheet + 1, r1 = bindRow, c1 = bindCol, r2 = bindRow, c2 = bindCol }, false, true, false);
                    if (renewsJsBook)
                    {
                        bindTargetRules.Add("F" + bindCell.fid);
                    }
                }
               

            }
        }

        if (bindTargetRules.Count > 0)
        {

            // Fixed tables need no position. A form table's scope is the field's rows across the
            // table's columns, and a column table's scope is the field's columns across the
            // table's rows; other styles keep an empty range.
            bool calPos = fld1.Parent.Style != CESEnum_TabStyle.emtsFixed;
            XlRng posRng = calPos ? new XlRng() : null;
            // 字段修改
            if (posRng != null)
            {
                if (fld1.Parent.Style == CESEnum_TabStyle.emtsFormTable)
                    posRng.SetRng(fld1.Rng.r1, fld1.Parent.Rng.c1, fld1.Rng.r2, fld1.Parent.Rng.c2, fld1.Parent.SheetId);
                if (fld1.Parent.Style == CESEnum_TabStyle.emtsColTable)
                    posRng.SetRng(fld1.Parent.Rng.r1, fld1.Rng.c1, fld1.Parent.Rng.r2, fld1.Rng.c2, fld1.Parent.SheetId);
            }


            Rules cRuleObj = new Rules(this, m_conn);
            // Rules are triggered in the context of the source field's table; the resulting
            // trigger list drives auto-ID generation, barcode encoding and the rule list below.
            cRuleObj.Rule_TriggerRule(bindTargetRules, fld1.Parent);


            Triggers cTriggers = cRuleObj.TriggerList;

            if (cTriggers.AutoIds.Count > 0)
            {
                string fldNames = String.Join(",", cTriggers.AutoIds);
                // Auto-ID entries have the form "table.field"; the distinct table prefixes become
                // a second comma list. For example "T1.a,T1.b,T2.c" gives tables "T1,T2".
                string tabNames = String.Join(",", cTriggers.AutoIds.Select(t => t.Split('.')[0]).Distinct());

                MakeAutoIdOnFldChged(fldNames, tabNames, calPos, posRng);
            }
            if (cTriggers.Brcodes.Count > 0)
            {
                string fldNames = String.Join(",", cTriggers.Brcodes);
                string tabNames = String.Join(",", cTriggers.Brcodes.Select(t => t.Split('.')[0]).Distinct());

                EncodeOnFldChged(fldNames, tabNames, posRng, calPos);
            }

            // When a list is supplied, the triggered rules are added to it for the caller to run,
            // and null is returned; otherwise they are applied here at the 1-based source
            // position.
            if (rulesOniEsweb2 != null)
            {
                // for esweb2
                rulesOniEsweb2.AddRange(cTriggers.Rules);

                return null;
            }
            else
            {
                return ApplyRules("", cTriggers.Rules, null, sheet, row, col, false, false);
            }
        }

        return null;

    }
    /// <summary>
    /// 更新文件
    /// </summary>
    /// <param name="type"></param>
    internal void UpdateFile(string type, int sh, int r, int c, string filename, string path, string disp = "")
    {
        // Any type other than "pic" is stored in the link table.
        string tableName = (type == "pic") ? "case_pic" : "case_link";

        // Arguments arrive 0-based; the cell lookup and the stored keys use 1-based positions.
        sh += 1;
        r += 1;
        c += 1;

     
        cell cell1 = Util.GetCell(m_oXlBookData.cells, sh, r, c);

        int rtfId = int.Parse(cell1.fid);

        cESParams oParams1 = new cESParams();
        oParams1.SetText(0, "kk", thisBook.kk);
        oParams1.SetInt(1, "sh", sh);
        oParams1.SetInt(2, "r", r);
        oParams1.SetInt(3, "c", c);
        oParams1.SetInt(4, "rtfId", rtfId);

        // Any existing record for this book, cell and field is deleted first, so each cell holds
        // at most one file record.
        m_oLocalDba.DeleteTable(tableName, oParams1);

        // An empty path turns the call into a plain removal: the record is gone and the cell's src
        // and txt are left untouched.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // The cell keeps a relative source path, while the table row stores the path exactly as
        // given.
        cell1.src = Util.MakeRelative(path);
        if (!string.IsNullOrEmpty(disp))
        {
            cell1.txt = disp;
        }
        oParams1.Clear();
        oParams1.SetText(0, "kk", thisBook.kk);
        oParams1.SetText(1, "no", "");
        oParams1.SetInt(2, "state", 1);
        oParams1.SetText(3, "name", filename);
        oParams1.SetText(4, "type", Path.GetExtension(path));
        oParams1.SetText(5, "path", path);
        oParams1.SetInt(6, "rtfId", rtfId);
        oParams1.SetInt(7, "sh", sh);
        oParams1.SetInt(8, "r", r);
        oParams1.SetInt(9, "c", c);
        // Display text and file name are stored only for link records; picture rows leave those
        // columns out.
        if (type != "pic")
        {
            oParams1.SetText(10, "display", disp);
            oParams1.SetText(11, "fileName", filename);
        }

        m_oLocalDba.InsertTable(tableName, oParams1);
    }

    // Linked fields deposit information of popup  2022/10/31 20:18:32

    internal ESRtFldLink GetFldLinkOptionRt(ESRtTable tab, ESRtField fld, int r, int c)
    {
        // The field's link condition is a query whose first column is the index of the link option
        // to use.
        string opCond = fld.OpCondSpecLinkRt;

        // Calculate the location of the field dependencies
        XlRng posRng = null;
        // For non-fixed tables the query's field references are scoped to the single clicked cell.
        if (tab.Style != CESEnum_TabStyle.emtsFixed)
        {
            posRng = new XlRng();
            posRng.SetRng(r, c, r, c, tab.SheetId);
        }

        // Compiling query code
        cRuleAgent rules = new cRuleAgent();
        rules.Connect(m_conn);
        rules.InitForApp(thisBook.RtId, m_conn.loginInfo.userId, thisBook.RcId, thisBook.kk, thisBook.wftName, rtTables);

        // Variable replacement goes through the WPS rule engine for WPS books and through the
        // standard one otherwise; both receive the same position scope.
        if (thisBook.isWps)
        {
            string redVarCode = new WpsRules(this, m_conn).Rule_GetRepVar(opCond, fld.DtId, tab.Style != CESEnum_TabStyle.emtsFixed, posRng);
        }
        else {
            string repVar = rules.getRepVar(opCond);
            new Rules(this, m_conn).Rule_GetRepVar(repVar, fld.RttId, tab.Style != CESEnum_TabStyle.emtsFixed, posRng);
        }

        IESRecordset rs = rules.ApplySimple(opCond);
        // Get query results
        if (rules.ErrNumber != 0)
            EchoErr(rules);
        if (rs == null || rs.eof)
        {
            return null;
        }

        string linkOptionNo = rs.get_fieldsText(0);

        // The first field of the first row must convert to an integer index within FldLinks.
        return fld.FldLinks[Convert.ToInt32(linkOptionNo)];
    }
    internal string GetFldLinkNetDisk(ESRtFldLink rtLink, int r, int c)
    {
        List<LinkPara> listLinkPara = GetFldLinkParam(rtLink, r, c);
        // Parameter names and values are concatenated with no separators. For example ("p","7")
        // and ("q","8") give "p7q8" after LinkToUrl.
        string strLinkPara = string.Join("", listLinkPara.Select(t => t.fld + t.val));
        return rtLink.LinkToUrl + strLinkPara;
    }

    internal string GetFldLinkUrl(ESRtFldLink rtLink, int r, int c)
    {
        ESRtTables rtTbs = rtTables;
        string url = rtLink.LinkToUrl;

        // Placeholders of the form "{fid}" are replaced by the current value of the field with
        // that id; ids that match no field stay in the URL as written.
        foreach (Match match in Regex.Matches(url, @"\{(?<fid>\d+)\}"))
        {
            int fid = int.Parse(match.Result("${fid}"));


            var tab = rtTbs.FirstOrDefault(t => t.Fields.Exists(f => f.Id == fid));
            if (tab != null)
            {
                var fld = tab.Fields.FirstOrDefault(f => f.Id == fid);
                if (fld != null)
                {
                    string val = GetVal(fld, tab.Style, r, c);

                    url = url.Replace("{" + fid + "}", val);
                }
            }
        }

        if (!url.ToLower().StartsWith("http") && !url.ToLower().StartsWith("ftp") && !url.ToLower().StartsWith("file"))
        {
            url = "http://" + url;
        }

        List<LinkPara> listLinkPara = GetFldLinkParam(rtLink, r, c);
        // A single parameter with an empty name means the link takes no query string, so the URL
        // is returned as is.
        if (listLinkPara.Count == 1 && listLinkPara[0].fld == "")
        {
            return url;
        }

        // Parameters are URL-encoded and joined with '&'. Example: ("a","1") and ("b","x y") on a
        // URL without '?' give "?a=1&b=x+y". A URL already ending in '?' or '&' gets no extra
        // separator.
        if (url.IndexOf("?") < 0)
        {
            url = url + "?";
        }
        string strLinkPara = String.Join("&", listLinkPara.Select(t => t.fld + "=" + HttpUtility.UrlEncode(t.val)));

        if (url.EndsWith("&") || url.EndsWith("?"))
            return url + strLinkPara;

        return url + "&" + strLinkPara;
    }

    // External work approach call transfer parameters  2022/12/14 12:48:56
    internal Dictionary<string, ArrayList> GetFldLinkTransPara(List<LinkPara> linkParams)
    {
        // Only parameters with fill 1 are kept; values are grouped by parameter name in list
        // order, so repeated names collect several values.
        Dictionary<string, ArrayList> paras = new Dictionary<string, ArrayList>();
        foreach (LinkPara lp in linkParams)
        {
            if (lp.fill != 1)
                continue;
            if (paras.ContainsKey(lp.fld))
            {
                paras[lp.fld].Add(lp.val);
            }
            else
            {
                ArrayList vals = new ArrayList();
                vals.Add(lp.val);
                paras.Add(lp.fld, vals);
            }
        }

        return paras;
    }
    // The link is invoked with parameter conversion
    internal object[,] GetFldLinkParamArr(List<LinkPara> linkParams)
    {
        // Each parameter fills one column: rows 0–4 hold name, base type, value, cond and fill.
        // Row 5 is allocated but never written, so it stays null.
        object[,] arr = new object[6, linkParams.Count];

        for (int i = 0; i < linkParams.Count; i++)
        {
            arr[0, i] = linkParams[i].fld;
            arr[1, i] = linkParams[i].bt;
            arr[2, i] = linkParams[i].val;
            arr[3, i] = linkParams[i].cond;
            arr[4, i] = linkParams[i].fill;
        }

        return arr;
    }

    // 获取链接传参列表
    internal List<LinkPara> GetFldLinkParam(ESRtFldLink rtLink, int r, int c)
    {
        ESRtTables rtTbs = rtTables;

        List<LinkPara> listLinkPara = new List<LinkPara>();

        // LinkPara is a comma list of entries "name=fieldId" with an optional ":cond:fill" suffix.
        // For example "code=12:1:0" gives the name "code", the value of field 12, cond 1 and fill
        // 0.
        foreach (string strpar in rtLink.LinkPara.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] lPara = strpar.Split(':');
            string[] paraField = lPara[0].Split('=');

            // The part after '=' must parse as an integer, or the call throws; entries whose field
            // id is found in no table are dropped from the result.
            int lRtfid = int.Parse(paraField[1]);

            ESRtTable tab = rtTbs.FirstOrDefault(t => t.Fields.Exists(f => f.Id == lRtfid));
            if (tab != null)
            {
                var fld = tab.Fields.FirstOrDefault(f => f.Id == lRtfid);
                if (fld != null)
                {
                    LinkPara link_para = new LinkPara();

                    link_para.fld = paraField[0];
                    link_para.bt = fld.BaseType;
                    link_para.val = GetVal(fld, tab.Style, r, c);

                    // Explicit cond and fill win; without them the defaults depend on the link
                    // open mode. Modes below ev_webURL4 give cond 1 and fill 0, ev_evalURL gives
                    // 1/1, and all other modes give 0/1.
                    if (lPara.Length >= 3)
                    {
                        link_para.cond = int.Parse(lPara[1]);
                        link_para.fill = int.Parse(lPara[2]);
                    }
                    else if (rtLink.LinkEditMode < CESEnum_linkOpenType.ev_webURL4)
                    {
                        link_para.cond = 1;
                        link_para.fill = 0;
                    }
                    else if (rtLink.LinkEditMode == CESEnum_linkOpenType.ev_evalURL)
                    {
                        link_para.cond = 1;
                        link_para.fill = 1;
                    }
                    else
                    {
                        link_para.cond = 0;
                        link_para.fill = 1;
                    }

                    listLinkPara.Add(link_para);
                }

            }
           
 
 
        }

        return listLinkPara;
    }

    internal string GetVal(ESRtField f, CESEnum_TabStyle style, int r, int c)
    {
        // In WPS mode the value comes from the JS book data at the given row and column, and the
        // template lookup below is bypassed.
        if (thisBook.isWps)
        {
            XlField fld = xlTables.GetFld(f.Id);
            return JsCaseBook.JsBookData.GetFldByRC(fld, r, c).v;
        }

        var sheetIdx = f.SheetId - 1;

        string heightOrWidth = "";
        // The field's template node supplies fixed coordinates; a field absent from the template
        // yields an empty string.
        var xmlNode = moTpRoot.SelectSingleNode("ts/t/f[@i=" + f.Id + "]");
        if (xmlNode == null)
            return string.Empty;

        // Fixed tables take both coordinates from the template, form tables fix the column, and
        // column tables fix the row. General tables fix the column when hm is "1" and the row when
        // hm is "2"; otherwise both caller coordinates are used.
        if (style == CESEnum_TabStyle.emtsFixed)
        {
            r = Util.GetAttributeInt(xmlNode, "r1", 0);
            c = Util.GetAttributeInt(xmlNode, "c1", 0);
        }
        else if (style == CESEnum_TabStyle.emtsFormTable)
        {
            c = Util.GetAttributeInt(xmlNode, "c1", 0);
        }
        else if (style == CESEnum_TabStyle.emtsColTable)
        {
            r = Util.GetAttributeInt(xmlNode, "r1", 0);
        }
        else if (style == CESEnum_TabStyle.emtsGeneral)
        {
            heightOrWidth = Util.GetAttribute(xmlNode, "hm");
            if (heightOrWidth == "1")
            {
                c = Util.GetAttributeInt(xmlNode, "c1", 0);
            }
            else if (heightOrWidth == "2")
            {
                r = Util.GetAttributeInt(xmlNode, "r1", 0);
            }
        }

        cell cell1 = Util.GetCell(m_oXlBookData.cells, sheetIdx + 1, r, c);
        // Merged fields read the value from the merge's anchor cell rather than the addressed
        // cell.
        if (f.IsMerge)
        {
            cell1 = GetMergeCell(cell1, m_oXlBookData.cells[sheetIdx], r, c);
        }

        return cell1.v;

    }
    internal bool SplitBarcodeText(int rtfId, int r, int c, string barcodeText, ref bool bHasOps, ref bool bExpanded)
    {
        // At feature levels below 2 the barcode is ignored and the call reports success without
        // writing anything.
        if (m_conn.loginInfo.feature < 2)
            return true;

        XlField trgFld = m_oTabs.GetFld(rtfId);

        ESStd2dBarCodeRepo oRepResult = new ESStd2dBarCodeRepo();
        oRepResult.Connect(m_conn);


        // GetData form server
        ESStd2dBarCode res = oRepResult.GetOne(trgFld.stdName);
        if (res == null)
        {
            EchoErr(oRepResult);
            return false;
        }

        string[] arrText = barcodeText.Split(new string[] { res.SplitChars }, StringSplitOptions.None);


        cESParams oParams1 = new cESParams();
        oParams1.SetText(0, "kk", thisBook.kk);
        Dictionary<string, string> tabAndFilds = new Dictionary<string, string>();

        for (int i = 0; i <= trgFld.m_oFldIdBinds.Count - 1; i++)
        {
            ESRtFldStd_BindTo fldBind1 = trgFld.m_oFldIdBinds[i];
            int bindTargetId = fldBind1.BindRtfId;
            if (bindTargetId != 0)
            {
                XlField bindTargetFld = m_oTabs.GetFld(bindTargetId);
                XlTable bindTargetTab = bindTargetFld.Parent;

                // Part numbers are 1-based; a part index outside the split text falls back to the
                // first segment. Example: part No 4 with only two segments reads segment 0.
                int partId = res.GetPartById(fldBind1.PartId).No - 1;
                object val = "";
                if (arrText.Length == 0)
                {
                    val = "";
                }
                else
                {
                    if (partId < 0 || partId > arrText.Length - 1)
                    {
                        partId = 0;
                    }
                    val = arrText[partId];
                }
                bool valRedefine = false;
                // The raw text is converted to the target field's base type before it is stored.
                moBaseBook.xl_getV(ref val, bindTargetFld.BaseType, ref valRedefine);
                string tabName = bindTargetTab.LocalName;
                // Target field names are grouped per table for the refresh and the rule lookup;
                // table-level setup runs only the first time a table is seen.
                if (tabAndFilds.ContainsKey(tabName))
                    tabAndFilds[tabName] = tabAndFilds[tabName] + "," + bindTargetFld.LocalName;
                else
                {
                    tabAndFilds.Add(tabName, bindTargetFld.LocalName);
                    if (bindTargetTab.Style != CESEnum_TabStyle.emtsFixed)
                    {
                        // Every row of that table for this book is removed and one marked row is
                        // inserted at the relative position. Example: a form table starting at row
                        // 5 with r = 8 gets rn = 4; general tables get both rn and cn.
                        localDba.DeleteTable(tabName, oParams1);

                        cESParams oParams2 = new cESParams();
                        oParams2.SetText(0, "kk", thisBook.kk);
                        oParams2.SetInt(1, "mark", 1);

                        cESParams oParams3 = new cESParams();
                        oParams3.SetText(0, "kk", thisBook.kk);
                        oParams3.SetInt(1, "mark", 1);
                        if (bindTargetTab.Style == CESEnum_TabStyle.emtsFormTable)
                        {
                            oParams2.SetInt(2, "rn", r - bindTargetTab.Rng.r1 + 1);
                            localDba.InsertTable(tabName, oParams2);
                        }
                        else if (bindTargetTab.Style == CESEnum_TabStyle.emtsColTable)
                        {
                            oParams2.SetInt(2, "rn", c - bindTargetTab.Rng.c1 + 1);
                            localDba.InsertTable(tabName, oParams2);
                        }
                        else
                        {
                            oParams3.SetInt(2, "rn", r - bindTargetTab.Rng.r1 + 1);
                            oParams3.SetInt(3, "cn", c - bindTargetTab.Rng.c1 + 1);
                            localDba.InsertTable(tabName, oParams3);
                        }
                    }
                }

                cESParams oParams = new cESParams();
                // Only date, double and string columns get a value; other types leave the
                // parameter set empty. Date and number text that does not parse throws.
                switch (dbType_(bindTargetFld.BaseType))
                {
                    case CLDBCommon.ESDataTypes.ESDT_DateTime:
                        oParams.SetDate(0, bindTargetFld.LocalName, DateTime.Parse(val.ToString()));
                        break;
                    case CLDBCommon.ESDataTypes.ESDT_Double:
                        oParams.SetDouble(0, bindTargetFld.LocalName, double.Parse(val.ToString()));
                        break;
                    case CLDBCommon.ESDataTypes.ESDT_String:
                        oParams.SetText(0, bindTargetFld.LocalName, val.ToString());
                        break;
                }
                // The update is keyed only by kk, so it writes the row that was just recreated for
                // this book.
                localDba.UpdateTable(tabName, oParams, oParams1);


            }
        }
        string fldsName = "";
        foreach (string key in tabAndFilds.Keys)
        {
            // The changed fields are joined as "table:f1,f2;table2:f3", the form both
            // showDataOnFlds and the hook-rule lookup take.
            Pubfunc.f_appItemToList(key + ":" + tabAndFilds[key], ref fldsName, ";");
        }
        showDataOnFlds(fldsName);

        // Formulas are recalculated before hook rules run, so the rules see updated dependent
        // values.
        if (NeedCalFormulas)
            CalFormulas();


        //Apply hook rule
        string ruleIds = "";
        System.Xml.XmlElement pRootRule = (System.Xml.XmlElement)moTpRoot.SelectSingleNode("ts");
        
        Rules.GetRules(ref ruleIds, fldsName, pRootRule);
        if (!string.IsNullOrEmpty(ruleIds))
        {
            Rules rules = new Rules(this, m_conn);
            string newRuleIds = "", newCancelRuleIds = "";
            // Hook rules run in the "first" phase at the source position; a failed application
            // makes the whole call return false, though the table writes have already been made.
            if (!rules.Rule_Apply("first", ruleIds.Split(',').ToList<string>(), null, ref bHasOps, ref bExpanded, ref newRuleIds, ref newCancelRuleIds, false, trgFld.sheetId, r, c))
            {
                return false;
            }
        }

        return true;
    }

    internal bool SetIdCardInfo(int rtfId, int r, int c, string IdCardInfo, ref bool bHasOps, ref bool bExpanded, ref int photoRtfId)
    {
        XlField fld = m_oTabs.GetFld(rtfId);

        //Get ID card information
 
        string[] split = IdCardInfo.Split(new string[] { "|" }, StringSplitOptions.None);

        cESParams oParams1 = new cESParams();
        oParams1.SetText(0, "kk", thisBook.kk);
        Dictionary<string, string> tabAndFilds = new Dictionary<string, string>();

        for (int i = 0; i <= fld.m_oFldIdBinds.Count - 1; i++)
        {
            int bindTargetId = fld.m_oFldIdBinds[i].BindRtfId;
            if (bindTargetId != 0)
            {
                XlField bindTargetFld = m_oTabs.GetFld(bindTargetId);
                XlTable bindTargetTab = bindTargetFld.Parent;

                // An empty part bound to a date field is skipped, leaving that field as it was;
                // other empty parts are still written.
                if (split[i] == "" && bindTargetFld.BaseType == CESEnum_BaseType.EsDate)
                {
                    continue;
                }

                object val = split[i];
 
                bool valRedefine = false;

                moBaseBook.xl_getV(ref val, bindTargetFld.BaseType, ref valRedefine);
 
                // When the bind at index 10 targets a picture field, its part is treated as a file
                // path. The path is stored through UpdateFile at the target cell, and only the
                // file name goes into the table.
                if (i == 10 && bindTargetFld.BaseType == CESEnum_BaseType.EsPic)
                {
                    // The picture cell sits at the field's own range start, except that form
                    // tables use the source row and column tables the source column; UpdateFile
                    // receives these shifted to 0-based.
                    int rleft = bindTargetFld.Rng.r1, cleft = bindTargetFld.Rng.c1;
                    if (bindTargetTab.Style == CESEnum_TabStyle.emtsFormTable)
                    {
                        rleft = r;
                    }
                    else if (bindTargetTab.Style == CESEnum_TabStyle.emtsColTable)
                    {
                        cleft = c;
                    }

                    this.UpdateFile("pic", bindTargetFld.sheetId - 1, rleft - 1, cleft - 1, Path.GetFileName(split[i]), split[i], "");
                    val = Path.GetFileName(split[i]);

                }
                string tabName = bindTargetTab.LocalName;
                if (tabAndFilds.ContainsKey(tabName))
                {
                    tabAndFilds[tabName] = tabAndFilds[tabName] + "," + bindTargetFld.LocalName;
                }
                else
                {
                    tabAndFilds.Add(tabName, bindTargetFld.LocalName);
                    if (bindTargetTab.Style != CESEnum_TabStyle.emtsFixed)
                    {
                        // As in the barcode path, the table's rows for this book are replaced by
                        // one marked row at the relative position before the first field of that
                        // table is written.
                        localDba.DeleteTable(tabName, oParams1);

                        cESParams oParams2 = new cESParams();
                        oParams2.SetText(0, "kk", thisBook.kk);
                        oParams2.SetInt(1, "mark", 1);

                        cESParams oParams3 = new cESParams();
                        oParams3.SetText(0, "kk", thisBook.kk);
                        oParams3.SetInt(1, "mark", 1);
                        if (bindTargetTab.Style == CESEnum_TabStyle.emtsFormTable)
                        {
                            oParams2.SetInt(2, "rn", r - bindTargetTab.Rng.r1 + 1);
                            localDba.InsertTable(tabName, oParams2);
                        }
                        else if (bindTargetTab.Style == CESEnum_TabStyle.emtsColTable)
                        {
                            oParams2.SetInt(2, "rn", c - bindTargetTab.Rng.c1 + 1);
                            localDba.InsertTable(tabName, oParams2);
                        }
                        else
                        {
                            oParams3.SetInt(2, "rn", r - bindTargetTab.Rng.r1 + 1);
                            oParams3.SetInt(3, "cn", c - bindTargetTab.Rng.c1 + 1);
                            localDba.InsertTable(tabName, oParams3);
                        }

                    }
                }

                cESParams oParams = new cESParams();
                switch (dbType_(bindTargetFld.BaseType))
                {
                    case CLDBCommon.ESDataTypes.ESDT_DateTime:
                        oParams.SetDate(0, bindTargetFld.LocalName, DateTime.Parse(val.ToString()));
                        break;
                    case CLDBCommon.ESDataTypes.ESDT_Double:
                        oParams.SetDouble(0, bindTargetFld.LocalName, double.Parse(val.ToString()));
                        break;
                    case CLDBCommon.ESDataTypes.ESDT_String:
                        oParams.SetText(0, bindTargetFld.LocalName, val.ToString());
                        break;
                }
                localDba.UpdateTable(tabName, oParams, oParams1);

            }
        }

        // The field bound at index 10 is reported back through photoRtfId when it is non-zero; the
        // field needs at least eleven bindings here.
        int picFldId = fld.m_oFldIdBinds[10].BindRtfId;
        if (picFldId != 0)
        {
            photoRtfId = picFldId;
 

        }

        string fldsName = "";
        foreach (string key in tabAndFilds.Keys)
        {
            // Builds the same "table:fields;table:fields" list that the display refresh and the
            // hook-rule lookup expect.
            if (fldsName == "")
                fldsName = key + ":" + tabAndFilds[key];
            else
                fldsName = fldsName + ";" + key + ":" + tabAndFilds[key];
        }
        showDataOnFlds(fldsName);
        if (NeedCalFormulas)
            CalFormulas();


        //Apply hook rule
        string ruleIds = "";
        System.Xml.XmlElement pRootRule = (System.Xml.XmlElement)moTpRoot.SelectSingleNode("ts");
        Rules.GetRules(ref ruleIds, fldsName, pRootRule);
        if (!string.IsNullOrEmpty(ruleIds))
        {
            Rules rules = new Rules(this, m_conn);

            string newRuleIds = "", newCancelRuleIds = "";
            // Hook rules for the written fields run in the "first" phase; their failure returns
            // false after all writes have been done.
            if (!rules.Rule_Apply("first", ruleIds.Split(',').ToList<string>(), null, ref bHasOps, ref bExpanded, ref newRuleIds, ref newCancelRuleIds, false, fld.sheetId, r , c))
            {
                return false;
            }
        }

        return true;
    }
}
