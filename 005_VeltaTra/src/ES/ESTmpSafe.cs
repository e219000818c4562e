/*
 * Reads, caches and saves the protection settings of the temporary data area, which live in the
 * single ES_GlobalSafe row with Id 1. ESTmpSafe holds the settings in memory and turns the
 * protection password into a cipher and back. The cipher's plain text is a prefix, a '#', then the
 * password. ESTmpSafeRepo loads the row through _GetOne and _GetBO and caches the result in
 * m_oPureObj, and Save writes the flags, the clear-password and its hash type back inside one
 * transaction. When a new protection password is saved, Save also blanks RtPwd values in ES_Tmp.
 * GetPwd reads the row only once per repository and then answers from the cache after a session
 * check.
 */
using System;

namespace ES
{
    /// <summary>
    /// 临时数据区保护
    /// </summary>
    public class ESTmpSafe : BOItem
    {
        /// <summary>
        /// Key given to Encrypt3/Decrypt3 for the protection password cipher; Save also uses it,
        /// through PwdFromCipher_, to read ES_Tmp.RtPwd, so changing it leaves stored ciphers
        /// unreadable to this code.
        /// </summary>
        internal const string cstKey_tmpPwd = "<tmp-pwd-key>";

        private string m_sPwd = "";
        /// <summary>
        /// The getter is internal, so code outside the assembly can set the password but not read
        /// it back; the repository's GetPwd returns it instead.
        /// </summary>
        public string ProtectPwd { internal get { return m_sPwd; } set { m_sPwd = value; } } // 保护密码

        /// <summary>
        /// _GetBO fills this with the password as loaded, so it can be compared with ProtectPwd to
        /// see whether the password was changed in memory.
        /// </summary>
        internal string ProtectPwd_0 { get { return m_sPwdOld; } set { m_sPwdOld = value; }} // 保护密码(原始)

        private string m_sPwdOld = "";

        /// <summary>
        /// Text before the first '#' of the decrypted cipher; PwdFromCipher_ resets it and
        /// PwdToCipher_ writes it back, so a prefix read from the database survives re-encryption
        /// on the same object.
        /// </summary>
        internal string Prefix { get; set; }
        public bool DelTmpNeedPwd { get; set; } // 清空临时数据时是否需要密码
        public bool DelTmpDataNeedPwd { get; set; } // 清空临时数据区数据时是否需要密码
        public string DelPwd { get; set; } // 清空密码
        public bool DelAppNeedPwd { get; set; } // 保存表单时是否需要密码
        public CESEnum_PwdType DelPwdType { get; set; } // 清空密码类型
        public bool AllowUnprotect { get; set; } // 允许取消临时数据保护

        internal override void AfterSave_() {
        }

        public ESTmpSafe() {
            Prefix = "";
        }

