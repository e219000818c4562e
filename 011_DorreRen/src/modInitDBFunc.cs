/*
 * Creates and initializes the program's databases and records metadata in them. CreateESUpg_ makes
 * sure the ESUpg database exists, using CreateDB_1, which creates a database and runs the scripts
 * named in an ini file through ExecDbScripts_ and ExecDbScripts_1_. It fills the sysfile table
 * from ESUpgFile.txt when that table has no rows, copies the il text into two sysfile rows and
 * commits. Scripts are looked up in a subfolder named after the DBMS type. WriteVersion2DB_ and
 * WriteDBManageTool_ write values into system tables of existing databases, and each commits
 * through its own accessor.
 */
using System;
using System.IO;
using CLDBCommon;

public class modInitDBFunc
{
    /// <summary>
    /// Progress messages of the engine; each program points it at its own modMain.showMsg.
    /// </summary>
    public static Action<string> showMsg = Console.WriteLine;

    /// <summary>
    /// Folder of the executing assembly, which can differ from CurrentDirectory. The ini, script,
    /// il and ESUpgFile.txt lookups use this folder.
    /// </summary>
    public static string StartupPath()
    {
		return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
	}

    /// <summary>
    /// Working folder of the process. WriteFile2ESUpgDB_ looks for a source subfolder here first.
    /// </summary>
    public static string CurrentDirectory()
    {
		return Environment.CurrentDirectory;
	}

	public static bool CreateESUpg_(CESTypeConnState st, string dbPath,ref bool newDb,string version="")
    {
        try
        {
            CESTypeConnState st2 = st;
            // On SQL Server the manager connects to master, because ESUpg may not exist yet. db is
            // switched to ESUpg before any accessor is created from st2.
            if (st2.dbmsType == CLDBCommon.DBMSTypes.SQLServer)
            {
                st2.db = "master";
            }
            IDBM20 dbm = IDBMFactory.CreateIDBM(st2.dbmsType,st2);
			st2.db = "ESUpg";

			newDb = false;
            CLDBCommon.IDBAccessor dba_;
            bool isNew = true;
            // isNew stays true unless ESUpg already holds at least one sysfile row. A null
            // recordset or zero rows means the file table is filled again.
            if (dbm.CheckDbExists("ESUpg"))
            {
				dba_ = DBHelper.CreateDba(st2, "");
                var rs_ = dba_.SelectTable("sysfile", "fileId", null, "", "ESUpg", "", false);
                if (rs_ != null)
                {
                    if (rs_.rowCount > 0)
                    {
						isNew = false;
					}
                }
            }
            else
			{
				// CreateDB_1 either returns true or throws, so a failure here reaches the catch
				// below carrying the "Fail to create ESUpg" message.
				if (!CreateDB_1(dbm, "ESUpg", dbPath, "ESUpg.ini", st.uid, st.pwd, 8L)) return false;
				// newDb reports only that the database was created in this call, not whether
				// sysfile was refilled.
				newDb = true;
				dba_ = DBHelper.CreateDba(st2, "");
			}
            if (isNew)
            {
                WriteFile2ESUpgDB_(dba_);
            }
            // Runs on every call, whether the database is new or not. It does nothing when the il
            // file is absent from the startup folder.
            SaveLicA_(dba_, Path.Combine(StartupPath(),"il"));
			// The version is written to updateInfo only when one is given; otherwise the stored
			// version is left as it is.
			if (!string.IsNullOrEmpty(version))
			{
				cESParams ps = new cESParams();
				ps.SetText(0, "version", version);
				dba_.UpdateTable("updateInfo", ps, null, "ESUpg");
			}

			dba_.CommitTrans();
			return true;
        }
        catch (Exception e)
        {
			Console.WriteLine(e.ToString());
			throw e;
        }
    }

