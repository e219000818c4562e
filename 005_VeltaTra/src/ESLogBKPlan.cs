/*
 * Holds one log backup plan: the task it belongs to, whether old data is deleted and how much, and
 * which kinds of log are covered. LogScope is a bit mask that the Enable properties read.
 * AfterSave_ records the saved TaskId as the old value and marks the item as stored.
 */
using System;

public class ESLogBKPlan : BOItem
{
    public int TaskId;
    internal int TaskId_0; //save which is oldvalue
    public bool DelOld;
    public int DelNum;
    public int DelUnit;
    public bool ClearLog;
    public int LogScope;
    //->field end

    internal override void AfterSave_()
    {
        // Syncing TaskId_0 after a save makes the current TaskId the baseline for the next change.
        TaskId_0 = TaskId;
        ExistsInDB = true;
    }
    /// <summary>
    /// Each flag tests one bit, so LogScope 5 (1 + 4) enables operation and IM logs only.
    /// </summary>
    public bool OptLogEnable => ((LogScope & 1) == 1);
    public bool LoginLogEnable => ((LogScope & 2) == 2);
    public bool ImLogEnable => ((LogScope & 4) == 4);
    public bool MailLogEnable => ((LogScope & 8) == 8);
    public bool SmsLogEnable => ((LogScope & 16) == 16);

    //->others
    public string TaskName ="";
    public string Path = "";
    public ESSchedule Schedule = new ESSchedule();
    public string AppIds ="";
    public string DbNames = "";
    public DateTime LastTime = new DateTime(1900, 1, 1);
    public bool Enable = true;
}
public class ESLogBKPlans : BOList<ESLogBKPlan>
{
    public ESLogBKPlans() { }
}
