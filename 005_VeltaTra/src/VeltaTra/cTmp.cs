/*
 * Models a template business object with its sheets, properties and expression rules for locking,
 * hiding and delete-locking, and exports its settings as one XML element. The public expression
 * fields can be edited freely, while their internal "_0" twins are only refreshed in AfterSave_,
 * which also snapshots RtId. ToXml reads this object's own fields and its Prop and CaxProp objects
 * into the attributes of a single TmpProp element. As a side effect, it copies an existing logo
 * file into an "extmp" folder under the given work directory.
 */
using System;
using System.Xml;

namespace VeltaTra;
/// <summary>
/// Besides its own fields, the type relies on No, Name, ClassPath, CheckOut, LogoPath,
/// ClassFullName and AfterSave_ from cBO.
/// </summary>
public class cTmp : cBO
{
    #region field
    /// <summary>
    /// cTmps keys its entries by this value, so it should be set before the object is added there.
    /// </summary>
    public string RtId { get;set; }
    /// <summary>
    /// 保存过的RtId，用于修改主键时使用
    /// </summary>
    public string RtId_0 { get;internal set; }
    /// <summary>
    /// Alias over the base No; ToXml writes No directly under rtNo, so both names export the same
    /// value.
    /// </summary>
    public string RtNo { get { return No; } set { No = value; } }
    /// <summary>
    /// Alias over the base Name, exported as rtName.
    /// </summary>
    public string RtName { get { return Name; } set { Name = value; } }
    /// <summary>
    /// Every new object starts in the edit state.
    /// </summary>
    public int State = (int)CESEnum_TmpState.edit;
    public string CheckOutBy = "";
    /// <summary>
    /// Starts at 0 and is not changed anywhere in this class.
    /// </summary>
    public int Version = 0;

    //
    private cTmpSheets m_oSheets = new cTmpSheets();
    /// <summary>
    /// Created with the object and only exposed through a getter, so callers work on this one
    /// instance.
    /// </summary>
    public cTmpSheets Sheets { get { return m_oSheets; } }

    private cTmpProp m_prop = new cTmpProp();
    /// <summary>
    /// Holds most of the flags that ToXml exports; like Sheets, it is created once and has no
    /// setter.
    /// </summary>
    public cTmpProp Prop { get { return m_prop; } }
    private cTmpCaxProp m_CaxsProp = new cTmpCaxProp();
    public cTmpCaxProp CaxProp { get { return m_CaxsProp; } }
    // 只能用于查询
    public bool QryOnly = false;
    // 启用邮箱服务
    public bool MbEnable = false;

    // 表达式锁定
    public bool IfLockByExp = false;
    // 表达式锁定依赖时间变化
    public bool LockExpDependDate = false;
    // 锁定表达式字符
    public string LockExpText = "";
    /// <summary>
    /// Holds LockExpText as of the last AfterSave_ call and stays empty until the first one.
    /// </summary>
    internal string LockExpText_0 = "";
    // 锁定预编译
    public string LockExpSpec = "";
    /// <summary>
    /// Snapshot of LockExpSpec taken in AfterSave_; ToXml does not export either Spec value.
    /// </summary>
    internal string LockExpSpec_0 = "";
    // 锁定预编译依赖对象日期
    public string LockDts = "";
    /// <summary>
    /// Exported unchanged as LockJoinCond.
    /// </summary>
    public string LockJoinCond = "";
    // 表达式隐藏
    public bool IfHidByExp = false;
    // 表达式隐藏依赖时间变化
    public bool HidExpDependDate = false;
    /// <summary>
    /// Exported as HidExpText; HidExpSpec below is not exported.
    /// </summary>
    public string HidExpText = "";
    /// <summary>
    /// Set only by AfterSave_ from HidExpText.
    /// </summary>
    internal string HidExpText_0 = "";
    public string HidExpSpec = "";
    /// <summary>
    /// Set only by AfterSave_ from HidExpSpec.
    /// </summary>
    internal string HidExpSpec_0 = "";
    // 日期依赖对象
    public string HidDts = "";
    /// <summary>
    /// Exported with HidDts beside the other hide settings.
    /// </summary>
    public string HidJoinCond = "";
    // 回写到期提示
    public bool HasNoticeExp = false;

    // 对象所属的文件格式0:文档 1:pdf 
    public int FileFormat = 0;
    
    // 索引类型，0：未配置，1：SQL定义 
    public int IndexType = 0;
    // 索引说明
    public string IndexDesc = "";
    // 索引维护表达式
    public string IndexSpec = "";
    /// <summary>
    /// Exported as "1"/"0" under IsCaxForm, next to the CaxProp values.
    /// </summary>
    public bool IsCaxForm = false;

