/*
 * Holds the single DBAgent instance shared through Global.g_DBAgent, plus the two row types that
 * DBAgent reads and writes. cImq mirrors a waiting-message row of ES_ImQ and can be copied or
 * turned into message XML or JSON for sending. FW mirrors a row of ES_FWNotify, together with the
 * send outcome that MoveFW2Bak writes back.
 */
using System;

public static class Global
{
    /// <summary>
    /// Created when the type is first used, with no connections. CreateDba must be called on it
    /// before any query.
    /// </summary>
    public static DBAgent g_DBAgent = new DBAgent();
}

//类Imq
public class cImq
{
    /// <summary>
    /// These field names match the column names that DBAgent reads and writes.
    /// </summary>
    public int ImId;                       //消息编号
    public DateTime CreTime;                 //创建时间
    public int UserId;                     //收信人编号
    public int TaskId;                     //消息来源：任务编号
    public int AppId;                      //应用编号，从com.Sys.Com.cESAppId得到
    public string ImBody;                    //消息正文
    public DateTime SendTime;                //发送时间
    public CESEnum_ImQSourceType SourceType; //发送类型 ,0任务,1公文传阅,2公文已发送,3请假为发送,20聊天,21流转取回3天系统通知,2流转结束通知,3会签提交撤回通知（如果是通过URL拼接的标记，本值为 29）
    public string SourceId;                  //发送来源(办理类任务，为空)
    public string UserName;                  //收信人姓名
    public string UserLogin;                 //收信人登录名
    public CESEnum_ImQSendState State;       //消息状态
    public string ErrDesc;                   //错误描述
    public CESEnum_ImQTarget Target;         //发送渠道
    public string FromDisp;                  //消息发送来源
    /// <summary>
    /// Filled by GetBO_Imq and included in ToJson, but neither InsertImq nor MoveImq2Bak writes it.
    /// </summary>
    public string Db;                        //数据库，暂时不用但一定不要删掉

    /// <summary>
    /// 深拷贝
    /// </summary>
    public cImq Clone()
    {
        // Every field is a value type, an enum or an immutable string, so the copy shares no
        // changeable state with the original.
        return new cImq
        {
            ImId = this.ImId,
            CreTime = this.CreTime,
            UserId = this.UserId,
            TaskId = this.TaskId,
            AppId = this.AppId,
            ImBody = this.ImBody,
            SendTime = this.SendTime,
            SourceType = this.SourceType,
            SourceId = this.SourceId,
            UserName = this.UserName,
            UserLogin = this.UserLogin,
            State = this.State,
            ErrDesc = this.ErrDesc,
            Target = this.Target,
            FromDisp = this.FromDisp,
            Db = this.Db,
            TargetEnable = this.TargetEnable
        };
    }

    /// <summary>
    /// 除了AppId、UserId、State、ErrDesc三个属性，剩余的属性生成cMsgInfo对象
    /// </summary>
    public string ToMsgInfo()
    {
        var mif = new cMsgInfoNew();
        mif.MsgInfo.Body = this.ImBody;
        mif.MsgInfo.SourceType = this.SourceType;
        // Example: a Task message with TaskId 42 carries SourceId "42"; any other type carries its
        // stored SourceId.
        mif.MsgInfo.SourceId = this.SourceType == CESEnum_ImQSourceType.Task ? this.TaskId.ToString() : this.SourceId;
        mif.MsgInfo.FromDisp = this.FromDisp;
        return mif.ToXml();
    }

    /// <summary>
    /// 生成json串
    /// </summary>
    public string ToJson()
    {
        // Serializes only these six fields, named after the fields themselves.
        return Newtonsoft.Json.JsonConvert.SerializeObject(new { this.SourceId, this.Db, this.UserLogin, this.SourceType, this.ImBody, this.TargetEnable });
    }

    /// <summary>
    /// 是否到时发送
    /// </summary>
    public int TargetEnable;
}

/// <summary>
/// 类FW
/// </summary>
public class FW
{
    /// <summary>
    /// GetFWWait uses this value as the grouping key.
    /// </summary>
    public string DB = "";                   //数据库,为空串表示所有的db
    public int NotifyId;                   //编号
    public string TodoWis = "";              //新增待办实例“;”分割
    public string DoneWis = "";              //新增已办实例“;”分割
    public string DeleteWis = "";            //需要删除的实例“;”分割
    /// <summary>
    /// Set by the sender and not read from the table by GetBO_FW.
    /// </summary>
    public DateTime SendTime;                //发送时间
    public string SendResult = "";           //发送结果
    public CESEnum_FWSendState SendState;    //发送状态,0未发送，1已发送，2发送失败
}
