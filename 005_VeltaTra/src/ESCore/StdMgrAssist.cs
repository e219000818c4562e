/*
 * Holds shared helpers for the rule engine and for the 2D barcode standard. RulePubFunc defines
 * brace-wrapped keys for system variables and builds table aliases. It rewrites table and field
 * names in expressions and in join-condition XML through one shared expression object. It also
 * turns a data filter into a parameterised WHERE clause plus a HAVING clause of count tests, and
 * loads a user's variables from database views into a dictionary keyed by those brace-wrapped
 * names, optionally remapped to Enum_esSysStd integers. ESStd2dBarCode keeps an ordered list of
 * CESType_2dBarCodePart items, resizes it, and builds a parts description from their names. It
 * serializes itself with its parts to XML, copying any logo file into an export folder under a
 * work directory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml;
using CLDBCommon;

namespace ESCore;

public static class RulePubFunc
{
    /// <summary>
    /// These are the keys of the dictionary filled by f_getUserInfo, which stores each query column
    /// as "{" + column name + "}". For example, column vDept lands under "{vDept}", which equals
    /// cst_SysVar_userDept, so these constants only match query results while they stay equal to
    /// the wrapped column names.
    /// </summary>
    public static readonly string cst_SysVar_userId = "{userId}";
    public static readonly string cst_SysVar_userName = "{vUserName}";
    public static readonly string cst_SysVar_userLogin = "{vUserLogin}";
    public static readonly string cst_SysVar_userDisp = "{vUserDisp}";
    public static readonly string cst_SysVar_userDept = "{vDept}";
    public static readonly string cst_SysVar_userWorkDept = "{vUserWorkDept}";
    public static readonly string cst_SysVar_userDeptId = "{vDeptNo}";
    public static readonly string cst_SysVar_userOrg = "{vOrg}";
    public static readonly string cst_SysVar_userOrgNo = "{vOrgNo}";
    public static readonly string cst_SysVar_currentDate = "{vDate}";
    public static readonly string cst_SysVar_currentDateTime = "{vNow}";
    public static readonly string cst_SysVar_RepFillTime = "{vRepTime}";
    public static readonly string cst_SysVar_RepRevLastTime = "{vRepLTime}";
    public static readonly string cst_SysVar_RepFillDate = "{vRepDate}";
    public static readonly string cst_SysVar_RepRevLastDate = "{vRepLDate}";
    public static readonly string cst_SysVar_currentTask = "{vTask}";
    public static readonly string cst_SysVar_userPwd = "{vUserPwd}";
    public static readonly string cst_SysVar_timeStamp = "{vTimeStamp}";
    public static readonly string cst_SysVar_RepState = "{vRepState}";
    public static readonly string cst_SysVar_RepLockState = "{vRepLockState}";
    public static readonly string cst_SysVar_userMobilePhone = "{vUserMobilePhone}";
    public static readonly string cst_SysVar_userAgentName = "{vUserAgentName}";
    public static readonly string cst_SysVar_userDeptFullName = "{vDeptFullName}";
    public static readonly string cst_SysVar_userOrgFullName = "{vOrgFullName}";
    public static readonly string cst_SysVar_userNameOrAgentName = "{vUserNameOrAgentName}";

    public static readonly string cst_Constant_NULL = "NULL";
    public static readonly string cst_Rule_input = "@@input.";
    public static readonly string cst_Rule_sms = "@@sms.";
    public static readonly string cst_SysTab_Repcases = "ES_RepCase";
    public static readonly string cst_SysFld_AppId = "[AppId]";
    public static readonly string cst_SysVar_RcId = "<rcid>";
    public static readonly string cst_SysVar_Rc1 = "<rc1>";
    public static readonly string cst_SysVar_RtId = "<rtid>";
    public static readonly string cst_SysVar_AppId = "<AppId>";
    public static readonly string cst_SysVar_tmpName = "{vTmpName}";   // 临时表表名
    public static readonly string cst_SysVar_caseDesc = "{vDesc}";
    public static readonly string cst_SysVar_CreBy = "{vCreBy}";
    public static readonly string cst_SysVar_userTodo = "{vUserTodo}";
    public static readonly string cst_SysVar_DlDate = "{vDlDate}";
    public static readonly string cst_SysVar_ComBy = "{vComBy}";
    public static readonly string cst_SysVar_NextTask = "{vNextTask}";
    public static readonly string cst_SysVar_NextUser = "{vNextUser}";
    public static readonly string cst_SysVar_QryRowCnt = "{vQryRowCnt}";
    public static readonly string cst_SysVar_QryDataDetail = "{vQryDataDetail}";
    public static readonly string cst_SysVar_WebApiBody = "WebApi.Body";
    public static readonly string cst_SysVar_Starter = "{vStarter}";
    /// <summary>
    /// A single static CESExpresstion serves every rename helper in this class; each call hands it
    /// a table-rename list, a field-rename list and the expression, and returns its rewritten text.
    /// </summary>
    static ClESRule.CESExpresstion m_oExp = new ClESRule.CESExpresstion();
    /// <summary>
    /// Builds the alias from rtId with dots turned into underscores behind a "t_" prefix. For
    /// example, rtId "1.2" and rttId 3 give "t_1_2"; tbTempTable then yields "#t_1_2_repvar_3" when
    /// DBMSType is the enum default, or "##t_1_2_repvar_3" passed through AddSquareBrackets
    /// otherwise, and tbThisFormData yields "t_1_2_thisCaseVar_3". Any unlisted table type throws
    /// ESProgException.
    /// </summary>
    public static string GetTabAlias_(enum_fromTableType tabType, string rtId, int rttId = 0, string dtName = "", CLDBCommon.DBMSTypes DBMSType = default(CLDBCommon.DBMSTypes))
    {
        string tabParamStr = "";
        string rtId2 = "t_" + rtId.Replace(".", "_");
        switch (tabType)
        {
            case enum_fromTableType.tbTempTable:
                tabParamStr = (DBMSType != default(CLDBCommon.DBMSTypes) ? "##" : "#") + rtId2 + "_repvar_" + rttId.ToString();
                if (DBMSType != default(CLDBCommon.DBMSTypes))
                    tabParamStr = SqlHelper.AddSquareBrackets(tabParamStr, DBMSType);
                break;
            case enum_fromTableType.tbFormVar:
                // With dtName "D1" the alias is "t_sysVar_Case_D1"; a name that is empty after
                // RemoveBrackets gives plain "t_sysVar_Case", the same alias tbRepCase returns.
                dtName =SqlHelper.RemoveBrackets(dtName,DBMSType);
                tabParamStr = "t_sysVar_Case" + (string.IsNullOrEmpty(dtName) ? "" : "_" + dtName);
                break;
            case enum_fromTableType.tbRepCase:
                tabParamStr = "t_sysVar_Case";
                break;
            case enum_fromTableType.tbThisFormData:
                tabParamStr = rtId2 + "_thisCaseVar_" + rttId.ToString();
                break;
            default:
                throw new ESProgException("symbol 未定义");
        }
        return tabParamStr;
    }

    /// <summary>
    /// 修改表达式中的表名
    /// </summary>
    public static string ReplaceTableNameInExpr(string expr, string replaceTableName)
    {
        // replaceTableName is a table rename in "old:new" form, as the three-argument overload
        // builds it; a null or empty expression or rename returns expr untouched.
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(replaceTableName))
        {
            return expr;
        }
        return m_oExp.ChangeExpWithNewDtDfNames(replaceTableName, "", expr);
    }
    public static string ReplaceTableNameInExpr(string expr, string oldTableName, string newTableName)
    {
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(oldTableName) || string.IsNullOrEmpty(newTableName))
        {
            return expr;
        }
        // Equal names need no rewrite, so the shared expression object is not called at all.
        if (oldTableName == newTableName)
        {
            return expr;
        }

        // For example, "REP01" and "T1" become the single pair "REP01:T1".
        return ReplaceTableNameInExpr(expr, oldTableName + ":" + newTableName);
    }

    /// <summary>
    /// 修改表达式中的字段名
    /// </summary>
    public static string ReplaceFldNameInExpr(string expr, string tableName, string fldNamePairs)
    {
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(fldNamePairs))
        {
            return expr;
        }

        // Prefixes each comma-separated pair with the table name: tableName "REP01" and pairs
        // "Fld1:f11,Fld2:f22" give "REP01.Fld1:f11,REP01.Fld2:f22", the form the two-argument
        // overload takes directly.
        string replaceFldName = "";
        string[] strArr = fldNamePairs.Split(',');
        for (int i = 0; i < strArr.Length; i++)
        {
            if (i > 0)
            {
                replaceFldName += ",";
            }

            replaceFldName += (tableName + "." + strArr[i]);
        }
        return m_oExp.ChangeExpWithNewDtDfNames("", replaceFldName, expr);
    }

    /// <summary>
    ///  修改表达式中的字段名
    ///  tableName.fldName:new_fldName
    ///  Example:REP01.Fld1:replaceDt1.f11,REP01.Fld2:replaceDt1.f22;
    /// </summary>
    public static string ReplaceFldNameInExpr(string expr, string fldNamePairsWithTablePrefix)
    {
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(fldNamePairsWithTablePrefix))
        {
            return expr;
        }
        return m_oExp.ChangeExpWithNewDtDfNames("", fldNamePairsWithTablePrefix, expr);
    }

    /// <summary>
    /// Both rename lists go through unchanged; only when both are empty is expr returned as is.
    /// </summary>
    public static string ReplaceNameInExpr(string expr, string tableNamePair = "", string fldNamePairsWithTablePrefix = "")
    {
        if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairsWithTablePrefix))
        {
            return expr;
        }
        return m_oExp.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, expr);
    }

    /// <summary>
    /// 修改表达式中的表名字段名
    /// </summary>
    public static string ReplaceNameInExpr(string expr, string tableName, string oldTableName = "", string fldNamePairs = "")
    {
        // tableName is the new name here: RedefineRenameParam turns oldTableName into
        // "old:tableName" and prefixes every field pair with tableName before the shared
        // expression object rewrites expr.
        if (string.IsNullOrEmpty(oldTableName) && string.IsNullOrEmpty(fldNamePairs))
        {
            return expr;
        }
        string replaceDtName = "";
        string replaceFldName = "";

        RedefineRenameParam(ref replaceDtName, ref replaceFldName, tableName, oldTableName, fldNamePairs);

        return m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldName, expr);
    }

    /// <summary>
    /// Rewrites names in place inside a join-condition XML string: the left and right attributes of
    /// every child element of the root go through the same rename as ReplaceNameInExpr, and the
    /// root is written back into joinCond. A null or empty joinCond is left alone; malformed XML
    /// makes LoadXml throw.
    /// </summary>
    public static void ReplaceNameInJoinCondXml(ref string joinCond, string tableNamePair, string fldNamePairsWithTablePrefix)
    {
        XmlDocument xDoc = new XmlDocument();

        if (string.IsNullOrEmpty(joinCond))
        {
            return;
        }

        xDoc.LoadXml(joinCond);
        XmlElement xRoot = xDoc.DocumentElement;
        string leftVar = "";
        string rightVar = "";
        foreach (XmlElement xEle in xRoot.ChildNodes)
        {
            leftVar = xEle.GetAttribute("left");
            rightVar = m_oExp.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, leftVar);
            if (rightVar != leftVar)
            {
                xEle.SetAttribute("left", rightVar);
            }

            leftVar = xEle.GetAttribute("right");
            rightVar = m_oExp.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, leftVar);
            if (rightVar != leftVar)
            {
                xEle.SetAttribute("right", rightVar);
            }
        }

        // joinCond becomes the root element's OuterXml, so an XML declaration or anything else
        // outside the root in the input is not carried over.
        joinCond = xRoot.OuterXml;
    }

    /// <summary>
    /// 将替换表名和替换字段的的表达式转换为ReplaceDtName和ReplaceFldName模式
    /// </summary>
    public static void RedefineRenameParam(ref string replaceDtName, ref string replaceFldName, string tableName, string oldTableName = "", string fldNamePairs = "")
    {
        // Both outputs are reset first, so whatever the caller passed in by ref is ignored. For
        // example, tableName "T1", oldTableName "REP01" and fldNamePairs "a:b,c:d" give
        // replaceDtName "REP01:T1" and replaceFldName "T1.a:b,T1.c:d".
        replaceDtName = "";
        replaceFldName = fldNamePairs;
        // Without a tableName the field pairs go out unprefixed and no table rename is produced.
        if (string.IsNullOrEmpty(tableName))
        {
            return;
        }
        // An old name equal to tableName needs no table rename, so replaceDtName stays empty.
        if (!string.IsNullOrEmpty(oldTableName) && oldTableName != tableName)
        {
            replaceDtName = oldTableName + ":" + tableName;
        }

        if (!string.IsNullOrEmpty(fldNamePairs))
        {
            // Every field pair is prefixed with the new table name, not the old one.
            replaceFldName = tableName + "." + fldNamePairs.Replace(",", $",{tableName}.");
        }
    }
    // changFldName形式，:前[表名.原字段名]，:后：新字段名，不分表名
    public static void ParseChangdFldName(string item, ref string tName, ref string oldFldName, ref string newFldName)
    {
        // item must contain ':', otherwise IndexOf gives -1 and Substring throws
        // ArgumentOutOfRangeException. For example, "REP01.Fld1:f11" gives tName "REP01",
        // oldFldName "Fld1" and newFldName "f11", while "Fld1:f11" gives tName "" and oldFldName
        // "Fld1", because a k of -1 makes Substring(k + 1) take the whole left part.
        string leftStr = "";
        int k = item.IndexOf(':');
        leftStr = item.Substring(0, k); // [表名.]字段名
        newFldName = item.Substring(k + 1); // 新字段名
        k = leftStr.IndexOf('.');
        tName = k < 0 ? "" : leftStr.Substring(0, k);
        oldFldName = leftStr.Substring(k + 1);
    }
    /// <summary>
    /// This overload discards the HAVING text and returns only the WHERE part.
    /// </summary>
    public static string Filter2WhereClause(IDBAccessor dba, CESType_DataFilterCond filter)
    {
        string having = "";
        return Filter2WhereClause(dba, filter, ref having);
    }

    // 将数据筛选类转成 where 语句
    // 表名使用[表名]形式
    public static string Filter2WhereClause(IDBAccessor dba, CESType_DataFilterCond filter, ref string having)
    {
        // The dates used for date conditions start from the local clock and are then passed by ref
        // to DBHelper.GetSysDate.
        DateTime CurrentDate = DateTime.Today;
        DateTime CurrentDateTime = DateTime.Now;
        DBHelper.GetSysDate(dba, ref CurrentDate, ref CurrentDateTime);

        // param 是参数数组，
        cESParams param = new cESParams();
        // logic accumulates the WHERE text while Cond2WhereExpr adds each condition's values to
        // param; MakeSql at the end merges the text and param into the final SQL.
        string logic = "";

        int i = 0;
        int k = filter.CondList_NotWithCount.Count;
        var condString = " or ";
        foreach (CESType_DataFilterCondItem it in filter.CondList_NotWithCount)
        {
            // A blank Logic is set to "and" on the caller's own filter items, so this call changes
            // the filter it is given.
            if (string.IsNullOrEmpty(it.Logic))
                it.Logic = "and";

            condString = " or ";

            string tv = SqlHelper.Cond2WhereExpr(it, ref param, condString, CurrentDate,dba.DBMSType);

            logic += it.LeftBracket;
            logic += tv;
            logic += it.RightBracket;

            // The joining word follows every item except the last, and each item's brackets wrap
            // its own condition. For example, A with Logic "or" and LeftBracket "(", B with Logic
            // "and" and RightBracket ")", then C, read as "(A or B) and C".
            if (i != k - 1)
            {
                logic += " " + (it.Logic == "" ? "and" : it.Logic) + " ";
            }

            i++;
        }

        // Each count-only item becomes "count(" + bracketed table + "." + bracketed field + ")"
        // followed by its v text, so TName "T1", FName "Id" and v ">2" give a count of T1.Id
        // compared with ">2"; items are joined by their Logic like the WHERE items.
        string fName = "";
        having = "";
        i = 0;
        k = filter.CondList_OnlyCount.Count;
        foreach (CESType_DataFilterCondItem it in filter.CondList_OnlyCount)
        {
            if (string.IsNullOrEmpty(it.Logic))
            {
                it.Logic = "and";
            }
            fName = "";
            if (!string.IsNullOrEmpty(it.TName))
            {
                fName = SqlHelper.AddSquareBrackets(it.TName,dba.DBMSType) + ".";
            }
            fName += SqlHelper.AddSquareBrackets(it.FName,dba.DBMSType);
            having += it.LeftBracket;
            having += $"count({fName}){it.v}";
            having += it.RightBracket;

            if (i != k - 1)
            {
                having += " " + it.Logic + " ";
            }
            i++;
        }
        // With no WHERE conditions the method returns "", even though having may already hold
        // count tests for the caller.
        if (string.IsNullOrEmpty(logic))
        {
            return "";
        }
        // The outer parentheses keep the and/or order inside the clause intact when a caller joins
        // it to other conditions.
        logic = "(" + SqlHelper.MakeSql(logic, param, dba.DBMSType, "",false,false) + ")";

        return logic;
    }


    /// <summary>
    /// 修改dtNames中的表名
    /// </summary>
    public static void ChangDtNameWithNewOne_(ref string dtNames, string replaceDtName)
    {
        // replaceDtName must look like "old:new", because a value without ':' makes
        // dtNameSwitches[1] throw IndexOutOfRangeException and text after a second ':' is dropped.
        // For example, "REP01:T1" replaces the item REP01 with T1 in the comma-separated dtNames.
        if (string.IsNullOrEmpty(replaceDtName))
        {
            return;
        }
        string oldDtName = "";
        string newDtName = "";
        string[] dtNameSwitches = replaceDtName.Split(':');
        oldDtName = dtNameSwitches[0];
        newDtName = dtNameSwitches[1];

        Pubfunc.f_replaceItemInList(oldDtName, newDtName, ref dtNames, ",");
    }


    /// <summary>
    /// Fills hUserInfo with the user's variables under the brace-wrapped keys above. With userId 0
    /// nothing is read from the database: the dictionary is kept unless getCurrentDate asks for it
    /// to be cleared and given only date, time and timestamp. Otherwise, a user already held under
    /// "{userId}" is kept, with vDate and vNow re-read on request. A different user clears the
    /// dictionary and reloads the user, work-department and, when sesId is set, agent data.
    /// </summary>
    public static void f_getUserInfo(ref Dictionary<string, object> hUserInfo, IDBAccessor dba, int userId, bool getCurrentDate = false, string sesId = "")
    {
        if (userId == 0)
        {
            if (!getCurrentDate)
            {
                return;
            }

            hUserInfo.Clear();
            // This path stores vDate as a "yyyy-MM-dd" string and vNow as a DateTime from the
            // local clock, whereas other paths take these values from the user view.
            hUserInfo.Add(cst_SysVar_currentDate, DateTime.Now.ToString("yyyy-MM-dd"));
            hUserInfo.Add(cst_SysVar_currentDateTime, DateTime.Now);
            hUserInfo.Add(cst_SysVar_timeStamp, Pubfunc.GetTimeStamp());

            return;
        }

        bool hsSameUser = false;
        // 判断是否同一个用户，同一个用户不用重新取数据
        if (hUserInfo.Count > 0 && hUserInfo.ContainsKey("{userId}") && hUserInfo["{userId}"].ToString() == userId.ToString())
        {
            hsSameUser = true;
        }

        // 获取当前日期，时间
        if (hsSameUser && !getCurrentDate)
        {
            return;
        }

        // For the same user only the two date keys are removed, so the re-read below can add fresh
        // values while everything else stays.
        if (hsSameUser)
        {
            hUserInfo.Remove(cst_SysVar_currentDate);
            hUserInfo.Remove(cst_SysVar_currentDateTime);
        }
        else
        {
            hUserInfo.Clear();
        }
        // The query always selects userId, selects the user columns only for a new user, and adds
        // the date columns only when they are asked for.
        BOTable oBO = new BOTable();   // 用户自定义变量的基类

        oBO.JoinTrans(dba);
        oBO.SetTableName("ES_v_sysVar_User1");

        oBO.AddField("userId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
        if (!hsSameUser)
        {
            oBO.AddField("vUserName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vUserLogin", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vDeptNo", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vDept", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vDeptFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vOrg", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vOrgNo", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vOrgFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vUserDisp", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vUserMobilePhone", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vUserPwd", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
        }

        oBO.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);

        // 获取日期时间
        if (getCurrentDate)
        {
            oBO.AddField("vDate", ESDataTypes.esDatetime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vNow", ESDataTypes.esDatetime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("vTimeStamp", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);

        }



        // The filter limits the view to one user; a null recordset throws ESProgException with the
        // table object's error text, and an empty one throws ESUserInputException 43400.
        oBO.SetFilter("userId", userId, "=");

        IESRecordset oRs = oBO.GetRs(false, "", "", 0, false, false, false);
        if (oRs == null)
            throw new ESProgException(oBO.ErrInfo.ErrDescription);

        if (oRs.eof)
        {
            throw new ESUserInputException(43400);
        }

        string fName = "";
        for (int i = 0; i < oRs.fieldCount; i++)
        {
            // Existing keys are not overwritten, so for the same user only the removed date keys
            // and any keys still missing take the values just read.
            fName = "{" + oRs.get_fieldName(i) + "}";
            if (!hUserInfo.ContainsKey(fName))
                hUserInfo.Add(fName, oRs.fields[i]);

            // 密码解密
            if (fName == cst_SysVar_userPwd)
            {
                string s = hUserInfo[fName].ToString();
                if (!string.IsNullOrEmpty(s))
                {
                    if (s.Length != 32 || !System.Text.RegularExpressions.Regex.IsMatch(s, "[0-9a-f]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        s = DBHelper.DecryptSM4(s, "");
                        hUserInfo[fName] = s;
                    }
                }
            }
        }
        oRs.Dispose();

        // 如果是同一个用户，前面用户信息，sysVar信息用和当前userId一致，不用重新读取
        if (hsSameUser)
        {
            return;
        }

        // 获取用户工作部门 2012-10-09
        oBO.SetTableName("ES_v_UserRole");
        oBO.AddField("UserId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
        oBO.AddField("DeptName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
        oBO.SetFilter("UserId", userId, "=");
        // GetList loads the user's rows from ES_v_UserRole, and each DeptName is appended to
        // workDept through Pubfunc.f_appItemToList before the combined text is stored under
        // cst_SysVar_userWorkDept.
        if (!oBO.GetList(true, "DeptName"))
        {
            throw new ESProgException(oBO.ErrInfo.ErrDescription);
        }

        string workDept = "";
        for (int i = 0; i < oBO.RecordNum; i++)
        {
            Pubfunc.f_appItemToList(oBO.GetFldText("DeptName", i), ref workDept);
        }

        hUserInfo.Add(cst_SysVar_userWorkDept, workDept);

        // 如果未登录，取当前代理人姓名
        if (!string.IsNullOrEmpty(sesId) && sesId != "a00000")
        {
            // A fresh table object reads the session view by sesId, and the agent name is stored
            // as text with "" as the default; sesId "a00000" is skipped like an empty one.
            oBO = new BOTable();   // 用户自定义变量的基类
            oBO.JoinTrans(dba);

            oBO.SetTableName("ES_v_SessionUser");

            oBO.AddField("SesId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.AddField("AgentName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false);
            oBO.SetFilter("SesId", sesId, "=");
            oRs = oBO.GetRs(false, "", "", 0, false, false, false);
            if (oRs == null)
                throw new ESProgException(oBO.ErrInfo.ErrDescription);

            if (oRs.eof)
            {
                throw new ESUserInputException(43400);
            }

            hUserInfo.Add(cst_SysVar_userAgentName, oRs.fieldsText("AgentName", ""));
            oRs.Dispose();
        }

        // 增加兼容自定义变量{userName}
        if (!hUserInfo.ContainsKey(cst_SysVar_userNameOrAgentName))
        {
            hUserInfo.Add(cst_SysVar_userNameOrAgentName, "");
        }

        // The combined name takes the agent name when it is present and non-empty, and vUserName
        // otherwise; without a sesId it is always vUserName.
        if (hUserInfo.ContainsKey(cst_SysVar_userAgentName) && hUserInfo[cst_SysVar_userAgentName] != null && !string.IsNullOrEmpty(hUserInfo[cst_SysVar_userAgentName].ToString()))
        {
            hUserInfo[cst_SysVar_userNameOrAgentName] = hUserInfo[cst_SysVar_userAgentName];
        }
        else
        {
            hUserInfo[cst_SysVar_userNameOrAgentName] = hUserInfo[cst_SysVar_userName];
        }
    }

    /// <summary>
    /// Runs the string-keyed overload into a fresh case-insensitive dictionary, returns that
    /// dictionary as hUserInfoByName, and copies into hUserInfo only the keys _userInfoKey maps,
    /// under their Enum_esSysStd value as int. Because newUserinfo starts empty, the same-user
    /// shortcut never applies here and every call reads the database in full.
    /// </summary>
    public static void f_getUserInfo(ref Dictionary<int, object> hUserInfo, ref Dictionary<string,object> hUserInfoByName, IDBAccessor dba, int userId, bool getCurrentDate = false, string sesId = "")
    {
        Dictionary<string, Enum_esSysStd> uinfoKey = new Dictionary<string, Enum_esSysStd>();
        uinfoKey = _userInfoKey();
        Dictionary<string, object> newUserinfo = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        f_getUserInfo(ref newUserinfo, dba, userId, getCurrentDate,sesId);
        hUserInfoByName = newUserinfo;
        foreach(string n in newUserinfo.Keys)
        {
            // Keys without a mapping, such as {userId}, {vOrgNo}, {vUserPwd} and {vTimeStamp},
            // stay out of hUserInfo, and Add throws ArgumentException if hUserInfo already holds
            // an integer key, so it must come in without these entries.
            if(uinfoKey.ContainsKey(n))
                hUserInfo.Add((int)uinfoKey[n], newUserinfo[n]);

        }
    }

    /// <summary>
    /// A new case-insensitive map is built on every call, so no caller can change a copy that
    /// others read.
    /// </summary>
    static private Dictionary<string,Enum_esSysStd> _userInfoKey()
    {
        return new Dictionary<string, Enum_esSysStd>(StringComparer.OrdinalIgnoreCase)
        {
            {RulePubFunc.cst_SysVar_currentDate,Enum_esSysStd.esCurrentDate },
            {RulePubFunc.cst_SysVar_currentDateTime,Enum_esSysStd.esCurrentDateTime },
            {RulePubFunc.cst_SysVar_userDeptId,Enum_esSysStd.esUserDeptId },
            {RulePubFunc.cst_SysVar_userDept,Enum_esSysStd.esUserDept },
            {RulePubFunc.cst_SysVar_userOrg,Enum_esSysStd.esuserOrg },
            {RulePubFunc.cst_SysVar_userName,Enum_esSysStd.esuserName },
            {RulePubFunc.cst_SysVar_userDisp,Enum_esSysStd.esUserDisp },
            {RulePubFunc.cst_SysVar_userLogin,Enum_esSysStd.esUserLogin },
            {RulePubFunc.cst_SysVar_userDeptFullName,Enum_esSysStd.esDeptFullName },
            {RulePubFunc.cst_SysVar_userOrgFullName,Enum_esSysStd.esUserOrgFullName },
            {RulePubFunc.cst_SysVar_userMobilePhone,Enum_esSysStd.esUserMobilePhone },
            {RulePubFunc.cst_SysVar_userAgentName,Enum_esSysStd.esUserAgentName },
            {RulePubFunc.cst_SysVar_userWorkDept,Enum_esSysStd.esUserWorkDept },
            {RulePubFunc.cst_SysVar_userNameOrAgentName,Enum_esSysStd.esUserNameOrAgentName }
        };


    }

    /// <summary>
    /// Does a reverse lookup by scanning the map: (int)Enum_esSysStd.esUserDept returns "{vDept}",
    /// and an id with no mapping returns "".
    /// </summary>
    static public string getUserInfoKey(int buildInId)
    {
        Dictionary<string, Enum_esSysStd> uinfoKey = _userInfoKey();
        string k = "";
        foreach (string n in uinfoKey.Keys)
        {
            if ((int)uinfoKey[n] == buildInId)
            {
                k = n;
                break;
            }
        }
        return k;
    }
}

/// <summary>
/// One item of barcode content; ToXml_Parts writes all four fields, GetPartById matches on PartId,
/// and a new part defaults to the string base type.
/// </summary>
public class CESType_2dBarCodePart
{
    public int PartId;
    public int No;
    public string PartName = "";
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    public CESType_2dBarCodePart()
    {
    }
}

/// <summary>
/// Parts are kept in list order and can be reached only by index or PartId, with PartNum giving
/// their count. ToXml_ writes every public setting except WebUrl; LogoPath itself is not written
/// but decides whether the logo file is copied.
/// </summary>
public class ESStd2dBarCode : StdBase
{
    internal int _MaxPartId;
    private List<CESType_2dBarCodePart> m_lParts = new List<CESType_2dBarCodePart>();
    public string SplitChars = "";
    public CESEnum_CodeType CodeType = CESEnum_CodeType.kQRCode;
    //二维码区域的配图默认不开启
    public string LogoName = "";
    public string LogoPath = "";
    public string TextStyle = "";
    public CESEnum_ErrorCorrectionLevel ErrorCorrectionLevel = CESEnum_ErrorCorrectionLevel.H;
    public string WebUrl = "";

    #region icesstd
    public CESEnum_StdType StdType
    {
        get
        {
            return CESEnum_StdType.std2dBarcode;
        }
        set
        {
            value = CESEnum_StdType.std2dBarcode;
        }
    }

    /// <summary>
    /// 项目个数，赋值时会调整
    /// </summary>
    public int PartNum
    {
        get
        {
            return m_lParts.Count;
        }

        set
        {
            // Setting PartNum resizes the list; a failure is only recorded through SetErr, since
            // the setter drops SetPartNumber's result.
            SetPartNumber(value);
        }
    }

    public string PartsDesc
    {
        // PartsDesc is set only within the assembly, by MakePartDesc_.
        get;
        internal set;
    }
    public bool PureBarcode ;
    public bool ProtectiveStrip;

    public bool HasLogo
    {
        get
        {
            // HasLogo looks only at whether LogoPath is non-empty; the file's existence is checked
            // separately by ToXml_ before copying.
            return !(string.IsNullOrEmpty(this.LogoPath));
        }
    }
    #endregion

    /// <summary>
    /// Grows the list by appending default parts or shrinks it from the end: 5 parts and n = 3
    /// remove index 4 and then index 3, keeping the first three. Any exception is caught, recorded
    /// with SetErr(1542) and returned as false, and parts already added or removed stay that way.
    /// </summary>
    public bool SetPartNumber(int n)
    {
        try
        {
            int i = m_lParts.Count;
            if (n > i)
            {
                for (int k = 0; k < n - i; k++)
                {
                    m_lParts.Add(new CESType_2dBarCodePart());
                }
            }
            else
            {
                for (int k = i; k > n; k--)
                {
                    m_lParts.RemoveAt(k - 1);
                }
            }

            return true;
        }
        catch
        {
            SetErr(1542);
            return false;
        }
    }

    /// <summary>
    /// 根据位置读取项目
    /// </summary>
    /// <param name="i">标准内部项目位置从0开始</param>
    /// <returns>成功则返回项目，否则返回null</returns>
    public CESType_2dBarCodePart Getpart(int i)
    {
        // An out-of-range index is caught, recorded with SetErr(1556) and turned into null, so
        // callers test for null instead of catching.
        try
        {
            return m_lParts[i];
        }
        catch
        {
            SetErr(1556);
            return null;
        }
    }

    // 二维码份号为0，不会取到份号为0的项目
    public CESType_2dBarCodePart GetPartById(int partId)
    {
        // Returns the first part in list order with that PartId; with no match it records the same
        // error code as Getpart and returns null.
        foreach(CESType_2dBarCodePart part in m_lParts)
        {
            if (part.PartId == partId)
                return part;
        }
        SetErr(1556);
        return null;
    }
    /// <summary>
    /// 向位置i写入项目
    /// </summary>
    /// <param name="part">项目</param>
    /// <param name="i">位置i</param>
    /// <returns>成功true,否则false</returns>
    public bool SetPart(CESType_2dBarCodePart part, int i)
    {
        // Only replaces an existing slot and never appends, so the list must first be sized
        // through PartNum; an out-of-range index is recorded with SetErr(1543).
        try
        {
            m_lParts[i] = part;
            return true;
        }
        catch
        {
            SetErr(1543);
            return false;
        }
    }

    /// <summary>
    /// Joins part names with MakeSymbolCharsDesc(SplitChars) between neighbours, so parts A, B and
    /// C give A, separator, B, separator, C, and no parts give "". ToXml_ writes PartsDesc as it
    /// stands, so this must run after the parts change for the XML to match them.
    /// </summary>
    internal void MakePartDesc_()
    {
        string desc = "";
        for (int i = 0; i < m_lParts.Count; i++)
        {
            if (i > 0)
            {
                desc += MakeSymbolCharsDesc(this.SplitChars);
            }
            desc += m_lParts[i].PartName;
        }

        this.PartsDesc = desc;
    }

    #region xml操作

    /// <summary>
    /// PATH_STD is also the name of the root element that ToXml_ creates.
    /// </summary>
    const string PATH_EXTMP = "extmp"; //存储临时文件
    const string PATH_IMG = "img"; // 文件类型
    const string PATH_STD = "std"; //存储标准的信封—logo文件
    internal string ToXml_(string workDir)
    {
        // The root element is created in xDoc but never appended to it; only its OuterXml is
        // returned. Booleans are written as "1" or "0", and enums as their integer values.
        XmlDocument xDoc = new XmlDocument();
        XmlElement eXml, eParts;
        string s = "";
        string logoExportDir = "";

        eXml = xDoc.CreateElement(PATH_STD);
        eXml.SetAttribute("StdType", ((int)CESEnum_StdType.std2dBarcode).ToString());
        eXml.SetAttribute("Name", this.Name);
        eXml.SetAttribute("OtherCanDesign", this.OtherCanDesign ? "1" : "0");
        eXml.SetAttribute("PartNum", this.PartNum.ToString());
        eXml.SetAttribute("SplitChars", this.SplitChars);
        eXml.SetAttribute("CodeType", ((int)this.CodeType).ToString());
        eXml.SetAttribute("PartsDesc", this.PartsDesc);
        eXml.SetAttribute("LogoName", this.LogoName);
        eXml.SetAttribute("classFullName", this.ClassFullName);
        eXml.SetAttribute("PureBarcode", this.PureBarcode?"1":"0");
        eXml.SetAttribute("TextStyle", this.TextStyle);
        eXml.SetAttribute("ErrorCorrectionLevel", ((int)this.ErrorCorrectionLevel).ToString());
        eXml.SetAttribute("ProtectiveStrip", this.ProtectiveStrip ? "1" : "0");
        // 复制LOGO文件，用于导出标准
        if (!string.IsNullOrEmpty(this.LogoPath) && System.IO.File.Exists(this.LogoPath))
        {
            // Creates workDir/extmp/img/std one level at a time and copies the logo there as Id +
            // "_" + LogoName, leaving an existing file of that name in place rather than replacing
            // it.
            logoExportDir = workDir;
            logoExportDir += System.IO.Path.DirectorySeparatorChar + PATH_EXTMP;
            if (!Directory.Exists(logoExportDir))
            {
                Directory.CreateDirectory(logoExportDir);
            }
            logoExportDir += System.IO.Path.DirectorySeparatorChar + PATH_IMG;
            if (!Directory.Exists(logoExportDir))
            {
                Directory.CreateDirectory(logoExportDir);
            }
            logoExportDir += System.IO.Path.DirectorySeparatorChar + PATH_STD;
            if (!Directory.Exists(logoExportDir))
            {
                Directory.CreateDirectory(logoExportDir);
            }

            if (!System.IO.File.Exists(logoExportDir + System.IO.Path.DirectorySeparatorChar + this.Id + "_" + this.LogoName))
            {
                System.IO.File.Copy(this.LogoPath, logoExportDir + System.IO.Path.DirectorySeparatorChar + this.Id + "_" + this.LogoName);
            }

            // The recorded path is relative to workDir and starts with the separator; for example,
            // Id 7 and LogoName "a.png" give "/extmp/img/std/7_a.png" where the separator is '/'.
            eXml.SetAttribute("LogoExportPath", System.IO.Path.DirectorySeparatorChar + PATH_EXTMP + System.IO.Path.DirectorySeparatorChar + PATH_IMG + System.IO.Path.DirectorySeparatorChar + PATH_STD + System.IO.Path.DirectorySeparatorChar + this.Id + "_" + this.LogoName);
        }

        // The parts XML is parsed into the same xDoc so that its root can be appended under the
        // standard element; an empty part list still yields an empty StdParts child.
        s = this.ToXml_Parts();

        if (!string.IsNullOrEmpty(s))
        {
            xDoc.LoadXml(s);
            eParts = xDoc.DocumentElement;
            eXml.AppendChild(eParts);
        }

        return eXml.OuterXml;
    }

    private string ToXml_Parts()
    {
        // Writes one StdPart per part in list order, with PartName, PartId, No and BaseType as an
        // integer.
        XmlDocument xDoc = new XmlDocument();
        XmlElement eXml = xDoc.CreateElement("StdParts");

        XmlElement ePart;

        for (int i = 0; i < this.m_lParts.Count; i++)
        {
            ePart = xDoc.CreateElement("StdPart");
            ePart.SetAttribute("PartName", this.m_lParts[i].PartName);
            ePart.SetAttribute("PartId", this.m_lParts[i].PartId.ToString());
            ePart.SetAttribute("No", this.m_lParts[i].No.ToString());
            ePart.SetAttribute("BaseType", ((int)this.m_lParts[i].BaseType).ToString());
            eXml.AppendChild(ePart);
        }

        return eXml.OuterXml;
    }

    #endregion

}

/// <summary>
/// Adds no members; it gives the BOList of ESStd2dBarCode its own named type.
/// </summary>
public class ESStd2dBarCodes : BOList<ESStd2dBarCode>
{

}
