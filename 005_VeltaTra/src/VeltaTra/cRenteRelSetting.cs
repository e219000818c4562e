/*
 * Keeps the SMS modem and sending configuration in a single ES_SMSModem row, keeps the UseSms and
 * SmsLogin flags in row Id 1 of ES_SysInfo, and builds SMS message text from that configuration.
 * cRenteRelSetting is the in-memory item. RenteRelSettingRepo declares both tables in Init_,
 * copies a row into an item in _GetBO, and copies an item back into field values in _SetBO. GetOne
 * reads the row whose ModemName is 1. Save chooses update or insert inside a transaction, then
 * marks the item saved and writes an audit entry. Connect must run first; it binds both this
 * repository and its log repository to ESSystem.
 */
namespace VeltaTra
{
    using ESCore;
    using CLDBCommon;
    using System;

    /// <summary>
    /// In-memory SMS settings item; ModemName_0 mirrors the ModemName last read or saved, is handed
    /// to SetFldValue alongside ModemName, and its being non-empty makes Save choose the update
    /// path.
    /// </summary>
    public class cRenteRelSetting : BOItem
    {
        /// <summary>
        /// SmsLogin is not assigned here, so it keeps the bool default false.
        /// </summary>
        public cRenteRelSetting()
        {
            this.ModemName = "";
            this.ModemName_0 = "";
            this.CommPort = 0;
            this.Settings = "";
            this.HandShaking = 0;
            this.SmsCCode = "";
            this.MaxLen = 0;
            this.IfUse = false;
            this.Interval = 0;
            this.RegionCode = "";
            this.KeepTime = 0;
            this.KeepTimeUnit = 0;
            this.TimeSpace = 0;
            this.MaxNum = 0;
            this.ModemType = CESEnum_ModemType.isGSM;
            this.SmsSenderType = 0;
            this.SendSmsToUrl = "";
            this.SuccessFlag = "";
            this.EncodeUrl = false;
            this.PlatformInfo = "";
        }

        public string ModemName { get; set; }

        internal string ModemName_0 { get; set; }

        public int CommPort { get; set; }

        public string Settings { get; set; }
        public int HandShaking { get; set; }
        public string SmsCCode { get; set; }

        public int MaxLen { get; set; }

        /// <summary>
        /// Stored as an integer column and also copied into ES_SysInfo.UseSms on every save.
        /// </summary>
        public bool IfUse { get; set; }

        /// <summary>Address是否发送短信</summary>
        public int Interval { get; set; }
        /// <summary>短信区域码</summary>
        public string RegionCode { get; set; }
        /// <summary>通道保持时长</summary>
        public int KeepTime { get; set; }
        /// <summary>通道保持时长单位</summary>
        public int KeepTimeUnit { get; set; }
        /// <summary>发送周期</summary>
        public int TimeSpace { get; set; }
        /// <summary>周期内最大发送条数</summary>
        public int MaxNum { get; set; }
        /// <summary>模块类型</summary>
        public CESEnum_ModemType ModemType { get; set; }
        /// <summary>发送方式</summary>
        public int SmsSenderType { get; set; }
        /// <summary>发送短信地址</summary>
        public string SendSmsToUrl { get; set; }
        /// <summary>发送短信成功标记</summary>
        public string SuccessFlag { get; set; }
        /// <summary>是否编码URL</summary>
        public bool EncodeUrl { get; set; }
        /// <summary>平台发送的报文信息XML格式</summary>
        public string PlatformInfo { get; set; }
        /// <summary>是否启用SMS登录</summary>
        public bool SmsLogin { get; set; }

        /// <summary>
        /// Runs after a committed save: it re-syncs ModemName_0 with the current ModemName and sets
        /// ExistsInDB, so the next Save on the same item updates instead of inserting.
        /// </summary>
        internal override void AfterSave_()
        {
            this.ModemName_0 = this.ModemName;
            this.ExistsInDB = true;
        }

    }

    public class RenteRelSettingRepo : BOSet
    {
        /// <summary>
        /// 构建
        /// </summary>
        public RenteRelSettingRepo()
        {
            // The table layout must be declared before any read or write, so Init_ runs in the
            // constructor.
            Init_();
        }

        /// <summary>
        /// Connected in Connect and used by Save to record an audit entry after each successful
        /// commit.
        /// </summary>
        private ESSysLogRepo m_oESSysLogRepo = new ESSysLogRepo();

