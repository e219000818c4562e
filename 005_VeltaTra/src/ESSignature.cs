/*
 * Manages per-user seal images in table ES_Signature, where each image is kept in a blob column.
 * ESSignature carries one seal, and ESSignatureRepo inserts, deletes, reassigns and reads seals.
 * The read methods write each blob out to a file under the directory returned by
 * DBHelper.GetKKWkDir and report that file's path. _SignFilePath keeps those paths inside that
 * directory, and _SafeIdList reduces an id list to integers before it goes into SQL text. Save
 * goes the other way and hands SignatureFilePath to SetFldBlob through _SetBO.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

/// <summary>
/// None of the repo methods set SignPic; image data travels as a file named by SignatureFilePath.
/// </summary>
public class ESSignature : BOItem
{
    #region 基本属性
    /// <summary>
    /// 印章编号
    /// </summary>
    public int SignId;
    /// <summary>
    /// 用户ID
    /// </summary>
    public int UserId;
    /// <summary>
    /// 印章说明 备注
    /// </summary>
    public string SignDesc;
    /// <summary>
    /// 印章名称（传来就是用户名）
    /// </summary>
    public string SignatureName;
    /// <summary>
    /// 印章文件路径
    /// </summary>
    public string SignatureFilePath;
    /// <summary>
    /// 印章图片
    /// </summary>
    public Image SignPic;    
    #endregion

    #region 构造方法
    public ESSignature()
    {
        SignId = 0;
        UserId = 0;
        SignDesc = "";
        SignatureName = "";
        SignatureFilePath = "";
        SignPic = null;
    }
    #endregion

    #region 公共方法
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }

    #endregion
}

//类集合.
public class ESSignatures : BOList<ESSignature>
{
}

/// <summary>
///操作类.
/// </summary>
public class ESSignatureRepo : BOSet
{
    private ESSignature m_oPureObj = new ESSignature();

    /// <summary>
    /// 构造函数
    /// </summary>
    public ESSignatureRepo()
    {
        Init_();
    }

    /// <summary>
    /// 获取bo
    /// </summary>
    protected override void GetBO_()
    {
        m_oPureObj = _GetBO(0);
    }

    /// <summary>
    /// 初始化
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_Signature", "", "", "", "", "");
        // SignatureFile holds the image as a blob and UpdTime is a date; _GetBO reads neither of
        // them.
        AddFldInMain("SignId", ESDataTypes.ES_Int, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("UserId", ESDataTypes.ES_Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("SignatureName", ESDataTypes.ES_String, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("SignDesc", ESDataTypes.ES_String, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("SignatureFile", ESDataTypes.ES_Blob, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("UpdTime", ESDataTypes.ES_Date, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
    }
    /// <summary>
    /// 获取用户的印章
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public ESSignatures GetUserSign(int userId)
    {
        ESSignatures signatures = new ESSignatures();
        // The filter is set on the shared MainTable, and ClearFilter at the end removes it so that
        // later queries on this repo run without it.
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("userId", userId);
        ESSignature x;
        var kkDir = DBHelper.GetKKWkDir(m_oConnState);
        var bRet = false;
        var rs = MainTable.GetRs(false, "SignId,UserId,SignDesc,SignatureName,SignatureFile", "SignId");
        if (rs == null)
        {
            throw new ESProgException(MainTable.ErrDescription);
        }
        while (!rs.eof)
        {
            x = new ESSignature();
            x.SignId = rs.get_fieldsInt("SignId");
            x.UserId = rs.get_fieldsInt("UserId");
            x.SignDesc = rs.get_fieldsText("SignDesc");
            x.SignatureName = rs.get_fieldsText("SignatureName");
            // A name that would resolve outside the work directory gives an empty path, so no file
            // is written for that row.
            x.SignatureFilePath = _SignFilePath(kkDir, x.SignatureName);//签章全路径  
            if (x.SignatureFilePath != "")
            {
                // The path is kept only when bRet comes back false.
                rs.ReadBlobToFile("SignatureFile", x.SignatureFilePath, ref bRet);//将数据库文件导出到（用户）目录下
                if (bRet)
                {
                    x.SignatureFilePath = "";
                }
            }
            signatures.Add(x);
            rs.MoveNext();
        }
        MainTable.ClearFilter();
        return signatures;
    }

    /// <summary>
    /// 获取用户的第一个印章() 
    /// </summary>
    /// <param name="userIds"></param>
    /// <returns></returns>
    public Dictionary<int,ESSignature> GetUserSign(string userIds)
    {
        // The subquery picks the smallest SignId per listed user, so each user yields at most one
        // row. The ids pass through _SafeIdList first, so "3, '7',x" becomes "3,7".
        var sql = string.Format(@"select SignId,UserId,SignatureName,SignatureFile from ES_Signature 
            where SignId in (select min(SignId) from ES_Signature where UserId in ({0}) group by userId)", _SafeIdList(userIds));
        var rs = m_oDba.ExecQuery(sql);
        
        var kkDir = DBHelper.GetKKWkDir(m_oConnState);
        var dic = new Dictionary<int, ESSignature>();
        var bRet = false;
        if (rs == null )
        {
            throw new ESProgException(MainTable.ErrDescription);
        }
        ESSignature x;
        while (!rs.eof)
        {
            x = new ESSignature();
            x.SignId = rs.get_fieldsInt("SignId");
            x.UserId = rs.get_fieldsInt("UserId");
            x.SignatureName = rs.get_fieldsText("SignatureName");
            x.SignatureFilePath = _SignFilePath(kkDir, x.SignatureName);//签章全路径  
            if (x.SignatureFilePath != "")
            {
                rs.ReadBlobToFile("SignatureFile", x.SignatureFilePath, ref bRet);//将数据库文件导出到（用户）目录下
                if (bRet)
                {
                    x.SignatureFilePath = "";
                }
            }
            // Keeps the first row for each user in case more than one comes back.
            if (!dic.ContainsKey(x.UserId))
            {
                dic.Add(x.UserId, x);
            }
            rs.MoveNext();
        }
        return dic;
    }

    /// <summary>
    /// 印章文件在工作目录下的路径，不在工作目录内时返回空串
    /// </summary>
    /// <param name="kkDir"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    private static string _SignFilePath(string kkDir, string name)
    {
        // Appending the separator makes "C:\wk\" the base, so a sibling path such as
        // "C:\wk2\a.png" fails the prefix test.
        var dir = kkDir + Path.DirectorySeparatorChar.ToString();
        var path = dir + name;
        var baseFull = Path.GetFullPath(dir);
        var full = Path.GetFullPath(path);
        // Returns the unresolved path only when the resolved one lies strictly below the base,
        // compared by ordinal rules so case must match. Example: kkDir "C:\wk" with name "a.png"
        // gives "C:\wk\a.png". Name "..\a.png" resolves to "C:\a.png" and name "" resolves to the
        // base itself, and both give "".
        return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.Ordinal) ? path : "";
    }

    /// <summary>
    /// 只保留可解析为整数的用户ID
    /// </summary>
    /// <param name="userIds"></param>
    /// <returns></returns>
    private static string _SafeIdList(string userIds)
    {
        var ids = new List<string>();
        // Splits on commas, trims spaces and then single quotes, and keeps a part only if
        // int.TryParse accepts it. The parsed number is written back with ToString, so only
        // integer text remains. Example: "'12', 5 ,abc" gives "12,5", and null gives "".
        foreach (var part in (userIds ?? "").Split(','))
        {
            int id;
            if (int.TryParse(part.Trim().Trim('\''), out id))
            {
                ids.Add(id.ToString());
            }
        }
        return string.Join(",", ids);
    }

    /// <summary>
    /// 读记录到bo
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    private ESSignature _GetBO(int index = 0)
    {
        // Fills only the four scalar fields; SignatureFilePath and SignPic keep their constructor
        // defaults.
        return new ESSignature()
        {
            ExistsInDB = true,
            SignId = MainTable.GetFldValue<int>("SignId", index),
            UserId = MainTable.GetFldValue<int>("UserId", index),
            SignDesc = MainTable.GetFldValue<string>("SignDesc", index),
            SignatureName = MainTable.GetFldValue<string>("SignatureName", index),
        };
    }

    private void _SetBO(ESSignature x)
    {
        ClearValues();
        MainTable.SetFldValue("SignId", x.SignId);
        MainTable.SetFldValue("UserId", x.UserId);
        MainTable.SetFldValue("SignDesc", x.SignDesc);
        MainTable.SetFldValue("SignatureName", x.SignatureName);
        MainTable.SetFldBlob("SignatureFile", x.SignatureFilePath, 0);
    }

    public bool Save(ESSignature x, ref int id)
    {
        // Each call draws a new id from DBHelper.GetSysId, so Save always adds a row and never
        // updates one; the id goes onto x and back to the caller through the ref parameter.
        x.SignId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdSignId, 1);
        id = x.SignId;
        ClearValues();
        _SetBO(x);
        return Add(true, "", true);
    }

    public bool Delete(int SignId)
    {
        bool bHasBeginTrans = false;
        try
        {
            // Looks the row up first: a failed query returns false, and a missing row returns true
            // because there is nothing to delete.
            MainTable.SetFilter("SignId", SignId);
            if (!MainTable.GetOne())
            {
                return false;
            }
            if (MainTable.RecordNum == 0)
            {
                return true;
            }
            // The transaction opens only after a row is known to exist; exceptions are recorded
            // with SetErr and reported as false, and EndTrans runs in finally either way.
            BeginTrans(ref bHasBeginTrans);
            if (!Delete(false, false, true))
            {
                return false;
            }
            return CommitTrans(ref bHasBeginTrans);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bHasBeginTrans);
        }
    }

    private bool _ExecOnWeb()
    {
        return m_oConnState.loginInfo.appNo == 2 || m_oConnState.loginInfo.appNo == 3;
    }

    /// <summary>
    /// 更新印章所属用户
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Update(ESSignature x)
    {
        bool bHasBeginTrans = false;
        try
        {
            ClearValues();
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("SignId", x.SignId);
            // As in Delete, a failed lookup returns false and a missing row returns true without
            // writing anything.
            if (!MainTable.GetOne()) return false;
            if (MainTable.RecordNum == 0) return true;
            MainTable.SetFldValue("UserId", x.UserId);
            BeginTrans(ref bHasBeginTrans);
            // Only the UserId column is written back, so name, description and blob keep their
            // stored values.
            if (!MainTable.Update2DB(-1, "", "UserId"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref bHasBeginTrans);
        }
        finally
        {
            EndTrans(bHasBeginTrans);
        }
    }
}
