namespace EsWeb.Models
{
    /// <summary>A WeCom directory user's gender (WxUser.gender), as the WeCom API sends it: 0 unset, 1 male, 2 female.</summary>
    public enum CESEnum_WxUserGender
    {
        unset = 0,
        male = 1,
        female = 2,
    }
}