        /// <summary>
        /// 对母表进行定义
        /// </summary>
        protected override void Init_()
        {
            // ModemName is the only main field declared with true as its last argument, and it is
            // the field GetOne filters on; booleans such as IfUse and EncodeUrl are declared as
            // integers and converted in _GetBO and _SetBO.
            this.SetMainTable("ES_SMSModem", "", "", "", "", "");
            this.AddFldInMain("ModemName", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);//模块名称
            this.AddFldInMain("CommPort", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//端口
            this.AddFldInMain("Settings", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);//速度
            this.AddFldInMain("HandShaking", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//握手

            this.AddFldInMain("SmsCCode", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);//国家代码
            this.AddFldInMain("MaxLen", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false); //短信最大长度
            this.AddFldInMain("IfUse", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//是否启用
            this.AddFldInMain("Interval", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//是否发送当前Address的短信
            this.AddFldInMain("RegionCode", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);//短信区域码
            this.AddFldInMain("KeepTime", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//通道保持时长
            this.AddFldInMain("KeepTimeUnit", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//通道保持时长单位
            this.AddFldInMain("TimeSpace", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInMain("MaxNum", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInMain("ModemType", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//模块类型
            this.AddFldInMain("SmsSenderType", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInMain("SendSmsToUrl", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            this.AddFldInMain("SuccessFlag", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInMain("EncodeUrl", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInMain("PlatformInfo", ESDataTypes.ftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);


            // Only the row with Id 1 is ever read or written, and only its UseSms and SmsLogin
            // columns change on save.
            this.AddSubTable("ES_SysInfo", "", "", "");
            this.AddFldInSub("ES_SysInfo", "Id", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//id
            this.AddFldInSub("ES_SysInfo", "UseSms", ESDataTypes.ftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);//是否启用短信
            this.AddFldInSub("ES_SysInfo", "SmsLogin", ESDataTypes.ftInteger, "", "", 0);//启用SMS登录
            this.AddFldInSub("ES_SysInfo", "UpdTime", ESDataTypes.ftDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);//更新时间
        }

        /// <summary>
        /// Left empty; the mapping lives in the private _GetBO and _SetBO, which GetOne and Save
        /// call directly.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }

        /// <summary>
        /// The otherDB and localDbKey arguments are ignored: both repositories always connect to
        /// ESSystem.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, "ESSystem", "");
            m_oESSysLogRepo.Connect(st, "ESSystem", "");
        }

        /// <summary>
        /// Builds an item from main-table row index, marking it as existing and setting ModemName_0
        /// to the loaded name so a later Save updates that row.
        /// </summary>
        private cRenteRelSetting _GetBO(int index = 0)
        {
            cRenteRelSetting x = new cRenteRelSetting()
            {
                ExistsInDB = true,
                ModemName = this.MainTable.GetFldValue<string>("ModemName", index),
            };
            x.ModemName_0 = x.ModemName;
            x.CommPort = this.MainTable.GetFldValue<int>("CommPort", index);
            x.Settings = this.MainTable.GetFldValue<string>("Settings", index);
            x.HandShaking = this.MainTable.GetFldValue<int>("HandShaking", index);

            x.SmsCCode = this.MainTable.GetFldValue<string>("SmsCCode", index);
            x.MaxLen = this.MainTable.GetFldValue<int>("MaxLen", index);
            // Any non-zero stored value counts as true, so a stored 2 reads as enabled; EncodeUrl
            // below follows the same rule.
            x.IfUse = this.MainTable.GetFldValue<int>("IfUse", index) == 0 ? false : true;
            x.Interval = this.MainTable.GetFldValue<int>("Interval", index);
            x.RegionCode = this.MainTable.GetFldValue<string>("RegionCode", index);
            x.KeepTime = this.MainTable.GetFldValue<int>("KeepTime", index);
            x.KeepTimeUnit = this.MainTable.GetFldValue<int>("KeepTimeUnit", index);
            x.TimeSpace = this.MainTable.GetFldValue<int>("TimeSpace", index);
            x.MaxNum = this.MainTable.GetFldValue<int>("MaxNum", index);
            x.ModemType = (CESEnum_ModemType)this.MainTable.GetFldValue<int>("ModemType", index);
            x.SmsSenderType = this.MainTable.GetFldValue<int>("SmsSenderType", index);
            x.SendSmsToUrl = this.MainTable.GetFldValue<string>("SendSmsToUrl", index);
            x.SuccessFlag = this.MainTable.GetFldValue<string>("SuccessFlag", index);
            x.EncodeUrl = this.MainTable.GetFldValue<int>("EncodeUrl", index) == 0 ? false : true;
            x.PlatformInfo = this.MainTable.GetFldValue<string>("PlatformInfo", index);
            // Second query per read: it loads SmsLogin from ES_SysInfo row Id 1 and reads result
            // row 0; unlike IfUse, only an exact 1 gives true, so a stored 2 reads as false.
            BOTable t = this.SubTable("ES_SysInfo");
            t.SetFilter("Id", 1, "=");
            t.GetOne("SmsLogin");
            x.SmsLogin = (t.GetFldValue<int>("SmsLogin", 0) == 1);
            return x;
        }

        /// <summary>
        /// Copies the item into both tables' pending values; Add_ and Update_ call it and then
        /// decide how the values reach the database.
        /// </summary>
        private void _SetBO(cRenteRelSetting x, int index = 0)
        {
            // ModemName_0 goes along with the new ModemName, keeping both the new value and the
            // last loaded one.
            this.MainTable.SetFldValue("ModemName", x.ModemName, x.ModemName_0);
            this.MainTable.SetFldValue("CommPort", x.CommPort);
            this.MainTable.SetFldValue("Settings", x.Settings);
            this.MainTable.SetFldValue("HandShaking", x.HandShaking);

            this.MainTable.SetFldValue("SmsCCode", x.SmsCCode);
            this.MainTable.SetFldValue("MaxLen", x.MaxLen);
            // Booleans are written as 0/1 to match the integer columns declared in Init_.
            this.MainTable.SetFldValue("IfUse", x.IfUse == false ? 0 : 1);
            this.MainTable.SetFldValue("Interval", x.Interval);
            this.MainTable.SetFldValue("RegionCode", x.RegionCode);
            this.MainTable.SetFldValue("KeepTime", x.KeepTime);
            this.MainTable.SetFldValue("KeepTimeUnit", x.KeepTimeUnit);
            this.MainTable.SetFldValue("TimeSpace", x.TimeSpace);
            this.MainTable.SetFldValue("MaxNum", x.MaxNum);
            this.MainTable.SetFldValue("ModemType", x.ModemType);
            this.MainTable.SetFldValue("SmsSenderType", x.SmsSenderType);
            this.MainTable.SetFldValue("SendSmsToUrl", x.SendSmsToUrl);
            this.MainTable.SetFldValue("SuccessFlag", x.SuccessFlag);
            this.MainTable.SetFldValue("EncodeUrl", x.EncodeUrl == false ? 0 : 1);
            this.MainTable.SetFldValue("PlatformInfo", x.PlatformInfo);
            BOTable t = this.SubTable("ES_SysInfo");
            // Id is pinned to 1 so the sub-table write lands on the same ES_SysInfo row that
            // _GetBO reads.
            t.SetFldValue("Id", (object)1, (object)1);
            // UseSms copies IfUse, keeping the system-wide flag in step with the modem row.
            t.SetFldValue("UseSms", x.IfUse == false ? 0 : 1);
            t.SetFldValue("SmsLogin", x.SmsLogin == false ? 0 : 1);
        }

        /// <summary>
        /// Returns the single settings row keyed by ModemName 1. It returns a default item when the
        /// table is empty and null when an error was recorded through SetErr.
        /// </summary>
        public cRenteRelSetting GetOne()
        {
            try
            {
                // Clears earlier values and filters so a previous query cannot narrow this one.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("ModemName", 1, "=");
                if (!this.MainTable.GetOne(""))
                {
                    // A failed query reports MainTable.ErrInfo through ThrowError.
                    this.ThrowError(MainTable.ErrInfo);
                }
                //
                if (this.MainTable.RecordNum == 0)
                {
                    // An empty table yields a fresh item with constructor defaults rather than
                    // null, so callers can still edit and save it.
                    return new cRenteRelSetting();
                }
                //
                return this._GetBO();
            }
            catch (Exception e)
            {
                SetErr("Error in RenteRelSettingRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 根据短信签名和授权书有效日构建短信模板
        /// </summary>
        /// <param name="type">0-要给客户发送信息调用</param>
        /// <returns></returns>
        public string MakeSmsTxt(int type, string sign, string verCode, int validPeriod, string appName)
        {
            // Any failure, including an unknown type, ends with an empty string and an error
            // recorded via SetErr.
            string smsTxt = "";
            try
            {
                // If GetOne returns null, reading its fields below throws, and the catch then
                // returns an empty string.
                cRenteRelSetting x = this.GetOne();
                if (type == 0)
                {
                    // Default template 21213 is filled with sign, verCode and validPeriod when the
                    // sender type is 0 or no platform XML is stored.
                    if (x.SmsSenderType == 0 || String.IsNullOrEmpty(x.PlatformInfo))
                    {
                        smsTxt = GetErrMsg2(21213, new string[] { sign, verCode, validPeriod.ToString() });
                    }
                    else
                    {
                        //当启用的平台端发送短信时
                        System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                        xml.LoadXml(x.PlatformInfo);
                        // Reads the platformId attribute of the root element; for example,
                        // PlatformInfo of <root platformId="6"/> selects template 21233 with
                        // verCode and appName, and any other id selects 21232 with verCode and
                        // validPeriod.
                        if (Pubfunc.getNodeAttr((System.Xml.XmlElement)xml.SelectSingleNode("root"), "platformId", 0) == 6)
                        {
                            smsTxt = GetErrMsg2(21233, new string[] { verCode, appName });
                        }
                        else
                        {
                            smsTxt = GetErrMsg2(21232, new string[] { verCode, validPeriod.ToString() });
                        }
                    }
                }
                else
                {
                    // Only type 0 is handled; other values go to the catch and yield an empty
                    // string.
                    throw new Exception("unknow type");
                }
            }
            catch (Exception e)
            {
                SetErr("Error in MakeSmsTxt:" + e.Message, CESEnum_ErrType.Customed);
                smsTxt = "";
            }
            return smsTxt;
        }

        /// <summary>
        /// 保存短信权限
        /// </summary>
        /// <param name="smsSetting"></param>
        /// <returns></returns>
        public bool Save(cRenteRelSetting smsSetting)
        {
            // BeginTrans sets isTrans through ref, and the finally block hands it to EndTrans on
            // every exit path, including exceptions and a failed commit.
            bool isTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref isTrans);
                //
                if (smsSetting.ExistsInDB || (!String.IsNullOrEmpty(smsSetting.ModemName_0)))
                {
                    this.Update_(smsSetting);
                }
                else
                {
                    this.Add_(smsSetting);
                }
                //
                if (!this.CommitTrans(ref isTrans))
                {
                    return false;
                }
                // Marking the item saved only after the commit keeps ExistsInDB and ModemName_0 in
                // line with what is actually stored.
                smsSetting.AfterSave_();
                //增加审计日志
                ESLogItem item = new ESLogItem(ResourceExternal.Name(36607), ResourceExternal.Name(36607), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                // The audit entry is written after the commit, and its result does not affect the
                // true return.
                this.m_oESSysLogRepo.Add(item);
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in RenteRelSettingRepo.Save:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(isTrans);
            }
        }

        /// <summary>
        /// Insert path: ModemName is forced to "1", the value GetOne filters on, so the single
        /// settings row can be found again. The ES_SysInfo flags are still written with Update2DB
        /// keyed on Id, limited to UseSms and SmsLogin.
        /// </summary>
        private void Add_(cRenteRelSetting smsSetting)
        {
            smsSetting.ModemName = "1";
            this._SetBO(smsSetting);
            if (!this.MainTable.Add2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
            //更新-短信权限
            BOTable t = this.SubTable("ES_SysInfo");
            if (!t.Update2DB(-1, "Id", "UseSms,SmsLogin"))
            {
                ThrowError(t.ErrInfo);
            }
        }

        /// <summary>
        /// Update path: the item's own ModemName is kept, and both tables are written through
        /// Update2DB; any failure goes through ThrowError inside Save's transaction.
        /// </summary>
        private void Update_(cRenteRelSetting smsSetting)
        {
            this._SetBO(smsSetting);
            if (!this.MainTable.Update2DB(-1, "", ""))
            {
                ThrowError(MainTable.ErrInfo);
            }
            //更新-短信权限
            BOTable t = this.SubTable("ES_SysInfo");
            if (!t.Update2DB(-1, "Id", "UseSms,SmsLogin"))
            {
                ThrowError(t.ErrInfo);
            }
        }
    }
}
