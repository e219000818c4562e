/*
 * Holds a document-management log header, its detail lines, and list types for both. The internal
 * constructor builds a header for one operation with a first detail numbered 1, and
 * ESDmLogDetails.Push appends further details, as ESDmFolderRepo.Delete does for each document.
 */
using System;
using CLDBCommon;
using BradeTix.Public;

/// <summary>
/// 文档管理日志
/// </summary>
public class ESDmLog : ESDmBase
{
    public String LogId;      //伪主键 如：1500792812605,COPY|一号文件夹|COPY|根目录下新文件夹2(内有wps文件)|
    public String SesId;    //会话ID
    public String Desc;       //日志描述
    public Int32 UserId;    //操作者UserId
    public String UserName;   //操作者UserName
    public String UserLogin;  //操作者UserLogin
    public DateTime OpTime;      //操作时刻
    public String Computer;   //操作者主机名
    public String Ip;       //操作者Ip
    public Int32 AppNo;     //由哪种类型的客户端发起 Web1,WPF 2, ClientTools 3, 4 ESEngineBaseOnServer, 通常情况下，ToolKit总是1，而解析消息的DocParse总是4
    public String FuncName;   //功能名称

    /// <summary>
    /// Marks the log as persisted once a save completes.
    /// </summary>
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }

    public ESDmLogDetails DetailList = new ESDmLogDetails();

    public ESDmLog() { }

    /// <summary>
    /// Only the description and function name come from the arguments. The user, session, time,
    /// machine and client fields stay empty or zero.
    /// </summary>
    internal ESDmLog(string func_name, string desc, int object_id, CESENUM_DMLOG_OBJTYPE object_type, CESENUM_DMLOG_OPTYPE op_type, string op_spec, int repository_id, string path_id, string content, int doc_revision)
    {
        LogId = "";
        SesId = "";
        Desc = desc;
        UserId = 0;
        UserName = "";
        UserLogin = "";
        // DateTime.MinValue stands in as "no time set" for the operation time.
        OpTime = DateTime.MinValue;
        Computer = "";
        Ip = "";
        AppNo = 0;
        FuncName = func_name;

        // The first detail carries the object and operation and is numbered 1; its LogId stays
        // empty like the header's.
        ESDmLogDetail x = new ESDmLogDetail();
        x.LogId = "";
        x.LogNo = 1;
        x.ObjectId = object_id;
        x.ObjectType = object_type;
        x.OpType = op_type;
        x.OpSpec = op_spec;
        x.RepositoryId = repository_id;
        x.PathId = path_id;
        x.Content = content;
        x.DocRevision = doc_revision;

        DetailList.Add(x);
    }


}

/// <summary>
/// 文档管理详细日志
/// </summary>
public class ESDmLogDetail : ESDmBase
{
    public String LogId;		// {0d8a478b - f619 - 487a - aa82 - 64e3af00dc9d
    public Int32 LogNo;		//1
    public Int32 ObjectId;	//391
    public CESENUM_DMLOG_OBJTYPE ObjectType;	//doc
    public CESENUM_DMLOG_OPTYPE OpType;	//copy
    public String OpSpec;	 //系统审批角色|BPM_WorkFlow.XPDL.Role.SysApprovalRole
    public int RepositoryId;	//用于验证目标文件夹
    public string PathId;		//用于验证目标文件夹
    public string Content;
    public int DocRevision;

    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }
}

/// <summary>
/// ESDmLog文档操作日志
/// </summary>
public class ESDmLogs : BOList<ESDmLog>
{ }

/// <summary>
/// ESDmLog文档操作日志明细对象
/// </summary>
public class ESDmLogDetails : BOList<ESDmLogDetail>
{
    /// <summary>
    /// Unlike the constructor's first detail, Push sets neither LogId nor LogNo, so they keep their
    /// defaults of null and 0.
    /// </summary>
    internal void Push(int object_id, CESENUM_DMLOG_OBJTYPE object_type, CESENUM_DMLOG_OPTYPE op_type, string op_spec, int repository_id, string path_id, string content, int doc_revision)
    {
        ESDmLogDetail x = new ESDmLogDetail();
        x.ObjectId = object_id;
        x.ObjectType = object_type;
        x.OpType = op_type;
        x.OpSpec = op_spec;
        x.RepositoryId = repository_id;
        x.PathId = path_id;
        x.Content = content;
        x.DocRevision = doc_revision;
        Add(x);
    }
}
