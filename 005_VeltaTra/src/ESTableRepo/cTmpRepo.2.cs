namespace ESTableRepo
{
    public partial class cTmpRepo : cBORepo
    {
    }
}
