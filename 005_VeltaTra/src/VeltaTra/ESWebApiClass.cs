/*
 * Defines one web-API class record and a keyed list of them; AfterSave_ copies the current key
 * values into the _0 fields once a save has succeeded.
 */
using CLDBCommon;
using SpireHelper;

namespace VeltaTra;

public class ESWebApiClassItem
{
    public int Id { get; set; }
    public string Name = "";
    internal int Id_0 = 0;
    internal string Name_0 = "";
    public int SuperId = 0;
    internal int SuperId_0 = 0;
    public string Path = "";
    public int OrdNum = 0;
    public string FullName = "";
    public string SuperFullName = "";

    internal void AfterSave_()
    {
        Id_0 = Id;
        Name_0 = Name;
        SuperId_0 = SuperId;
    }
}

public class ESWebApiClass:BOList<ESWebApiClassItem>
{
    /// <summary>
    /// Stores the item under the text key "K" plus its Id, so Id 7 goes under "K7", and also passes
    /// the Id as the numeric id.
    /// </summary>
    public void Add(ESWebApiClassItem x) => Add($"K{x.Id}", x, x.Id);
}
