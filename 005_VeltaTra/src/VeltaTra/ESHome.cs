/*
 * Holds one system-wide settings record: company details, fiscal calendar, LDAP connection values,
 * login and verification switches, UI display options, BI and OCR settings. Besides the fields, it
 * checks upload sizes against a limit written as a number plus a unit letter, falling back to
 * AttLimit for links. It lists directory users as an XML string through either
 * System.DirectoryServices or LdapForNet, using the LD* fields. It also picks a BI address from
 * the JSON held in BIUrl. Failures are reported through SetErr or an error string, not through the
 * return value alone.
 */
using Newtonsoft.Json;
using System;
using System.DirectoryServices;

namespace VeltaTra
{
    public class ESHome : BOItem
    {
        public int Id { get;  internal set; }
        public bool UseSmtp { get;  internal set; }
        public bool UseSms { get;  internal set; }

        #region Sms验证登陆
        public bool SmsLogin { get; set; }
        #endregion

        /// <summary>
        /// After a save, the record is flagged with the inherited ExistsInDB.
        /// </summary>
        internal override void AfterSave_()
        {
            this.ExistsInDB = true;
        }

        public string CompanyName = "", Address = "", Zip = "", Tel = "", Fax = "", Email = "", WebUrl = "",
                          BankName = "", BankAccount = "", TaxNo = "", JPerson = "";
        public CESEnum_FiscalMonthInYear AcctMonthType = 0;
        public int AcctMonth = 1;
        public int AcctDay = 0;
        public int AcctTime = 0;

        public string DBName = "";

        //others
        public bool DirectSql = false;
        public bool NFSEnable = false;
        public bool NFSMenuEnable = true;
        public bool SaveFileInNFS = false;
        /// <summary>
        /// These LDAP values are read by both user-listing methods below to build the server
        /// address, the bind credentials, the search base and the default extra filter.
        /// </summary>
        public string LDHost = "", LDBaseDN = "", LDBindDN = "", LDPasswd = "", LDLoginNameProp = "", LDFilter = "";
        public bool DomainUser = false;
        public bool AllowRoleGrp = false;
        public bool AllowOuter = false;
        public bool LDEnable = false;
        /// <summary>
        /// 389 is the standard LDAP port, used when no other port is set.
        /// </summary>
        public int LDPort = 389;
        public bool LDUidFirst = false;
        /// <summary>
        /// Fallback size limit in the same "number plus unit letter" form that _GetLimitFileSize
        /// parses, such as "10M"; the size checks use it only for the "Link" attachment type.
        /// </summary>
        public string AttLimit = "";

        #region 软令验证
        public bool SmsVerify = false;
        public int SmsValidPeriod = 30;
        public bool EmailVerify = false;
        public int EmailValidPeriod = 30;
        #endregion

        public bool UseOtpAuth = false;
        public bool MultiPwd = false;
        public bool WfConExec = false;

        public bool UseFingerPrint = false; //指纹认证

        #region BI
        public bool UseBI;
        /// <summary>
        /// Holds a JSON array rather than a plain URL; GetBIUrl reads element 0 as the default and
        /// later elements as per-server entries.
        /// </summary>
        public string BIUrl = "";
        public bool WaterMarkingUseforWeb;
        #endregion

        #region 公式版的显示控制选项
        public bool AdminCantViewLog = false;
        public bool AdminCantDelLog = false;
        public bool HasAppTitle = false;
        public bool ShowAppTitle = false;
        public string WebSetting = "";
        public CESEnum_MenuStyle MenuStyle = CESEnum_MenuStyle.classic_regular;
        public bool HideHead = false;
        public bool HideGridline = false;
        public bool HideEditbox = false;
        public bool Security = false; //查看签章记录
        public bool FillCaseOpenPrompt = true; //表单打开时出现填单通知 
        public bool ExecRulePrompt = true; //是否执行规则	
        public bool RegUserEnabled = false;   //是否允许移动端使用此功能

        #endregion

        #region V6.0所有用户和非活动用户权限
        public bool ResetPwd = false;
        public bool ConsolidatedAccount = false;    
        #endregion
        public bool MaintainUser = false;
        public bool UseNotice= true;
        public bool EnableUserAutoTask = false;

        #region 任务代办显示版本
        public bool TmpFirst = false; 
        public bool TodoShowTmpClass = false;
        public string ESWebUrl="";
        #endregion

        #region 主页界面目录设置
        public ESUiOption UiOption=new ESUiOption();
        #endregion
        #region 主页窗口设置
        public string AppTitle="";
        public string AppWindowCaption="";
        public string AppBackgroundImage="";
        #endregion

        public string WorkSectionPromptStyle = "";

        #region 腾讯云ocr
        public string TencentCloudId = "";
        public string TencentCloudKey = "";
        #endregion

        #region 同步角色 SyncRole
        public CESEnum_SyncRole SyncRole = CESEnum_SyncRole.Receiver;  
        public bool UseSync=true;
        #endregion


