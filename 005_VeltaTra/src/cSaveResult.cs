using System;

// The results that a case operation (cESM.CaseSave/CaseDelete/CaseOpen) hands back through its ref
// parameter. Lists are comma-separated id strings, as
// Pubfunc.f_appItemToList and f_mergeSet build them, so the fields are passed by ref.

/// <summary>
/// Result of saving or deleting a case.
/// </summary>
public class cSaveResult
{
    /// <summary>Work items created as the next normal steps.</summary>
    public string newNormalWiIds = "";
    /// <summary>"rcId:wiId" pairs that the client opens at once.</summary>
    public string OpenIds = "";
    /// <summary>Word files made by the save that the client opens.</summary>
    public string OpenWordFiles = "";
    /// <summary>Cases that must be saved again (new cases made by rules).</summary>
    public string ReSaveRcIds = "";
    /// <summary>Fields that got a new automatic number.</summary>
    public string fldsHasAutoId = "";
    /// <summary>Tables ("T" + id) whose detail rows got an automatic number.</summary>
    public string BigTableHasAutoId = "";
    /// <summary>Prompt that the save of the work item shows.</summary>
    public string sPrompt = "";

    /// <summary>
    /// Empties every list, so that one result can be reused for the next save.
    /// </summary>
    public void clear()
    {
        newNormalWiIds = "";
        OpenIds = "";
        OpenWordFiles = "";
        ReSaveRcIds = "";
        fldsHasAutoId = "";
        BigTableHasAutoId = "";
        sPrompt = "";
    }
}

/// <summary>
/// Result of opening a case (cESM.CaseOpen).
/// </summary>
public class cOpenResult
{
    public string rtId = "";
    public string kk = "";
    public string piId = "";
    public int wftId = 0;
    public string wftName = "";
    /// <summary>The work item's First state (0: edited before).</summary>
    public int isFirst = 0;
    public bool locked = false;
    public bool logoutAfterCommit = false;
    public bool saveRetData = false;
    public bool taskReadOnly = false;
    public bool wiIsTempSaved = false;
    public bool withFile = false;
    public string fileName = "";
    public bool nfsErr = false;
    public DateTime openTime;
    public string lockFlds = "";
    public string hideFlds = "";
    public string changedFlds = "";
}