    public string Path
    {
        // Reads and writes the base ClassPath, so both names always hold the same value.
        get { return ClassPath; }
        set { ClassPath = value; }
    }

    public CESEnum_ProtectType PrtType
    {
        // Passes straight through to Prop.ProtectType; ToXml exports it as an int under
        // protectType.
        get { return m_prop.ProtectType; }
        set { m_prop.ProtectType = value; }
    }
    // 【锁定分类编辑权】分类数据匹配表达式
    public bool IfLockDeleteByExp = false;
    // 【锁定分类编辑权】分类数据异常时间依赖变化
    public bool LockDeleteExpDependDate = false;
    // 【锁定分类编辑权】无权限编辑/删除类型时的原因
    public string LockDeleteExpText = "";
    /// <summary>
    /// Snapshot of LockDeleteExpText taken in AfterSave_.
    /// </summary>
    internal string LockDeleteExpText_0 = "";
    // 【锁定分类编辑权】规则预编译
    public string LockDeleteExpSpec = "";
    /// <summary>
    /// Snapshot of LockDeleteExpSpec taken in AfterSave_.
    /// </summary>
    internal string LockDeleteExpSpec_0 = "";
    // 【锁定分类编辑权】规则预编译依赖对象日期
    public string LockDeleteDts = "";
    /// <summary>
    /// Exported as LockDeleteJoinCond.
    /// </summary>
    public string LockDeleteJoinCond = "";


    /// <summary>
    /// 是否被检出
    /// </summary>
    public bool CheckOuted { get { return CheckOut; } }

    /// <summary>
    /// Not read or written by this class.
    /// </summary>
    public int OrdNum = 0;
    #endregion

    /// <summary>
    /// Sets the object and operation type for every new instance; all other fields keep their
    /// initializers.
    /// </summary>
    public cTmp()
    {
        // Marks the object with the objRt type.
        ObjType = CESEnum_objType.objRt;
        OpType = CESEnum_opType.opOperator;
    }

    /// <summary>
    /// Runs the base post-save step first, then copies the current values into the "_0" fields;
    /// RtId_0 has an internal setter, so it changes only here or inside the assembly.
    /// </summary>
    internal override void AfterSave_()
    {
        base.AfterSave_();
        // After this line RtId and RtId_0 are equal until RtId is edited again.
        RtId_0 = RtId;
        LockExpText_0 = LockExpText;
        LockExpSpec_0 = LockExpSpec;
        LockDeleteExpText_0 = LockDeleteExpText;
        LockDeleteExpSpec_0 = LockDeleteExpSpec;
        HidExpText_0 = HidExpText;
        HidExpSpec_0 = HidExpSpec;
    }

