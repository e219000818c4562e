// The filler of each new case, by case id.

/// <summary>
/// 表单与其填报人
/// </summary>
public class CESType_RcOperator
{
    public string RcId = "";
    public CESType_Operator opUser = new CESType_Operator();
}

/// <summary>
/// 表单填报人的集合，以表单内码为键
/// </summary>
public class cRcOperators : BOList<CESType_RcOperator>
{
    public void Add(CESType_RcOperator item)
    {
        this.Add(item.RcId, item);
    }
}
