/*
 * Holds template settings as plain fields: cTmpPropInfo for a few workflow and expression flags,
 * and cTmpProp for document-wide options. Most flags start false or zero. The only logic is
 * EncryptedPwd, which converts the protection password to and from its encrypted form.
 */
using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// Small set of flags. The workflow setting starts at NoWf and every other flag at false.
    /// </summary>
    public class cTmpPropInfo
    {
        public CesEnum_WfEnable WfEnable = CesEnum_WfEnable.NoWf; 
        public bool AdvRead = false;//21-04-18
        public bool AdvFill = false;//21-04-18
        public bool HiddenFld = false;//21-04-18
        public bool IfLockByExp = false;  //2021-08-06
        public bool IfLockDeleteByExp = false;  //2021-08-06
        public bool IfHidByExp = false;  //2021-08-06
    }
    /// <summary>
    /// 模板整体属性
    /// </summary>
    public class cTmpProp
    {

        #region Normal

        /// <summary>
        /// Plain-text protection password. EncryptedPwd reads and writes this same value.
        /// </summary>
        public string ProtectPwd { get; set; }

        /// <summary>
        /// 加密密码
        /// </summary>
        internal string EncryptedPwd
        {
            // Returns SM4 ciphertext of ProtectPwd made with the fixed key, or an empty string
            // when no password is set. It is computed on each read and not cached.
            get
            {
                if (string.IsNullOrEmpty(this.ProtectPwd))
                {
                    return "";
                }
                return DBHelper.EncryptSM4(this.ProtectPwd, "<PROTECT_PWD_KEY>");
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.ProtectPwd = "";
                    return;
                }

                // Stores the value after decrypting it with DBHelper.DecryptMessage and the same
                // fixed key. Null or empty clears ProtectPwd without calling the decryptor.
                this.ProtectPwd = DBHelper.DecryptMessage(value, "<PROTECT_PWD_KEY>");
            }
        }

        /// <summary>
        /// 水印使用类型
        /// </summary>
        public CESEnum_WaterMarkingUseType WaterMarkingUseType { get; set; }

        /// <summary>
        /// 工作区域提示使用类型
        /// </summary>
        public CESEnum_WorkSectionPromptUseType WorkSectionPromptUseType { get; set; }

        /// <summary>
        /// Starts at seconds unless it is changed.
        /// </summary>
        public CESEnum_TimeUnit TimingSaveIntervalUnit = CESEnum_TimeUnit.tuSecond;//单位外露，纠正以前的缺陷

        #endregion

        #region 创建文档的过程中指定的属性

        public bool SelLockedCell;
        public bool LockFormula;
        /// <summary>
        /// InheritNFS, UseWfPrintRead, UsePicObj and RestoreAutoFilter start true; the other bool
        /// fields here start false.
        /// </summary>
        public bool InheritNFS = true;
        public bool ProtectOnOpen;
        public bool NoPaste;
        public bool PasteVOnly;
        
        public bool CheckValid;
        public bool CheckDataType;
        public bool SaveFile;
        public bool IgnoreFile;
        public bool PopWinOnSave;
        public bool PromptNext;

        public bool PromptNextSilent;

        public CESEnum_PromptPrint PromptPrint;

        public bool WebFillable;

        public bool CanDownload;

        public bool MakeWeb;

        public CESEnum_ProtectType ProtectType;

        public bool NoSaveNoPrint; //2010-04-07

        public bool QrySaveLocal;  //2010-04-07

        public bool QryClosePromptSave; //2010-04-07

        public bool SetFormat; //2010-04-07

        public bool LocalUnprotect; //2010-07-07

        public bool CloseAfterSave; //2010-07-16

        public bool UseWfPrintRead = true; //2010-07-21

        public bool NoPromptAfterSave; //2010-08-09

        public bool MakeThumbnail; //2010-08-31

        public bool PopMsgBoxOnClose; //2010-10-28
                
        /// <summary>
        /// Text field that starts empty rather than null.
        /// </summary>
        public string AutoSaveFillRtfIds = "";

        public bool DisableExlEventWhenGetFinger;

        public bool DisableExlEventWhenStdListFill;  //2011-07-15

        /// <summary>
        /// Each instance gets its own watermark object, so the field is not null unless it is
        /// reassigned.
        /// </summary>
        public ESWaterMarking ESWaterMarking = new ESWaterMarking();

        public CESEnum_ExportFileType ExportFileType;
        public bool CalculationFormula;
        public bool CalculationFormulaUpd; //2010-11-29

        public bool TimingSave;
        public int TimingSaveInterval;
        public bool SaveFileInNFS;
        public int PrintTimes;
        
        public bool ProtectOnExport; //2011-08-04
        public bool ProtectOnExportChg; //2011-08-04

        public bool UsePicObj = true; 

        public bool ExportSysCol;//2011-12-26
        public bool AllowSysCol;//2011-12-26


        public bool MergeLink; //2012-01-17

        public bool RuleCycle;   //2012-06-05
        public int RepType;      //2012-06-05
        public int RepCycle;     //2012-06-05
        public int CycleType;     //2012-06-05
        public bool ForbiddenCopyNew; //2012-10-15

        public bool RestoreAutoFilter = true; //2012-11-07
        public bool ForbiddenSearch; //2012-11-12
        public int AutoFillRtfId; //2013-07-14

        public bool EnableShareDoc;//2013-07-23

        public string WorkSectionPromptStyle = "";//样式也归属于工作区域提示
        
        public bool LockSyncData; //2014-9-9
        public bool ThumbShowInGrid;//2014-9-25
        public bool MouseEnterShowPic; //2014-9-25
        public bool RelDocSelfDel;//2014-9-28 相关文档上传者具有删除权限
        public bool RelDocAdminDel;//2014-10-2 相关文档管理员具有删除权限
        public bool PasteKeepFormula;//2014-10-14

        public bool ShowRelDocMark;//2014-10-20  相关文档显示标记

        public bool NoSaveNoExport;//2014-10-29 禁止保存或导出到本地  （用于"相关文档"）

        public bool WebFormCenter;//2014-12-31 以表单方式提交Web

        public bool CustomOrd;//2015-02-07 自定义排序

        #endregion
    }
}