        /// <summary>
        /// An empty or null DelPwd lets any input pass. Otherwise the input is hashed with MD5 or
        /// SM3 according to DelPwdType and compared with the stored hash ignoring case. Any other
        /// type returns false.
        /// </summary>
        public bool ChkDelPwd(string inputPwd) {
            if (string.IsNullOrEmpty(DelPwd)) return true;
            if (DelPwdType == CESEnum_PwdType.IsMD5) {
                return DelPwd.Equals(Pubfunc.MD5_Str(inputPwd), StringComparison.CurrentCultureIgnoreCase);
            } else if (DelPwdType == CESEnum_PwdType.IsSM3) {
                return DelPwd.Equals(DBHelper.SM3_Str(inputPwd), StringComparison.CurrentCultureIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Splits the plain text at its first '#': "ab#x#y" gives Prefix "ab" and password "x#y".
        /// Without a '#' the whole text is the password and Prefix stays empty. The result is also
        /// stored in m_sPwd, so ProtectPwd returns it.
        /// </summary>
        internal string PwdFromCipher_(string cipher) {
            Prefix = "";
            string pwd = "";
            pwd = DBHelper.Decrypt3(cipher, cstKey_tmpPwd);
            if (pwd != "") {
                int n = 0;
                n = pwd.IndexOf("#");
                if (n >= 0) {
                    Prefix = pwd.Substring(0, n);
                    pwd = pwd.Substring(n + 1);
                }
            }
            m_sPwd = pwd;
            return pwd;
        }

        /// <summary>
        /// The '#' is always written, so an empty Prefix gives plain text such as "#x", which
        /// PwdFromCipher_ reads back as prefix "" and password "x".
        /// </summary>
        internal string PwdToCipher_() {
            return DBHelper.Encrypt3(Prefix + "#" + ProtectPwd, cstKey_tmpPwd);
        }
    }

    /// <summary>
    /// Persists the settings in one row keyed by Id 1; the ExistsInDB flag of the cached m_oPureObj
    /// decides whether GetPwd must read the database first.
    /// </summary>
    public class ESTmpSafeRepo : BOSet
    {
        private enum ErrCode {
            invalid_access = 33301,
            fail_to_get = 33303,
            fail_to_save = 33304,
            Undefined = -1,
        }
        private const int cstErrStart = 33300;

        /// <summary>
        /// Plain text that marks an ES_Tmp.RtPwd entry as holding the default password; unless
        /// changeAll is set, Save blanks only entries that decrypt to this value.
        /// </summary>
        private const string cstDftEncodePwd = "<default-encode-pwd>";

        // 初始化
        protected override void Init_() {
            // Every flag is stored as Int32 1 or 0, and _GetBO maps it back with "== 1", so any
            // other stored number reads as false.
            SetMainTable("ES_GlobalSafe", "", "", "", "", "");

            AddFldInMain("Id", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("TmpProtectPwd", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("DelTmpNeedPwd", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DelTmpDataNeedPwd", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("AllowUnprotect", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DelAppNeedPwd", CLDBCommon.ESDataTypes.Int32);
            AddFldInMain("DelPwd", CLDBCommon.ESDataTypes.String, "", "", 500);
            AddFldInMain("PwdType", CLDBCommon.ESDataTypes.Int32);

            // GetPwd is the only reader of this sub table; it only checks that a row with the
            // given session id exists.
            AddSubTable("ES_v_SessionUser");
            AddFldInSub("ES_v_SessionUser", "SesId", CLDBCommon.ESDataTypes.String);
        }

        // 当前数据集
        ESTmpSafe m_oPureObj = new ESTmpSafe();

        // 构造函数
        public ESTmpSafeRepo() : base() {
            Init_();
        }

        /// <summary>
        /// Reads record 0 of MainTable, so a row must already have been loaded, as _GetOne does. It
        /// returns a new object each time and does not touch m_oPureObj.
        /// </summary>
        private ESTmpSafe _GetBO() {
            ESTmpSafe rmd = new ESTmpSafe();
            rmd.ExistsInDB = true;

            int n = 0;
            string cipher = MainTable.GetFldValue<string>("TmpProtectPwd", n);
            rmd.PwdFromCipher_(cipher);
            // Snapshot taken right after decryption, before any caller can change ProtectPwd.
            rmd.ProtectPwd_0 = rmd.ProtectPwd;
            rmd.DelTmpNeedPwd = MainTable.GetFldValue<int>("DelTmpNeedPwd", n) == 1;
            rmd.DelTmpDataNeedPwd = MainTable.GetFldValue<int>("DelTmpDataNeedPwd", n) == 1;
            rmd.DelAppNeedPwd = MainTable.GetFldValue<int>("DelAppNeedPwd", n) == 1;
            rmd.DelPwd = MainTable.GetFldValue<string>("DelPwd", n);
            // The stored integer is cast to the enum as it is, so an unknown number makes
            // ChkDelPwd return false.
            rmd.DelPwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", n);
            rmd.AllowUnprotect = MainTable.GetFldValue<int>("AllowUnprotect", n) == 1;
            return rmd;
        }

        protected override void GetBO_() {
            m_oPureObj = _GetBO();
        }

        protected override void SetBO_() {
        }

        /// <summary>
        /// Writes the row with Id 1. The update list always holds the six flag and clear-password
        /// columns; TmpProtectPwd is added only when pwd is non-empty, so an empty or null pwd
        /// keeps the current protection password. Returns false when the update fails or throws; an
        /// exception is recorded with fail_to_save.
        /// </summary>
        public bool Save(bool delTmpNeedPwd, bool delTmpDataNeedPwd, bool delAppNeedPwd, bool allowUnprotect, string pwd, CESEnum_PwdType pwdType, string delPwd, bool changeAll = false) {
            bool bIsBegTran = false;
            try {
                ClearValuesAndFilter();
                // bIsBegTran records whether this call began the transaction; it is passed to
                // CommitTrans and to EndTrans in the finally block.
                BeginTrans(ref bIsBegTran);

                // 更新主表
                MainTable.SetFldValue("Id", 1, 1, 0);
                string sUpdFlds = "DelTmpNeedPwd,DelTmpDataNeedPwd,DelAppNeedPwd,AllowUnprotect,DelPwd,PwdType";
                if (!string.IsNullOrEmpty(pwd)) {
                    // 需要修改
                    Pubfunc.f_appItemToList("TmpProtectPwd", ref sUpdFlds);
                    // Setting the password on the cached object keeps its loaded Prefix, so the
                    // new cipher reuses that prefix, or an empty one if nothing was loaded yet.
                    m_oPureObj.ProtectPwd = pwd;
                    string cipher = m_oPureObj.PwdToCipher_();
                    MainTable.SetFldValue("TmpProtectPwd", cipher);

                    BOTable boRecRtPwd = new BOTable();
                    boRecRtPwd.SetTableName("ES_Tmp");
                    boRecRtPwd.AddField("RtId", CLDBCommon.ESDataTypes.String);
                    boRecRtPwd.AddField("RtPwd", CLDBCommon.ESDataTypes.String);
                    // The ES_Tmp updates join the same transaction, so they are committed or
                    // rolled back together with the settings row.
                    boRecRtPwd.JoinTrans(m_oDba);

                    if (changeAll) {
                        boRecRtPwd.SetFldValue("RtPwd", "");
                        // Row index -1 and no key field: RtPwd is blanked in every ES_Tmp row.
                        boRecRtPwd.Update2DB(-1, "", "RtPwd");
                    } else {
                        // Only rows with a non-empty RtPwd are loaded. Each is decrypted with a
                        // new ESTmpSafe, which leaves m_oPureObj's Prefix untouched, and only rows
                        // equal to cstDftEncodePwd are blanked, matched by RtId.
                        boRecRtPwd.SetFilter("RtPwd", "", "<>");
                        boRecRtPwd.GetList(false, "", "", false);
                        for (int i = 0; i < boRecRtPwd.RecordNum; i++) {
                            string sRtPwd = new ESTmpSafe().PwdFromCipher_(boRecRtPwd.GetFldText("RtPwd", i));
                            if (sRtPwd == cstDftEncodePwd) {
                                boRecRtPwd.SetFldValue("RtPwd", "", i);
                                boRecRtPwd.Update2DB(i, "RtId", "RtPwd");
                            }
                        }
                    }
                }

                MainTable.SetFldValue("DelTmpNeedPwd", delTmpNeedPwd ? 1 : 0);
                MainTable.SetFldValue("DelTmpDataNeedPwd", delTmpDataNeedPwd ? 1 : 0);
                MainTable.SetFldValue("AllowUnprotect", allowUnprotect ? 1 : 0);
                MainTable.SetFldValue("DelAppNeedPwd", delAppNeedPwd ? 1 : 0);
                MainTable.SetFldValue("DelPwd", delPwd);
                MainTable.SetFldValue("PwdType", (int)pwdType);

                // Writes only the columns named in sUpdFlds; the transaction is committed only
                // after this update succeeds.
                if (!MainTable.Update2DB(-1, "", sUpdFlds)) return false;
                return CommitTrans(ref bIsBegTran);
            } catch (Exception e) {
                SetErr(e);
                SetErr((int)ErrCode.fail_to_save, CESEnum_ErrType.Undefined, e.Message);
                return false;
            } finally {
                EndTrans(bIsBegTran);
            }
        }

        /// <summary>
        /// Filters on Id 1. A query error returns false, and an empty result records fail_to_get.
        /// On success m_oPureObj is replaced with the loaded settings.
        /// </summary>
        private bool _GetOne() {
            ClearFilter();
            MainTable.SetFilter("Id", 1);
            if (!GetOne(false, "", "", true, false)) return false;

            if (MainTable.RecordNum == 0) {
                SetErr((int)ErrCode.fail_to_get);
                return false;
            }

            GetBO_();
            return true;
        }

        /// <summary>
        /// The row is read only while m_oPureObj is not marked as loaded; after that the cached
        /// object is used, which Save updates on this same instance. The session check is skipped
        /// when st.db is "ESSystem"; otherwise an unknown session id records invalid_access. pwd is
        /// left unchanged on every failure.
        /// </summary>
        public bool GetPwd(string sessionId, ref string pwd) {
            if (!m_oPureObj.ExistsInDB) {
                if (!_GetOne()) return false;
            }

            ClearFilter();
            if (st.db != "ESSystem") {
                BOTable boSession = SubTable("ES_v_SessionUser");
                boSession.SetFilter("SesId", sessionId);
                if (!boSession.GetOne("", false)) return false;
                if (boSession.RecordNum == 0) {
                    SetErr((int)ErrCode.invalid_access);
                    return false;
                }
            }

            pwd = m_oPureObj.ProtectPwd;
            return true;
        }

        /// <summary>
        /// Clears values and filters, reloads the row and returns a fresh object separate from the
        /// cache; returns null when the row cannot be read.
        /// </summary>
        public ESTmpSafe GetOne() {
            ClearValuesAndFilter();
            if (!_GetOne()) return null;

            return _GetBO();
        }
    }
}
