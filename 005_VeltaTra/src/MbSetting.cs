using CLDBCommon;
using System;

/// <summary>
/// App-wide login and theme settings; colours are hex strings and unset text fields default to
/// empty or null.
/// </summary>
public class MbSetting
{
    public int SettingId { get; set; }
    public int FillInReturnPage { get; set; }
    public int ShowAllClass { get; set; }
    /// <summary>
    /// 工单弹出提示框后的按钮文字
    /// </summary>
    public String WorkItemPrompt { get; set; }
    /// <summary>
    /// 条码查询窗体牵引
    /// </summary>
    public bool BarcodeSearchForm { get; set; }
    /// <summary>
    /// 应用程序的名称
    /// </summary>
    public string AppTitle { get; set; }
    /// <summary>
    /// 登录界面标题文字
    /// </summary>
    public string LoginTitle = "";
    /// <summary>
    /// 登录框高度占比
    /// </summary>
    public int LoginHeightRatio = 20;
    /// <summary>
    /// 登录区背景颜色
    /// </summary>
    public string LoginBgColor = "#73D8FF";
    /// <summary>
    /// 登录区字体颜色
    /// </summary>
    public string LoginFontColor = "#333333";
    /// <summary>
    /// 登录区域字体大小
    /// </summary>
    public int LoginFontSize = 24;
    /// <summary>
    /// 界面布局方向
    /// </summary>
    public Enum_ScenarioLayout ScenarioLayout { get; set; }
    /// <summary>
    /// 登录区域背景图片
    /// </summary>
    public string LoginBgImg { get; set; }
    /// <summary>
    /// 登录区域字体
    /// </summary>
    public string LoginFont { get; set; }
    /// <summary>
    /// 登录区域标签所占栅格
    /// </summary>
    public int LabelSpan = 4;
    /// <summary>
    /// 集市风格，主题颜色
    /// </summary>
    public string ThemeColor = "#1890ff";
    /// <summary>
    /// 样式
    /// </summary>
    public string Style { get; set; }
    /// <summary>
    /// 背景颜色
    /// </summary>
    public string BgColor = "";
    /// <summary>
    /// 保护字体颜色
    /// </summary>
    public string RequireColor = "#D33115";
    /// <summary>
    /// 是否提供游客访问
    /// </summary>
    public bool Visitor { get; set; }

    public MbSetting()
    {
        // Layout defaults to updown unless set.
        ScenarioLayout = Enum_ScenarioLayout.updown;
    }
}
