/*
 * Maps the single row of the ES_MbSetting table to an MbSetting object and back, on top of BOSet.
 * Init_ registers the columns on MainTable. GetMbSetting reads the row through _GetBO, and Save
 * writes it through _SetBO inside a transaction, inserting or updating according to SettingId.
 * Integer columns stand for booleans as 1 and 0. The login background image moves as a blob: it is
 * read out to a file and written back from a file path.
 */
using System;
using System.IO;
using CLDBCommon;

public class MbSettingRepository : BOSet
{
    /// <summary>
    /// 初始化
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbSetting");
        MainTable.AddField("SettingId", ESDataTypes.TypeInt, "", "", 0, true);
        MainTable.AddField("FillInReturnPage", ESDataTypes.TypeInt, "");
        MainTable.AddField("ShowAllClass", ESDataTypes.TypeInt, "");
        MainTable.AddField("WorkItemPrompt", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("BarcodeSearchForm", ESDataTypes.TypeInt, "");
        MainTable.AddField("AppTitle", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("ScenarioLayout", ESDataTypes.TypeInt, "");
        MainTable.AddField("UpdTime", ESDataTypes.TypeQDateTime, "");

        MainTable.AddField("LoginTitle", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("LoginHeightRatio", ESDataTypes.TypeInt, "");
        MainTable.AddField("LoginBgColor", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("LoginFontColor", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("LoginBgImg", ESDataTypes.TypeBlob, "");
        MainTable.AddField("LoginFont", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("LoginFontSize", ESDataTypes.TypeInt, "");
        MainTable.AddField("LabelSpan", ESDataTypes.TypeInt, "");
        MainTable.AddField("ThemeColor", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("BgColor", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("RequireColor", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Style", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Visitor", ESDataTypes.TypeInt, "");


    }

    #region 构造
    /// <summary>
    /// Init_ runs in the constructor so the field list exists before any query. The connecting
    /// constructor chains here, so the fields are registered before Connect is called.
    /// </summary>
    public MbSettingRepository()
        : base()
    {
        this.Init_();
    }
    public MbSettingRepository(CESTypeConnState st)
        : this()
    {
        this.Connect(st);
    }
    #endregion

    #region 对象转换
    private MbSetting _GetBO(int i = 0)
    {
        MbSetting x = new MbSetting();
        x.SettingId = MainTable.GetFldValue<int>("SettingId", i);
        x.FillInReturnPage = MainTable.GetFldValue<int>("FillInReturnPage", i);
        x.ShowAllClass = MainTable.GetFldValue<int>("ShowAllClass", i);
        x.WorkItemPrompt = MainTable.GetFldValue<string>("WorkItemPrompt", i);
        // Only a stored 1 gives true; any other stored number gives false.
        x.BarcodeSearchForm = MainTable.GetFldValue<int>("BarcodeSearchForm", i) == 1;
        x.AppTitle = MainTable.GetFldValue<string>("AppTitle", i);
        // The integer is cast straight to Enum_ScenarioLayout without a check, so the stored
        // numbers must match the enum's values.
        x.ScenarioLayout = (Enum_ScenarioLayout)MainTable.GetFldValue<int>("ScenarioLayout", i);
        x.LoginTitle = MainTable.GetFldValue<string>("LoginTitle", i);
        x.LoginHeightRatio = MainTable.GetFldValue<int>("LoginHeightRatio", i);
        x.LoginBgColor = MainTable.GetFldValue<string>("LoginBgColor", i);
        x.LoginFontColor = MainTable.GetFldValue<string>("LoginFontColor", i);
        x.LoginBgImg = MainTable.GetFldSource("LoginBgImg", i);
        // The blob source is used as a file path. When it is not blank, the file is renamed with
        // ".jpg" appended and the property points at the renamed path, so "tmp1" becomes
        // "tmp1.jpg".
        if (!string.IsNullOrWhiteSpace(x.LoginBgImg)) { File.Move(x.LoginBgImg, x.LoginBgImg + ".jpg"); x.LoginBgImg += ".jpg"; }
        x.LoginFont = MainTable.GetFldValue<string>("LoginFont", i);
        x.LoginFontSize = MainTable.GetFldValue<int>("LoginFontSize", i);
        x.LabelSpan = MainTable.GetFldValue<int>("LabelSpan", i);
        x.ThemeColor = MainTable.GetFldValue<string>("ThemeColor", i);
        x.BgColor = MainTable.GetFldValue<string>("BgColor", i);
        x.RequireColor = MainTable.GetFldValue<string>("RequireColor", i);
        x.Style = MainTable.GetFldValue<string>("Style", i);
        x.Visitor = MainTable.GetFldValue<int>("Visitor", i) == 1;

        // A Style made of a single double-quote character is read back as an empty string; any
        // other value, including null, is kept.
        if (!string.IsNullOrEmpty(x.Style) && x.Style == "\"")
        {
            x.Style = "";
        }

        return x;
    }

    /// <summary>
    /// Copies every mapped MbSetting property onto the current MainTable record. When filePath is
    /// given, it is the source file for the LoginBgImg blob; otherwise a path is derived from
    /// x.LoginBgImg.
    /// </summary>
    private void _SetBO(MbSetting x, string filePath = "")
    {
        // The id is passed as both the new and the old value, so an update keeps the key
        // unchanged.
        MainTable.SetFldValue("SettingId", v: x.SettingId, oldV: x.SettingId);
        MainTable.SetFldValue("FillInReturnPage", x.FillInReturnPage);
        MainTable.SetFldValue("ShowAllClass", x.ShowAllClass);
        MainTable.SetFldValue("WorkItemPrompt", x.WorkItemPrompt);
        MainTable.SetFldValue("BarcodeSearchForm", x.BarcodeSearchForm ? 1 : 0);
        MainTable.SetFldValue("AppTitle", x.AppTitle);
        MainTable.SetFldValue("ScenarioLayout", x.ScenarioLayout);
        MainTable.SetFldValue("LoginTitle", x.LoginTitle);
        MainTable.SetFldValue("LoginHeightRatio", x.LoginHeightRatio);
        MainTable.SetFldValue("LoginBgColor", x.LoginBgColor);
        MainTable.SetFldValue("LoginFontColor", x.LoginFontColor);
        // A path that starts with "chart/" is resolved against the part of st.loginInfo.workDir
        // before its first separator-chart-separator segment. With workDir "D:\app\chart\w" and
        // "chart/a.jpg", this gives "D:\app\chart\a.jpg". Other paths only have '/' turned into
        // the platform separator. If workDir has no such segment, Substring throws, and Save's
        // catch reports it as an error.
        if (string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(x.LoginBgImg))
            filePath = (x.LoginBgImg.StartsWith("chart/")
                ? st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf(Path.DirectorySeparatorChar.ToString() + "chart" + Path.DirectorySeparatorChar.ToString())) +
                    Path.DirectorySeparatorChar + x.LoginBgImg.Replace('/', Path.DirectorySeparatorChar)
                : x.LoginBgImg.Replace('/', Path.DirectorySeparatorChar));
        MainTable.SetFldBlob("LoginBgImg", filePath);
        MainTable.SetFldValue("LoginFontColor", x.LoginFontColor);
        MainTable.SetFldValue("LoginFont", x.LoginFont);
        MainTable.SetFldValue("LoginFontSize", x.LoginFontSize);
        MainTable.SetFldValue("LabelSpan", x.LabelSpan);
        MainTable.SetFldValue("ThemeColor", x.ThemeColor);
        MainTable.SetFldValue("BgColor", x.BgColor);
        MainTable.SetFldValue("RequireColor", x.RequireColor);
        MainTable.SetFldValue("Style", x.Style);
        MainTable.SetFldValue("Visitor", x.Visitor ? 1 : 0);
    }
    #endregion

    #region 业务
    /// <summary>
    /// Reads the first row with no filter. Returns null and copies MainTable's error when the read
    /// fails or finds no row.
    /// </summary>
    public MbSetting GetMbSetting()
    {
        this.ClearErr();
        this.ClearValuesAndFilter();
        if (!MainTable.GetOne() || MainTable.RecordNum == 0)
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        return _GetBO();
    }
    /// <summary>
    /// Writes x inside a transaction and returns whether it committed. Every failure, including an
    /// exception, returns false with the error recorded, and the finally block ends the transaction
    /// on early returns as well.
    /// </summary>
    public bool Save(MbSetting x)
    {
        bool isNewTrans = false;
        try
        {
            BeginTrans(ref isNewTrans);
            ClearValuesAndFilter();
            // SettingId 0 marks an unsaved setting: it is assigned 1 and inserted, so the caller's
            // object carries id 1 afterwards. Any other id is updated in place.
            if (x.SettingId == 0)
            {
                x.SettingId = 1; // 暂时只存储一条数据
                _SetBO(x);
                if (!MainTable.Add2DB())
                {
                    SetErr(MainTable.ErrInfo); return false;
                }
            }
            else
            {
                _SetBO(x);
                if (!MainTable.Update2DB())
                {
                    SetErr(MainTable.ErrInfo); return false;
                }
            }
            return CommitTrans(ref isNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbSettingRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isNewTrans);
        }
    }

    /// <summary>
    /// Left empty; records are converted by the typed _GetBO and _SetBO instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