    #region 创建导出的XML
    /// <summary>
    /// ToXml
    /// </summary>
    /// <returns></returns>
    public string ToXml(string workDir)
    {
        // The document only serves as a factory: the element is never appended to it, and OuterXml
        // returns just this element.
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        XmlElement xmlElement = document.CreateElement("TmpProp");
        xmlElement.SetAttribute("rtName", Name);
        xmlElement.SetAttribute("rtNo", No);
        // Booleans are written as "1"/"0", enums as their int value, and other numbers by
        // ToString.
        xmlElement.SetAttribute("QryOnly", this.QryOnly ? "1" : "0");
        xmlElement.SetAttribute("IfLockByExp", this.IfLockByExp ? "1" : "0");
        xmlElement.SetAttribute("LockExpText", this.LockExpText);
        xmlElement.SetAttribute("fileFormat", FileFormat.ToString());
        xmlElement.SetAttribute("IfLockDeleteByExp", IfLockDeleteByExp ? "1" : "0");
        xmlElement.SetAttribute("LockDeleteExpText", LockDeleteExpText);
        xmlElement.SetAttribute("LockDts", LockDts);
        xmlElement.SetAttribute("LockJoinCond", LockJoinCond);
        xmlElement.SetAttribute("LockDeleteDts", LockDeleteDts);
        xmlElement.SetAttribute("LockDeleteJoinCond", LockDeleteJoinCond);
        xmlElement.SetAttribute("SelLockedCell", this.Prop.SelLockedCell ? "1" : "0");
        xmlElement.SetAttribute("LockFormula", this.Prop.LockFormula ? "1" : "0");
        xmlElement.SetAttribute("ProtectOnOpen", this.Prop.ProtectOnOpen ? "1" : "0");
        xmlElement.SetAttribute("NoPaste", this.Prop.NoPaste ? "1" : "0");
        xmlElement.SetAttribute("PasteVOnly", this.Prop.PasteVOnly ? "1" : "0");
        xmlElement.SetAttribute("CheckValid", this.Prop.CheckValid ? "1" : "0");
        xmlElement.SetAttribute("CheckDataType", this.Prop.CheckDataType ? "1" : "0");
        xmlElement.SetAttribute("saveFile", this.Prop.SaveFile ? "1" : "0");
        xmlElement.SetAttribute("ignoreFile", this.Prop.IgnoreFile ? "1" : "0");
        xmlElement.SetAttribute("PopWinOnSave", this.Prop.PopWinOnSave ? "1" : "0");
        xmlElement.SetAttribute("PromptNext", this.Prop.PromptNext ? "1" : "0");
        xmlElement.SetAttribute("PromptNextSilent", this.Prop.PromptNextSilent ? "1" : "0");
        // Cast to int, so the attribute holds the numeric code and not the enum name.
        xmlElement.SetAttribute("PromptPrint", ((int)this.Prop.PromptPrint).ToString());
        xmlElement.SetAttribute("WebFillable", this.Prop.WebFillable ? "1" : "0");
        xmlElement.SetAttribute("canDownLoad", this.Prop.CanDownload ? "1" : "0");
        xmlElement.SetAttribute("RepType", this.Prop.RepType.ToString());
        xmlElement.SetAttribute("RepCycle", this.Prop.RepCycle.ToString());
        xmlElement.SetAttribute("cycleType", this.Prop.CycleType.ToString());
        xmlElement.SetAttribute("makeWeb", this.Prop.MakeWeb ? "1" : "0");
        xmlElement.SetAttribute("protectType", ((int)this.Prop.ProtectType).ToString());
        xmlElement.SetAttribute("protectPwd", this.Prop.ProtectPwd);
        xmlElement.SetAttribute("noSaveNoPrint", this.Prop.NoSaveNoPrint ? "1" : "0");
        xmlElement.SetAttribute("qrySaveLocal", this.Prop.QrySaveLocal ? "1" : "0");
        xmlElement.SetAttribute("qryClosePromptSave", this.Prop.QryClosePromptSave ? "1" : "0");
        xmlElement.SetAttribute("localUnprotect", this.Prop.LocalUnprotect ? "1" : "0");
        xmlElement.SetAttribute("setFormat", this.Prop.SetFormat ? "1" : "0");
        xmlElement.SetAttribute("makeThumbnail", this.Prop.MakeThumbnail ? "1" : "0");
        xmlElement.SetAttribute("PopMsgBoxOnClose", this.Prop.PopMsgBoxOnClose ? "1" : "0");
        xmlElement.SetAttribute("DisableExlEventWhenGetFinger", this.Prop.DisableExlEventWhenGetFinger ? "1" : "0");
        xmlElement.SetAttribute("DisableExlEventWhenStdListFill", this.Prop.DisableExlEventWhenStdListFill ? "1" : "0");
        // Uses the base ClassFullName and not the Path/ClassPath value.
        xmlElement.SetAttribute("ClassFullName", ClassFullName);
        xmlElement.SetAttribute("CalculationFormula", this.Prop.CalculationFormula ? "1" : "0");
        xmlElement.SetAttribute("CalculationFormulaUpd", this.Prop.CalculationFormulaUpd ? "1" : "0");
        xmlElement.SetAttribute("ExportFileType", ((int)this.Prop.ExportFileType).ToString());
        xmlElement.SetAttribute("TimingSave", this.Prop.TimingSave ? "1" : "0");
        xmlElement.SetAttribute("TimingSaveInterval", this.Prop.TimingSaveInterval.ToString());
        xmlElement.SetAttribute("TimingSaveIntervalUnit", ((int)this.Prop.TimingSaveIntervalUnit).ToString());
        //是否文件存储到NFS服务器
        xmlElement.SetAttribute("SaveFileInNFS", this.Prop.SaveFileInNFS ? "1" : "0");
        xmlElement.SetAttribute("InheritNFS", this.Prop.InheritNFS ? "1" : "0");
        xmlElement.SetAttribute("UseWfPrintRead", this.Prop.UseWfPrintRead ? "1" : "0");
        // 可以打印次数
        xmlElement.SetAttribute("PrintTimes", this.Prop.PrintTimes.ToString());
        xmlElement.SetAttribute("ProtectOnExport", this.Prop.ProtectOnExport ? "1" : "0");
        xmlElement.SetAttribute("ProtectOnExportChg", this.Prop.ProtectOnExportChg ? "1" : "0");
        xmlElement.SetAttribute("IsCaxForm", this.IsCaxForm ? "1" : "0");
        // 关联单据大类
        xmlElement.SetAttribute("BindDocType", this.CaxProp.BindDocType);
        // 实体缩略图匹配方式
        xmlElement.SetAttribute("DocMatch", this.CaxProp.DocMatch.ToString());

        xmlElement.SetAttribute("IfHidByExp", this.IfHidByExp ? "1" : "0");
        xmlElement.SetAttribute("HidExpText", this.HidExpText);
        xmlElement.SetAttribute("HidDts", this.HidDts);
        xmlElement.SetAttribute("HidJoinCond", this.HidJoinCond);
        xmlElement.SetAttribute("AllowSysCol", this.Prop.AllowSysCol ? "1" : "0");
        xmlElement.SetAttribute("MergeLink", this.Prop.MergeLink ? "1" : "0");
        xmlElement.SetAttribute("RuleCycle", this.Prop.RuleCycle ? "1" : "0");
        xmlElement.SetAttribute("ForbiddenCopyNew", this.Prop.ForbiddenCopyNew ? "1" : "0");
        xmlElement.SetAttribute("ExportSysCol", this.Prop.ExportSysCol ? "1" : "0");
        xmlElement.SetAttribute("EnableShareDoc", this.Prop.EnableShareDoc ? "1" : "0");
        xmlElement.SetAttribute("LockSyncData", this.Prop.LockSyncData ? "1" : "0");
        xmlElement.SetAttribute("ThumbShowInGrid", this.Prop.ThumbShowInGrid ? "1" : "0");
        xmlElement.SetAttribute("MouseEnterShowPic", this.Prop.MouseEnterShowPic ? "1" : "0");
        xmlElement.SetAttribute("RelDocSelfDel", this.Prop.RelDocSelfDel ? "1" : "0");
        xmlElement.SetAttribute("RelDocAdminDel", this.Prop.RelDocAdminDel ? "1" : "0");
        xmlElement.SetAttribute("PasteKeepFormula", this.Prop.PasteKeepFormula ? "1" : "0");
        xmlElement.SetAttribute("ShowRelDocMark", this.Prop.ShowRelDocMark ? "1" : "0");
        xmlElement.SetAttribute("ForbiddenSearch", this.Prop.ForbiddenSearch ? "1" : "0");
        xmlElement.SetAttribute("UsePicObj", this.Prop.UsePicObj ? "1" : "0");
        xmlElement.SetAttribute("RestoreAutoFilter", this.Prop.RestoreAutoFilter ? "1" : "0");
        xmlElement.SetAttribute("noSaveNoExport", this.Prop.NoSaveNoExport ? "1" : "0");
        xmlElement.SetAttribute("WebFormCenter", this.Prop.WebFormCenter ? "1" : "0");
        xmlElement.SetAttribute("CustomOrd", this.Prop.CustomOrd ? "1" : "0");
        //流程提示相关信息
        xmlElement.SetAttribute("WorkSectionPromptUseType", ((int)this.Prop.WorkSectionPromptUseType).ToString());
        xmlElement.SetAttribute("WorkSectionPromptStyle", this.Prop.WorkSectionPromptStyle);
        // The logo is exported only when the path is non-empty and the file exists; otherwise no
        // LogoExportPath attribute is written.
        if (!string.IsNullOrEmpty(LogoPath) && System.IO.File.Exists(LogoPath))
        {
            string saveDir = workDir;
            // With workDir "C:\w" on Windows, this gives "C:\w\extmp".
            saveDir = saveDir + System.IO.Path.DirectorySeparatorChar + "extmp";
            // Creates the folder on the first export; later exports reuse it.
            if (System.IO.Directory.Exists(saveDir) == false)
            {
                System.IO.Directory.CreateDirectory(saveDir);
            }
            // The target is named after RtId, for example "C:\w\extmp\R1.png"; the true flag
            // overwrites a file left by an earlier export.
            System.IO.File.Copy(LogoPath, saveDir + System.IO.Path.DirectorySeparatorChar + RtId + ".png", true);
            // Stores the path relative to workDir with a leading separator, "\extmp\R1.png" in the
            // same example, so the XML does not hold the machine-specific folder.
            xmlElement.SetAttribute("LogoExportPath",
                                        System.IO.Path.DirectorySeparatorChar + "extmp" + System.IO.Path.DirectorySeparatorChar +
                                        RtId + ".png");
        }
        // This attribute is written even when ESWaterMarking is null.
        xmlElement.SetAttribute("WaterMarkingUseType", ((int)Prop.WaterMarkingUseType).ToString());
        // The WaterMarking child element exists only when a watermark object is set.
        if (this.Prop.ESWaterMarking != null)
        {
            #region // EasyShare水印信息
            var oMakrNode = document.CreateElement("WaterMarking");
            xmlElement.AppendChild(oMakrNode);
            // Assigning InnerText escapes the markup, so the watermark XML is stored as text
            // inside the element and not as child nodes; image paths are left out.
            oMakrNode.InnerText = this.Prop.ESWaterMarking.ToXml(withImagePath: false);
            #endregion
        }
        // Returns only the serialized element string; the logo copy above is the only effect
        // outside the object.
        return xmlElement.OuterXml;
    }
    #endregion
}
