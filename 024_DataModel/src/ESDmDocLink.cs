/*
 * Records a link from DocId to LinktoDocId, with Dependon as a flag.
 */
using CLDBCommon;

public class ESDmDocLink : ESDmBase
{
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }

    public int DocId;
    public int LinktoDocId;
    public int Dependon;

}
