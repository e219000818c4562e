/*
 * Plain data types for the Im messaging service: CESType_Im holds one message row with its sender,
 * source, target, timestamps and send state, and CESType_ImFilter holds the criteria for selecting
 * such rows by target, state, date range, content and source type.
 */
using System;

namespace ESBase
{
    // Im 通讯服务
    // 消息表Im
    public class CESType_Im
    {
        public int ImId;                    // 消息编号
        public int UserId;
        public int TaskId;
        public int AppId;                   // 应用程序Id
        public string ImBody;               // 消息内容
        public string UserName;             // 域账号
        public string UserLogin;            // 域账号
        public DateTime CreTime;            // Im创建时间
        public DateTime SendTime;           //发送时间              
        public CESEnum_ImQSourceType SourceType; // 来源类型
        public string SourceId;             // 来源编号
        public CESEnum_ImQSendState State;       // 执行状态
        public string ErrDesc;              // 失败原因紀錄
        public CESEnum_ImQTarget Target;   //消息接爭目的地
        public string FromDisp;             // Im来自於User
        public string Db;                   // AppKeyId in DB 
        public int TargetEnable;            // Im对象是否启用
    }

    public class CESType_ImFilter
    {
        public CESEnum_ImQTarget Target;                              // Target过滤
        public CESEnum_ImQSendState State;                            // 执行状态过滤
        /// <summary>
        /// Both range dates start at the same fixed default and SourceType at none, so a filter
        /// built without explicit settings carries these values.
        /// </summary>
        public DateTime StartDate = new DateTime(1900, 1, 1);         // 开始时间
        public DateTime EndDate = new DateTime(1900, 1, 1);           // 结束时间
        public string Content = "";                                   // 内容
        public CESEnum_ImQSourceType SourceType = CESEnum_ImQSourceType.none; // 来源类型
    }
}
