    /*
     * Applies rule results to the database in three independent ways: rewriting picture and link
     * fields of a destination table, queuing emails with attachments, and inserting or updating
     * user accounts. The picture/link path reads the rule's set manners and keeps only picture and
     * link targets. For each source row it clears, reuses, or copies the stored file and writes
     * the resulting value back with a parameterised update, optionally mirrored into a "_wi"
     * table. _GetRtfInfo supplies the sheet, row and column of a field and caches them in
     * m_hRtfFlds across calls. The email and user paths each walk the recordset once, buffer rows
     * or objects, and save them after the loop, so a ThrowError raised mid-loop leaves the
     * buffered rows unsaved.
     */
    using NPOI.SS.Formula.Functions;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Metrics;
    using System.IO;
    using System.Net.Mail;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;

    public partial class cESM : BaseDBOperator
    {
        /// <summary>
        /// Expects rs to carry ExcelServerRtId, ExcelServerRcId, ExcelServerRn and ExcelServerCn,
        /// plus, for each picture/link target field, a column named "F" + field id immediately
        /// followed by the column holding its file name. Nothing is written when the rule fills no
        /// picture or link field.
        /// </summary>
        private void _URuleApply_UpdatePicOrLink(CLDBCommon.IESRecordset rs, cRuleBase rule, bool beforeSaveData, string rcId, string kk, bool manualApply = false)
        {
            ESDBField field;

            // The origin KK falls back to kk only when m_sOriginKK is empty; the chosen value is
            // what the MD5 lookup and both file-copy calls receive.
            string originKK = "";
            if (string.IsNullOrEmpty(this.m_sOriginKK))
            {
                originKK = kk;
            }
            else
            {
                originKK = this.m_sOriginKK;
            }
            ESDBTableRepo repo = new ESDBTableRepo();
            repo.Connect(m_oDba);
            ESDBTable tDst = repo.GetOne(rule.DtIdDest);
            cURule_SetManner sm = null;
            // Only these two rule types load set manners; the foreach below needs sm to be
            // non-null.
            switch (rule.RuleType)
            {
                case Enum_RuleType.eRuleUpd:
                    cRuleUpdRepo rupd = new cRuleUpdRepo();
                    rupd.Connect(m_oDba);
                    sm = rupd.GetSetManner_(rule.RuleId);
                    break;
                case Enum_RuleType.eRuleInsDetail:
                    cRuleInsDetailRepo ridt = new cRuleInsDetailRepo();
                    ridt.Connect(m_oDba);
                    sm = ridt.GetSetManner_(rule.RuleId);
                    break;
            }

            // Maps each picture/link target field id to its fill expression. Dictionary.Add throws
            // ArgumentException if two set manners target the same picture/link field.
            var tgtFldIdToExprHas = new Dictionary<int, string>();
            int tgtFldIdCur = 0;
            field = null;
            foreach (var fill in sm)
            {
                tgtFldIdCur = fill.FldIdDest;
                field = tDst.Fields.ItemById(tgtFldIdCur);
                // Every set manner is checked against the destination table, including those for
                // ordinary fields, so a stale field id stops the whole apply before any row is
                // written.
                if (field == null)
                {
                    ThrowError(String.Format("填充方式 {0} 在填充目的表中找不到对应字段。", fill.ToString()));
                }
                if (field.BaseType == CESEnum_BaseType.esBaseTypePic || field.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    tgtFldIdToExprHas.Add(field.Id, fill.Expr);
                }
            }
            // With no picture or link targets there is nothing to copy, so the recordset is left
            // unread.
            if (tgtFldIdToExprHas.Count == 0)
            {
                return;
            }

            string val = "";
            string rtId = "";
            string rcIdSrc = "";
            int rn = 0;
            int cn = 0;
            int fldIndex = 0;
            string oldFld = "";
            string fldName = "";
            // The doubled braces survive interpolation as a {0} placeholder that String.Format
            // later replaces with a field's RealName, e.g. "update T set Photo=? where ...". The ?
            // markers are positional, so parameters must be added in the order fld, rtId, rcId,
            // rn, cn. A null ExcelServerCn is compared as 0.
            string sql = $"update {tDst.RefName()} set {{0}}=? " +
                $" where ExcelServerRtId=? and ExcelServerRcId=? and ExcelServerRn=? and {SqlHelper.IsNullFunc(this.st.dbmsType)}(ExcelServerCn,0)=?";
            string sqlW = "";
            string wiTgtTable = tDst.RealName + "_wi";
            string refToWiTable = SqlHelper.AddSquareBrackets(wiTgtTable, this.st.dbmsType);
            bool checkHisData = false;
            // The "_wi" copy of the destination table is updated as well only when the rule asks
            // for history updates, has DsId 0, and that table actually exists. Otherwise sqlW
            // stays empty and is never used.
            if (rule.UpdWfHisData && rule.DsId == 0 && DBHelper.CheckTableExists(m_oDba, wiTgtTable))
            {
                checkHisData = true;
                sqlW = $"update {refToWiTable} set {{0}}=? " +
                $" where ExcelServerRtId=? and ExcelServerRcId=? and ExcelServerRn=? and {SqlHelper.IsNullFunc(this.st.dbmsType)}(ExcelServerCn,0)=?";
            }

            CLDBCommon.cESParams pars = new CLDBCommon.cESParams();
            string fileFullName = "";
            CESEnum_PicOrLink picOrLink = CESEnum_PicOrLink.ePic;
            // hasPicIdInTgt maps "rcIdSrc|rtfId|md5" to the stored value, so an identical picture
            // for the same record and field position is stored once per call. mdFiles caches one
            // MD5 per file name, so each file is hashed only once.
            var hasPicIdInTgt = new Dictionary<string, string>();
            var mdFiles = new Dictionary<string, string>();
            bool bHas = false;
            while (!rs.eof)
            {
                rtId = rs.get_fieldsText("ExcelServerRtId");
                rcIdSrc = rs.get_fieldsText("ExcelServerRcId");
                rn = rs.get_fieldsInt("ExcelServerRn");
                cn = rs.get_fieldsInt("ExcelServerCn");
                // Rows lacking a template id or record id cannot be keyed in the update and are
                // skipped.
                if (string.IsNullOrEmpty(rtId) || string.IsNullOrEmpty(rcIdSrc))
                {
                    rs.MoveNext();
                    continue;
                }
                if (!Pubfunc.f_itemExists(rtId, tDst.MapByRtIds, ","))
                {
                    //The current row is not involved in the update.
                    rs.MoveNext();
                    continue;
                }
                foreach (var fld in tgtFldIdToExprHas.Keys)
                {
                    // Field 12, for example, is read from column "F12", and its file name from the
                    // next column by index, not by name.
                    fldName = "F" + fld;
                    fldIndex = rs.get_fieldIndex(fldName);
                    oldFld = rs.get_fieldsText(fldIndex);
                    val = oldFld;
                    fileFullName = rs.get_fieldsText(fldIndex + 1);
                    // When both the stored value and the file name are empty, the target is set to
                    // "" without touching any stored file. field is looked up here because the
                    // lookup further down is skipped by continue.
                    if (string.IsNullOrEmpty(oldFld) && string.IsNullOrEmpty(fileFullName))
                    {
                        //Empty the target field.
                        pars.Clear();
                        DBHelper.SetCol(ref pars, "fld", "");
                        DBHelper.SetCol(ref pars, "rtId", rtId);
                        DBHelper.SetCol(ref pars, "rcId", rcIdSrc);
                        DBHelper.SetCol(ref pars, "rn", rn);
                        DBHelper.SetCol(ref pars, "cn", cn);
                        field = tDst.Fields.ItemById(fld);
                        string sql0 = String.Format(sql, field.RealName);
                        m_oDba.ExecSql(ref sql0, pars);
                        if (checkHisData)
                        {
                            sql0 = String.Format(sqlW, field.RealName);
                            m_oDba.ExecSql(ref sql0, pars);
                        }
                        continue;
                    }

                    field = tDst.Fields.ItemById(fld);
                    picOrLink = field.BaseType == CESEnum_BaseType.esBaseTypePic ? CESEnum_PicOrLink.ePic : CESEnum_PicOrLink.eLink;

                    // No new file but an old stored value: the old picture or link entry for this
                    // record is deleted and the target is cleared by the update below.
                    if (string.IsNullOrEmpty(fileFullName))
                    {
                        //Empty the target field and delete the pic row.
                        val = "";
                        if (!string.IsNullOrEmpty(oldFld))
                        {
                            m_oESPic._DelPicOnRc(picOrLink, rcIdSrc, oldFld);
                        }
                    }
                    else
                    {
                        int sh = 0;
                        int r = 0;
                        int c = 0;
                        int rtfId = 0;
                        // rtfId 0 means no position row exists for this template/field pair;
                        // continue then skips the update, leaving the target value unchanged.
                        _GetRtfInfo(rtId, fld, ref rtfId, ref sh, ref r, ref c);
                        if (rtfId == 0)
                        {
                            continue;
                        }
                        // bHas becomes true when the fill expression mentions "Table.Field" for
                        // any created table in m_oTabs. For example, expression "Orders.Photo"
                        // matches a created table Orders with a field Photo. This decides which
                        // copy routine handles the file.
                        bHas = false;
                        foreach (var t in m_oTabs)
                        {
                            if (t.Created)
                            {
                                foreach (var f in t.Fields)
                                {
                                    if (tgtFldIdToExprHas[fld].Contains(t.Name + "." + f.Name))
                                    {
                                        bHas = true;
                                        break;
                                    }
                                }
                                if (bHas)
                                {
                                    break;
                                }
                            }
                        }

                        // Only picture files are hashed; links are never deduplicated.
                        if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            if (!mdFiles.ContainsKey(fileFullName))
                            {
                                mdFiles.Add(fileFullName, GetFileMD5(originKK, fileFullName));
                            }
                        }
                        // A picture already stored for this record, field position and content
                        // reuses the value from the earlier row instead of being copied again.
                        if (field.BaseType == CESEnum_BaseType.esBaseTypePic && hasPicIdInTgt.ContainsKey(rcIdSrc + "|" + rtfId.ToString() + "|" + mdFiles[fileFullName]))
                        {
                            //The picture has been saved.
                            val = hasPicIdInTgt[rcIdSrc + "|" + rtfId.ToString() + "|" + mdFiles[fileFullName]];
                        }
                        else
                        {
                            // A manual apply, or an expression that references no created table,
                            // goes through the manual routine. Otherwise CopyFileTo_ copies the
                            // file with the beforeSaveData flag. Both routines return the new
                            // stored value through val.
                            if (manualApply || !bHas)
                            {
                                _URuleApply_UpdatePicOrLinkWithManual(picOrLink, fileFullName, ref val, rtId, rcIdSrc, originKK, "", sh, rtfId, r, c, true, rcId);
                            }
                            else
                            {
                                m_oESPic.CopyFileTo_(picOrLink, ref val, fileFullName, rtId, rcId, originKK, beforeSaveData, rcIdSrc, sh, rtfId, r, c, 1);
                            }
                            // Adding cannot collide here, because the ContainsKey check above
                            // routed an existing picture key to the reuse branch.
                            if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
                            {
                                hasPicIdInTgt.Add(rcIdSrc + "|" + rtfId.ToString() + "|" + mdFiles[fileFullName], val);
                            }
                        }
                    }

                    //Do update.
                    pars.Clear();
                    // Parameters are added in the same order as the ? markers in sql and sqlW; val
                    // is the old value, "" or the newly stored value depending on the branch
                    // taken.
                    DBHelper.SetCol(ref pars, "fld", val);
                    DBHelper.SetCol(ref pars, "rtId", rtId);
                    DBHelper.SetCol(ref pars, "rcId", rcIdSrc);
                    DBHelper.SetCol(ref pars, "rn", rn);
                    DBHelper.SetCol(ref pars, "cn", cn);
                    // field is the one looked up for this target before the branches, so the
                    // column name matches the value just computed.
                    string sql1 = String.Format(sql, field.RealName);

                    m_oDba.ExecSql(ref sql1, pars);
                    // The same parameter set is reused for the "_wi" table, so both tables receive
                    // identical values for the same row key.
                    if (checkHisData)
                    {
                        sql1 = String.Format(sqlW, field.RealName);
                        m_oDba.ExecSql(ref sql1, pars);
                    }
                }

                // The cursor advances only after every picture/link target of the row has been
                // processed.
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Returns the template field id, sheet id, row and column for a template/field pair, with
        /// all outputs zero when none is found. Found results are cached in m_hRtfFlds under
        /// "rtId_fldId", e.g. "R1_12", so later rows reuse them. A not-found result is not cached
        /// and is queried again on every call.
        /// </summary>
        private void _GetRtfInfo(string rtId, int fldId, ref int rtfId, ref int sh, ref int r, ref int c)
        {
            // Outputs are reset first so an early return reports rtfId 0, which callers treat as
            // "no position".
            rtfId = 0;
            sh = 0;
            r = 0;
            c = 0;
            var key = string.Format("{0}_{1}", rtId, fldId);
            InnerType_RtfInfo rt = null;
            if (m_hRtfFlds.ContainsKey(key))
            {
                rt = m_hRtfFlds[key];
            }
            else
            {
                var tbc = new BOTable();
                tbc.Connect(m_oDba);
                tbc.SetTableName("ES_v_Rtfs");
                tbc.AddField("RtId", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);
                tbc.AddField("FldId", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);
                tbc.AddField("RtfId", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);
                tbc.AddField("SheetId", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);
                tbc.AddField("Rf", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);
                tbc.AddField("Cf", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                    false, "", "", 0, false, true);

                tbc.SetFilter("RtId", rtId);
                tbc.SetFilter("FldId", fldId);
                // A failed query raises an error, whereas a query that simply returns no row falls
                // through to the zero result.
                if (!tbc.GetOne("RtfId,SheetId,Rf,Cf", false))
                {
                    ThrowError("Error in cESM._GetRtfInfo: " + tbc.ErrDescription);
                }
                if (tbc.RecordNum == 0)
                {
                    return;
                }

                rt = new InnerType_RtfInfo();
                rt.rtId = rtId;
                rt.fldId = fldId;
                // Each value defaults to 0 when the column is null, so a cached entry can also
                // carry rtfId 0.
                rt.rtfId = tbc.GetFldValue<int>("RtfId", 0);
                rt.sh = tbc.GetFldValue<int>("SheetId", 0);
                rt.r = tbc.GetFldValue<int>("Rf", 0);
                rt.c = tbc.GetFldValue<int>("Cf", 0);
                m_hRtfFlds.Add(key, rt);
            }
            rtfId = rt.rtfId;
            sh = rt.sh;
            r = rt.r;
            c = rt.c;
        }

        #region "Email Rules"

        /// <summary>
        /// Queues one ES_MailQ row per recordset row. Configured picture/link fields are inserted
        /// as attachment rows immediately by SQL. When a form file is given and the rule attaches
        /// the form, the workbook or its PDF is also buffered into ES_MailQAtt and saved after the
        /// loop. The recordset must supply AppId, EmType, MailTo, EmSubject and EmBody, with
        /// XlsFileName optional.
        /// </summary>
        private void _URuleApply_Email(CLDBCommon.IESRecordset rs, cRuleBase rule, string rcId, string kk, string formFile="")
        {
            if (rs.eof)
            {
                return;
            }

            cRuleInsDTRepo repo = new cRuleInsDTRepo();
            repo.Connect(m_oDba);
            cRuleInsDT rit = repo.GetOne(rule.RuleId);
            if (rit == null)
            {
                ThrowError(repo.ErrInfo);
            }

            // The form can only be attached when a form file path was actually supplied.
            bool bAttForm = rit.AttForm;
            bAttForm = bAttForm && !string.IsNullOrEmpty(formFile);

            string partialShowIds = "";
            if (bAttForm)
            {
                partialShowIds = rit.AttShowRtfIds;
            }
            string xlsDir = "";
            string wkExt = "";
            string fileName = "";
            string pdfFile = "";
            bool attFileName = false;
            int i = -1;
            // xlsDir is the form file's directory, or the KK work directory when the path has no
            // platform separator. wkExt runs from the last '.', so "C:\w\R1.xlsx" on Windows gives
            // xlsDir "C:\w" and wkExt ".xlsx". A path with no '.' makes Substring(-1) throw.
            if (!string.IsNullOrEmpty(formFile))
            {

                i = formFile.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
                if (i < 0)
                {
                    xlsDir = DBHelper.GetKKWkDir(this.m_oConnState, kk);
                }
                else
                {
                    xlsDir = formFile.Substring(0, i);
                }
                i = formFile.LastIndexOf('.');
                wkExt = formFile.Substring(i);

                // The XlsFileName column is optional, so its presence is detected once,
                // case-insensitively, before the loop reads it.
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldName(j).ToLower() == "xlsfilename")
                    {
                        attFileName = true;
                        break;
                    }
                }
            }

            // Attachment field definitions are read through m_oDba2Local, not m_oDba.
            string rtfIds = rit.AttRtfIds;
            var rtfs = new ESRtFields();
            if (!string.IsNullOrEmpty(rtfIds))
            {
                var rfrepo = new ESRtFieldRepo();
                rfrepo.Connect(this.m_oDba2Local);
                rtfs = rfrepo.GetAll_(rtfIds);
            }

            // One email id is allocated per recordset row up front. ii indexes both this array and
            // the buffered table rows, so rowCount must equal the number of rows the loop visits.
            int rcCount = rs.rowCount;
            string[] mids = DBHelper.GetSysId_s(this.m_oConnState, CESEnum_SysId.SysIdEmailId, rcCount, "ESSystem").
                Split(',');

            // Both tables are tied to this object through JoinTrans before rows are added.
            var tq = this._TableDef_MailQ();
            var ta = this._TableDef_MailQAtt();

            int ii = 0;
            string sql = "";
            var pars = new CLDBCommon.cESParams();
            while (!rs.eof)
            {
                tq.SetFldValue("EmId", mids[ii], ii);
                tq.SetFldValue("AppId", rs.get_fieldsInt("AppId", 0), ii);
                tq.SetFldValue("rcId", rcId, ii);
                tq.SetFldValue("EmType", rs.get_fieldsInt("EmType", 0), ii);
                tq.SetFldValueCurrentTime("CreTime", ii);
                tq.SetFldValue("MailTo", rs.get_fields("MailTo", ""), ii);
                tq.SetFldValue("EmSubject", rs.get_fields("EmSubject", ""), ii);
                tq.SetFldValue("EmBody", rs.get_fields("EmBody", ""), ii);
                // For each attachment field, one attachment row is inserted per non-empty value of
                // that field's column in its table, for this record. Pictures fill picNo with
                // attType 1 and links fill linkNo with attType 2. The other number column is set
                // to ''.
                if (rtfs.Count > 0)
                {
                    foreach (ESRtField rf in rtfs)
                    {
                        pars.Clear();
                        DBHelper.SetCol(ref pars, "emId", mids[ii]);
                        DBHelper.SetCol(ref pars, "rcId", rcId);
                        DBHelper.SetCol(ref pars, "rtfId", rf.Id);
                        if (rf.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            sql = "insert into " +
                                $"ESSystem..ES_MailQAtt(emId,rcId,picNo,linkNo,attType) select ?,dt.ExcelServerRcId,{{0}},'',1" +
                                " from {1} dt,ES_v_Rtfs f where dt.ExcelServerRcId=? and f.RtfId=? and f.baseType=6 and {0} is not null and {0}<>''";
                            sql = String.Format(sql, rf.RealName, rf.DtName);
                        }
                        if (rf.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            sql = "insert into " +
                                $"ESSystem..ES_MailQAtt(emId,rcId,picNo,linkNo,attType) select ?,dt.ExcelServerRcId,'',{{0}},2" +
                                " from {1} dt,ES_v_Rtfs f where dt.ExcelServerRcId=? and f.RtfId=? and f.baseType=7 and {0} is not null and {0}<>''";
                            sql = String.Format(sql, rf.RealName, rf.DtName);
                        }
                        // "ESSystem..Table" is SQL Server's database..table form; other DBMS get
                        // "ESSystem.Table".
                        if (this.m_oDba.DBMSType != CLDBCommon.DBMSTypes.dbmsSqlServer)
                        {
                            sql = sql.Replace("ESSystem..", "ESSystem.");
                        }
                        m_oDba.ExecSql(ref sql, pars);
                    }
                }

                if (bAttForm)
                {
                    // The attachment name defaults to rcId plus the workbook extension, e.g.
                    // "RC01.xlsx". A non-empty XlsFileName value replaces the rcId part.
                    fileName = rcId + wkExt;
                    if (attFileName && Convert.ToString((object)rs.get_fields("XlsFileName", null)) != "")
                    {
                        fileName = ((object)rs.get_fields("XlsFileName", null)).ToString() + wkExt;
                    }
                    // AttType 0 marks the form itself, as opposed to the picture (1) and link (2)
                    // rows inserted above. Partial is 1 exactly when partial show ids are
                    // configured.
                    ta.SetFldValue("EmId", mids[ii], ii);
                    ta.SetFldValue("AttType", 0, ii);
                    ta.SetFldValue("RcId", rcId, ii);
                    ta.SetFldValue("PicNo", "", ii);
                    ta.SetFldValue("LinkNo", "", ii);
                    ta.SetFldValue("Partial", (string.IsNullOrEmpty(partialShowIds) ? 0 : 1), ii);

                    string f1 = null;
                    // A partial form prefers a workbook named after the rule in xlsDir and falls
                    // back to the full form file if that file does not exist.
                    if (!string.IsNullOrEmpty(partialShowIds))
                    {
                        f1 = xlsDir + System.IO.Path.DirectorySeparatorChar + rit.RuleName + wkExt;
                        if (!System.IO.File.Exists(f1))
                        {
                            f1 = formFile;
                        }
                    }
                    else
                    {
                        f1 = formFile;
                    }

                    // The PDF path is made by replacing the extension text, so every occurrence of
                    // wkExt in the path is replaced. An existing PDF is reused. When conversion
                    // fails, pdfFile becomes null and the workbook is attached under its original
                    // name instead.
                    if (rit.AttPdf)
                    {
                        pdfFile = f1.Replace(wkExt, ".pdf");
                        if (!System.IO.File.Exists(pdfFile))
                        {
                            pdfFile = PdfOperator.Excel2PDF(f1, pdfFile) ? pdfFile : null;
                        }
                        if (string.IsNullOrEmpty(pdfFile))
                        {
                            ta.SetFldBlob("XLsFile", f1, ii);
                            ta.SetFldValue("FileName", fileName, ii);
                        }
                        else
                        {
                            ta.SetFldBlob("XLsFile", pdfFile, ii);
                            ta.SetFldValue("FileName", fileName.Replace(wkExt, ".pdf"), ii);
                        }
                    }
                    else
                    {
                        ta.SetFldBlob("XLsFile", f1, ii);
                        ta.SetFldValue("FileName", fileName, ii);
                    }
                }
                // ii advances for every row, whether or not an attachment was buffered, keeping it
                // aligned with mids.
                ii++;
                rs.MoveNext();
            }

            // Queue rows are written only after the loop, while the picture/link attachment rows
            // were already inserted inside it. The form attachments table is saved only when
            // something could have been buffered.
            if (!tq.Add2DB())
            {
                ThrowError(tq.ErrInfo);
            }

            if (bAttForm)
            {
                if (!ta.Add2DB())
                {
                    ThrowError(ta.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Defines the ES_MailQ columns in the ESSystem database; the names must match those used
        /// by SetFldValue in _URuleApply_Email. WiId and State are declared here but not set there.
        /// </summary>
        private BOTable _TableDef_MailQ()
        {
            var ta = new BOTable();
            ta.JoinTrans(this);
            ta.SetTableName("ES_MailQ", "", "", "", "ESSystem");
            ta.AddField("EmId", CLDBCommon.ESDataTypes.esTypeText, "", "", 20, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("AppId", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("CreTime", CLDBCommon.ESDataTypes.esTypeDateTime, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("EmType", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("MailTo", CLDBCommon.ESDataTypes.esTypeText, "", "", 2000, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("EmSubject", CLDBCommon.ESDataTypes.esTypeText, "", "", 200, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("EmBody", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("WiId", CLDBCommon.ESDataTypes.esTypeText, "", "", 20, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("State", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("rcId", CLDBCommon.ESDataTypes.esTypeText, "", "", 20, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            return ta;
        }

        /// <summary>
        /// Defines the ES_MailQAtt columns used for buffered form attachments; XlsFile is the
        /// binary column that receives the file contents.
        /// </summary>
        private BOTable _TableDef_MailQAtt()
        {
            var ta = new BOTable();
            ta.JoinTrans(this);
            ta.SetTableName("ES_MailQAtt", "", "", "", "ESSystem");
            ta.AddField("EmId", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("AttType", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("RcId", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("PicNo", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("LinkNo", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, true, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("FileName", CLDBCommon.ESDataTypes.esTypeText, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("Partial", CLDBCommon.ESDataTypes.esTypeInt, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            ta.AddField("XlsFile", CLDBCommon.ESDataTypes.esTypeBinary, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true);
            return ta;
        }
        #endregion

        #region "Ins User"
        /// <summary>
        /// Creates or updates users from recordset rows, matched against all existing users in
        /// memory. Changes are buffered, ids are allocated in one block for new users, and each
        /// buffered user is then saved. Rows without a name or login after merging are skipped, and
        /// an unknown AccState stops the apply with an error.
        /// </summary>
        private void _URuleApply_User(CLDBCommon.IESRecordset rs, cRuleBase rule, string rcId, string kk)
        {
            if (rs.eof)
            {
                return;
            }

            // The home settings provide the SynLogin and ExitOnNewLogin defaults copied onto newly
            // created users.
            var bhRepo = new ESHomeRepo();
            bhRepo.Connect(this.st, "", "");
            var bh = bhRepo.GetOne(true);

            cRuleInsDTRepo repo = new cRuleInsDTRepo();
            repo.Connect(m_oDba);
            cRuleInsDT rit = repo.GetOne(rule.RuleId);
            if (rit == null)
            {
                ThrowError(repo.ErrInfo);
            }

            // Users and departments are loaded once before the loop, so users added in this call
            // are not seen when matching later rows.
            ESUserRepo urepo = new ESUserRepo();
            urepo.JoinTrans(this);
            var users = urepo.GetAll();
            ESDeptRepo drepo = new ESDeptRepo();
            drepo.JoinTrans(this);
            var depts = drepo.GetList();
            var deptRoot = drepo.GetOne("_root");

            string uName, uDispName, uDeptFull, uLogin, wxAccount, mobilePhone, email,wxUserId, dingUserId, fsUserId;
            int accSate= -1;
            int nUsers = 0;
            ESDept dept= null;
            ESUser userToDeal = null;
            ESUsers uaddRecs = new ESUsers();
            while (!rs.eof)
            {
                // "notSetManner" marks a column absent from the recordset, so that an empty value
                // in a present column still overwrites. Name and login use "" instead, so an empty
                // name or login never overwrites an existing one.
                uName = "";
                uDispName = "notSetManner";
                uDeptFull = "notSetManner";
                uLogin = "";
                wxAccount = "notSetManner";
                mobilePhone = "notSetManner";
                email = "notSetManner";
                wxUserId= "notSetManner";
                dingUserId= "notSetManner";
                fsUserId= "notSetManner";
                accSate = -1;
                if (rs.TryGetFieldIndex("UserName") > -1)
                {
                    uName = rs.get_fieldsText("UserName", "");
                }
                if (rs.TryGetFieldIndex("DispName") > -1)
                {
                    uDispName = rs.get_fieldsText("DispName", "");
                }
                if (rs.TryGetFieldIndex("DeptFullName") > -1)
                {
                    uDeptFull = rs.get_fieldsText("DeptFullName", "");
                }
                if (rs.TryGetFieldIndex("UserLogin") > -1)
                {
                    uLogin = rs.get_fieldsText("UserLogin","");
                }
                if (rs.TryGetFieldIndex("WxAccount") > -1)
                {
                    wxAccount = rs.get_fieldsText("WxAccount", "");
                }
                if (rs.TryGetFieldIndex("MobilePhone") > -1)
                {
                    mobilePhone = rs.get_fields("MobilePhone", "").ToString();
                }
                if (rs.TryGetFieldIndex("Email") > -1)
                {
                    email = rs.get_fieldsText("Email", "");
                }
                if (rs.TryGetFieldIndex("WxUserId") > -1)
                {
                    wxUserId = rs.get_fieldsText("WxUserId", "");
                }
                if (rs.TryGetFieldIndex("DingUserId") > -1)
                {
                    dingUserId = rs.get_fieldsText("DingUserId", "");
                }
                if (rs.TryGetFieldIndex("FsUserId") > -1)
                {
                    fsUserId = rs.get_fieldsText("FsUserId", "");
                }
                if (rs.TryGetFieldIndex("AccState") > -1)
                {
                    accSate = rs.get_fieldsInt("AccState", 0);
                }

                userToDeal = null;
                // The first existing user matching any non-empty identifier wins, checked in the
                // order name, login, phone, email, then the three external user ids.
                foreach (var u in users)
                {
                    if ((!string.IsNullOrEmpty(uName) && u.Name == uName)
                        || (!string.IsNullOrEmpty(uLogin) && u.Login == uLogin)
                        || (!string.IsNullOrEmpty(mobilePhone) && u.MobilePhone == mobilePhone)
                        || (!string.IsNullOrEmpty(email) && u.Email == email)
                        || (!string.IsNullOrEmpty(wxUserId) && u.WxUserId == wxUserId)
                        || (!string.IsNullOrEmpty(dingUserId) && u.DingUserId == dingUserId)
                        || (!string.IsNullOrEmpty(fsUserId) && u.FsUserId == fsUserId))
                    {
                        userToDeal = u;
                        break;
                    }
                }
                // An existing user is left untouched unless the rule allows updating existing
                // users.
                if (userToDeal != null && !rit.UpdWhenExists)
                {
                    rs.MoveNext();
                    continue;
                }
                // Only new users are counted, because only they need ids from the allocator below.
                if (userToDeal == null)
                {
                    userToDeal = new ESUser();
                    nUsers++;
                    userToDeal.SynLogin = bh.UiOption.SynLogin;
                    userToDeal.ExitOnNewLogin = bh.UiOption.ExitOnNewLogin;
                }
                // With a DeptFullName column, the department is looked up by full name. Without
                // it, the user's current department is kept. If no department is found, the root
                // department is used.
                if (uDeptFull != "notSetManner")
                {
                    dept = depts.Find(o => o.FullName == uDeptFull);
                }
                else
                {
                    dept = depts.Find(o => o.Id == userToDeal.DeptId);
                }

                if (uName != "")
                {
                    userToDeal.Name = uName;
                }
                if (uDispName != "notSetManner")
                {
                    userToDeal.DispName = uDispName;
                }
                userToDeal.DeptId = dept == null ? deptRoot.Id : dept.Id;
                if (uLogin != "")
                {
                    userToDeal.Login = uLogin;
                }
                if (wxAccount != "notSetManner")
                {
                    userToDeal.WxAccount = wxAccount;
                }
                if (mobilePhone != "notSetManner")
                {
                    userToDeal.MobilePhone = mobilePhone;
                }
                if (email != "notSetManner")
                {
                    userToDeal.Email = email;
                }
                if (wxUserId != "notSetManner")
                {
                    userToDeal.WxUserId = wxUserId;
                }
                if (dingUserId != "notSetManner")
                {
                    userToDeal.DingUserId = dingUserId;
                }
                if (fsUserId != "notSetManner")
                {
                    userToDeal.FsUserId = fsUserId;
                }
                // AccState is applied only when the column exists and must be a defined
                // CESEnum_UserState value.
                if (accSate != -1)
                {
                    if (!Enum.IsDefined(typeof(CESEnum_UserState), accSate))
                    {
                        ThrowError(ResourceExternal.LoadResString("R35884", "指定的用户状态不存在"));
                    }
                    userToDeal.AccState = accSate;
                }

                // The check runs after merging, so an existing user keeps qualifying through its
                // stored name and login.
                if (userToDeal.Name == "" || userToDeal.Login == "")
                {
                    rs.MoveNext();
                    continue;
                }
                uaddRecs.Add(userToDeal);

                rs.MoveNext();
            }
            // With nothing buffered, no ids are allocated and nothing is saved.
            if (uaddRecs.Count == 0)
            {
                return;
            }

            int userId = 0;
            // One block of nUsers ids is requested. Users still at Id 0 take consecutive values
            // from it in buffer order, e.g. a start of 100 with three new users gives 100, 101,
            // 102.
            if (nUsers > 0)
            {
                userId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdUserId, nUsers);
            }
            var apRepo = new ESAddPropSettingRepo();
            apRepo.Connect(this.st, "", "");
            int nPropCount = 0;
            var vProps = apRepo.GetAll(ref nPropCount);
            for (int j = 0; j < uaddRecs.Count; j++)
            {
                userToDeal = uaddRecs[j];
                if (userToDeal.Id == 0)
                {
                    userToDeal.Id = userId;
                    userId++;
                }
                // Each user is saved with the additional property settings loaded above, and the
                // first failed save stops the remaining saves.
                if (!urepo.Save(ref userToDeal,false,false,false,null,vProps))
                {
                    ThrowError(urepo.ErrInfo);
                }
            }
        }

        #endregion
    }
