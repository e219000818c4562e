/*
 * Repository code for report templates, built on a shared MainTable and named sub-tables whose
 * filters each public query resets with ClearValuesAndFilter before setting its own. Lock,
 * lock-delete and hide expressions are checked through cRuleChgFormState.GetSpec_, which returns a
 * spec text and may rewrite the expression, data sets and join condition. This happens either for
 * one template in memory, where the relations are collected into a dictionary, or in bulk for
 * stored rows, where the relations go through ESDataRef. Index specs have their table and field
 * tokens normalized to id form before a readable description is rebuilt. The remaining methods
 * list templates under different permission and join filters, or move template pictures between
 * the local store, the database and files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using ESBasic;
using ICSharpCode.SharpZipLib.Zip;

using CLDBCommon;
using SpireHelper;

    public partial class cTmpRepo :cBORepo
    {
        /// <summary>
        /// Works through three blocks in a fixed order: lock, lock-delete and hide. In each, if the
        /// matching IfXxxByExp flag is off, the expression fields on x are blanked and an empty
        /// relation is recorded. Otherwise the helper checks the expression, and the rewritten
        /// text, data sets, join condition, spec and date dependence are written back to x along
        /// with the relations found. Dictionary.Add throws on an existing key, so relas must not
        /// already hold any of the three keys.
        /// </summary>
        private void _GenerateLockOrNoDeleteSpec(ref cTmp x, ref Dictionary<Enum_DataRef_RefType, ESType_RuleRelation> relas)
        {
            string checkSpec = "";
            string expr = "";
            string dts = "";
            string joinCond = "";
            bool timeRelated = false;
            // One rule object serves all three blocks, so after each helper call rule.Rela
            // describes only that call's expression.
            cRuleChgFormState rule = new cRuleChgFormState();
            rule.RtId = x.RtId;
            // Whenever the helper runs, it assigns rule.Dts itself, so this value is not what
            // GetSpec_ sees.
            rule.Dts = x.LockDts;

            ESType_RuleRelation rela = null;

            #region Lock
            if (!x.IfLockByExp)
            {
                x.LockExpText = "";
                x.LockDts = "";
                x.LockJoinCond = "";
                x.LockExpSpec = "";
                x.LockExpDependDate = false;

                // An empty relation is still added, so callers find an entry for every one of the
                // three kinds.
                rela = new ESType_RuleRelation();
                rela.RelaRtts = "";
                rela.RelaRtfs = "";
                rela.RelaDataTables = "";
                rela.RelaDataFields = "";
                relas.Add(Enum_DataRef_RefType.eRefInLockExp, rela);
            }
            else
            {
                expr = x.LockExpText;
                dts = x.LockDts;
                joinCond = x.LockJoinCond;
                // expr, dts and joinCond are passed by reference so the helper can return the
                // versions GetSpec_ rewrote. timeRelated is overwritten on each call.
                checkSpec = _GenerateLockOrNoDeleteSpec(rule, x.RtId, Enum_esExpUseFor.esLockExp, ref  expr, ref  dts, ref joinCond, ref  timeRelated);
                x.LockExpText = expr;
                x.LockDts = dts;
                x.LockJoinCond = joinCond;
                x.LockExpSpec = checkSpec;
                x.LockExpDependDate = timeRelated;

                rela = new ESType_RuleRelation();
                // The four relation strings are copied into a new object, so a later helper call
                // on the shared rule cannot change this dictionary entry.
                rela.RelaRtts = rule.Rela.RelaRtts;
                rela.RelaRtfs = rule.Rela.RelaRtfs;
                rela.RelaDataTables = rule.Rela.RelaDataTables;
                rela.RelaDataFields = rule.Rela.RelaDataFields;
                relas.Add(Enum_DataRef_RefType.eRefInLockExp, rela);
            }
            #endregion

            #region LockDelete
            // The lock-delete block follows the same pattern, under key eRefInLockDeleteExp.
            if (!x.IfLockDeleteByExp)
            {
                x.LockDeleteExpText = "";
                x.LockDeleteDts = "";
                x.LockDeleteJoinCond = "";
                x.LockDeleteExpSpec = "";
                x.LockDeleteExpDependDate = false;

                rela = new ESType_RuleRelation();
                rela.RelaRtts = "";
                rela.RelaRtfs = "";
                rela.RelaDataTables = "";
                rela.RelaDataFields = "";
                relas.Add(Enum_DataRef_RefType.eRefInLockDeleteExp, rela);
            }
            else
            {
                expr = x.LockDeleteExpText;
                dts = x.LockDeleteDts;
                joinCond = x.LockDeleteJoinCond;
                checkSpec = _GenerateLockOrNoDeleteSpec(rule, x.RtId, Enum_esExpUseFor.eslockDeleteExp, ref  expr, ref  dts, ref  joinCond, ref  timeRelated);
                x.LockDeleteExpText = expr;
                x.LockDeleteDts = dts;
                x.LockDeleteJoinCond = joinCond;
                x.LockDeleteExpSpec = checkSpec;
                x.LockDeleteExpDependDate = timeRelated;

                rela = new ESType_RuleRelation();
                rela.RelaRtts = rule.Rela.RelaRtts;
                rela.RelaRtfs = rule.Rela.RelaRtfs;
                rela.RelaDataTables = rule.Rela.RelaDataTables;
                rela.RelaDataFields = rule.Rela.RelaDataFields;
                relas.Add(Enum_DataRef_RefType.eRefInLockDeleteExp, rela);
            }
            #endregion

            #region Hid
            // The hide block follows the same pattern, under key eRefInHidExp.
            if (!x.IfHidByExp)
            {
                x.HidExpText = "";
                x.HidDts = "";
                x.HidJoinCond = "";
                x.HidExpSpec = "";
                x.HidExpDependDate = false;

                rela = new ESType_RuleRelation();
                rela.RelaRtts = "";
                rela.RelaRtfs = "";
                rela.RelaDataTables = "";
                rela.RelaDataFields = "";
                relas.Add(Enum_DataRef_RefType.eRefInHidExp, rela);
            }
            else
            {
                expr = x.HidExpText;
                dts = x.HidDts;
                joinCond = x.HidJoinCond;
                checkSpec = _GenerateLockOrNoDeleteSpec(rule, x.RtId, Enum_esExpUseFor.esHidExp, ref  expr, ref  dts, ref  joinCond, ref  timeRelated);
                x.HidExpText = expr;
                x.HidDts = dts;
                x.HidJoinCond = joinCond;
                x.HidExpSpec = checkSpec;
                x.HidExpDependDate = timeRelated;

                rela = new ESType_RuleRelation();
                rela.RelaRtts = rule.Rela.RelaRtts;
                rela.RelaRtfs = rule.Rela.RelaRtfs;
                rela.RelaDataTables = rule.Rela.RelaDataTables;
                rela.RelaDataFields = rule.Rela.RelaDataFields;
                relas.Add(Enum_DataRef_RefType.eRefInHidExp, rela);
            }
            #endregion
        }

        /// <summary>
        /// 检查并生成说明
        /// </summary>
        private string _GenerateLockOrNoDeleteSpec(cRuleChgFormState rule, string rtId, Enum_esExpUseFor useFor, ref string expr, ref string dts, ref string joinCond, ref bool timeRelated, string replaceDtName = "", string replaceFldNames = "")
        {
            // Loads the expression inputs into rule, asks GetSpec_ for a spec, and hands the
            // possibly rewritten inputs back through the ref parameters. An empty spec counts as
            // failure. The two optional replace names are passed straight through to GetSpec_.
            string checkSpec = "";
            // Usage is set before GetSpec_ runs, so the check is done for the kind of expression
            // named by useFor.
            rule.Usage = useFor;
            rule.FilterCond = expr;
            rule.Dts = dts;
            rule.JoinCond = joinCond;
            checkSpec = rule.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
            // On failure, lock and lock-delete expressions share error 52811 and hide expressions
            // use 52841, each filled with rule.ErrDescription. Any other usage reports
            // rule.ErrInfo instead.
            if (string.IsNullOrEmpty(checkSpec))
            {
                if (useFor == Enum_esExpUseFor.esLockExp || useFor == Enum_esExpUseFor.eslockDeleteExp)
                {
                    ThrowError(52811, new string[] { rule.ErrDescription });
                }
                else if (useFor == Enum_esExpUseFor.esHidExp)
                {
                    ThrowError(52841, new string[] { rule.ErrDescription });
                }
                else
                {
                    ThrowError(rule.ErrInfo);
                }
            }

            // The outputs come from the rule rather than from the inputs, so any rewriting
            // GetSpec_ did reaches the caller.
            expr = rule.FilterCond;
            dts = rule.Dts;
            joinCond = rule.JoinCond;
            timeRelated = rule.TimeRelated;
            return checkSpec;
        }

        /// <summary>
        /// 更新锁定和不可删除表达式的说明
        /// </summary>
        internal void RefreshLockOrNoDeleteSpec_(string rtIds, string replaceDtName = "", string replaceFldNames = "")
        {
            // Takes a comma-separated list of template ids and regenerates specs for every stored
            // lock, lock-delete and hide expression that is enabled. It then saves the rewritten
            // columns and records their data references. An empty list does nothing.
            if (string.IsNullOrEmpty(rtIds))
            {
                return;
            }

            bool refreshExpWithRefInfo = !string.IsNullOrEmpty(replaceDtName)||!string.IsNullOrEmpty(replaceFldNames);

            // The first id opens an "in" filter and the rest are appended to it. For example,
            // "A,B,C" sets RtId in (A) and then adds B and C.
            this.ClearValuesAndFilter();
            string[] tpls = rtIds.Split(',');
            this.MainTable.SetFilter("RtId",tpls[0],"in");
            for(int i=1;i<tpls.Length;i++)
            {
                this.MainTable.AddValue2Filter("RtId", tpls[i]);
            }
            // clmns holds the key and flag columns, which are only read. clmns2 holds the
            // expression columns that may be rewritten, and only these are saved at the end.
            string clmns = "RtId,IfLockByExp,IfLockDeleteByExp";
            string clmns2 = "LockExpText,LockExpSpec,LockDependDate,LockDts,LockJoinCond,LockDeleteExpText,LockDeleteExpSpec,LockDeleteDependDate,LockDeleteDts,LockDeleteJoinCond";
            clmns+= ",IfHidByExp";
            clmns2 += ",HidExpText,HidExpSpec,HidDependDate,HidDts,HidJoinCond";
            if (!this.MainTable.GetList(false, clmns + "," + clmns2))
            {
                ThrowError(this.MainTable.ErrInfo);
            }
            // If no template matches, the method returns before any rule checking or
            // data-reference writing.
            if (this.MainTable.RecordNum == 0)
            {
                return;
            }

            // dataRef is given this repository's m_oDba through JoinTrans, so its reference writes
            // use the same accessor as the spec update.
            ESDataRef dataRef = new ESDataRef();
            dataRef.JoinTrans(this.m_oDba);

            // A single rule is reused across all rows and kinds. RtId is set per row, and each
            // block sets Usage, FilterCond, Dts and JoinCond before calling GetSpec_, so no input
            // carries over from the previous block.
            cRuleChgFormState rule = new cRuleChgFormState();

            string checkSpec = "";
            string expr = "";
            string joinCond = "";
            string dts = "";
            string rtId = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                rtId = this.MainTable.GetFldText("RtId", i);
                rule.RtId = rtId;
                // Only a flag value of 1 triggers regeneration. For any other value, that row's
                // stored lock columns are left as read and no reference is set.
                if (this.MainTable.GetFldValue<int>("IfLockByExp", i) == 1)
                {
                    expr = this.MainTable.GetFldText("LockExpText", i);
                    joinCond = this.MainTable.GetFldText("LockJoinCond", i);
                    dts = this.MainTable.GetFldText("LockDts", i);

                    rule.Usage = Enum_esExpUseFor.esLockExp;
                    rule.FilterCond = expr;
                    rule.Dts = dts;
                    rule.JoinCond = joinCond;
                    checkSpec = rule.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
                    // Unlike the single-template helper, every kind here reports rule.ErrInfo on
                    // failure rather than a numbered error.
                    if (string.IsNullOrEmpty(checkSpec))
                    {
                        ThrowError(rule.ErrInfo);
                    }

                    // The text, join condition and data sets are stored as GetSpec_ left them, so
                    // normalized forms replace what was read.
                    MainTable.SetFldValue("LockExpText", rule.FilterCond, i);
                    MainTable.SetFldValue("LockJoinCond", rule.JoinCond, i);
                    MainTable.SetFldValue("LockDts", rule.Dts, i);
                    MainTable.SetFldValue("LockExpSpec", checkSpec, i);
                    // The date-dependence flag is stored as 1 or 0.
                    MainTable.SetFldValue("LockDependDate", rule.TimeRelated?1:0, i);

                    // The relations are recorded per template and per expression kind, from the
                    // Rela that GetSpec_ just filled.
                    dataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockExp, rtId
                        , rule.Rela.RelaRtts, rule.Rela.RelaRtfs, rule.Rela.RelaDataTables, rule.Rela.RelaDataFields);
                }
               
                if (this.MainTable.GetFldValue<int>("IfLockDeleteByExp", i) == 1)
                {
                    expr = this.MainTable.GetFldText("LockDeleteExpText", i);
                    joinCond = this.MainTable.GetFldText("LockDeleteJoinCond", i);
                    dts = this.MainTable.GetFldText("LockDeleteDts", i);

                    rule.Usage = Enum_esExpUseFor.eslockDeleteExp;
                    rule.FilterCond = expr;
                    rule.Dts = dts;
                    rule.JoinCond = joinCond;
                    checkSpec = rule.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
                    if (string.IsNullOrEmpty(checkSpec))
                    {
                        ThrowError(rule.ErrInfo);
                    }

                    MainTable.SetFldValue("LockDeleteExpText", rule.FilterCond, i);
                    MainTable.SetFldValue("LockDeleteJoinCond", rule.JoinCond, i);
                    MainTable.SetFldValue("LockDeleteDts", rule.Dts, i);
                    MainTable.SetFldValue("LockDeleteExpSpec", checkSpec, i);
                    MainTable.SetFldValue("LockDeleteDependDate", rule.TimeRelated ? 1 : 0, i);

                    dataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockDeleteExp, rtId
                        , rule.Rela.RelaRtts, rule.Rela.RelaRtfs, rule.Rela.RelaDataTables, rule.Rela.RelaDataFields);
                }

                #region 隐藏判断条件
                // The hide block follows the same pattern, using the Hid* columns and
                // eRefInHidExp.
                if (this.MainTable.GetFldValue<int>("IfHidByExp", i) == 1)
                {
                    expr = this.MainTable.GetFldText("HidExpText", i);
                    joinCond = this.MainTable.GetFldText("HidJoinCond", i);
                    dts = this.MainTable.GetFldText("HidDts", i);

                    rule.Usage = Enum_esExpUseFor.esHidExp;
                    rule.FilterCond = expr;
                    rule.Dts = dts;
                    rule.JoinCond = joinCond;
                    checkSpec = rule.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
                    if (string.IsNullOrEmpty(checkSpec))
                    {
                        ThrowError(rule.ErrInfo);
                    }

                    MainTable.SetFldValue("HidExpText", rule.FilterCond, i);
                    MainTable.SetFldValue("HidJoinCond", rule.JoinCond, i);
                    MainTable.SetFldValue("HidDts", rule.Dts, i);
                    MainTable.SetFldValue("HidExpSpec", checkSpec, i);
                    MainTable.SetFldValue("HidDependDate", rule.TimeRelated ? 1 : 0, i);

                    dataRef.SetDataRef(Enum_DataRef_RefType.eRefInHidExp, rtId
                        , rule.Rela.RelaRtts, rule.Rela.RelaRtfs, rule.Rela.RelaDataTables, rule.Rela.RelaDataFields);
                }
               #endregion

            }
            // A single save after the loop writes the clmns2 columns of every row, keyed by RtId,
            // including rows whose flags were off and whose values are unchanged.
            if (!this.MainTable.Update2DB(-1, "RtId", clmns2))
            {
                ThrowError(this.MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// 更新联系关系
        /// </summary>
        public void RefreshIndexSpec(string rtId, string sysKeys, string sysSpecs)
        {
            // Rewrites a template's stored index spec so that every field token uses the id form
            // <Tn.Fm> and every known system name uses its key. It drops tokens whose table or
            // field no longer exists, then saves the spec with a readable description. Everything
            // runs inside one transaction, opened here and closed in finally.
            bool trans = false;
            try
            {
                // The transaction starts before any check, so every early return below still goes
                // through the finally block's EndTrans.
                this.BeginTrans(ref trans);

                if (string.IsNullOrEmpty(rtId))
                {
                    return;
                }

                BOTable boTable = this.SubTable("ES_Tmp");
                boTable.ClearValuesAndFilter();
                boTable.SetFilter("RtId", rtId, "=", null);
                // Reads indexSpec and indexType from the template's ES_Tmp row.
                if (!boTable.GetOne("indexSpec,indexType"))
                {
                    this.ThrowError(boTable.ErrInfo);
                }
                if (boTable.RecordNum == 0)
                {
                    return;
                }
                // An indexType of "0" leaves the spec untouched.
                if (boTable.GetFldText("indexType", 0) == "0")
                {
                    return;
                }

                // Only created tables of this template with Style 1 are loaded. Tokens are
                // resolved and validated against this set alone.
                CESType_FilterRtTable tableFilter = new CESType_FilterRtTable();
                tableFilter.RtId = rtId;
                tableFilter.Style = 1;
                tableFilter.CreatedOnly = true;
                ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                rtTableRepo.Connect(this.m_oDba);
                ESRtTables tables = rtTableRepo.GetAll(tableFilter);

                // existedRelations maps each table id found in the spec to a comma list of its
                // field ids. For example, T5.F7 and T5.F9 give 5 → "7,9".
                Dictionary<int, string> existedRelations = new Dictionary<int, string>();
                // indexSpec is the scan cursor and is cut down after each token. settedIndexSpec
                // is the full text that gets rewritten and saved.
                string indexSpec = boTable.GetFldText("indexSpec", 0);
                string settedIndexSpec = boTable.GetFldText("indexSpec", 0);
                string tableClmn = "";
                string fldClmn = "";
                int tableId = 0;
                int fldId = 0;
                int firstIndex = 0;
                int secondIndex = 0;
                int lastIndex = 0;
                string formula = "";
                // Each pass handles the text between the next '<' and the following '>'. If there
                // is no closing '>', the scan stops.
                firstIndex = indexSpec.IndexOf('<');
                while (firstIndex >= 0)
                {
                    lastIndex = indexSpec.IndexOf('>', firstIndex + 1);
                    if (lastIndex < 0)
                    {
                        break;
                    }
                    formula = indexSpec.Substring(firstIndex + 1, lastIndex - firstIndex - 1);
                    // Tokens that begin with '{' are skipped without changes.
                    if (formula.Substring(0, 1)=="{")
                    {
                        indexSpec = indexSpec.Substring(lastIndex + 1);
                        firstIndex = indexSpec.IndexOf('<');
                        continue;
                    }
                    // The token splits at its first '.'. "T12.F3" gives table part "T12", where
                    // "12" is numeric, so it goes straight to id parsing. "Sales.Amount" fails the
                    // numeric test and is looked up by name.
                    secondIndex = formula.IndexOf('.');
                    tableClmn = secondIndex < 0 ? formula : formula.Substring(0, secondIndex);
                    fldClmn = secondIndex < 0 ? "" : formula.Substring(secondIndex + 1);
                    if (secondIndex < 0 || !Pubfunc.IsNumeric(tableClmn.Substring(1)))
                    {
                        // A name match is rewritten to id form in both strings. For example,
                        // "<Sales.Amount>" with RttId 5 and Id 7 becomes "<T5.F7>". The scan end
                        // is recomputed because the text length changed, and the token then falls
                        // through to id parsing.
                        ESRtField fld = tables.FindFld(tableClmn, fldClmn);
                        if (fld != null)
                        {
                            indexSpec = indexSpec.Replace("<" + formula + ">", "<T" + fld.RttId.ToString() + ".F" + fld.Id + ">");
                            settedIndexSpec = settedIndexSpec.Replace("<" + formula + ">", "<T" + fld.RttId.ToString() + ".F" + fld.Id + ">");
                            tableClmn = "T" + fld.RttId.ToString();
                            fldClmn = "F" + fld.Id;
                            lastIndex = indexSpec.IndexOf('>', firstIndex + 1);
                        }
                        else
                        {
                            // If the name is not a field, it is checked against the comma list
                            // sysSpecs and swapped for the item at the same position in sysKeys.
                            // With sysSpecs "A,B" and sysKeys "x,y", "<B>" becomes "<y>". sysKeys
                            // must have at least as many items as sysSpecs.
                            if (Pubfunc.f_itemExists(formula,sysSpecs,"," ))
                            {
                                int index = Array.IndexOf(sysSpecs.Split(','),formula );
                                string key = sysKeys.Split(',')[index];
                                indexSpec = indexSpec.Replace("<" + formula + ">", "<" + key + ">");
                                settedIndexSpec = settedIndexSpec.Replace("<" + formula + ">", "<" + key + ">");
                                lastIndex = indexSpec.IndexOf('>', firstIndex + 1);
                                indexSpec = indexSpec.Substring(lastIndex + 1);
                                firstIndex = indexSpec.IndexOf('<');
                                continue;
                            }
                            // A name that is neither a field nor a system spec is left as written.
                            indexSpec = indexSpec.Substring(lastIndex + 1);
                            firstIndex = indexSpec.IndexOf('<');
                            continue;
                        }
                    }

                    // The ids are read after the leading letter, so "T12" gives 12 and "F3" gives
                    // 3.
                    tableId = int.Parse(tableClmn.Substring(1));
                    fldId = int.Parse(fldClmn.Substring(1));
                    if (!existedRelations.ContainsKey(tableId))
                    {
                        existedRelations.Add(tableId, fldId.ToString());
                    }
                    else
                    {
                        existedRelations[tableId] += "," + fldId.ToString();
                    }
                    indexSpec = indexSpec.Substring(lastIndex + 1);
                    firstIndex = indexSpec.IndexOf('<');
                }

                // Id tokens whose table is not among the loaded tables, or whose field is not in
                // that table, are deleted from settedIndexSpec.
                foreach (int key in existedRelations.Keys)
                {
                    string[] fldTmps = existedRelations[key].Split(',');
                    if (!tables.ContainsId(key))
                    {
                        for (int j = 0; j < fldTmps.Length; j++)
                        {
                            settedIndexSpec = settedIndexSpec.Replace("<T" + key.ToString() + ".F" + fldTmps[j] + ">", "");
                        }
                    }
                    else
                    {
                        ESRtTable tab = tables.ItemById(key);
                        for (int j = 0; j < fldTmps.Length; j++)
                        {
                            if (!tab.Fields.ContainsId(Convert.ToInt32(fldTmps[j])))
                            {
                                settedIndexSpec = settedIndexSpec.Replace("<T" + key.ToString() + ".F" + fldTmps[j] + ">", "");
                            }
                        }
                    }
                }

                // The description is built from the cleaned spec, so dropped tokens do not appear
                // in it.
                string indexDesc = MakeIndexDesc(rtId, settedIndexSpec, tables, sysKeys, sysSpecs);
                boTable.SetFldValue("RtId", rtId, rtId);
                boTable.SetFldValue("indexSpec", settedIndexSpec, 0);
                boTable.SetFldValue("indexDesc", indexDesc, 0);
                // Only indexDesc and indexSpec are written, keyed by RtId.
                if (!boTable.Update2DB(-1, "RtId", "indexDesc,indexSpec"))
                {
                    this.ThrowError(boTable.ErrInfo);
                }

                this.CommitTrans(ref trans);

            }
            catch (Exception ex)
            {
                // Only the caught exception's message is passed on through ThrowError.
                ThrowError(ex.Message);
            }
            finally
            {
                // EndTrans receives the trans flag on every exit path, whether the method commits,
                // returns early or throws.
                this.EndTrans(trans);
            }
        }

      
        /// <summary>
        /// Reverses the id forms into display names. Each "&lt;key&gt;" from sysKeys becomes
        /// "&lt;name&gt;" at the same position in sysSpecs, then each "&lt;T{table id}.F{field
        /// id}&gt;" becomes "&lt;TableName.FieldName&gt;", so "&lt;T5.F7&gt;" turns into
        /// "&lt;Sales.Amount&gt;". sysSpecs must have at least as many items as sysKeys.
        /// </summary>
        private string MakeIndexDesc(string rtId, string spec, ESRtTables rtTables, string sysKeys, string sysSpecs)
        {
            string indexSpec = spec;
            string[] names = sysSpecs.Split(',');
            string[] keys = sysKeys.Split(',');
            for (int j = 0; j < keys.Length; j++)
            {
                indexSpec = indexSpec.Replace("<" + keys[j] + ">", "<" + names[j] + ">");
            }
            foreach (ESRtTable tab in rtTables)
            {
                foreach (ESRtField fld in tab.Fields)
                {

                    indexSpec = indexSpec.Replace("<T" + tab.Id.ToString() + ".F" + fld.Id + ">", "<" + tab.Name + "." + fld.Name + ">");
                }
            }
            return indexSpec;
        }

        /// <summary>
        /// Lists templates with ObjType 1, optionally narrowed by comma lists of names or ids and
        /// by a class. A classId of 0 means no class filter. Returns null if GetList fails, and
        /// otherwise a cTmps keyed by RtId.
        /// </summary>
        public cTmps GetAll(string rtNames="",int classId=0,string rtIds="",bool selectMainOnly=true)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            if(!string.IsNullOrEmpty(rtNames))
            {
                this.MainTable.SetFilterIn("ObjName",rtNames);
            }
            if (!string.IsNullOrEmpty(rtIds))
            {
                this.MainTable.SetFilterIn("RtId", rtIds);
            }
            if (classId != 0)
            {
                this.MainTable.SetFilter("ClassId", classId);
            }
            string orderClmn = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            // selectMainOnly is passed through to GetList, together with the fixed ordering by
            // path, order numbers and object number.
            if (!this.GetList(true, false, orderClmn, selectMainOnly))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                // Each template is built from row i of MainTable. Because results are keyed by
                // RtId, GetAll_WithoutWorkflow can remove entries by id.
                tmp = this._GetBO(i, false, false);
                results.Add(tmp.RtId, tmp);
            }
            return results;
        }

        /// <summary>
        /// 获取模板中文名。
        /// </summary>
        /// <param name="rtIds"></param>
        /// <returns></returns>
        public Dictionary<string,string> GetRtNames(string rtIds)
        {
            // Reads only the ES_Tmp sub-table for the given ids, and returns null if that read
            // fails. Dictionary.Add throws on a repeated RtId, so each id is expected to appear
            // once.
            this.ClearValuesAndFilter();
            BOTable boTab = this.SubTable("ES_Tmp");
            boTab.SetFilterIn("RtId", rtIds);
            if (!boTab.GetList(false, "RtId,RtName"))
            {
                return null;
            }
            Dictionary<string, string> mate = new Dictionary<string, string>();
            for (int i = 0; i < boTab.RecordNum; i++)
            {
                mate.Add(boTab.GetFldValue<string>("RtId", i), boTab.GetFldValue<string>("RtName", i));
            }
            return mate;
        }

        /// <summary>
        /// 获取模板的Web可填报状态。
        /// </summary>
        /// <param name="rtIds"></param>
        /// <returns></returns>
        public Dictionary<string, bool> GetWebFillable(string rtIds="")
        {
            // An empty rtIds applies no filter, so every ES_TmpProp row is returned. Only a
            // WebFillable value of 1 maps to true.
            this.ClearValuesAndFilter();
            BOTable boTab = this.SubTable("ES_TmpProp");
            if (!string.IsNullOrEmpty(rtIds))
            {
                boTab.SetFilterIn("RtId", rtIds);
            }
            if (!boTab.GetList(false, "RtId,WebFillable"))
            {
                return null;
            }
            Dictionary<string, bool> mate = new Dictionary<string, bool>();
            for (int i = 0; i < boTab.RecordNum; i++)
            {
                mate.Add(boTab.GetFldValue<string>("RtId", i), boTab.GetFldValue<int>("WebFillable", i)==1);
            }
            return mate;
        }

        public cTmps GetAll_WithWorkflow()
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            // A filter requiring a non-empty RtId is added on the ES_WorkFlow sub-table alongside
            // the ObjType 1 filter, and GetList then reads the templates.
            BOTable boFlow = SubTable("ES_WorkFlow");
            boFlow.SetFilter("RtId", "", "<>");
            string orderClmn = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            if (!this.GetList(false, false, orderClmn, true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp.RtId, tmp);
            }
            return results;
        }

        public cTmps GetAll_WithoutWorkflow()
        {
            this.ClearValuesAndFilter();
            // Both calls reset filters themselves. The result is the plain GetAll list minus every
            // RtId found in the workflow list, which works because both lists are keyed by RtId.
            cTmps tmps = this.GetAll_WithWorkflow();
            cTmps results = this.GetAll();
            foreach (cTmp tmp in tmps)
            {
                results.Remove(tmp.RtId);
            }

            return results;
        }

        public cTmps GetAll_HasData(int userId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            // The ES_v_TmpUserData sub-table is filtered to the user. Unlike GetAll, results here
            // are added without an explicit RtId key.
            BOTable boExs = SubTable("ES_v_TmpUserData");
            boExs.SetFilter("UserId", userId);
            string orderClmn = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            if (!this.GetList(false, false, orderClmn, true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        public cTmps GetAll(int userId, int agentId=0, bool canFill = false, bool canDownLoad = false, bool initData=false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            BOTable boAcl = null;

            // doGet stays true only when none of canFill, initData, agentId or canDownLoad
            // applies. Its value is passed as GetList's first argument.
            bool doGet = true;

            boAcl = SubTable("ES_v_TmpAclUser");
            boAcl.SetFilter("UserId", userId);
            if (canFill)
            {
                boAcl.SetFilter("c", 1);
                doGet = false;
            }
            if (initData)
            {
                boAcl.SetFilter("InitData", 1);
                doGet = false;
            }
            if (agentId != 0)
            {
                // Reassigning boAcl only changes which sub-table the following filters go to.
                // Filters already set on ES_v_TmpAclUser are not cleared.
                boAcl = SubTable("ES_v_ValidAgent");
                boAcl.SetFilter("UserId", userId);
                boAcl.SetFilter("AgentUserId", agentId);
                doGet = false;
            }
            if (canDownLoad)
            {
                // Download permission is filtered on ES_TmpProp rather than on the user's access
                // view.
                boAcl = SubTable("ES_TmpProp");
                boAcl.SetFilter("CanDownload", 1);
                doGet = false;
            }

            string orderClmn = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            if (!this.GetList(doGet, false, orderClmn, true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        public cTmps GetAll_ExistPicOrLink()
        {
            this.ClearValuesAndFilter();
            // No ObjType filter is set here. Templates qualify through the ES_v_Rtfs sub-table
            // when a BaseType is either upload image or link, and hasDistinct is passed together
            // with a short list of main fields.
            BOTable boExs = SubTable("ES_v_Rtfs");
            boExs.SetFilter("BaseType", (int)Enum_BaseType.bsUploadImg, "in", null);
            boExs.AddValue2Filter("BaseType", (int)Enum_BaseType.bsLink);
            if (!this.GetList(false, false, mainFlds: "RtId,ObjNo,ObjName,ClassName", hasDistinct: true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        public cTmps GetAllByUserAuth(int userId, bool R = false, bool C = false, bool U = false, bool D = false, string rtId="")
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            BOTable boAcl = null;

            boAcl = SubTable("ES_v_TmpAclUser");
            // Each flag that is true adds a requirement that the matching column equal 1, while
            // false flags add nothing. With R and U set, for example, both R=1 and U=1 must hold.
            boAcl.SetFilter("UserId", userId);
            if (R)
                boAcl.SetFilter("R", 1);
            if (C)
                boAcl.SetFilter("C", 1);
            if (U)
                boAcl.SetFilter("U", 1);
            if (D)
                boAcl.SetFilter("D", 1);
            if (!string.IsNullOrEmpty(rtId))
            {
                boAcl.SetFilter("RtId", rtId);
            }

            // An empty order string is passed, unlike the other lists.
            if (!this.GetList(false, false, "", true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        public cTmps GetAllForDesigner(int userId, bool dgn = false, bool qry = false, bool rewrite = false, bool map = false, bool simple = false, bool withWorkflow=false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            // Each true permission flag adds a column=1 filter on ES_DesignAcl for this user.
            BOTable boAcl = SubTable("ES_DesignAcl");
            boAcl.SetFilter("UserId", userId);
            if (dgn)
            {
                boAcl.SetFilter("Dgn", 1);
            }
            if (qry)
            {
                boAcl.SetFilter("Qry", 1);
            }
            if (rewrite)
            {
                boAcl.SetFilter("Rewrite", 1);
            }
            if (map)
            {
                boAcl.SetFilter("Map", 1);
            }
            if (simple)
            {
                // simple switches to filtering ES_Rtts on Style 1, and withWorkflow adds a
                // non-empty RtId filter on ES_WorkFlow. Neither clears the ES_DesignAcl filters
                // already set.
                boAcl = SubTable("ES_Rtts");
                boAcl.SetFilter("Style", 1);
            }
            if (withWorkflow)
            {
                boAcl = SubTable("ES_WorkFlow");
                boAcl.SetFilter("RtId", "", "<>");
            }
            string orderClmn = "OrdPath,OrdNum,TmpOrdNum,ObjNo";
            if (!this.GetList(false, false, orderClmn, true))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        /// <summary>
        ///  获取用户可用的模板, 排序不重要
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public cTmps GetAll_UseByUser(int userId)
        {
            // Templates come through the user's ES_v_UserMenu rows whose ItmType is one of the
            // three listed codes. The ObjType filter sits on that sub-table, not on MainTable, and
            // no ordering is requested.
            this.ClearValuesAndFilter();
            BOTable boAcl = SubTable("ES_v_UserMenu");
            boAcl.SetFilter("UserId", userId);
            boAcl.SetFilterIn("ItmType", "TR,TRWC,TRW");
            boAcl.SetFilter("ObjType", 1);

            if (!this.GetList(false, false, mainFlds: "ObjId,ObjName,RtId,ObjNo,FullName,Path,ClassId"))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        /// <summary>
        /// 用于获取模板绑定的CAX单据模板信息
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="caxDocType"></param>
        /// <returns></returns>
        public cTmps GetAll_Cax(int userId, int caxDocType)
        {
            // Requires the user's c=1 access row plus a bound CAX document type. The last GetList
            // argument names the two sub-tables used.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", 1);
            BOTable boAcl = SubTable("ES_v_TmpAclUser");
            boAcl.SetFilter("UserId", userId);
            boAcl.SetFilter("c", 1);
            BOTable boCaxProp = SubTable("ES_TMP_CAXPROP");
            // This is a substring match on the stored text, so caxDocType 5 also matches text
            // containing 15 or 51.
            boCaxProp.SetFilter("BIND_CAXDOCTYPE", "%" + caxDocType.ToString() + "%", "like");
            if (!this.GetList(false, false, "", false, mainFlds: "ObjId,ObjName,RtId", "ES_v_TmpAclUser,ES_TMP_CAXPROP"))
            {
                return null;
            }
            cTmps results = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                tmp = this._GetBO(i, false, false);
                results.Add(tmp);
            }
            return results;
        }

        /// <summary>
        /// 模板中的图片上传到云端
        /// </summary>
        internal void Local2DB_TmpPic_(string rtId, string path, IDBAccessor localDba=null)
        {
            
            // Reads the template's picture rows from the local store, which is GetLocalDba() when
            // localDba is null. Each image is loaded from a file, and the rows are then replaced
            // in the database reached through m_oDba.
            BOTable boPic = this.SubTable("ES_TmpPic");
            boPic.ClearValuesAndFilter();
            boPic.SetFilter("RtId", rtId);
            if (localDba == null)
            {
                localDba = GetLocalDba();
            }
            boPic.Connect(localDba);
            string clmns = "RtId,PicNo,FileType,H,W,L,T,Sh,R,C,IsNew,UseType,IsMove";
            if (!boPic.GetList(false, clmns))
            {
                ThrowError(boPic.ErrInfo);
            }

            string picName = "";
            for (int i = 0; i < boPic.RecordNum; i++)
            {
                // The file name is path, a separator, then PicNo followed by FileType. With path
                // "pics", PicNo "3" and FileType ".png", that gives "pics/3.png" on a '/' system.
                picName = path + Path.DirectorySeparatorChar.ToString() + boPic.GetFldText("PicNo", i) + boPic.GetFldText("FileType", i);
                boPic.SetFldBlob("Img", picName, i);
            }
            // The blobs are filled while still connected locally, then the table joins m_oDba's
            // transaction. The existing rows for rtId are deleted before all rows are added back
            // with Img.
            boPic.JoinTrans(m_oDba);
            if (!boPic.Delete(true))
            {
                ThrowError(boPic.ErrInfo);
            }
            if (!boPic.Add2DB(-1, clmns + ",Img"))
            {
                ThrowError(boPic.ErrInfo);
            }
        }


        /// <summary>
        /// 模板中的图片放在模板请求时传来的文件夹
        /// </summary>
        internal void DB2Local_TmpPic(string rtId)
        {
            // Lists the template's picture rows with SourceFilePath set to the working directory
            // from DBHelper. Each Img source file is then moved to that directory under the name
            // PicNo plus FileType.
            BOTable boPic = this.SubTable("ES_TmpPic");
            boPic.SourceFilePath = DBHelper.GetKKWkDir(m_oConnState);
            boPic.ClearValuesAndFilter();
            boPic.SetFilter("RtId", rtId);
            if (!boPic.GetList(false, ""))
            {
                ThrowError(boPic.ErrInfo);
            }
            string source = "";
            string dest = "";
            string picNo = "";
            string ext = "";
            for (int i = 0; i < boPic.RecordNum; i++)
            {
                picNo = boPic.GetFldValue<string>("PicNo", i);
                ext = boPic.GetFldValue<string>("FileType", i);
                source = boPic.GetFldSource("Img", i);
                dest = boPic.SourceFilePath + Path.DirectorySeparatorChar.ToString() + picNo + ext;
                // A file already at its destination is left in place. Copy and delete each swallow
                // their own exceptions, so one failing file does not stop the loop.
                if (dest != source)
                {
                    try
                    {
                        File.Copy(source, dest, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        File.Delete(source);
                    }
                    catch
                    { }
                }
            }
        }


        /// <summary>
        /// 获取需求
        /// </summary>
        /// <param name="fileName">临时模板名，供Excel客户端刷新</param>
        /// <param name="copyTo">临时模板的拷贝名，供Excel客户端刷新</param>
        /// <param name="ext">扩展名，供Excel客户端刷新</param>
        /// <param name="sqliteDB">本地SQLITE库，供可运行客户端刷新</param>
        /// <param name="fileFormatOfHostExcelApp">词文件是哪种格式</param>
        internal void RefreshTmp_(LocalDB sqliteDB, string rtId,ref string fileName,ref string copyTo, ref string ext
            , CESEnum_fileFormat fileFormatOfHostExcelApp = CESEnum_fileFormat.xls
           ,bool noTmpFile = false
            )
        {

            // Syncs a template definition into the local SQLite store and returns early if that
            // sync reports false. It then fetches the template file if the connection needs one
            // and noTmpFile is false. If the structure changed, it rebuilds the local app tables.
            // m_oDba2Local is set first because the table calls at the end use it.
            bool structChanged = false;
            m_oDba2Local = sqliteDB.Dba;

            if (!sqliteDB.TmpDef2Local_(rtId, ref structChanged))
            {
                return;
            }

            if (DBHelper.NeedDownLoadXlsFile(m_oConnState))
            {
                if (!noTmpFile)
                {
                    
                    if (!GetTmpFile(rtId, ref fileName, ref ext, fileFormatOfHostExcelApp, structChanged))
                    {
                        ThrowError(this.ErrInfo);
                    }
                    //复制一份
                    if (!string.IsNullOrEmpty(copyTo))
                    {
                        // copyTo receives ext appended with a dot, so "copy" plus "xls" gives
                        // "copy.xls". File.Copy here does not overwrite, so it throws if that file
                        // exists.
                        copyTo = copyTo + "." + ext;
                        File.Copy(fileName, copyTo);
                    }
                }
            }
            

            // structChanged is set by TmpDef2Local_ and may also be read by GetTmpFile, which
            // receives it.
            if (structChanged)//如果模板改变了，反映到sqlite中
            {
                ESRtTableRepo rttRepo = new ESRtTableRepo();
                ESRtTables tabs = rttRepo.GetAll_Local(rtId, this.m_oDba2Local);
                if (tabs == null)
                {
                    ThrowError(rttRepo.ErrInfo);
                }
                foreach (ESRtTable tab in tabs)
                {
                    rttRepo.CreateLocalAppTable_(tab, this.m_oDba2Local);
                }
            }
        }

        /// <summary>
        /// Refreshes only the local definition and tables. noTmpFile is true, so the file branch
        /// never runs, and the same dummy string fills all three ref parameters.
        /// </summary>
        internal void RefreshTmp_(LocalDB sqliteDB, string rtId)
        {
            string dummy = "";
            this.RefreshTmp_(sqliteDB, rtId, ref dummy, ref dummy, ref dummy, CESEnum_fileFormat.xls, true);
        }

      
    }