        public ESHome()
        {
            // Every new instance starts with Id 1; the setter is internal, so outside code cannot
            // change it.
            Id = 1;
        }
        /// <summary>
        /// Prefer using CheckFileLimit(int fileSize, string addType, string fileSizeLimit)
        /// </summary>
        public bool CheckFileLimit(string fileName, string addType, string fileSizeLimit)
        {
            try
            {
                // Only "Link" attachments fall back to AttLimit; other types with an empty limit
                // pass unchecked at the next test.
                if (addType == "Link")
                {
                    if (fileSizeLimit == "")
                    {
                        fileSizeLimit = this.AttLimit;
                    }
                }
                if (fileSizeLimit == "")
                {
                    return true;
                }
                //fileSizeLimit是XML表单附件属性中定义的,在本系统中所定义的文件大小为1G(1024*1024*1024)
                double limitFileSize = _GetLimitFileSize(fileSizeLimit);
                // The size is read from disk, so a missing file throws when Length is read; the
                // catch below records it and returns false.
                System.IO.FileInfo tempFileInfo = new System.IO.FileInfo(fileName);
                if (tempFileInfo.Length > limitFileSize)
                {
                    // Error 55604 carries the limit text as written, such as "10M", not the
                    // converted byte count.
                    SetErr(ResourceExternal.ErrMsg(55604, new string[] { fileSizeLimit }), 55604, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            catch (System.Exception e)
            {
                SetErr(e);
                return false;
            }
        }
        private double _GetLimitFileSize(string fileSizeLimit)
        {
            string limitUnit = "";
            double limitFileSize = 0;
            double tempSize = 0;
            limitUnit = fileSizeLimit.Substring(fileSizeLimit.Length - 1);
            tempSize = System.Convert.ToDouble(fileSizeLimit.Substring(0, fileSizeLimit.Length - 1));
            // Units are case-sensitive. A letter outside B, K, M, G, T leaves the limit at 0, so
            // any file larger than zero bytes fails the check.
            switch (limitUnit)
            {
                case "B":
                    limitFileSize = tempSize;
                    break;
                case "K":
                    limitFileSize = tempSize * 1024;
                    break;
                case "M":
                    limitFileSize = tempSize * 1024 * 1024;
                    break;
                case "G":
                    limitFileSize = tempSize * 1024 * 1024 * 1024;
                    break;
                case "T":
                    limitFileSize = tempSize * 1024 * 1024 * 1024 * 1024;
                    break;
            }
            return limitFileSize;
        }

        /// <summary>
        /// 检查文件大小, 根据上传附件的类型, 在CheckFileLimit(int fileSize, string addType)
        /// </summary>
        /// <returns>返回校验是否成功</returns>
        public bool CheckFileLimit(int fileSize, string addType, string fileSizeLimit)
        {
            try
            {
                if (addType == "Link")
                {
                    if (fileSizeLimit == "")
                    {
                        fileSizeLimit = this.AttLimit;
                    }
                }
                if (fileSizeLimit == "")
                {
                    return true;
                }
                //fileSizeLimit是XML表单附件属性中定义的,在本系统中所定义的文件大小为1G(1024*1024*1024)
                double limitFileSize = _GetLimitFileSize(fileSizeLimit);
                // Same rules as the file-name overload, except the caller supplies the size in
                // bytes, so no file access happens here.
                if (fileSize > limitFileSize)
                {
                    SetErr(ResourceExternal.ErrMsg(55604, new string[] { fileSizeLimit }), 55604, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            catch (System.Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        public string GetUsersFromLDSNew2(ref string ldapErrMessage, string filter)
        {
            try
            {
                DirectoryEntry root = new DirectoryEntry();
                DirectorySearcher searcher = new DirectorySearcher();
                root.Path = string.Format("LDAP://{0}:{1}/{2}", this.LDHost, this.LDPort, this.LDBaseDN);
                root.Username = this.LDBindDN;
                root.Password = this.LDPasswd;
                root.AuthenticationType = AuthenticationTypes.None;
                searcher.SearchRoot = root; //LD

                string cond = "(|(objectClass=person)(objectClass=user))";
                if (string.IsNullOrEmpty(filter))
                {
                    filter = this.LDFilter;
                }
                if (!string.IsNullOrEmpty(filter))
                {
                    // The extra filter is added as is with an AND, so it must be a parenthesized
                    // LDAP clause. For example, "(mail=*)" gives
                    // "(&(|(objectClass=person)(objectClass=user))(mail=*))". A caller's filter
                    // replaces LDFilter rather than adding to it.
                    cond = "(&" + cond + filter + ")";
                }
                searcher.Filter = cond; 
                var result = searcher.FindAll();
                if (result == null)
                {
                    // If the search finds nothing, the result is "<users />", not "", because only
                    // a null result returns early.
                    return "";
                }
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                var usersEl = doc.CreateElement("users");
                doc.AppendChild(usersEl);
                foreach (System.DirectoryServices.SearchResult sr in result)
                {
                    sr.GetDirectoryEntry();
                    System.DirectoryServices.ResultPropertyCollection rpc = sr.Properties;
                    var el = doc.CreateElement("user");
                    // The DN attribute is copied from distinguishedname in any letter case. The
                    // loop below then writes every property under its own name, so the DN also
                    // appears under its original attribute name.
                    foreach (string name in rpc.PropertyNames)
                    {
                        if ((name.ToLower() == "distinguishedname"))
                        {
                            el.SetAttribute("DN", rpc[name][0].ToString());
                        }
                    }
                    System.Collections.IDictionaryEnumerator enu = ((System.Collections.DictionaryBase)rpc).GetEnumerator();
                    while (enu.MoveNext())
                    {
                        string attName = enu.Entry.Key.ToString();
                        // Only the first value of a multi-valued property is written, and a
                        // repeated name overwrites the earlier attribute.
                        el.SetAttribute(attName, rpc[attName][0].ToString());
                    }
                    usersEl.AppendChild(el);

                }
                return doc.OuterXml;
            }
            catch (System.DirectoryServices.Protocols.LdapException lex)
            {
                // Every failure returns "" and puts its text into ldapErrMessage. For LDAP errors
                // the code is added first, as "(49) message".
                ldapErrMessage = string.Format("({0}) {1}", lex.ErrorCode, lex.Message);
                return "";
            }
            catch (System.Exception e)
            {
                ldapErrMessage = e.Message;
                return "";
            }

        }
        public string GetUsersFromLDSNew(ref string ldapErrMessage, string filter)
        {
            try
            {
                using (LdapForNet.LdapConnection connection = new LdapForNet.LdapConnection())
                {
                   connection.Connect($"LDAP://{this.LDHost}:{this.LDPort}", LdapForNet.Native.Native.LdapVersion.LDAP_VERSION3);
                    // A simple bind with LDBindDN and LDPasswd must succeed before searching; a
                    // failed connect or bind goes straight to the catch blocks.
                    connection.Bind("SIMPLE", this.LDBindDN, this.LDPasswd);
                    string cond = "(|(objectClass=person)(objectClass=user))";
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = this.LDFilter;
                    }
                    if (!string.IsNullOrEmpty(filter))
                    {
                        cond = "(&" + cond + filter + ")";
                    }
                    string baseDN = this.LDBaseDN;
                    // Unless the base already contains "cn=users" (in any case), that container is
                    // added in front. For example, "dc=corp,dc=local" becomes
                    // "cn=users,dc=corp,dc=local", so the subtree search covers only that
                    // container.
                    if (!baseDN.ToLower().Contains("cn=users"))
                    {
                        baseDN = "cn=users," + baseDN;
                    }
                    var entries = connection.Search(baseDN, cond,null,LdapForNet.Native.Native.LdapSearchScope.LDAP_SCOPE_SUBTREE);
                    // Unlike GetUsersFromLDSNew2, an empty search returns "" rather than an empty
                    // <users/> document.
                    if (entries.Count == 0)
                    {
                        return "";
                    }

                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    var usersEl = doc.CreateElement("users");
                    doc.AppendChild(usersEl);
                    foreach (var sr in entries)
                    {
                        var el = doc.CreateElement("user");
                        el.SetAttribute("DN",sr.Dn);
                        foreach (var keyValuePair in sr.Attributes)
                        {
                            // Attribute names are lowercased here, unlike the other method, and
                            // only the value at index 0 is used.
                            el.SetAttribute(keyValuePair.Key.ToLower(), string.Join(",", keyValuePair.Value[0]));
                        }
                        usersEl.AppendChild(el);

                    }
                    return doc.OuterXml;
                }
            }
            catch (System.DirectoryServices.Protocols.LdapException lex)
            {
                ldapErrMessage = string.Format("({0}) {1}", lex.ErrorCode, lex.Message);
                return "";
            }
            catch (System.Exception e)
            {
                ldapErrMessage = e.Message;
                return "";
            }

        }
        /// <summary>
        ///  // 根据ES服务器从BI中获取相应ES服务器的BIUrl，导航界面使用
        /// </summary>
        public  string GetBIUrl(string ESServerIp)
        {
            string ipStatus = "LoginServer";
            string biUrl = "BIUrl"; //BI检视页

            // Nothing is caught here, so an empty or badly formed BIUrl, or one that is not a JSON
            // array, throws to the caller.
            var jsonArray = (Newtonsoft.Json.Linq.JArray)JsonConvert.DeserializeObject(this.BIUrl);
            // Element 0 is the default entry and is returned when there is one element or when no
            // later entry matches.
            string biUrlSelected = (string)jsonArray[0][biUrl];
            if (jsonArray.Count <= 1)
            { 
                return biUrlSelected;
            }
            for (int i = 1; i < jsonArray.Count; i++)
            {
                if (string.CompareOrdinal((string)jsonArray[i][ipStatus], ESServerIp) == 0)
                {
                    return (string)jsonArray[i][biUrl];
                }
            }
            return biUrlSelected;
        }

    }

}
