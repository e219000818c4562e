/*
 * Keeps commands in ES_SmCmd with their fill definition in ES_SmFill, and turns a message of the
 * form name#content from a user's mobile phone into XML of table, row and field values. Init_
 * declares the tables the repository reads and writes. GetOne filters the ES_SmFill sub table and
 * _GetBO reads its first row, so the two must run in that order. Execute looks up the command,
 * then the user by phone number, then the user's right on the command's RtId, and hands on to
 * parseXml2 and p_Xml; parseStr2 and p_Str render such XML back as indented text. The Spec string
 * and the three separators drive both validation and splitting.
 */
using CLDBCommon;
using System;
using System.Xml;
using System.Web;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

public class ESSmCmdFillRepo : BOSet
{
    /// <summary>
    /// The separator between the command name and its content; every parser here takes the text
    /// before its first occurrence as the name.
    /// </summary>
    private const string conSignalSharp = "#";

    /// <summary>
    /// Declares the schema: ES_SmCmd is the main table with CmdName as its alternate key, ES_SmFill
    /// holds the fill definition, and ES_v_Rtfs and ES_v_TmpAclUser are read-only lookups
    /// (Enum_SaveAction.none) used by _getMoreInfo and Execute.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_SmCmd", "", "", "", "", "ESSystem");
        AddFldInMain("CmdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("AppId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("CmdName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("CmdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("CmdDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddAk("CmdName");
        // The sub table also carries AppId, CmdName, CmdType, CmdDesc and Db, which lets GetOne
        // and _GetBO fill a whole command from this one table; _SetBO writes none of those five
        // here.
        AddSubTable("ES_SmFill", "ES_v_SmCmdFill", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_SmFill", "CmdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "SepaT", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "SepaR", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "SepaF", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "CmdName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "CmdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "CmdDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFldInSub("ES_SmFill", "Db", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        AddFk("ES_SmFill", "CmdId", "CmdId", Enum_DelAction.cascade, Enum_DelAction.none);
        AddSubTable("ES_v_Rtfs", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_Rtfs", "RttId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_Rtfs", "DtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_Rtfs", "RtfId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_Rtfs", "FldName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_Rtfs", "BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddSubTable("ES_v_TmpAclUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_TmpAclUser", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_TmpAclUser", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_TmpAclUser", "C", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // Joins fill rows to the user ACL view on RtId; Execute filters that view by RtId, UserId
        // and C = 1 to decide whether a user may run a command.
        AddFk("ES_SmFill", "ES_v_TmpAclUser", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds an ESSmCmd_Fill from row 0 of the ES_SmFill sub table, so it only means something
    /// right after GetOne has filtered and loaded that table; CmdId_0 and CmdName_0 keep the loaded
    /// keys, which _SetBO later passes as the original values.
    /// </summary>
    private ESSmCmd_Fill _GetBO()
    {
        ESSmCmd_Fill x = new ESSmCmd_Fill();
        // Marked as stored, so Save on this object goes to Update rather than Add.
        x.ExistsInDB = true;
        BOTable t = null;

        t = SubTable("ES_SmFill");
        int rialNum = 0;
        x.CmdId = t.GetFldValue<int>("CmdId", rialNum);
        x.CmdId_0 = x.CmdId;
        x.AppId = t.GetFldValue<int>("AppId", rialNum);
        x.CmdName = t.GetFldValue<string>("CmdName", rialNum);
        x.CmdName_0 = x.CmdName;
        x.CmdType = t.GetFldValue<int>("CmdType", rialNum);
        x.CmdDesc = t.GetFldValue<string>("CmdDesc", rialNum);
        x.RtId = t.GetFldValue<string>("RtId", rialNum);
        x.Spec = t.GetFldValue<string>("Spec", rialNum);
        x.SepaSigT = t.GetFldValue<string>("SepaT", rialNum);
        x.SepaSigR = t.GetFldValue<string>("SepaR", rialNum);
        x.SepaSigF = t.GetFldValue<string>("SepaF", rialNum);
        x.Db = t.GetFldValue<string>("Db", rialNum);
        return x;
    }

    private void _SetBO(ESSmCmd_Fill x)
    {
        // Clears every earlier value first so that only row 0 of the main table and of ES_SmFill
        // is written; CmdId and CmdName go in together with their original values.
        this.ClearValues();
        int rn = 0;
        this.MainTable.SetFldValue("CmdId", x.CmdId, x.CmdId_0, rn);
        this.MainTable.SetFldValue("AppId", x.AppId, rn);
        this.MainTable.SetFldValue("CmdName", x.CmdName, x.CmdName_0, rn);
        this.MainTable.SetFldValue("CmdType", x.CmdType, rn);
        this.MainTable.SetFldValue("CmdDesc", x.CmdDesc, rn);

        BOTable t = this.SubTable("ES_SmFill");
        t.SetFldValue("CmdId", x.CmdId, x.CmdId_0, rn);
        t.SetFldValue("RtId", x.RtId, rn);
        t.SetFldValue("Spec", x.Spec, rn);
        t.SetFldValue("SepaT", x.SepaSigT, rn);
        t.SetFldValue("SepaR", x.SepaSigR, rn);
        t.SetFldValue("SepaF", x.SepaSigF, rn);
    }

    public ESSmCmdFillRepo()
    {
        Init_();
    }

    /// <summary>
    /// Loads the whole command list with the filter cleared and reports its size through cmdNum; on
    /// failure cmdNum stays as passed and the result is false, and only a thrown exception is
    /// recorded by SetErr.
    /// </summary>
    public bool CheckExistCmd(ref int cmdNum)
    {
        try
        {
            ClearValuesAndFilter();
            if (!this.GetList(true, false, "") == true)
            {
                return false;
            }
            cmdNum = this.MainTable.RecordNum;
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Gets one command by id, name or alias (RtId).
    /// </summary>
    public ESSmCmd_Fill GetOne(CESEnum_KeyName keyName, object keyValue, bool withBaseType = false)
    {
        // Only the ES_SmFill sub table is queried, since it carries the main-table columns too;
        // _GetBO then reads its row 0.
        BOTable t = this.SubTable("ES_SmFill");

        t.ClearValuesAndFilter();

        // esById needs keyValue to be a boxed int, as the cast throws otherwise; the other two
        // keys use ToString.
        switch (keyName)
        {
            case CESEnum_KeyName.esById:
                t.SetFilter("CmdId", (int)keyValue);
                break;
            case CESEnum_KeyName.esbyname:
                t.SetFilter("CmdName", keyValue.ToString());
                break;
            case CESEnum_KeyName.esByAlias:
                t.SetFilter("RtId", keyValue.ToString());
                break;
        }

        if (!t.GetOne("", false))
        {
            SetErr(t.ErrInfo);
            return null;
        }
        // A query that succeeds but matches nothing is reported as error 28100 and null, so
        // callers only need to test for null.
        if (t.RecordNum == 0)
        {
            SetErr(28100);
            return null;
        }

        ESSmCmd_Fill x = null;
        x = this._GetBO();
        // The three lookup dictionaries are filled only on request, since they cost an extra query
        // on ES_v_Rtfs; parseXml2 and parseStr2 fill them later when they are empty.
        if (withBaseType)
        {
            _getMoreInfo(ref x);
        }
        return x;
    }

    /// <summary>
    /// Fills x.hDtName, x.hFldName and x.hBaseTypeOfFld from ES_v_Rtfs for every field id named in
    /// Spec.
    /// </summary>
    private void _getMoreInfo(ref ESSmCmd_Fill x)
    {
        //get base type
        string[] specArr = x.Spec.Split('|');
        string[] strsArr = null;
        int rttId = 0;
        string rtfIds = "";
        for (int k = 0; k < specArr.Length; k++)
        {
            if (!string.IsNullOrEmpty(specArr[k]))
            {
                strsArr = specArr[k].Split(',');
                // Item 0 of each segment is the table id and is skipped; the rest are field ids
                // gathered into rtfIds. For Spec "12,101,102|13,201" the ids 101, 102 and 201 are
                // collected.
                for (int j = 1; j < strsArr.Length; j++)
                {
                    // int.Parse throws on a non-numeric item; Save does not write a Spec that
                    // validSpec refuses.
                    rttId = int.Parse(strsArr[j]);
                    Pubfunc.f_appItemToList(rttId.ToString(), ref rtfIds);
                }
            }
        }

        BOTable t1 = this.SubTable("ES_v_Rtfs");
        t1.ClearValuesAndFilter();
        t1.SetFilterIn("RtfId", rtfIds);
        // A failed query leaves the dictionaries as they were and is not reported to the caller.
        if (!t1.GetList())
        {
            return;
        }
        int dtId = 0, rtfId = 0, dataType = 0;
        string dtName = "", fldName = "";
        for (int k = 0; k <t1.RecordNum; k++)
        {
            dtId =  t1.GetFldValue<int>("RttId", k);
            dtName =  t1.GetFldValue<string>("DtName", k);
            rtfId =  t1.GetFldValue<int>("RtfId", k);
            dataType =  t1.GetFldValue<int>("BaseType", k);
            fldName =  t1.GetFldValue<string>("FldName", k);
           
            // All three dictionaries are keyed by the id as text, matching the attribute strings
            // that p_Xml and p_Str look up; the first row for an id wins and later duplicates are
            // ignored.
            if (!x.hDtName.ContainsKey(dtId.ToString()))
            {
                x.hDtName.Add(dtId.ToString(), dtName);
            }

            if (!x.hFldName.ContainsKey(rtfId.ToString()))
            {
                x.hFldName.Add(rtfId.ToString(), fldName);
            }
            if (!x.hBaseTypeOfFld.ContainsKey(rtfId.ToString()))
            {
                x.hBaseTypeOfFld.Add(rtfId.ToString(), dataType.ToString());
            }
            
        }
    }

    /// <summary>
    /// Validates, gives a new command its id and app, writes it through _SetBO and then Adds or
    /// Updates depending on ExistsInDB; AfterSave_ runs only after success, while a new command's
    /// CmdId and AppId already hold the drawn values even if the write fails.
    /// </summary>
    public bool Save(ref ESSmCmd_Fill x)
    {
        if (!validSpec(x))
        {
            return false;
        }
        // A new command gets its id from ESSystem's id sequence (ES_SmCmd is ESSystem's, as for
        // the query commands) and the app id of the current login before it is written.
        if (!x.ExistsInDB)
        {
            x.CmdId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdSmCmdId, 1, "ESSystem");
            x.AppId = m_oConnState.loginInfo.appId;
        }
        x.RefreshDesigner_(m_oConnState);
        this._SetBO(x);
        bool r1 = false;
        if (!x.ExistsInDB)
        {
            r1 = this.Add();
        }
        else
        {
            r1 = this.Update();
        }

        if (r1)
        {
            x.AfterSave_();
        }

        return r1;
    }

    /// <summary>
    /// Spec format: rtid,101,6,7,9|rtid2,45,44,2...
    /// </summary>
    private bool validSpec(ESSmCmd_Fill x)
    {
        // Only the first '|' is tested here: one at the start or at the very end fails without an
        // error code; empty segments further in are caught by the loop below with 28101.
        int p = x.Spec.IndexOf('|');
        if (p == 0)
        {
            return false;
        }
        else if (p > 0)
        {
            if (p == x.Spec.Length - 1) {
                return false;
            }
        }

        // All three separators are required, since validContent and p_Xml split by each of them;
        // this check sets no error code either.
        if (string.IsNullOrEmpty(x.SepaSigT) || string.IsNullOrEmpty(x.SepaSigR) || string.IsNullOrEmpty(x.SepaSigF))
        {
            return false;
        }

        //valid rtid, dtid, fldid
        ESRtTableRepo rep = new ESRtTableRepo();
        rep.Connect(this.m_oDba);
        CESType_FilterRtTable r = new CESType_FilterRtTable();
        r.RtId = x.RtId;
        r.CreatedOnly = true;
        ESRtTables rtfs = rep.GetAll(r);

        //check dt, fld
        string[] specArr = x.Spec.Split('|');
        string[] strsArr = null;
        int iId = 0;
        
        for (int k = 0; k < specArr.Length; k++)
        {
            // An empty Spec splits into one empty segment and so also fails with 28101.
            if (string.IsNullOrEmpty(specArr[k]))
            {
                SetErr(28101);
                return false;
            }
            strsArr = specArr[k].Split(',');
            for (int j = 0; j < strsArr.Length; j++)
            {
                if (!int.TryParse(strsArr[j], out iId))
                {
                    SetErr(28101);
                    return false;
                }

                // Every comma item must be an integer; item 0 must be a table id that rtfs
                // contains and the rest must be fields rtfs can find, so for "12,101" table 12 and
                // field 101 are checked.
                if (j == 0)
                {
                    if (!rtfs.ContainsId(iId))
                    {
                        SetErr(28101);
                        return false;
                    }
                    continue;
                }
                if (rtfs.FindFld(iId)==null)
                {
                    SetErr(28101);
                    return false;
                }
                
            }
        }

        return true;
    }


    public bool Delete(int id)
    {
        // Clears values and filter so the delete is bounded by the CmdId filter alone; the result
        // is that of the BOSet Delete call.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("CmdId", id);
        if (!this.Delete() == true)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// 在ESSmCmd_Fill对象已经赋值的前提下修改其名字
    /// </summary>
    public bool CheckUnique(ESSmCmd_Fill x, string newName)
    {
        // x.CmdName is changed on the caller's object before the check and stays changed even when
        // the name is taken.
        x.CmdName = newName;
        this._SetBO(x);
        // Checks row 0 of the main table, where _SetBO has just placed x.
        bool r1 = this.MainTable.CheckUnique(0);
        if (!r1)
        {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return r1;
    }
    /// <summary>
    /// valid mobilephone is as that in db
    /// </summary>
    /// <param name="mobilePhone">
    /// phone number without area code
    /// </param>
    public bool Execute(string msg, string mobilePhone, ref string data, ref int userId, ref string rtId, ref string db, ref int appId)
    {
        // An empty message or phone number returns true without setting any output, unlike the
        // other early exits, which return false.
        if (string.IsNullOrEmpty(msg) || string.IsNullOrEmpty(mobilePhone))
        {
            return true;
        }

        // The name is everything before the first '#' and is not trimmed here, while parseXml2
        // trims it; a message without '#' fails at once.
        int len = msg.IndexOf(conSignalSharp);
        if (len < 0)
        {
            return false;
        }

        string tmpName = msg.Substring(0, len);
        ESSmCmd_Fill x = GetOne(CESEnum_KeyName.esbyname, tmpName, false);
        if (x == null) {
            return false;
        }
        // rtId, appId and db are set before the user checks, so a caller sees them even when the
        // result is false.
        rtId = x.RtId;
        appId = x.AppId;
        db = x.Db;
        // The table connected with s carries the command's Db and AppId rather than those of the
        // current login.
        CESTypeConnState s = this.m_oConnState;
        s.db = x.Db;
        s.loginInfo.appId = x.AppId;
       
        BOTable t = new BOTable();
        t.Connect(s);
        t.SetTableName("ES_User");
        t.AddField("UserId", ESDataTypes.Int);
        t.AddField("MobilePhone", ESDataTypes.String);
        // MobilePhone is matched with a like filter against the passed number, and the first
        // UserId found is taken.
        t.SetFilter("MobilePhone", mobilePhone, "like");
        if (!t.GetOne("UserId"))
        {
            SetErr(t.ErrInfo);
            return false;
        }
        if (t.RecordNum == 0)
        {
            SetErr(28109); //无权限执行当前指令
            return false;
        }

        //check whether this user has right to execute this script
        userId = t.GetFldValue<int>("UserId", 0);
        // Reuses the ES_v_TmpAclUser sub table: the user may run the command only if a row exists
        // for its RtId and this user with C equal to 1; otherwise the error is 28109.
        t = SubTable("ES_v_TmpAclUser");
        t.ClearValuesAndFilter();
        t.SetFilter("RtId", x.RtId);
        t.SetFilter("UserId", userId);
        t.SetFilter("C", 1);
        if (!t.GetOne("UserId")) {
            SetErr(t.ErrInfo);
            return false;
        }
        if (t.RecordNum == 0)
        {
            SetErr(28109); //无权限执行当前指令
            return false;
        }
        // x was loaded without lookup dictionaries, so parseXml2 fills them before building the
        // XML into data.
        return this.parseXml2(x, msg, ref data);
    }

    /// <summary>
    /// parse the message and return it as an xml string
    /// </summary>
    public bool parseXml2(ESSmCmd_Fill x, string msg, ref string returnStr)
    {
        int len = msg.IndexOf(conSignalSharp);
        if (len < 0)
        {
            return false;
        }
        string tmpName = msg.Substring(0, len).Trim();
        // When the message names a command other than x, that command is loaded with base types
        // instead; reassigning the parameter does not change the caller's object.
        if (tmpName != x.CmdName) {
            x = this.GetOne(CESEnum_KeyName.esbyname, tmpName, true);
            if (x == null) {
                return false;
            }
        } else if(x.hDtName.Count == 0) {
            _getMoreInfo(ref x);
        }
        return this.p_Xml(x, msg, ref returnStr);
    }

    /// <summary>
    /// Builds &lt;d tmp rtid&gt; with one &lt;t i&gt; per Spec segment, one &lt;r n&gt; per row and
    /// one &lt;f i v bt&gt; per field. A failed validContent sets 28103 and makes the result false,
    /// but the XML is still built into XmlStr when no exception occurs.
    /// </summary>
    private bool p_Xml(ESSmCmd_Fill x, string ContentStr, ref string XmlStr)
    {
        bool r = true;
        try { 
        //validate
        if (!this.validContent(x, ContentStr))
        {
            this.SetErr(28103);
            r = false;
        }

        //create xmlstr

        XmlDocument d = new XmlDocument();

        XmlElement root = d.CreateElement("d");
        root.SetAttribute("tmp", x.CmdName);
        root.SetAttribute("rtid", x.RtId);
        

        int len = ContentStr.IndexOf(conSignalSharp);
        // The separators are matched as literal text without regard to case, so characters such
        // as "|" or "." in SepaT, SepaR or SepaF are taken as they are.
        string[] firstArr = System.Text.RegularExpressions.Regex.Split(ContentStr.Substring(len + 1).Trim(), Regex.Escape(x.SepaSigT), RegexOptions.IgnoreCase);
        // With Spec "12,101,102|13,201", SepaT ";", SepaR "/", SepaF "," and message
        // "C#a,b/c,d;e", firstArr is ["a,b/c,d", "e"]; table 12 gets row 1 (101=a, 102=b) and row
        // 2 (101=c, 102=d), and table 13 gets row 1 (201=e).
        string[] specArr = x.Spec.Split('|');
        string[] strsArr = null, secondArr = null, thirdArr = null;

        XmlElement rttE = null, rawE = null, fldE = null;

        for (int k = 0; k < specArr.Length; k++)
        {
            strsArr = specArr[k].Split(',');
            // firstArr is indexed by Spec position and thirdArr by field position, so content with
            // fewer segments or values than Spec throws, and the catch below turns that into a
            // custom error.
            secondArr = System.Text.RegularExpressions.Regex.Split(firstArr[k],Regex.Escape(x.SepaSigR), RegexOptions.IgnoreCase);
            rttE = d.CreateElement("t");
            root.AppendChild(rttE);
            rttE.SetAttribute("i", strsArr[0]);
            for (int i = 0; i < secondArr.Length; i++)
            {
                rawE = d.CreateElement("r");
                rttE.AppendChild(rawE);
                rawE.SetAttribute("n", (i+1).ToString());
                thirdArr = System.Text.RegularExpressions.Regex.Split(secondArr[i], Regex.Escape(x.SepaSigF), RegexOptions.IgnoreCase);
                for (int j = 1; j < strsArr.Length; j++)
                {
                    fldE = d.CreateElement("f");
                    rawE.AppendChild(fldE);
                    fldE.SetAttribute("i", strsArr[j]);
                    fldE.SetAttribute("v", thirdArr[j - 1]);
                        // Fields with no known base type get bt="0", which happens for every field
                        // when the dictionaries were not filled.
                        if (x.hBaseTypeOfFld.ContainsKey(strsArr[j]))
                        {
                            fldE.SetAttribute("bt", x.hBaseTypeOfFld[strsArr[j]]);
                        }
                        else {
                            fldE.SetAttribute("bt", "0");
                        }
                }
            }
        }
        // root is never appended to d; its OuterXml is the whole result.
        XmlStr = root.OuterXml;
        return r;
        } catch (Exception ex) {
            this.SetErr("Error in ESSmCmdFill.p_xml: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        
    }



    /// <summary>
    /// Checks the content after '#' against Spec before p_Xml splits it: the count of SepaT must
    /// equal the count of '|' in Spec, and in each non-empty table segment every row must hold one
    /// SepaF fewer than the commas in its Spec segment, since the first comma item is the table id.
    /// For Spec "12,101,102" each row needs exactly one SepaF, as in "a,b".
    /// </summary>
    private bool validContent(ESSmCmd_Fill xx, string conStr)
    {
        int len = conStr.IndexOf(conSignalSharp);
        // No '#', '#' first (no command name) or '#' last (no content) all fail.
        if (len <= 0)
        {
            return false;
        }
        else if (len>0) {
            if (len == conStr.Length - 1)
            {
                return false;
            }
        }
        // Unlike p_Xml, the content is not trimmed before counting and splitting.
        conStr = conStr.Substring(len+1);
        if (_SepaSignalNum(xx.SepaSigT, conStr) != _SepaSignalNum("|", xx.Spec))
        {
            return false;
        }

        string[] contentArr = System.Text.RegularExpressions.Regex.Split(conStr, Regex.Escape(xx.SepaSigT), RegexOptions.IgnoreCase);
        string[] specArr = xx.Spec.Split('|');

        if (contentArr.Length != specArr.Length)
        {
            return false;
        }
        string[] splArr = null;
        for (int c = 0; c < contentArr.Length; c++)
        {
            // An empty table segment skips the row check, so for Spec "12,101|13,201" the content
            // "a;" passes this loop.
            if (!string.IsNullOrEmpty(contentArr[c]))
            {
                splArr = System.Text.RegularExpressions.Regex.Split(contentArr[c],  Regex.Escape(xx.SepaSigR), RegexOptions.IgnoreCase);
                for (int d = 0; d < splArr.Length; d++)
                {
                    if (_SepaSignalNum(xx.SepaSigF, splArr[d]) != _SepaSignalNum(",", specArr[c]) - 1)
                    {
                        return false;
                    }
                }
            }

        }

        return true;
    }

    /// <summary>
    /// Counts occurrences that do not overlap by taking literal text, as the splits do. An
    /// empty Signal would never end the loop.
    /// </summary>
    private int _SepaSignalNum(string Signal, string str)
    {
        int splLen = Signal.Length;
        int num = 0;
        int spos = str.IndexOf(Signal);
        while (spos >= 0)
        {
            num++;
            // Each match cuts the string just after it, so matches never overlap: "ab" in
            // "xababab" counts 3, and "aa" in "aaa" counts 1.
            str = str.Substring(spos + splLen);
            spos = str.IndexOf(Signal);
        }

        return num;
    }

    /// <summary>
    /// Reverse of parseXml2: reads the command name from the root's tmp attribute, loads that
    /// command with lookups if it differs from x, and renders the XML through p_Str; LoadXml throws
    /// on malformed or empty input, and nothing here catches it.
    /// </summary>
    public bool parseStr2(ESSmCmd_Fill x, string xmlStr, ref string returnStr)
    {
        XmlDocument d = new XmlDocument();
        d.LoadXml(xmlStr);
        string tmpName = Pubfunc.getNodeAttr(d.DocumentElement, "tmp");
        if (tmpName !=x.CmdName)
        { 
            x = this.GetOne(CESEnum_KeyName.esbyname, tmpName, true);
            if (x == null) {
                return false;
            }
        } else if(x.hDtName.Count == 0) {
            _getMoreInfo(ref x);
        }
        return this.p_Str(x, xmlStr, ref returnStr);
    }

    private bool p_Str(ESSmCmd_Fill x, string xmlStr, ref string returnStr)
    {
        if (string.IsNullOrEmpty(xmlStr))
        {
            return false;
        }
        XmlDocument d = new XmlDocument();
        d.LoadXml(xmlStr);
        XmlElement root = d.DocumentElement;
        string r = "";
        // The text starts with message 28104 and the command name; each <t> adds a line with
        // 28105, its 1-based position and the table name, each <r> a line with 28106 and its row
        // number, and each <f> a line "name=value", indented by one to three tabs.
        r = this.GetErrMsg(28104) + Pubfunc.getNodeAttr(root, "tmp");
        int i = 0, j = 0, k = 0;

        string rtfStr = "", dtID = "", rttStr = "", fldId = "", fldName = "";
        foreach (XmlElement e in root.ChildNodes)
        {
            i++;
            dtID = Pubfunc.getNodeAttr(e, "i");
            // Tables and fields whose ids are not in the dictionaries are left out, but i still
            // counts skipped tables, so positions match the XML order.
            if (!x.hDtName.ContainsKey(dtID))
            {
                continue;
            }

            rtfStr = x.hDtName[dtID];
            r += Environment.NewLine;
            r += "\t" + this.GetErrMsg(28105, i.ToString()) + rtfStr;
            j = 0;
            foreach (XmlElement rawE in e.ChildNodes)
            {
                j++;
                r += Environment.NewLine;
                r += "\t\t" + this.GetErrMsg(28106, j.ToString());
                k = 0;
                foreach (XmlElement fldE in rawE.ChildNodes)
                {
                    k++;
                    fldId = Pubfunc.getNodeAttr(fldE, "i");
                    if (!x.hFldName.ContainsKey(fldId))
                    {
                        continue;
                    }
                    fldName = x.hFldName[fldId];

                    r += Environment.NewLine;
                    r += $"\t\t\t{fldName}={Pubfunc.getNodeAttr(fldE, "v")}";
                }
            }
        }

        returnStr = r;

        return true;


    }

}
