/*
 * Upgrades the ESSystem database and the application databases to a new version. Each upgrade
 * reads the stored version and stops when it is already newer. It then runs scripts from the
 * version sections of a comma list through ExecuteScripts2DB, writes the new version and, for
 * older starting versions, calls modPackDBResaveDataWithSM4. Outcomes are written into logMsg
 * rather than thrown, and hasErrorInLog marks failures. ReadIni2Str turns ini files into such
 * lists, and GetAppDBs_ lists the databases to upgrade.
 */
using System;
using System.IO;
using CLDBCommon;
using DBInit;

public class modPackDB
{
    public static void UpgESSystem_(string newVersion,CLDBCommon.IDBAccessor dba,IDBM20 dbm,string dbUid,string dbPwd,ref string logMsg,ref bool hasErrorInLog,long dbmsVersion=8L)
    {
        CLDBCommon.IESRecordset rs = null;
        try
        {
            // logMsg is replaced, not appended to, so each call's log starts fresh.
            logMsg = "====== upgrade ESSystem to " + newVersion + " begin:";
            string oldVer = "";
            rs = dba.SelectTable("ES_SysInfo", "version", null, "", "ESSystem");
            if (!rs.eof)
            {
                oldVer = rs.get_fieldsText("version");
            }

            if (Pubfunc.vergt(oldVer, newVersion))
            {
                logMsg += Environment.NewLine + "the version of database is " + oldVer + ", no need to upgrade";
                return;
            }

            //获得要执行的脚本列表
			string path = "";
			// PackSysDB.ini is read from the DBMS subfolder of the startup folder; for any other
			// DBMS type path stays empty.
			if (dba.DBMSType == DBMSTypes.KingbaseES)
			{
				path = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "KingbaseES";
			}
			else if (dba.DBMSType == DBMSTypes.DM)
			{
				path = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "DM";
			}
			else if (dba.DBMSType == DBMSTypes.SQLServer)
			{
				path = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "MsSql";
			}
			else if (dba.DBMSType == DBMSTypes.openGauss)
			{
				path = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "openGauss";
			}

			string ls="",fileName= path + Path.DirectorySeparatorChar + "PackSysDB.ini",errMsg="";
            if (!ReadIni2Str(fileName, ref ls, ref errMsg))
            {
                logMsg += Environment.NewLine + "error in opening ini file [" + fileName + "], cannot upgrade application database. " + errMsg;
                return;
            }

            if (string.IsNullOrEmpty(ls))
            {
                logMsg += Environment.NewLine + "the file [" + fileName + "] is empty.";
                return;
            }

            // SQL Server also appends PackSysDB_2005.ini (when dbmsVersion is above 8) or
            // PackSysDB_2000.ini from the startup folder itself. That file is ignored if it is
            // unreadable or empty.
            if (dba.DBMSType == DBMSTypes.SQLServer)
            {
                if (dbmsVersion > 8)
                {
					fileName = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "PackSysDB_2005.ini";
				}
                else
                {
					fileName = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "PackSysDB_2000.ini";
				}
                string ls2 = "";
                if(ReadIni2Str(fileName, ref ls2, ref errMsg) && !string.IsNullOrEmpty(ls2))
                {
                    ls += "," + ls2;
                }
            }
            

            //执行脚本
            ExecuteScripts2DB(ls, "ESSystem", oldVer, dbm, dbUid, dbPwd, ref logMsg, ref hasErrorInLog);

            // The new version is written even when script errors were logged. An exception before
            // this point leaves the old version and is logged without setting hasErrorInLog.
            cESParams ps = new cESParams();
            ps.SetText(0, "version", newVersion);
            dba.UpdateTable("ES_SysInfo", ps, null, "ESSystem");
            logMsg += Environment.NewLine + "upgrade ESSystem ok";
            // Databases starting below 21.1.0 have their system data re-saved with SM4 after the
            // version update.
            if (Pubfunc.verlt(oldVer, "21.1.0"))
            {
                modPackDBResaveDataWithSM4.UpgSysDataResaveWithSM4(dba);
            }
        }
        catch (Exception ee)
        {
            logMsg += Environment.NewLine + "error:" + ee.Message;
        }
        finally
        {
            rs?.Close();
        }
    }
    private static void ExecuteScripts2DB(string scriptList,string dbName,string oldVersion,IDBM20 dbm, string dbUid, string dbPwd,ref string logMsg,ref bool hasErrorInLog)
    {
        try
        {
            // An item "[v]" opens a section for version v, and the items after it are script names
            // that run when oldVersion is at or below v. Names before the first section are
            // skipped. For example, "[21.1.0],a,[21.2.0],b" with oldVersion 21.1.5 runs only b.
            var ls2 = scriptList.Split(',');
            var v1 = "";
            string ls;
            string errMsg = "";
            for (int i = 0; i < ls2.Length; i++)
            {
                ls = ls2[i].Trim();
                if (string.IsNullOrEmpty(ls)) continue;
                if (ls.StartsWith("[") )
                {
                    v1 = ls.Substring(1, ls.Length - 2).Trim();
                    continue;
                }
                if (string.IsNullOrEmpty(v1)) continue;
                if (Pubfunc.verle(oldVersion, v1))//执行脚本
                {
                    errMsg = "";
                    // No scriptPath is passed, so scripts come from the DBMS subfolder of the
                    // startup folder. A failure is logged, and the loop moves on to the next item.
                    modInitDBFunc.ExecDbScripts_1_(dbm, dbName, dbUid, dbPwd, ls, ref errMsg);
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        logMsg += Environment.NewLine + ls;
                    }
                    else
                    {
                        hasErrorInLog = true;
                        logMsg += Environment.NewLine + errMsg;
                    }
                }
            }
        }
        catch (Exception ee)
        {
            hasErrorInLog = true;
            logMsg += Environment.NewLine + "error:" + ee.Message;
        }

    }

    /// <summary>
    /// 将配置文件中的项读入str。
    /// </summary>
    /// <param name="iniFile"></param>
    /// <param name="str"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    public static bool ReadIni2Str(string iniFile, ref string str, ref string errMsg)
    {
        StreamReader file=null;
        try
        {
            string line;
            string items = "";
            file = System.IO.File.OpenText(iniFile);
            while (!file.EndOfStream)
            {
                line = file.ReadLine().Trim();
                // Non-empty trimmed entries are joined into one comma list. str is left unchanged
                // when opening or reading fails.
                if (!string.IsNullOrEmpty(line)) Pubfunc.f_appItemToList(line, ref items, ",", true);
            }
            str = items;
            return true;

        }
        catch (Exception ee)
        {
            errMsg = ee.Message;
            return false;
        }
        finally
        {
            if (file != null) file.Close();
        }
    }

    /// <summary>
    /// 获得所有应用数据库
    /// </summary>
    /// <param name="dba"></param>
    /// <returns></returns>
    public static string GetAppDBs_(CLDBCommon.IDBAccessor dba)
    {
        // The list always starts with ESModel, followed by the Db value of each ES_Application row
        // in ESSystem.
        string ls = "ESModel";
        CLDBCommon.IESRecordset rs = dba.SelectTable("ES_Application", "Db", null, "", "ESSystem");
        while (!rs.eof)
        {
            Pubfunc.f_appItemToList(rs.get_fieldsText("Db"), ref ls);
            rs.MoveNext();
        }
        rs.Close();
        return ls;
    }

    /// <summary>
    /// 返回是否升级数据库链接异常显示
    /// </summary>
    /// <param name="dba"></param>
    /// <returns></returns>
    public static bool ShowErrorOnUpgradeDB(CLDBCommon.IDBAccessor dba)
    {
        CLDBCommon.IESRecordset rs = null;
        try
        {
            rs = dba.SelectTable("ES_HomeInfo", "ShowErrorOnUpgradeDB", null, "", "ESSystem");
            if (!rs.eof)
            {
                // Reads the first field of the first row; a nonzero value means true. No row, or
                // any error, gives false.
                int i = rs.get_fieldsInt(0);
                return i != 0;
            }
        }
        catch (Exception )
        {
        }
        finally
        {
            rs?.Close();
        }
        return false;
    }

    /// <summary>
    /// 升级应用数据库
    /// </summary>
    /// <param name="newVersion"></param>
    /// <param name="dbName"></param>
    /// <param name="dba"></param>
    /// <param name="dbm"></param>
    /// <param name="dbUid"></param>
    /// <param name="dbPwd"></param>
    /// <param name="scriptList"></param>
    /// <param name="logMsg"></param>
    /// <param name="hasErrorInLog"></param>
    public static void UpgAppDB_(string newVersion, string dbName, CLDBCommon.IDBAccessor dba, IDBM20 dbm, string dbUid, string dbPwd, string scriptList, ref string logMsg, ref bool hasErrorInLog)
    {
        CLDBCommon.IESRecordset rs = null;
        try
        {
            logMsg = "====== upgrade " + dbName + " to " + newVersion + " begin:";
            // 9.0 is assumed when ES_HomeInfo has no row or no version column. The field names are
            // compared in lower case, so a table without the column is never read by that name.
            string oldVer = "9.0";
            rs = dba.SelectTable("ES_HomeInfo", "*", null, "", dbName);
            if (!rs.eof)
            {
                for(int i = 0; i < rs.fieldCount; i++)
                {
                    if(rs.get_fieldName(i).ToLower() == "version")
                    {
                        oldVer = rs.get_fieldsText("version","9.0");
                    }
                }
            }

            // Uses the same skip rule and section scripts as UpgESSystem_, but the script list
            // comes from the caller, and exceptions here do set hasErrorInLog.
            if (Pubfunc.vergt(oldVer, newVersion))
            {
                logMsg += Environment.NewLine + "the version of database is " + oldVer + ", no need to upgrade";
                return;
            }
            logMsg += Environment.NewLine + "the version of database is " + oldVer;
            //执行脚本
            ExecuteScripts2DB(scriptList, dbName, oldVer, dbm, dbUid, dbPwd,ref logMsg, ref hasErrorInLog);

            cESParams ps = new cESParams();
            ps.SetText(0, "version", newVersion);
            dba.UpdateTable("ES_HomeInfo", ps, null, dbName);
            logMsg += Environment.NewLine + "upgrade " + dbName + " ok";
            // Below 21.1.0, all application data is re-saved with SM4; versions from 21.1.0
            // through 21.1.73 get only the workflow re-save.
            if (Pubfunc.verlt(oldVer, "21.1.0"))
            {
                modPackDBResaveDataWithSM4.UpgAppDataResaveWithSM4(dba, dbName);
            }
            else
            {
                if (Pubfunc.verle(oldVer, "21.1.73"))//专作修正将邮件附项ps重置问题，升级新增间隔段传递ps，导致升级后解密DES需要用key=ps
                {
                    modPackDBResaveDataWithSM4.ResaveWorkFlowPSpecFor21173(dba, dbName);
                }
			}
			
		}
        catch (Exception ee)
        {
            hasErrorInLog = true;
            logMsg += Environment.NewLine + ee.Message;
        }
        finally
        {
            rs?.Close();
        }
    }
}
