using System;
using System.Data.Common;
using CLDBCommon;

/// <summary>
/// 业务对象的数据模型
/// </summary>
public class CESType_Session : BOItem
{
    /// <summary>
    /// Session record: it carries both the signed-in user (UserId) and the user who actually logged
    /// in (AgentId), which may differ.
    /// </summary>
    public string Id = "";  //Sess标识
    public string Computer = "";   //计算机
    public string Ip = "";  //机器标识
    public DateTime BeginTime;  //登录时间
    public int AppId;   //会话的类型
    public int UserId;  //用户表示
    public int AgentId;    //实际登录用户Id
    public DateTime LastActTime;  //最后活动时间
    public CESEnum_LoginType LoginType;    //登录类型（账号、微信）（个人、企业）
    public string OpenId;   //账号或者微信openid
    public string AuthToken;    //登录授权令牌，用于和客户端交互授权表示
    /// <summary>
    /// AuthToken is only valid until this time; after that the client has to be authorised again.
    /// </summary>
    public DateTime AuthTokenExpire;    //授权令牌过期时间

    public string ServerName;   //用于定位会话所在的服务器

    public string AppAlias = "";    //应用名称
    public string AppName = "";    //应用名称
    public string UserLogin = "";
    public string UserName = "";

    public string AgentName = "";   //实际登录的用户名
    public string ModuName = "";    //模块名称
    public string Db = "";  //使用数据库
    public string LoginTypeDesc = "";

    public string DeptFullName = "";    //部门全路径名
    public string RoleNames = "";    //角色


    /// <summary>
    /// 保存成功后，须要更新的状态
    /// </summary>
    internal override void AfterSave_()
    {
    }
}
public class ESSessions : BOList<CESType_Session>
{
    public ESSessions() : base()
    {
    }

}