    private static void SaveLicA_(CLDBCommon.IDBAccessor dba,string licFile)
    {
        if (!File.Exists(licFile)) return;
        string line;
        string sLic = "";
        System.IO.StreamReader file = System.IO.File.OpenText(licFile);
        int i = 0;
        while (!file.EndOfStream)
        {
            i++;
            line = file.ReadLine();
            // From the il file, entries 1, 3, 5 and 7 are kept with CRLF, entries 2, 4, 6 and 8
            // are dropped, and from the ninth on each is kept with LF only. For example, a
            // ten-entry file keeps entries 1, 3, 5, 7, 9 and 10.
            if (i == 1 || i == 3 || i == 5 || i == 7)
            {
                line = line + "\r\n";
                Pubfunc.f_appItemToList(line, ref sLic, "",true);
            }
            else if(i>=9)
            {
                line = line + "\n";
                Pubfunc.f_appItemToList(line, ref sLic, "", true);
            }
        }
        file.Close();
        cESParams fp=new cESParams();
        cESParams fs=new cESParams();
        // The same text goes to the tmpAdd column of the sysfile rows with fileId 8 and 13. Each
        // of the two updates gets its own value and filter sets.
        fs.SetInt(0,"fileId",8);
        fp.SetText(0, "tmpAdd", sLic);
        dba.UpdateTable("sysfile", fp, fs);
        fp = new cESParams();
        fs = new cESParams();
        fs.SetInt(0, "fileId", 13);
        fp.SetText(0, "tmpAdd", sLic);
        dba.UpdateTable("sysfile", fp, fs);
    }

    private static void WriteFile2ESUpgDB_(CLDBCommon.IDBAccessor dba)
    {
        try
        {
            // Each entry has the form fileName,ifNeedReg,folder,coverExists,tmpDel. An entry with
            // fewer than five fields, or with non-numeric numbers, throws; the outer catch logs
            // that error and rethrows it.
            string iniFileName = Path.Combine(StartupPath(), "ESUpgFile.txt");
            if (!File.Exists(iniFileName))
            {
                return;
            }

            string fullName, fileName, tmpDel, ThisPath, tmpCode1,tmpCode2, tmpCode3, tmpCode4;
			string ls = "";
			System.IO.StreamReader file = System.IO.File.OpenText(iniFileName);
			string line;
			cESParams ps = new cESParams();
			int n = 0;
			int type;
            int folder, coverExists;
            string[] sa;
            long size;
			while (!file.EndOfStream)
			{
				line = file.ReadLine().Trim();
				sa = line.Split(',');
				fileName = sa[0];
                // The source folder under the working directory is checked first, and the startup
                // folder is the fallback. A name found in neither, including a blank entry, is
                // skipped without a row.
                fullName = CurrentDirectory() + Path.DirectorySeparatorChar + "source" + Path.DirectorySeparatorChar + fileName;
                if (!File.Exists(fullName))
                {
                    fullName = StartupPath() + Path.DirectorySeparatorChar + fileName;
                    if (!File.Exists(fullName))
                    {
                        continue;
                    }
                }

                type = int.Parse(sa[1]);
                folder = int.Parse(sa[2]);
                coverExists = int.Parse(sa[3]);
				tmpDel = sa[4];
				// tmpDel is stored as given and is also SM4-encrypted under two different keys
				// into tmpAdd and tmpEnt. tmpSpec holds the current time text encrypted, and
				// tmpDesc holds tmpSpec encrypted again.
				tmpCode1 = DBHelper.EncryptSM4(tmpDel, "<TMP_ADD_KEY>");
				tmpCode2 = DBHelper.EncryptSM4(DateTime.Now.ToString(), "<TMP_SPEC_KEY>");
                tmpCode3 = DBHelper.EncryptSM4(tmpCode2, "<TMP_DESC_KEY>");
                tmpCode4 = DBHelper.EncryptSM4(tmpDel, "<TMP_ENT_KEY>");
                // ls collects the accepted names for the content pass below, and n numbers them,
                // so fileIds run 1..n in file order.
                Pubfunc.f_appItemToList(fileName, ref ls);
                n++;
                // Fields are set at fixed indexes 0–9 on one shared ps; setting an index again
                // adds a row, so the single insert below stores one row for each line.
                ps.SetInt(0, "fileId", n);
                ps.SetText(1, "fileName", fileName);
                ps.SetInt(2, "ifNeedReg", type);
                ps.SetInt(3, "folder", folder);
                ps.SetInt(4, "coverExists", coverExists);
                ps.SetText(5, "tmpDel", tmpDel);
                ps.SetText(6, "tmpAdd", tmpCode1);
                ps.SetText(7, "tmpSpec", tmpCode2);
                ps.SetText(8, "tmpDesc", tmpCode3);
                ps.SetText(9, "tmpEnt", tmpCode4);
			}
            file.Close();
            int inDem = 0;
            // Retries only on errors whose message contains ",timeout expired", waiting 1 s, 2 s
            // and so on up to 6 s after tries 1 to 6. A seventh timeout, or any other error, is
            // rethrown, so there are at most seven tries and 21 s of waiting.
            while (true)
            {
                try
                {
                    inDem++;
                    dba.InsertTable("sysfile", ps);
                    dba.CommitTrans();
                    break;
                }
                catch (Exception e2)
                {
                    if (e2.Message.Contains(",timeout expired")&& inDem <= 6)
					{
						System.Threading.Thread.Sleep(1000 * inDem); continue;
					}
                    throw e2;
                }
            }
			// SetBlob finds the row by fileName, so content is uploaded only after the rows have
			// been inserted.
			if (n > 0)
			{
				string[] sa2 = ls.Split(',');
				cESParams ps2, fs;
				for (int i = 0; i < sa2.Length; i++)
				{
					showMsg(sa2[i]);

					ps2 = new cESParams();
					fs = new cESParams();
					fileName = sa2[i];
					// Only the source folder is checked here, so a file accepted from the startup
					// folder gets its row but no content.
					fullName = CurrentDirectory() + Path.DirectorySeparatorChar + "source" + Path.DirectorySeparatorChar + fileName;
					if (File.Exists(fullName))
					{
						fs.SetText(0, "fileName", fileName);
						ps2.SetBlob(0, "content", fullName);
						// Uses the same timeout retry scheme as the insert, with the count kept
						// separately for each file.
						int inDem2 = 0;
						while (true)
						{
							try
							{
								inDem2++;
								dba.SetBlob("sysfile", ps2, fs);
								dba.CommitTrans();
								break;
							}
							catch (Exception e2)
							{
								if (e2.Message.Contains(",timeout expired") && inDem2 <= 6)
								{
									System.Threading.Thread.Sleep(1000 * inDem2); continue;
								}
								throw e2;
							}
						}
					}
				}
			}
		}
        catch (Exception e)
        {
			Console.WriteLine("error277:" + e.ToString());
			throw e;
        }
    }

