using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// One message of the SMS queues: waiting (ES_SmQSend) and sent (ES_SmQSend_bak).
/// </summary>
public class CESType_SmSend : BOItem
{
    public int SmId = 0;
    /// <summary>The id the row was read with, so an archived copy keeps the message's own id.</summary>
    internal int SmId_0 = 0;
    public CESEnum_SmType SmType;
    public string MobilePhone = "";
    public string SmText = "";
    public int AppId = 0;
    public string RelaId = "";
    public int UserId = 0;
    public string UserName = "";
    public int Pri = 0;
    public CESEnum_SmState State;
    public DateTime SendTime;
    public int ErrCount = 0;
    public string ErrDesc = "";

    internal override void AfterSave_()
    {
    }
}

/// <summary>A received message (ES_SmQRecv); the queues' lists hold both kinds.</summary>
public class CESType_SmRecv : CESType_SmSend
{
    public string Pdu = "";
    public string RecvTime = "";
    public int CmdId = 0;
    public DateTime GetTime;
}

/// <summary>The messages that RenteRelQ lists.</summary>
public class CESType_Sms : List<CESType_SmSend>
{
    /// <summary>Writes the messages to a text file as RenteRelQ.WriteAllSmQ writes a queue: a
    /// header line, then one line per message with its fields separated by spaces.</summary>
    public void ExportToTxt(string fileName)
    {
        StringBuilder b = new StringBuilder("SmId ");
        foreach (int id in new[] { 55308, 55309, 55310, 55311, 55119, 55120, 55211, 55121 })
            b.Append(ResourceExternal.Name(id) + " ");
        b.Append(Environment.NewLine);
        foreach (CESType_SmSend x in this)
        {
            b.Append(x.SmId + " " + x.CreTime + " " + x.UserName + " " + x.MobilePhone + " " + x.SmText + " " + x.SendTime + " "
                + x.ErrDesc + " " + ((x as CESType_SmRecv)?.RecvTime ?? "") + " " + (int)x.State + " ");
            b.Append(Environment.NewLine);
        }
        File.WriteAllText(fileName, b.ToString());
    }
}
