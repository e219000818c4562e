/// <summary>
/// Holds one app configuration row as mapped by WxAppRepository, plus values that are not stored
/// columns. Existing is true whenever Id is nonzero, and it decides between insert and update in
/// Save2DB. Id0 keeps the key given to SetKeyValue, which is set on load and after insert, and it
/// is passed with Id when the row is written back. Text holds the record's text form from SetText
/// and is empty until then.
/// </summary>
public class WxApp_
{
    private int    m_iId0;
    
    public int      Id                 { get; set; }   // 编号
    public int      AppId              { get; set; }   // 应用系统
    public string?  Db                 { get; set; }   // 数据库
    public string?  CorpId             { get; set; }   // 企业 ID
    public int      AgentId            { get; set; }   // 微信应用号
    public string?  WxAppName          { get; set; }   // 微信应用名称
    public string?  Secret             { get; set; }   // 微信密钥
    public string?  AdminSecret        { get; set; }   // 通讯录密钥
    public string?  Token              { get; set; }   // Token,在微信端
    public string?  EncodingAESKey     { get; set; }   // 会话内容存档密钥
    public int      CustomMenu         { get; set; }   // 是否使用定制菜单
    public string?  RedirectDomain     { get; set; }   // 重定向域名
    public string?  Url                { get; set; }   // 回调地址
    public bool     ScanLogin          { get; set; }   // 是否支持扫码登录
    public int      AppType            { get; set; }   // 0 企业微信 1 钉钉 2 飞书
    public DateTime UpdTime            { get; set; }   // 更新时间
    
    // 非数据库字段
    public bool     Existing { get { return Id != 0; } }
    
    public int      Id0 { get { return m_iId0; } }
    public void SetKeyValue(int id)
    {
        m_iId0 = id;
    }
    
    private string m_sText = "";
    public string  Text { get { return m_sText; } }
    public void    SetText(string s) { m_sText = s; }

}