    public static bool CreateDB_1(IDBM20 dbm, string dbName, string dbPath, string iniFileName, string dbUid, string dbPwd, long dbmsVersion = 8L)
    {
        try
        {
            showMsg(ResourceExternal.ErrMsg(ResourceExternal.LoadResString(41200,"正在创建数据库 @ ......"), dbName));
            bool needCreate;
            // Other DBMSs create the database only when it is missing; SQL Server decides with
            // dbm.ExistsNullDB instead.
            if ((int)dbm.dba.DBMSType != (int)DBMSTypes.SQLServer)
            {
                needCreate = !dbm.CheckDbExists(dbName);
            }
            else
            {
                needCreate = !dbm.ExistsNullDB(dbName);
            }
            if (needCreate)
            {
                if (!dbm.CreateDB(dbName, dbPath))
                {
                    throw new Exception(dbm.ErrDescription);
                }
            }

            // With no ini file name, only the database itself is created. Otherwise the name is
            // resolved against the startup folder, and a missing file is an error.
            if (string.IsNullOrEmpty(iniFileName)) return true;
            iniFileName = StartupPath() + Path.DirectorySeparatorChar + iniFileName;
            if (!File.Exists(iniFileName))
            {
                throw new Exception("Cannot find ini file " + iniFileName);
            }

            ExecDbScripts_(dbm, dbName, iniFileName, dbUid, dbPwd);
            return true;
        }
        catch (Exception e)
        {
            // Every failure, including script failures, leaves as a new plain Exception whose
            // message names the database, so callers see only the message text.
            throw new Exception("Fail to create " + dbName + ": " + e.Message);
        }
    }

    /// <param name="passErr">发生错误是否直接传出，见方法 ExecDbScripts</param>
    public static void ExecDbScripts_(IDBM20 dbm, string dbName, string iniFileName, string dbUid, string dbPwd,bool passErr=false)
    {
		// The ini file lists one script name per entry. Blank entries add no name but still count
		// in n.
		showMsg(ResourceExternal.ErrMsg(ResourceExternal.LoadResString(41201,"初始化数据库 @ ......"), dbName));
		string path;
        string line;
		string ls = "";
		int n = 0;
		System.IO.StreamReader file = System.IO.File.OpenText(iniFileName);
		while (!file.EndOfStream)
		{
			line = file.ReadLine().Trim();
			if(!string.IsNullOrEmpty(line))
            Pubfunc.f_appItemToList(line, ref ls, ",", true);
            n++;
		}
		file.Close();

        string fileFullPath = Path.GetFullPath(iniFileName);
        // Scripts are resolved relative to the ini file's own folder, which is passed on as
        // scriptPath.
        path = Path.GetDirectoryName(fileFullPath);
        System.Console.WriteLine(path);

		if (n > 0)
		{
			string errMsg = "";
            ExecDbScripts_1_(dbm, dbName, dbUid, dbPwd, ls, ref errMsg, path);
			// With passErr set, the script error text is dropped and the call returns normally.
			// Otherwise the failing script's message is thrown.
			if (!passErr)
			{
				if (!string.IsNullOrEmpty(errMsg)) throw new Exception(errMsg);
			}
		}
	}

