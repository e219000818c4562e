using System;
using System.Collections.Generic;

/// <summary>The search of ESDmDocRepo.FindAll: each condition set narrows the documents found.</summary>
public class DmFindCond
{
    public int UserId;
    /// <summary>Repository id, 0 for all.</summary>
    public int DMId;
    public string Folder = "";
    public string DocName = "";
    public string FileName = "";
    public string CheckInName = "";
    public string CheckInMes = "";
    /// <summary>Check-in time range, used when the two differ.</summary>
    public DateTime BeginTime;
    public DateTime EndTime;
}

/// <summary>A document in the dependency tree that ESDmDocRepo.ReadDependStru builds.</summary>
public class DTreeNode
{
    public int id;
    public string name = "";
    public List<DTreeNode> Children = new List<DTreeNode>();
}
