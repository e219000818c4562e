/*
 * Re-encrypts stored passwords and specification texts with SM4 as part of a database upgrade. Two
 * public entry points drive the work. UpgSysDataResaveWithSM4 handles the ESSystem database, and
 * UpgAppDataResaveWithSM4 runs its steps against one named application database, so it must be
 * called once per database. Each converting step selects candidate rows through IDBAccessor, turns
 * one column into SM4 ciphertext with DBHelper, and writes it back with an update keyed on that
 * row's id; a row whose transform yields an empty string is skipped. Most password steps select
 * only rows whose type column is 0 and set it to 1 when converting, so a rerun does not encrypt
 * twice.
 */
using CLDBCommon;
using System;


namespace DBInit
{
    /// <summary>
    /// Holds only static members; its one piece of state is AlertMsg, which persists across calls
    /// and which the shown code assigns but never clears.
    /// </summary>
    internal class modPackDBResaveDataWithSM4
    {
        //注1：为保证系统稳定性，建议将BW166，23156， 23173，以及23182的程序放在一个打包程序里，这样升级只会升一次系统。
        //注2：AlertMsg字符串属性是用于提示升级过程中，需要用户注意的一些问题

        //编写升级帮助类以及主菜单中加入升级处理
        //此外，多数据库升级是升级的核心步骤所以，每个升级环节中，特别是修改表结构的环节，要考虑多数据库升级过程的完整性和连贯性。
        //问题1：此过程已经知道，升级数据库要通过多个数据库来升级这是每个升级环节无需关心的，但中间一个升级流程中升级了几个数据库
        //这是需要关心的，因为它决定了后续的升级步骤过程是否升级了全部数据库，将没有记录到数据的数据库的数据遗漏升级了。
        //该过程建议创建或调用通用方法统一记录数据库的名称。

        //sysdb 下需要升级的数据表
        //1》	ES_SysInfo 升级中清除管理员密码，使用SM4
        //4》	ES_ImUser_Pwd  用户即时消息平台的密码，使用SM4
        //5》	ES_User            纳税人的密码，使用SM4

        //a12db 库下需要升级的数据表
        //1》	ES_Tmp 		             人员选择记录下的密码
        //2》	ES_FuncMap_MapSpec       其中set的参数，因为可能有sql语句需要使用SM4
        //3》	ES_DMREPOSITORY　共享文件夹密码
        //4》	ES_User            纳税人的密码
        //5》	ES_UserAdd      使用ACCOUNT的密码
        //6》	ES_UserPwdHis   历史密码
        //7》	ES_UserRegInfo       注册用户表密码
        //8》	ES_UserRegInfoHis    历史注册用户表密码

        public static string AlertMsg = "";

        //升级管理台
        public static void UpgSysDataResaveWithSM4(IDBAccessor dba)
        {
            // Clearing the admin password runs first and sets AlertMsg even if its update failed;
            // all three system steps target ESSystem whatever database the accessor defaults to.
            ClearSysInfoSysPwd(dba);
            ResaveImUserPwd(dba);

            //ES_User升级放所有升级包的后面，必须的
            ResaveUserUserPwd(dba, "ESSystem");
        }

        //升级模块
        public static void UpgAppDataResaveWithSM4(IDBAccessor dba, string dbName)//dbName只能传ESAccount,ESData;ESBD等应用数据库
        {
            // Every step receives the same dbName, so one call converts exactly one application
            // database; any application database this is not called for keeps its old-format
            // values.
            ResaveTmpRtPwd(dba, dbName);
            ResaveFuncMapMapSpec(dba, dbName);
            ResaveWorkFlowPSpec(dba, dbName);
            ResaveDMREPOSITORYWinUserPWd(dba, dbName);

            //ES_User升级放所有升级包的后面，必须的
            ResaveUserUserPwd(dba, dbName);

            // These four steps run after ES_User. ResaveUserAddPwd reads ES_User too, but it
            // changes only AddPwd and AddPwdType, so the UserPwd conversion before it does not
            // alter which row it selects.
            ResaveUserAddPwd(dba, dbName);
            ResaveUserPwdHisPwd(dba, dbName);
            ResaveUserRegInfoUserPwd(dba, dbName);
            ResaveUserRegInfoHisUserPwd(dba, dbName);
        }

