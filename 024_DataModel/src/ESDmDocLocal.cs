/*
 * Keeps a local database table that records which repository documents were checked out to this
 * machine, for which user and to which local path. Connect2Local must run first: it picks the
 * database file, opens it through the base class and creates the ES_DMDOC_LOCAL table if it is
 * missing. After that, GetFileDocId maps a local file path back to a document id, GetDocLocalInfo
 * reads the stored path, CRC, checkout value and revision for a document and user, and Add
 * replaces that record. Errors are recorded through SetErr, and the methods return false instead
 * of throwing.
 */
using System;

using System.IO;
using CLDBCommon;


public class ESDmDocLocal : ESDmBaseRepo
{
    // 初始化检出到本地的表(ES_DMDOC_LOCAL)登入帐号所建立的 Constructor
    /// <summary>
    /// 初始化检出到本地的表(ES_DMDOC_LOCAL)登入帐号所建立的 Constructor
    /// </summary>
    public ESDmDocLocal()
        : base()
    {

    }
    // 读取本地表的配置,如没有则新建立一个
    /// <summary>
    /// 读取本地表的配置,如没有则新建立一个
    /// </summary>
    public void Connect2Local()
    {
        // The key and file path are set here and used by ConnectLocal, so this method must run
        // before any query.
        m_sLocalDbKey = "DM";
        if (DBHelper.ExecOnWeb())
        {
            // Under web hosting the file goes in a chart/static subfolder, and that folder is
            // created if it is missing; otherwise the file sits directly in the application base
            // directory.
            LocalFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "chart", "static", "localDm.db");
            if (!Directory.Exists(Path.GetDirectoryName(LocalFileName)))
            { Directory.CreateDirectory(Path.GetDirectoryName(LocalFileName)); }
        }
        else
        {LocalFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "localDm.db");}

        base.ConnectLocal(m_sLocalDbKey, LocalFileName);
        // The connection has to exist before Init_, because CreateTable runs SQL through m_oDba.
        Init_();
    }

    protected override void Init_()
    {
        if (CreateTable() == false)
        {
            // A failed table creation is turned into an exception here, unlike the query methods,
            // which only return false.
            ThrowError(ErrInfo);
        }
    }
    /// <summary>
    /// 创建记录从企业储存库检出到本地的表(ES_DMDOC_LOCAL)
    /// </summary>
    /// <returns></returns>
    private bool CreateTable()
    {
        Boolean vRet;
        string vSql;
        try
        {
            ClearErr();

            // Because of "if not exists", calling Connect2Local again leaves an existing table and
            // its rows untouched.
            vSql = "create table if not exists ES_DMDOC_LOCAL ("
                    + " DOC_ID " + LocalFldType(ESDataTypes.ESInt)
                    + ",REVISION " + LocalFldType(ESDataTypes.ESInt)
                    + ",USER_ID " + LocalFldType(ESDataTypes.ESInt)
                    + ",FILENAME " + LocalFldType(ESDataTypes.ESString)
                    + ",LOCAL_PATH " + LocalFldType(ESDataTypes.ESString)
                    + ",DOWNLOAD_TIME " + LocalFldType(ESDataTypes.ESString)
                    + ",CRC " + LocalFldType(ESDataTypes.ESString)
                    + ",VERSION " + LocalFldType(ESDataTypes.ESString)
                    + ",CHECKOUT_KK " + LocalFldType(ESDataTypes.ESString);
            // 联合主键不可以在字段定义后直接加 primary key
            vSql += ", PRIMARY KEY (DOC_ID,USER_ID)";            
            vSql += ");";

            vRet = m_oDba.ExecSql(ref vSql);
            if (vRet == false)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }

            // Commit Transaction
            return m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Maps ESInt and ESLong to numeric and every other type to text, so DOWNLOAD_TIME is declared
    /// as a text column.
    /// </summary>
    private string LocalFldType(ESDataTypes dbType)
    {
        if (dbType == ESDataTypes.ESInt || dbType == ESDataTypes.ESLong)
        {
            return "numeric";
        }
        else
        {
            return "text";
        }
    }
    
    /// <summary>
    /// 根据本地物理地址获得DocId
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="docId"></param>
    /// <returns></returns>
    internal bool GetFileDocId(string filePath, ref int docId)
    {
        try
        {
            ClearErr();
            cESParams vParam = new cESParams();
			// Compares the last four characters with the extension list, for example "a.prt" gives
			// ".prt". A match searches with LIKE "path%", so stored paths that carry a further
			// suffix, such as "a.prt.3", are also found.
			if (".prt|.asm|.drw|.frm|.lay|.sec|.dgm|.rep|.mrk|.igs|.des|.stl|.wrl|.set|.vda|.stp|.stl|.obj|.PRT|.ASM|.DRW|.FRM|.LAY|.SEC|.DGM|.REP|.MRK|.IGS|.DES|.STL|.WRL|.SET|.VDA|.STP|.STL|.OBJ".Contains(filePath.Substring(filePath.Length - 4, 4)))
			{
			  vParam.SetText(0, "LOCAL_PATH", filePath + "%", false, false, "like");
			}
		
			else 
			{
			  // For a numbered file such as "C:\w\a.prt.2", the text after the last dot is "2",
			  // which is numeric, so the code tests the remaining "C:\w\a.prt".
			  if (Pubfunc.IsNumeric(filePath.Substring(filePath.LastIndexOf(".") + 1)))
			  {
				if ((filePath.Substring(0, filePath.LastIndexOf(".")).ToLower().EndsWith(".prt") || filePath.Substring(0, filePath.LastIndexOf(".")).ToLower().EndsWith(".asm") || filePath.Substring(0, filePath.LastIndexOf(".")).ToLower().EndsWith(".sec")))
				{
				 // A .prt, .asm or .sec base matches any stored numbered copy via LIKE
				 // "C:\w\a.prt%". Other numbered names, and all remaining paths, need an exact
				 // match.
				 vParam.SetText(0, "LOCAL_PATH", filePath.Substring(0, filePath.LastIndexOf(".")) + "%", false, false, "like");
				}
				else
				{
				 vParam.SetText(0, "LOCAL_PATH", filePath, false, false, "=");
				}
			  }
			  else
			  {
				 vParam.SetText(0, "LOCAL_PATH", filePath, false, false, "=");
			  }
			}
			
			// Rows are sorted by DOC_ID in descending order, so when LIKE matches several
			// documents, the highest id is returned.
			IESRecordset recordset = m_oDba.SelectTable("ES_DMDOC_LOCAL", "DOC_ID", vParam,"DOC_ID desc", "", "", false);
            if (recordset == null)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }

            using (recordset)
            {
                if (recordset.eof)
                {
                    // When no row matches, the method returns false and leaves docId unchanged,
                    // but sets no error, so callers can tell "not found" from a failed query only
                    // through the error state.
                    return false;
                }
                else
                {
                    docId = recordset.get_fieldsInt(0);

                }
            }
            return true;

        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
    /// <summary>
    /// 获得本地文件的信息包括相对储存库的版本号和检出信息
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="revision"></param>
    /// <param name="userId"></param>
    /// <param name="localPath"></param>
    /// <param name="crc"></param>
    /// <param name="localCheckOut_kk"></param>
    /// <param name="LocalRevision"></param>
    /// <returns></returns>
    internal bool GetDocLocalInfo(int docId, int revision, int userId,
        ref string localPath, ref string crc, ref string localCheckOut_kk, ref int LocalRevision)
    {

        try
        {
            ClearErr();
            cESParams vParam = new cESParams();
            vParam.SetInt(0, "DOC_ID", docId,false,"=");
            vParam.SetInt(1, "USER_ID", userId,false,"=");
            // A revision of 0 or less leaves the revision out of the filter, so any stored
            // revision for this document and user is read.
            if (revision > 0)
            {
                vParam.SetInt(2, "REVISION", revision, false, "=");
            }

            IESRecordset recordset = m_oDba.SelectTable("ES_DMDOC_LOCAL", "LOCAL_PATH,CRC,CHECKOUT_KK,REVISION", vParam, "CHECKOUT_KK desc", "", "", false);
            if (recordset == null)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }
            using (recordset)
            {
                if (recordset.eof)
                {
                    // When no row matches, the method still reports success and leaves all ref
                    // outputs as they were.
                    return true;
                }
                else
                {
                    localPath = recordset.get_fieldsText(0);
                    crc = recordset.get_fieldsText(1);
                    localCheckOut_kk = recordset.get_fieldsText(2);
                    // LocalRevision receives the requested revision only when the stored one
                    // equals it. For example, a request for 5 with 4 stored yields 0, so callers
                    // can read 0 as "local copy differs".
                    LocalRevision = recordset.get_fieldsInt(3) == revision ? revision : 0;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// 把检出到本地的文件记录存入
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="revision"></param>
    /// <param name="userId"></param>
    /// <param name="localPath"></param>
    /// <param name="crc"></param>
    /// <param name="checkOut_kk"></param>
    /// <returns></returns>
    internal bool Add(
        int docId, int revision, int userId,
        string localPath,
        string crc, string checkOut_kk)
    {
        Boolean vIsBegin = false;
        try
        {
            ClearErr();

            // The delete and the insert share one transaction, so the old record is not removed
            // unless the new one can be committed.
            BeginTrans(ref vIsBegin);

            cESParams vParam = new cESParams();
            vParam.SetInt(0, "DOC_ID", docId, false, "=");
            // Deleting by DOC_ID and USER_ID first keeps to the table's composite primary key, so
            // Add works as an upsert.
            vParam.SetInt(1, "USER_ID", userId, false, "=");
            #region Delete
            // Delete
            if(m_oDba.DeleteTable("ES_DMDOC_LOCAL", vParam) == false)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }
            #endregion
            #region Insert
            // Insert
            cESParams vParamIn = new cESParams();
            vParamIn.SetInt(0, "DOC_ID", docId, false, "=");
            vParamIn.SetInt(1, "REVISION", revision, false, "=");
            vParamIn.SetInt(2, "USER_ID", userId, false, "=");
            vParamIn.SetText(3, "LOCAL_PATH", localPath, false, false, "=");
            // DOWNLOAD_TIME is stamped with the current local time, while FILENAME and VERSION are
            // not written by this insert.
            vParamIn.SetDate(4, "DOWNLOAD_TIME", DateTime.Now, false, "=");
            vParamIn.SetText(5, "CRC", crc, false, false, "=");
            vParamIn.SetText(6, "CHECKOUT_KK", checkOut_kk, false, false, "=");
            m_oDba.InsertTable("ES_DMDOC_LOCAL", vParamIn);
            #endregion
            // The InsertTable result is not used directly; failure is detected through the error
            // number that m_oDba leaves behind.
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, m_oDba.errNumber);
                return false;
            }

            if (CommitTrans(ref vIsBegin) == false)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            RollbackTrans(ref vIsBegin);
            return false;
        }
        finally
        {
            // EndTrans runs on every exit path, including the early returns after a failed delete
            // or insert.
            EndTrans(vIsBegin);
        }
    }

}
