/*
 * Holds one document repository's settings as fields that mirror its stored columns.
 * RepositoryId_0 and Name_0 keep the id and name as of the last save and are refreshed by
 * AfterSave_. The Windows password is kept encrypted and is given in clear only by a read-only
 * property.
 */
using System;
using CLDBCommon;

/// <summary>
/// 文档管理库
/// </summary>
public class ESDm : ESDmBase
{
    public int RepositoryId;
    public int RepositoryId_0;
    public int FolderId;
    public string Name;
    public string Name_0;
    public string Server;
    public int Port;
    public string WinUser;        //Windows用户  
    public string WinUserPwd;     //Windows密码  
    public string Phypath;        //Windows路径  
    public string RepositoryDesc; //说明  
    public int CreatorId;         //创建人ID  
    public string CreatorName;    //创建人  
    public DateTime CreateTime;   //创建时间  
    public int HistoryPart;       //历史分库
    public int HistoryRecords;    //每个分库表上记录条数
    public bool ClearTempFile;    // 使用后清理缓存
    public bool SetFileReadonly;  //设置文件只读属性

    public long TotalSize;
    public int FileNum;
    public string FileSize;

    internal override void AfterSave_()
    {
        // After a save, the _0 copies take the saved id and name. The constructor starts them at 0
        // and empty, so an object that was never saved can be told apart.
        this.RepositoryId_0 = this.RepositoryId;
        this.Name_0 = this.Name;
        this.ExistsInDB = true;
    }

    public ESDm()
    {
        this.Name_0 = "";
        this.RepositoryId_0 = 0;
    }

    /// <summary>
    /// 密码密文转明文
    /// </summary>
    public string WinUserPwdDecrypted
    {
        get
        {
            // A null or empty stored password returns an empty string without calling the
            // decryptor.
            if (string.IsNullOrEmpty(WinUserPwd))
                return "";
            return DBHelper.DecryptSM4(this.WinUserPwd, "");
        }
    }
}
