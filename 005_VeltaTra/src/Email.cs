/*
 * Declares a mail record with public fields for recipient, content, type, state and send details,
 * and a filter with a date range, text criteria and a state that defaults to mailAll.
 */
using System;

// 系统信任邮件类型
public class CESType_mail : BOItem
{
    public string Id = "" , MailTo = "" , Subject = "" , Body = "" , WiId = "" , SendResult = "" , RcId = "";
    public CESEnum_mailType EmType;
    public CESEnum_mailState State;
    public int AppId;
    public DateTime SendTime;

    // 信任邮件类
    public CESType_mail()
    {
    }

    internal override void AfterSave_()
    {
    }

}

// 系统过滤邮件类型
public class CESType_mailFilter
{
    /// <summary>
    /// Both dates start at 1 January 1900.
    /// </summary>
    public DateTime startDate = new DateTime(1900, 1, 1);
    public DateTime endDate = new DateTime(1900, 1, 1);
    public string mailTo = "";
    public string subject = "";
    public string body = "";
    public CESEnum_mailState state = CESEnum_mailState.mailAll;

    public CESType_mailFilter()
    {
    }
}