        // 1》升级中清除管理员密码版本号1.5.4.0后新增清除管理台密码
        private static void ClearSysInfoSysPwd(IDBAccessor dba)
        {
            // Sets SysPwd to the empty string on the row with Id = 1 only; other ES_SysInfo rows
            // are untouched.
            try
            {
                cESParams param1 = new cESParams();
                param1.SetInt(0, "Id", 1, false, "=");
                cESParams params11 = new cESParams();
                params11.SetText(0, "SysPwd", "", false, false, "=");
                dba.UpdateTable("ES_SysInfo", params11, param1,"ESSystem");

            }
            catch (Exception ex)
            {
            }
            // Assigned outside the try, so the notice is set even when the update threw and the
            // password was not cleared.
            AlertMsg = "本次升级清空了系统管理台的管理员密码，升级成功后请重新设置.";
        }

        // 2》ES_Tmp 人员选择记录下的密码
        private static void ResaveTmpRtPwd(IDBAccessor dba, string dbName)
        {
            // Any exception ends this step and is discarded. Rows already updated stay converted,
            // the rest stay unchanged, and the caller goes on to the next step; the other steps
            // behave the same way.
            try
            {
                cESParams param2 = new cESParams();
                // Only rows with a non-empty RtPwd are read, so empty passwords stay as they are.
                param2.SetText(0, "RtPwd", "", false, false, "<>");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_Tmp", "RtPWd,RtId", param2, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    //先用SM4解密看看是不是被加密过;不是在解密
                    string str1 = rstemp.get_fieldsText("RtPWd", "");
                    // A non-empty SM4 decryption is taken to mean the value is already in the new
                    // format, so the row is skipped. Because this step sets no type flag, this
                    // check is what keeps a second run from encrypting a value twice.
                    string str2 = DBHelper.DecryptSM4(str1, "<TMP_PWD_KEY>");
                    if (!string.IsNullOrEmpty(str2))
                    {
                        //加密过了不再加密
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.Decrypt3(str1, "<TMP_PWD_KEY>");
                    // A value that yields nothing from the old decryption, or decrypts to the
                    // literal DraGon, is rewritten as an empty string rather than skipped.
                    if (string.IsNullOrEmpty(str1) || str1 == "DraGon")
                    {
                        str1 = "";
                    }
                    else
                    {
                        str1 = DBHelper.EncryptSM4(str1, "<TMP_PWD_KEY>");
                        // If SM4 encryption returns nothing, the row keeps its old ciphertext
                        // instead of being blanked.
                        if (string.IsNullOrEmpty(str1))
                        {
                            rstemp.MoveNext();
                            continue;
                        }
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "RtPwd", str1, false, false, "=");
                    // The key is RtId read as text, so every ES_Tmp row sharing that RtId receives
                    // the same new value.
                    params22.SetText(0, "RtId", rstemp.get_fieldsText("RtId"), false, false, "=");
                    dba.UpdateTable("ES_Tmp", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
                //人员选择记录下的密码解密过程失败且暂时无需特别处理
            }
        }

        // 3》ES_FuncMap_MapSpec 表内容解密后再用SM4加密存储
        private static void ResaveFuncMapMapSpec(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams params0 = new cESParams();
                dynamic rstemp;
                // No filter is passed, so every ES_FuncMap row is read. Unlike the password steps,
                // nothing here marks a converted value.
                rstemp = dba.SelectTable("ES_FuncMap", "MapId,MapSpec", null, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("MapSpec", "");
                    str1 = DBHelper.Decrypt3(str1, "<SPEC_KEY>");
                    // Rows whose MapSpec gives no text from the old decryption, empty ones
                    // included, are left as they are.
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.EncryptSM4(str1, "<SPEC_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params1 = new cESParams();
                    cESParams params2 = new cESParams();
                    params1.SetText(0, "MapSpec", str1, false, false, "=");
                    // Each rewritten value is matched back to its row by the integer MapId.
                    params2.SetInt(0, "MapId", rstemp.get_fieldsInt("MapId"), false, "=");
                    dba.UpdateTable("ES_FuncMap", params1, params2, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 4》ES_WorkFlow PSpec 先解密再用SM4加密
        private static void ResaveWorkFlowPSpec(IDBAccessor dba, string dbName)
        {
            try
            {
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_WorkFlow", "PId,PSpec", null, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = "";
                    bool blnIsChasets = false;
                    // PSpec is a blob, so it is read into a string along with a charset flag. That
                    // same flag is passed to SetBlobStr, so it travels with the rewritten value.
                    rstemp.ReadBlobToStr("PSpec", ref str1, ref blnIsChasets);
                    str1 = DBHelper.Decrypt3(str1, "<SPEC_KEY>");
                    // Only text that decrypts to something starting with < and ending with > is
                    // converted. For example, a decrypted value <Flow ...> passes, while empty or
                    // unbracketed output leaves the row unchanged.
                    if (string.IsNullOrEmpty(str1) || !(str1.StartsWith("<") && str1.EndsWith(">")))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.EncryptSM4(str1, "<SPEC_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }

                    cESParams params1 = new cESParams();
                    cESParams params2 = new cESParams();
                    params1.SetBlobStr(0, "PSpec", str1, blnIsChasets);
                    params2.SetInt(0, "PId", rstemp.get_fieldsInt("PId"), false, "=");
                    // Blob columns are written through SetBlob rather than UpdateTable.
                    dba.SetBlob("ES_WorkFlow", params1, params2, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Performs the same conversion as ResaveWorkFlowPSpec, but first tries SM4 decryption and
        /// leaves rows whose result is already bracketed text, so it can run on a database where
        /// some PSpec values were converted earlier. It is public, and neither entry point in this
        /// class calls it.
        /// </summary>
        public static void ResaveWorkFlowPSpecFor21173(IDBAccessor dba, string dbName)
        {
            try
            {
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_WorkFlow", "PId,PSpec", null, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = "";
                    bool blnIsChasets = false;
                    rstemp.ReadBlobToStr("PSpec", ref str1, ref blnIsChasets);
                    string str2 = DBHelper.DecryptSM4(str1, "<SPEC_KEY>");
                    // A skip needs both conditions. A non-empty SM4 result that is not bracketed
                    // falls through to the old-scheme attempt below.
                    if (!string.IsNullOrEmpty(str2) && (str2.StartsWith("<") && str2.EndsWith(">")))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.Decrypt3(str1, "<SPEC_KEY>");
                    if (string.IsNullOrEmpty(str1) || !(str1.StartsWith("<") && str1.EndsWith(">")))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.EncryptSM4(str1, "<SPEC_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }

                    cESParams params1 = new cESParams();
                    cESParams params2 = new cESParams();
                    params1.SetBlobStr(0, "PSpec", str1, blnIsChasets);
                    params2.SetInt(0, "PId", rstemp.get_fieldsInt("PId"), false, "=");
                    dba.SetBlob("ES_WorkFlow", params1, params2, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 5》ES_DMREPOSITORY_WinUserPWd 先解密再SM4加密
        private static void ResaveDMREPOSITORYWinUserPWd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams params1 = new cESParams();
                // The filter is on WinUser, not on the password column, so a repository with no
                // Windows user name is skipped even if WinUserPWd holds a value.
                params1.SetText(0, "WinUser", "", false, false, "<>");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_DMREPOSITORY", "REPOSITORY_ID,WinUserPWd", params1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("WinUserPWd", "");
                    str1 = DBHelper.Decrypt3(str1, "<REPOSITORY_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    str1 = DBHelper.EncryptSM4(str1, "<REPOSITORY_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "WinUserPWd", str1, false, false, "=");
                    // Each rewritten value is matched back to its row by the integer
                    // REPOSITORY_ID.
                    params22.SetInt(0, "REPOSITORY_ID", rstemp.get_fieldsInt("REPOSITORY_ID"), false, "=");
                    dba.UpdateTable("ES_DMREPOSITORY", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 6》 ES_User用户登录表UserPwd密码用 SM4 加密，
        private static void ResaveUserUserPwd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams param1 = new cESParams();

                // PwdType 0 marks unconverted rows, and the update below sets it to 1. A second
                // run therefore selects none of the rows the first run converted.
                param1.SetText(0, "UserPwd", "", false, false, "<>");
                param1.SetInt(1, "PwdType", 0, false, "=");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_User", "UserPwd,PwdType,UserId", param1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    // Repeats the PwdType check on each row, so any row whose type is not 0 is
                    // passed over.
                    if (rstemp.get_fieldsInt("PwdType", 0) != 0)
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    string str1 = rstemp.get_fieldsText("UserPwd", "");
                    // The stored UserPwd is encrypted as it stands; no older scheme is decrypted
                    // first.
                    str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "UserPwd", str1, false, false, "=");
                    params21.SetInt(1, "PwdType", 1, false, "=");
                    // P2 gets the same ciphertext as UserPwd. For example, a row with UserPwd abc
                    // and PwdType 0 ends with UserPwd = P2 = EncryptSM4(abc) and PwdType 1.
                    params21.SetText(2, "P2", str1, false, false, "=");
                    params22.SetInt(0, "UserId", rstemp.get_fieldsInt("UserId"), false, "=");
                    dba.UpdateTable("ES_User", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 7》ES_UserAdd 使用ACCOUNT的密码UserId=1这个人由于是UserPwd存储密码因此，直接SM4加密 AddPwd
        private static void ResaveUserAddPwd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams param1 = new cESParams();
                param1.SetText(0, "AddPwd", "", false, false, "<>");

                // The filter fixes UserId to 1, so there is no loop. If the query returned several
                // rows, only the first would be converted.
                param1.SetInt(1, "UserId", 1, false, "=");
                param1.SetInt(2, "AddPwdType", 0, false, "=");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_User", "AddPwd,AddPwdType,UserId", param1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                string str1 = rstemp.get_fieldsText("AddPwd", "");
                str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                if (string.IsNullOrEmpty(str1))
                {
                    return;
                }
                cESParams param2 = new cESParams();
                cESParams param3 = new cESParams();
                param2.SetText(0, "AddPwd", str1, false, false, "=");
                // AddPwdType 1 flags the row as converted, so the selection above no longer
                // matches it.
                param2.SetInt(1, "AddPwdType", 1, false, "=");
                param3.SetInt(0, "UserId", rstemp.get_fieldsInt("UserId"), false, "=");
                dba.UpdateTable("ES_User", param2, param3, dbName);
            }
            catch (Exception ex)
            {
            }
        }

        // 8》 ES_UserPwdHis表中密码用SM4加密保存
        private static void ResaveUserPwdHisPwd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams param1 = new cESParams();
                // Only PwdType is filtered, so empty Pwd values are read too. Such a row is
                // written only if EncryptSM4 returns a non-empty result for it.
                param1.SetInt(0, "PwdType", 0, false, "=");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_UserPwdHis", "Pwd,PwdType,UserId,CreTime", param1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("Pwd", "");
                    str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "Pwd", str1, false, false, "=");
                    params21.SetInt(1, "PwdType", 1, false, "=");
                    params22.SetInt(0, "UserId", rstemp.get_fieldsInt("UserId"), false, "=");
                    // A user can have several history rows, so the update is keyed by UserId plus
                    // CreTime. The PwdType 0 condition keeps an already converted row from being
                    // overwritten.
                    params22.SetDate(1, "CreTime", rstemp.get_fieldsDate("CreTime"), false, "=");
                    params22.SetInt(2, "PwdType", 0, false, "=");
                    dba.UpdateTable("ES_UserPwdHis", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 9》 ES_UserRegInfo_UserPwd
        private static void ResaveUserRegInfoUserPwd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams param1 = new cESParams();
                param1.SetText(0, "UserPwd", "", false, false, "<>");
                param1.SetInt(1, "PwdType", 0, false, "=");
                dynamic rstemp;
                // Uses the same conversion as ES_User, including the copy into P2, but without the
                // per-row PwdType recheck.
                rstemp = dba.SelectTable("ES_UserRegInfo", "UserPwd,PwdType,UserId", param1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("UserPwd", "");
                    str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "UserPwd", str1, false, false, "=");
                    params21.SetInt(1, "PwdType", 1, false, "=");
                    params21.SetText(2, "P2", str1, false, false, "=");
                    params22.SetInt(0, "UserId", rstemp.get_fieldsInt("UserId"), false, "=");
                    // The key is UserId alone, so every ES_UserRegInfo row with that UserId
                    // receives this row's ciphertext and PwdType 1.
                    dba.UpdateTable("ES_UserRegInfo", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 10》	ES_UserRegInfoHis_UserPwd
        private static void ResaveUserRegInfoHisUserPwd(IDBAccessor dba, string dbName)
        {
            try
            {
                cESParams param1 = new cESParams();
                param1.SetText(0, "UserPwd", "", false, false, "<>");
                param1.SetInt(1, "PwdType", 0, false, "=");
                dynamic rstemp;
                // Reads unconverted, non-empty history passwords. A row whose encryption yields
                // nothing stays at PwdType 0 and is selected again on a later run.
                rstemp = dba.SelectTable("ES_UserRegInfoHis", "UserPwd,PwdType,UserId", param1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("UserPwd", "");
                    str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "UserPwd", str1, false, false, "=");
                    params21.SetInt(1, "PwdType", 1, false, "=");
                    params21.SetText(2, "P2", str1, false, false, "=");
                    // Keyed by UserId, the stored UserPwd and PwdType 0, so only unconverted rows
                    // holding this same value receive this row's ciphertext.
                    params22.SetInt(0, "UserId", rstemp.get_fieldsInt("UserId"), false, "=");
                    params22.SetText(1, "UserPwd", rstemp.get_fieldsText("UserPwd", ""), false, false, "=");
                    params22.SetInt(2, "PwdType", 0, false, "=");
                    dba.UpdateTable("ES_UserRegInfoHis", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 11》 ES_ImUser_Pwd即时消息平台的密码
        private static void ResaveImUserPwd(IDBAccessor dba)
        {
            // ES_ImUser is always read and written in ESSystem; this step takes no database name.
            string dbName = "ESSystem";
            try
            {
                cESParams params1 = new cESParams();
                params1.SetText(0, "Pwd", "", false, false, "<>");
                params1.SetInt(1, "PwdType", 0, false, "=");
                dynamic rstemp;
                rstemp = dba.SelectTable("ES_ImUser", "Pwd,PwdType,ImId", params1, "", dbName);
                if (rstemp.eof)
                {
                    return;
                }
                while (!rstemp.eof)
                {
                    string str1 = rstemp.get_fieldsText("Pwd", "");
                    // Uses the same key argument as the user password steps.
                    str1 = DBHelper.EncryptSM4(str1, "<USER_PWD_KEY>");
                    if (string.IsNullOrEmpty(str1))
                    {
                        rstemp.MoveNext();
                        continue;
                    }
                    cESParams params21 = new cESParams();
                    cESParams params22 = new cESParams();
                    params21.SetText(0, "Pwd", str1, false, false, "=");
                    params21.SetInt(1, "PwdType", 1, false, "=");
                    // Each rewritten value is matched back to its row by ImId read as text.
                    params22.SetText(0, "ImId", rstemp.get_fieldsText("ImId"), false, false, "=");
                    dba.UpdateTable("ES_ImUser", params21, params22, dbName);
                    rstemp.MoveNext();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
