using System;

/// <summary>
/// Which rows of the SMS queues RenteRelQ.Delete takes. Empty texts, a zero AppId and
/// DateTime.MinValue times filter nothing; a non-empty Ids list alone picks the rows.
/// </summary>
public class cCESType_FilterSmQ
{
    public CESEnum_SmState State;
    public int AppId;
    public string Ids = "";
    public string ReceiverNumber = "";
    public string Content = "";
    public DateTime StartTime = DateTime.MinValue;
    public DateTime EndTime = DateTime.MinValue;
}