    public static void ExecDbScripts_1_(IDBM20 dbm, string dbName, string dbUid, string dbPwd, string fileNames, ref string errMsg, string scriptPath = "")
    {

        string fileName = "";
        try
        {
            // An empty list leaves errMsg untouched, which callers read as success.
            if (string.IsNullOrEmpty(fileNames)) return;
            string path;
            if (!string.IsNullOrEmpty(scriptPath))
            {
                path = scriptPath;
            }
            else
            {
                path = StartupPath();
            }
			// Each supported DBMS keeps its scripts in its own subfolder; any other type uses the
			// base folder itself.
			if (dbm.dba.DBMSType == DBMSTypes.KingbaseES)
			{
				path = path + Path.DirectorySeparatorChar + "KingbaseES";
			}
			else if (dbm.dba.DBMSType == DBMSTypes.DM)
			{
				path = path + Path.DirectorySeparatorChar + "DM";
			}
			else if (dbm.dba.DBMSType == DBMSTypes.SQLServer)
			{
				path = path + Path.DirectorySeparatorChar + "MsSql";
			}
			else if (dbm.dba.DBMSType == DBMSTypes.openGauss)
			{
				path = path + Path.DirectorySeparatorChar + "openGauss";
			}
			string[] sa = fileNames.Split(',');
            string scriptFileName;
            // Scripts run in list order, each as path/name.sql. For example, with scriptPath C:\x,
            // SQL Server and the list "a,b", C:\x\MsSql\a.sql runs and then C:\x\MsSql\b.sql. The
            // first failure stops the rest and is reported through errMsg instead of being thrown.
            for (int i = 0; i < sa.Length; i++)
            {
                fileName = sa[i];
                scriptFileName = path + Path.DirectorySeparatorChar + fileName + ".sql";
                dbm.ExecScriptFile(dbName, scriptFileName, dbUid, dbPwd);
            }
        }
        catch (Exception e)
        {
            errMsg = "error in executing " + fileName + ": " + e.Message;
        }
    }

    /// <summary>
    /// 将版本号写入数据库
    /// </summary>
    /// <param name="st"></param>
    /// <param name="version"></param>
    public static void WriteVersion2DB_(CESTypeConnState st, string version, string appDbs)
    {
		// One accessor writes the version to ESUpg, ESSystem and ESModel, then to every database
		// in the comma list appDbs, with a single commit at the end. The output of GetAppDBs_
		// starts with ESModel, so passing it writes ESModel a second time with the same value.
		CLDBCommon.IDBAccessor dba_ = DBHelper.CreateDba(st, "");
		cESParams ps = new cESParams();
		ps.SetText(0, "version", version);
		dba_.UpdateTable("updateInfo", ps, null, "ESUpg");
		dba_.UpdateTable("ES_SysInfo", ps, null, "ESSystem");
		dba_.UpdateTable("ES_HomeInfo", ps, null, "ESModel");
        if (!string.IsNullOrEmpty(appDbs))
        {
            var ds = appDbs.Split(',');
            for(var i = 0; i < ds.Length; i++) {
                dba_.UpdateTable("ES_HomeInfo", ps, null, ds[i]);
            }
        }
        dba_.CommitTrans();
    }

    /// <summary>
    /// 将数据库中自动化工具的路径写入系统表
    /// </summary>
    /// <param name="st"></param>
    /// <param name="path"></param>
    public static void WriteDBManageTool_(CESTypeConnState st, string path)
    {
		// Stores path in the DBManageTool column of ES_SysInfo in ESSystem and commits at once.
		CLDBCommon.IDBAccessor dba_ = DBHelper.CreateDba(st, "");
		cESParams ps = new cESParams();
		ps.SetText(0, "DBManageTool", path);
		dba_.UpdateTable("ES_SysInfo", ps, null, "ESSystem");
		dba_.CommitTrans();
    }

}
