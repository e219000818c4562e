    public partial class cTmpRepo : cBORepo
    {
    }
