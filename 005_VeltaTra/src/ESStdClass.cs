/*
 * Holds one standard class node with its parent, name and path, where Id_0, SuperId_0 and Name_0
 * keep the stored values that AfterSave_ resets after a save; ESStdClass lists these items keyed
 * by "K" plus Id.
 */
using CLDBCommon;

public class ESStdClassItem
{
    public int Id { get; set; }
    internal int Id_0 = 0;
    public int SuperId = 0;
    internal int SuperId_0 = 0;
    public string Name = "";
    internal string Name_0 = "";
    public string Path = "";
    public string FullName = ""; //includes parents' info
    public string SuperFullName = ""; //parent including itself
    public CESEnum_StdType StdType = CESEnum_StdType.None;
    public int OrdNum = 0;

    internal void AfterSave_()
    {
        Id_0 = Id;
        Name_0 = Name;
        SuperId_0 = SuperId;
    }
}

public class ESStdClass : BOList<ESStdClassItem>
{
    public void Add(ESStdClassItem x)
    {
        Add("K" + x.Id.ToString(), x, x.Id);
    }
}
