public enum ENUM_EXPORT_FILETYPE
{
    kXls=0,
    kTxt=1,
    kXlsx=2
}


/// <summary>
/// -1 marks an unset value, separate from DeadLine at 0.
/// </summary>
public enum Enum_AutoCommitType
{
    None = -1,  // 未设置
    // 内部使用
    DeadLine = 0, // 设置自动到期，不再有目标人
    ByURule = 1, // 规则决定目标人
    SenderIsSelf = 2, // 当发送人为反馈者的时候，自动传输到下一个目标人
    ByCond = 3, // 自动填充
    ServerIdentity = ByURule,
}

/// <summary>
/// Records which path started an encryption run.
/// </summary>
public enum Enum_DataEncrypt_TriggerType
{
    ByEncryptChange = 0,  // comes from （RuleHelper） ChkEncryptLog
    ByCaseSave = 1,  // save rec
    ByEncrypt = 2, // comes from （RuleHelper） Encrypt
    ByDecrypt = 3, // comes from （RuleHelper） Decrypt
    ByUpdRule = 4, // comes from EsParam> （IOProxy/Stream）ESP_UpdTbByRule
}

public enum Enum_DataRef_ObjType
{
    eObjIsDT = 1,  // 数据表格(会话中间数据)
    eObjIsDF = 2,  // 数据文件
    eObjIsRT = 3,  // 表单类型
    eObjIsRF = 4,   // 规则文件
}
