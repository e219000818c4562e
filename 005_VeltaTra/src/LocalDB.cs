/*
 * Keeps a local SQLite copy of report definition tables read from a server database, plus a fixed
 * set of working tables, and can write the local database out to a file. Connect sets up the
 * server accessor m_oDba and the local accessor m_oLocalDba. OpenLocalDB then clears both
 * definition caches, creates the server-derived tables empty through CreateTablesFromDB_, and
 * creates the fixed tables through CreateLocalTable_. For each report, TmpDef2Local_ and its Word
 * variant compare version numbers, queue many filtered selects in one server batch, and then
 * replace that report's local rows table by table, in queue order, inside a local transaction. The
 * BOTable definitions are cached in two dictionaries that several methods fill lazily when empty,
 * and _CopyDB_ replays schema and rows from sqlite_master, which CloseLocalDB uses to save the
 * file.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;

using ESBasic;

using CLDBCommon;
using DorveLor;

/// <summary>
/// Holds two caches of table definitions and two database accessors. Every method that reads or
/// writes local rows assumes Connect has already run, because m_oLocalDba stays null until then.
/// </summary>
public class LocalDB : ESBaseObj
{
    /// <summary>
    /// Fixed working tables built in code by _LocalDBDef. They are keyed by the name exactly as
    /// given to SetTableName, so "xlRnCn" keeps its mixed case while the other keys are lower case.
    /// </summary>
    private Dictionary<string, BOTable> m_hLocalTables = new Dictionary<string, BOTable>();
    /// <summary>
    /// Definitions derived from server or local recordset column lists. They are always keyed by
    /// the lower-cased table name, and they are reused and rebound to an accessor each time rows
    /// are written.
    /// </summary>
    private Dictionary<string, BOTable> m_hDBTables = new Dictionary<string, BOTable>();
    /// <summary>
    /// Accessor for the local file database, set by Connect. Dba and CloseLocalDB test it for null
    /// to detect that no connection has been made yet.
    /// </summary>
    private CLDBCommon.IDBAccessor m_oLocalDba;
    /// <summary>
    /// Server accessor. It runs single queries and the batched selects whose results are read back
    /// by position with get_rsListItem.
    /// </summary>
    private CLDBCommon.IDBAccessor m_oDba;
    /// <summary>
    /// Connection state kept from Connect. transTable_writeLocal1 reads its isWeb flag, and
    /// CloseLocalDB uses it to build the dump file name.
    /// </summary>
    private CESTypeConnState m_oSt;
    /// <summary>
    /// Key passed to DBHelper.CreateDba2Local. It stays empty until Connect runs, and _LocalDBDef
    /// checks it before calling ConnectLocal on case_pic and case_link.
    /// </summary>
    private string m_conn = "";
    private bool m_mark;

    
    #region ES 属性

    public override DBMSTypes DBMSType2
    {
        get;
        set;
    }

    internal bool mark
    {
        set
        {
            m_mark = value;
        }
    }

    /// <summary>
    /// Returns the local key chosen in Connect, or an empty string before any connection.
    /// </summary>
    internal string localConn
    {
        get
        {
            return m_conn;
        }
    }

    /// <summary>
    /// Throws ESProgException until Connect has created the local accessor, so callers get a clear
    /// error instead of a null accessor.
    /// </summary>
    public CLDBCommon.IDBAccessor Dba
    {
        get
        {
            if (m_oLocalDba == null)
            {
                throw new ESProgException("The LocalDB has not been connected.");
            }


            return m_oLocalDba;
        }
    }

    #endregion 属性

    #region 内部代码（未做严格检测）

    /// <summary>
    /// Builds in memory the nine fixed working tables and adds each one to m_hLocalTables. It does
    /// not touch the database; CreateLocalTable_ creates the tables later. Dictionary.Add throws on
    /// a duplicate key, which is why every caller runs this only while m_hLocalTables is empty.
    /// </summary>
    private void _LocalDBDef()
    {
        BOTable oTable = null;

        #region    local.case_dd

        // Each block starts a fresh BOTable, so a definition is never shared between two
        // dictionary entries.
        oTable = new BOTable();

        oTable.SetTableName("case_dd", "", "", "", "");
        // AddField arguments are positional. The sixth argument is the slot that
        // _getTableDefFromRs fills with its fldNakedString flag. In this table it is true only for
        // kk and cboName and false for the integer columns that follow.
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0,
                        true, CESEnum_SysId.none, false, "", "", 0,
                        false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("cboName", ESDataTypes.ES_text, "", "", 0,
                        true, CESEnum_SysId.none, false, "", "", 0,
                        false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("colOnSheet", ESDataTypes.ES_int, "", "", 0, false,
                        CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("nameOnSheet", ESDataTypes.ES_text, "", "", 0,
                        false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("ddType", ESDataTypes.ES_int, "", "", 0, false,
                        CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("canEdit", ESDataTypes.ES_int, "", "", 0, false,
                        CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("baseType", ESDataTypes.ES_int, "", "", 0, false,
                        CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("waiting", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0,
                        false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("SpecialBaseType", ESDataTypes.ES_int, "", "", 0,
                        false, CESEnum_SysId.none, false, "", "", 0,
                        false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        // The key comes from oTable.TableName, so renaming a table in SetTableName also changes
        // the key that GetLocalTable and GetTableDef_ look up.
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_dd

        #region    case_dd_rf

        // Same kk and cboName text columns as case_dd, but with the sixth AddField argument false,
        // followed by integer columns.
        oTable = new BOTable();

        oTable.SetTableName("case_dd_rf", "", "", "", "");
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);

        oTable.AddField("cboName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);

        oTable.AddField("rtfId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        oTable.AddField("rttId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        oTable.AddField("rn", ESDataTypes.ES_int, "", "", 0, false,
            CESEnum_SysId.none,
            false, "", "", 0,
            false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        oTable.AddField("cn", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        oTable.AddField("locked", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_dd_rf

        #region    case_dd_v

        // Three text columns: kk, cboName and v.
        oTable = new BOTable();

        oTable.SetTableName("case_dd_v", "", "", "", "");
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);

        oTable.AddField("cboName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);

        oTable.AddField("v", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                                    "", 0, false,
                                    true, "", 0, "", "",
                                    false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_dd_v

        #region     case_pic

        // From this table on, the definition is bound early with ConnectLocal when a local key is
        // known. CreateLocalTable_ still rebinds every table with Connect(m_oLocalDba) before
        // creating it.
        oTable = new BOTable();

        if (!string.IsNullOrEmpty(m_conn))
        {
            oTable.ConnectLocal(m_conn);
        }

        oTable.SetTableName("case_pic", "", "", "", "");
        // kk is the first column of every fixed table except rt_fillprop, which starts with RtId
        // instead.
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("no", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//已上传文件的唯一标识

        oTable.AddField("state", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);   //如果是图片用作数据源：1：已上传；2：已缩到本地。如果是图片用作模板：1：已上传

        oTable.AddField("name", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//文件名
        oTable.AddField("type", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//文件名后缀，jpg，png
        oTable.AddField("path", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//原始文件所在文件夹

        // rtfId, sh, r and c locate the item. case_format and case_formcontrol repeat the rtfId
        // column.
        oTable.AddField("rtfId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("sh", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//所在工作簿
        oTable.AddField("r", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//所影响的Cell
        oTable.AddField("c", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        // upd through WinUserPwd are repeated with the same names and types in case_link, so a
        // change to one list usually needs the same change to the other.
        oTable.AddField("upd", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("SaveInto", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("NFSFolderId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("NFSFolder", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("RelaFolder", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("PhyFileName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FolderPath", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("Ip", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("Port", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FromNo", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("WinUser", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("WinUserPwd", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        // The thumbnail columns and W, H are found only in case_pic. case_link has Display,
        // FileName, Rn and Cn in their place.
        oTable.AddField("HaveThumbnail", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        oTable.AddField("ThumbnailName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("ThumbnailPath", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("W", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("H", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_pic

        #region     case_link

        // Shares its first twenty-one columns with case_pic, from kk to WinUserPwd.
        oTable = new BOTable();

        if (!string.IsNullOrEmpty(m_conn))
        {
            oTable.ConnectLocal(m_conn);
        }

        oTable.SetTableName("case_link", "", "", "", "");
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("no", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//已上传文件的唯一标识

        oTable.AddField("state", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);   //如果是图片用作数据源：1：已上传；2：已缩到本地。如果是图片用作模板：1：已上传

        oTable.AddField("name", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//文件名
        oTable.AddField("type", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//文件名后缀，doc,xls
        oTable.AddField("path", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//原始文件所在文件夹

        oTable.AddField("rtfId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("sh", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//所在工作簿
        oTable.AddField("r", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//所影响的Cell
        oTable.AddField("c", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("upd", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("SaveInto", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("NFSFolderId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("NFSFolder", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("RelaFolder", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("PhyFileName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FolderPath", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("Ip", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("Port", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        oTable.AddField("FromNo", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("WinUser", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("WinUserPwd", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        // Display, FileName, Rn and Cn are the columns specific to case_link.
        oTable.AddField("Display", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FileName", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("Rn", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);//链接的显示范围
        oTable.AddField("Cn", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_link

        #region    rt_fillprop

        // Per-report fill properties keyed by RtId text instead of kk, with several text columns
        // that hold field lists.
        oTable = new BOTable();

        oTable.SetTableName("rt_fillprop", "", "", "", "");
        oTable.AddField("RtId", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FldsHasAuth", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FldsHasAutoIdBefSave", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none,
                        false,
                        "", "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("indexSpec", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FldIdsHasAutoIdBeforeSave", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false,
                        "", "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("FldsHasBarcodeBefSave", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none,
                        false,
                        "", "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("TId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("FldsBase64", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);

        #endregion rt_fillprop
        
        #region     case_format

        // One text data column per kk, rtfId, sheet, row and column position.
        oTable = new BOTable();

        oTable.SetTableName("case_format", "", "", "", "");

        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("rtfId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("sh", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("r", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("c", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("data", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion(case_format)

        #region    xlRnCn
        // Unlike the other fixed tables, kk, tabId, rn0 and cn0 here pass true as the sixth
        // AddField argument, while rn, cn and delMark pass false.
        oTable = new BOTable();

        oTable.SetTableName("xlRnCn", "", "", "", "");
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, true, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("tabId", ESDataTypes.ES_int, "", "", 0, true, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("rn0", ESDataTypes.ES_int, "", "", 0, true, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("cn0", ESDataTypes.ES_int, "", "", 0, true, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("rn", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("cn", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("delMark", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion xlRnCn

        #region    case_formcontrol
        // Ties kk and stdId to the ct, maxOfRow, splitChar and rtfId columns plus a text data
        // column.
        oTable = new BOTable();

        oTable.SetTableName("case_formcontrol", "", "", "", "");
        oTable.AddField("kk", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("stdId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("ct", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("maxOfRow", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        oTable.AddField("splitChar", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("rtfId", ESDataTypes.ES_int, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);

        oTable.AddField("data", ESDataTypes.ES_text, "", "", 0, false, CESEnum_SysId.none, false, "",
                        "", 0, false,
                        true, "", 0, "", "",
                        false, false, true, true, "", false, false, false);
        
        m_hLocalTables.Add(oTable.TableName, oTable);
        #endregion case_formcontrol
    }

    /// <summary>
    /// Creates every fixed table in the local file. It builds the definitions first if needed and
    /// binds each one to m_oLocalDba. The first table that fails to create stops the loop with its
    /// ErrDescription, and tables created before it stay in place.
    /// </summary>
    internal void CreateLocalTable_()
    {
        if (m_hLocalTables.Count == 0)
        {
            _LocalDBDef();
        }

        foreach (BOTable oTable in m_hLocalTables.Values)
        {
            oTable.Connect(m_oLocalDba);
            // Create is called with false and -1 for every table. Any error is turned into an
            // exception rather than returned.
            if (!oTable.Create(false, -1))
            {
                throw new ESProgException(oTable.ErrDescription);
            }
        }
    }

    /// <summary>
    /// Looks up a fixed working table only. Dictionary lookup is case-sensitive, so "xlRnCn" is
    /// found but "xlrncn" returns null, as does any unknown name.
    /// </summary>
    public BOTable GetLocalTable(string tableName)
    {
        if (m_hLocalTables.Count == 0)
        {
            _LocalDBDef();
        }

        if (!m_hLocalTables.ContainsKey(tableName))
        {
            return null;
        }



        return m_hLocalTables[tableName];
    }

    /// <summary>
    /// Creates the server accessor from st and the local accessor from localDbKey, falling back to
    /// st.db when the key is empty. For example, with st.db "main" and no key, the local key and
    /// m_conn both become "main".
    /// </summary>
    internal void Connect(CESTypeConnState st,string localDbKey="")
    {
        m_oDba = DBHelper.CreateDba(st);

        // st is stored for later use by transTable_writeLocal1 and CloseLocalDB.
        m_oSt = st;
        string dbKey = localDbKey;
        if (string.IsNullOrEmpty(dbKey))
        {
            dbKey = st.db;
        }


        m_oLocalDba = DBHelper.CreateDba2Local(dbKey);
        m_conn = dbKey;
    }

    /// <summary>
    /// 1.清空所有Local本地表；
    /// 2.读取数据库的相关表，并在本地建立（如果有重新建立一遍）
    /// </summary>
    internal void OpenLocalDB(CESTypeConnState st, string localDbKey="")
    {
        // The order matters. The caches are emptied first so no definition bound to an old
        // accessor survives. Connect must run before anything touches either accessor.
        // CreateTablesFromDB_(true) then skips the local lookup and defines every server table
        // from scratch, and the fixed tables come last. Any failure is reported through ThrowError
        // with a prefixed message.
        try
        {
            #region
            m_hLocalTables.Clear();
            m_hDBTables.Clear();


            Connect(st,localDbKey);
            CreateTablesFromDB_(true);
            CreateLocalTable_();


            #endregion
        }
        catch (Exception ee)
        {
            ThrowError("Error in LocalDB.OpenLocalDB: " + ee.Message);
        }
    }

    /// <summary>
    /// 某个报表是否存在ESTmp文件
    /// </summary>
    internal bool DBExistsESTmp(string rtId)
    {
        // Builds a throwaway one-column ES_Tmp definition, so this works even when the caches are
        // empty. It returns true when at least one local row has the given RtId.
        BOTable tab = new BOTable();
        tab.Connect(m_oLocalDba);

        tab.SetTableName("ES_Tmp", "", "", "", "");
        tab.AddField("RtId", ESDataTypes.ES_text);

        tab.SetFilter("RtId", rtId);

        tab.GetOne();

        if (tab.RecordNum >= 1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the dump path from the application base directory, server and database. For example,
    /// server "s1" and db "main" give BaseDirectory + "_s1_main.eld".
    /// </summary>
    private static string _LocalDBFileName(CESTypeConnState st)
    {
        return AppDomain.CurrentDomain.BaseDirectory + "_" + st.server + "_" + st.db + ".eld";
    }

    /// <summary>
    /// Removes from arrTables every name that already exists as a table in the local SQLite file
    /// and caches a definition for it. When it returns, the list holds only the names that still
    /// have to be fetched from the server. The loop runs backwards so that RemoveAt never shifts an
    /// entry not yet visited.
    /// </summary>
    private void LoadTableDefFromLocalDB(List<string> arrTables)
    {
        string cmd = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name = ?";
        string sql = "";
        string tableName = "";
        bool tableExists = false;

        for (int i = arrTables.Count - 1; i >= 0; i--)
        {
            tableExists = false;
            tableName = arrTables[i];
            cESParams paras = new cESParams();
            DBHelper.SetCol(ref paras, "name", tableName, ESDataTypes.ES_text, false);
            // Counts matching sqlite_master rows for the table name bound to the ? placeholder. A
            // count above zero means the table exists locally.
            var rs = m_oLocalDba.ExecQuery(cmd, paras);
            using (rs)
            {
                if (!rs.eof)
                {
                    if (rs.get_fieldsInt(0) > 0)
                    {
                        tableExists = true;
                    }
                }
            }

            if (tableExists)
            {
                arrTables.RemoveAt(i);

                // The filter 1=2 returns no rows, only the column metadata that _getTableDefFromRs
                // needs.
                sql = string.Format("select * from {0} where 1=2 ", tableName);
                rs = m_oLocalDba.ExecQuery(sql);
                using (rs)
                {
                    tableName = tableName.ToLower();
                    // A definition already cached is kept and just rebound and cleared, so the
                    // dictionary never gets a duplicate key.
                    if (m_hDBTables.ContainsKey(tableName))
                    {
                        BOTable table = m_hDBTables[tableName];
                        table.JoinTrans(m_oLocalDba);
                        table.ClearValuesAndFilter();
                        continue;
                    }

                    BOTable oTable = _getTableDefFromRs(tableName, rs);
                    oTable.JoinTrans(m_oLocalDba);
                    m_hDBTables.Add(tableName, oTable);
                }
            }
        }
    }
    /// <summary>
    /// Makes sure a cached definition and a local table exist for every name in the fixed list.
    /// Outside OpenLocalDB it first reuses definitions from the local file and returns early when
    /// all are present. Otherwise it asks the server for zero-row selects of the missing tables in
    /// one batch, creates them locally, and adds the unique indexes. Errors are raised through
    /// ThrowError with code 33602.
    /// </summary>
    internal void CreateTablesFromDB_(bool onOpenLocalDB = false)
    {

        //转换前判断给定表名是否存在
        try
        {
            // These names must match server tables or views. Adding a name here makes it part of
            // every local schema build.
            string tableNameList = "ES_Tmp,ES_TmpWord,ES_TmpProp,ES_TmpSheet,ES_TmpPic,ES_SheetProp,ES_SignFld,ES_Rtts,ES_WftFld,ES_WorkFlow," +
                                   "ES_WfTask,ES_WfLink,ES_WftAuth,ES_WftAuthScope,ES_WftDataTrans,ES_WftDeadLine,ES_WftJointCond,ES_WftRoles,ES_WftRules,ES_WftNotices," +
                                   "ES_FillStd,ES_v_RtfLink,ES_v_DataTable,ES_v_RTFSTD,ES_v_RTFIDBIND,ES_v_Rtfs,ES_v_WftRules,ES_v_Rtts,ES_v_WftFld,ES_v_RuleQry,ES_v_AllUpdRules," +
                                   "ES_v_RuleInsDeta,ES_Rules,ES_v_Rtf_PropBind,ES_StdFormControl,ES_v_RuleProcedure,ES_v_RuleProcedureParam,ES_v_AttchFld,ES_v_WftDataTrans,ES_v_WftJointCond," +
                                   "ES_v_WfStarterAssign,ES_v_WfLink";
            List<string> tableNameArry = tableNameList.Split(',').ToList();
            if (!onOpenLocalDB)
            {
                // Shrinks tableNameArry in place. Only names that are not yet local go on to the
                // server batch below.
                LoadTableDefFromLocalDB(tableNameArry);
                if (tableNameArry.Count == 0)
                {
                    return;
                }
            }

            List<string> tableNameListFiltered = new List<string>();
            // Every query queued between BeginQueryBatch and ExecQueryBatch runs together. Results
            // come back in queue order, which is why _TransTableDef appends each name as it queues
            // its query.
            m_oDba.BeginQueryBatch();
            for (int i = 0; i < tableNameArry.Count; i++)
            {
                _TransTableDef(tableNameListFiltered, tableNameArry[i]);
            }

            m_oDba.ExecQueryBatch();


            IESRecordset rs = null;
            for (int i = 0; i < tableNameListFiltered.Count; i++)
            {
                // Result i belongs to tableNameListFiltered[i] only because both were filled in
                // the same order.
                rs = m_oDba.get_rsListItem(i);
                // The recordsets are empty, so this creates the table and caches its definition
                // without inserting rows. With no where parameters, and with the table not yet
                // cached, nothing is deleted either.
                transTable_writeLocal1(tableNameListFiltered[i], rs);
            }
            m_oDba.ClearRsList();


            // Runs after the tables exist because each index names one of them.
            createIndex_();
        }
        catch (Exception ee)
        {
            ThrowError(33602, ee.Message);
        }
    }

    /// <summary>
    /// Adds unique indexes on the key columns of five definition tables. IF NOT EXISTS makes
    /// repeated calls harmless, but SQLite refuses to build a unique index over rows that already
    /// have duplicate keys.
    /// </summary>
    private void createIndex_()
    {
        #region

        CLDBCommon.cESParams paras = new CLDBCommon.cESParams();
        string sql = "";

        //ES_tmp
        sql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Tmp on ES_Tmp(RtId)";
        m_oLocalDba.ExecSql(ref sql, paras);

        //DtId,HParentId,Name,code,transCode
        sql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_DataTable on ES_v_DataTable(DtId)";
        m_oLocalDba.ExecSql(ref sql, paras);

        //RttId
        sql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Rtts on ES_Rtts(rttId)";
        m_oLocalDba.ExecSql(ref sql, paras);

        //RtfId
        sql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Rtfs on ES_v_Rtfs(rtfId)";
        m_oLocalDba.ExecSql(ref sql, paras);

        //StdId
        sql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_fillstd on ES_fillStd(StdId)";
        m_oLocalDba.ExecSql(ref sql, paras);
        #endregion
    }
    #region ReadDBToLocalDB 由数据库读数据到LocalDB
    /// <summary>
    /// Queues a zero-row select for tableName and records the name in the same step, keeping names
    /// and batch results aligned by index.
    /// </summary>
    private void _TransTableDef(List<string> tableNameList, string tableName)
    {
        tableNameList.Add(tableName);
        string sql = "";
        cESParams paras = new cESParams();
        // ES_Tmp and ES_TmpWord also get ver aliased as TableVer. The local copy therefore has the
        // TableVer column that the version checks and _UpdateESTmpTableVer read and write.
        if (tableName.ToUpper() == "ES_TMP" || tableName.ToUpper() == "ES_TMPWORD")
        {
            sql = string.Format("select *,ver as TableVer from {0} where 1=2", tableName);
        }
        else
        {
            sql = string.Format("select * from {0} where 1=2", tableName);
        }
        m_oDba.ExecQuery(sql, paras);
    }
    /// <summary>
    /// Queues one filtered server select and records both the table name and its where clause at
    /// the same index. transTable_writeLocal1 later reuses the clause to delete the matching local
    /// rows before inserting.
    /// </summary>
    private void transTable(List<string> tableNameList, List<string> whereClauseList, string tableName, cESParams rtIdWheres, string whereClause = "")
    {
        string sql = "";
        tableNameList.Add(tableName);
        whereClauseList.Add(whereClause);


        string selectList = "*";
        if (tableName.ToUpper() == "ES_TMP" || tableName.ToUpper() == "ES_TMPWORD")
        {
            selectList = "*,ver as TableVer";
        }

        // With no clause, the parameters are handed to SelectTable as they are.
        if (whereClause == "")
        {
            m_oDba.SelectTable(tableName, selectList, rtIdWheres);
        }
        else
        {
            // The table is aliased a so clauses can refer to it. For example, ES_FillStd becomes
            // "select * from ES_FillStd a where exists (select 1 from ES_v_RTFSTD b where b.RtId=?
            // and b.StdId=a.StdId )", with RtId bound to the ?.
            sql = string.Format("select {0} from {1} a where {2}", selectList, tableName, whereClause);
            m_oDba.ExecQuery(sql, rtIdWheres);
        }
    }

    /// <summary>
    /// Copies every row of rs into tableName through targetDba in a single Add2DB call, using a
    /// definition built from the recordset's columns. The definition is cached under the
    /// lower-cased name only if none exists yet. Afterwards it is rebound to m_oLocalDba, so the
    /// cached object never stays pointed at a dump target.
    /// </summary>
    private void transTable_writeLocal0(string tableName, IESRecordset rs, CLDBCommon.IDBAccessor targetDba)
    {
        BOTable table = null;
        if (table == null)
        {
            table = _getTableDefFromRs(tableName, rs);
        }

        table.JoinTrans(targetDba);

        if (!m_hDBTables.ContainsKey(tableName.ToLower()))
        {
            m_hDBTables.Add(tableName.ToLower(), table);
        }

        table.ClearValues();

        int rn = -1;
        string arrFields = "";
        // Row indexes start at 0. Each column value is stored by name and row, while arrFields
        // collects the column names passed to Add2DB.
        while (!rs.eof)
        {
            rn++;
            for (int i = 0; i < rs.fieldCount; i++)
            {
                table.SetFldValue(rs.get_fieldName(i), rs.get_fields(i), rn);
                Pubfunc.f_appItemToList(rs.get_fieldName(i), ref arrFields);
            }
            rs.MoveNext();
        }


        // A failed insert raises ESProgException, which _CopyDB_ catches to roll back the target
        // transaction.
        if (!table.Add2DB(-1, arrFields, true, -1, false))
        {
            throw new ESProgException(table.ErrDescription);
        }

        table.JoinTrans(m_oLocalDba);

    }

    /// <summary>
    /// Builds a BOTable definition whose columns and types match the recordset's fields. No row
    /// data is read, so a zero-row result is enough.
    /// </summary>
    internal BOTable _getTableDefFromRs(string tableName, IESRecordset rs)
    {
        BOTable table = new BOTable();

        string fldName = "";
        bool fldNakedString = false;
        string nakedStringFldList = "";
        table.SetTableName(tableName, "", "", "", "");

        for (int i = 0; i < rs.fieldCount; i++)
        {
            fldName = rs.get_fieldName(i);
            fldNakedString = Pubfunc.f_itemExists(fldName.ToLower(), nakedStringFldList);
            table.AddField(fldName, rs.get_fieldType(i), "", "", 0, fldNakedString, CESEnum_SysId.none, false, "", "",
                0,
                false,
                true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }

        return table;
    }

    /// <summary>
    /// Writes one batch result into the local database. It takes the cached definition or creates
    /// the local table, deletes the local rows the same filter selects, and then inserts the
    /// fetched rows. A table that is not cached is created here and gets no delete step unless
    /// isWeb is set and where parameters were passed.
    /// </summary>
    private void transTable_writeLocal1(string tableName, IESRecordset rs, cESParams wheres = null,
                                    string whereClause = "")
    {
        CLDBCommon.IDBAccessor tarDba = m_oLocalDba;

        bool islocalTable = false;
        string tableName2 = tableName.ToLower();
        // The && binds tighter than ||, so the delete step runs when the table is already cached,
        // or when the state is web and where parameters were passed.
        if (m_hDBTables.ContainsKey(tableName2) || m_oSt.isWeb && wheres != null)
        {
            islocalTable = true;
        }
        BOTable table;
        if (m_hDBTables.ContainsKey(tableName2))
        {
            table = m_hDBTables[tableName2];
            table.JoinTrans(tarDba);
            table.ClearValuesAndFilter();
        }
        else
        {
            table = _getTableDefFromRs(tableName, rs);

            table.JoinTrans(tarDba);

            if (!table.Create(false, -1))
            {
                throw new ESProgException(table.ErrDescription);
            }

            // tableName2 is already lower case, so the key matches the lookups used everywhere
            // else.
            m_hDBTables.Add(tableName2.ToLower(), table);
        }





        //删除
        if (islocalTable)
        {
            if (string.IsNullOrEmpty(whereClause))
            {
                // With no clause, the rows are deleted by the same parameters that filtered the
                // server select.
                tarDba.DeleteTable(tableName, wheres);
            }
            else
            {
                // DELETE has no alias a, so "=a." is rewritten to the table name. For example,
                // "b.StdId=a.StdId" on ES_FillStd becomes "b.StdId=ES_FillStd.StdId". Only that
                // exact "=a." form is rewritten.
                whereClause = whereClause.Replace("=a.", "=" + tableName + ".");
                string sql = string.Format("delete from {0} where {1}", tableName, whereClause);
                tarDba.ExecSql(ref sql, wheres);
            }
        }
        //送入Local
        if (!rs.eof)
        {
            // Empty results skip the insert, leaving the table with its matching rows deleted.
            RsToLocalDB(rs, tableName, tarDba);
        }



    }

    /// <summary>
    /// 也供LocalDB类使用
    /// </summary>
    public static void RsToLocalDB(IESRecordset rs, string tableName, IDBAccessor localDba)
    {
        int fldCount = rs.fieldCount;
        int i;
        CLDBCommon.cESParams paras = new CLDBCommon.cESParams();
        object val;
        ESDataTypes fldType;
        string fldName = "";
        while (!rs.eof)
        {
            for (i = 0; i < fldCount; i++)
            {
                fldType = rs.get_fieldType(i);
                fldName = rs.get_fieldName(i);

                // The null check comes first, so a null column is never read through a typed
                // getter.
                if (rs.get_fieldIsNull(i))
                {
                    DBHelper.SetColNull(paras, fldName, fldType, i);
                    continue;
                }

                if (fldType == ESDataTypes.ES_int)
                {
                    paras.SetInt(i, fldName, rs.get_fieldsInt(i));
                    continue;
                }

                if (fldType == ESDataTypes.ES_decimal)
                {
                    paras.SetDouble(i, fldName, rs.get_fieldsDouble(i));
                    continue;
                }

                if (fldType == ESDataTypes.ES_text)
                {
                    paras.SetText(i, fldName, rs.get_fieldsText(i));
                    continue;
                }

                if (fldType == ESDataTypes.ES_datetime)
                {
                    paras.SetDate(i, fldName, rs.get_fieldsDate(i));
                    continue;
                }

                // Any type other than int, decimal, text and datetime falls through to a generic
                // object read.
                val = rs.get_fields(i);


                //判空以后送空值
                DBHelper.SetColObject(ref paras, fldName, val, fldType, val == null, null, false, i);
                continue;
            }

            rs.MoveNext();
        }

        localDba.InsertTable(tableName, paras);
    }
    #endregion


    /// <summary>
    /// Discards _CopyDB_'s result. Failures are visible only through the error recorded by SetErr.
    /// </summary>
    public void CopyLocalDB(IDBAccessor sourceDba, IDBAccessor targetDba)
    {
        _CopyDB_(sourceDba, targetDba);
    }
    /// <summary>
    /// Recreates every table and view in sqlite_master on targetDba and copies each table's rows,
    /// all in one target transaction. Indexes are not read from sqlite_master, so none are copied.
    /// It returns false when the source has no tables or views. On any exception it rolls back,
    /// records error 33603 and returns false.
    /// </summary>
    private bool _CopyDB_(IDBAccessor sourceDba, IDBAccessor targetDba)
    {
        IESRecordset rsType = null, rsSource = null;
        string sql = "";
        CLDBCommon.cESParams paras;
        try
        {
            sql = "";
            sql = "select type,name,sql from sqlite_master";
            sql += " where (type='table' or type='view')";
            paras = new cESParams();
            rsType = sourceDba.ExecQuery(sql, paras);
            if (rsType.eof) { return false; }
            string tableName = "";
            string tableType = "";
            string tableSql = "";
            string qrySql = "";

            targetDba.BeginTrans();
            while (!rsType.eof)
            {
                tableName = rsType.get_fieldsText("name");
                tableType = rsType.get_fieldsText("type");
                tableSql = rsType.get_fieldsText("sql");
                qrySql = "select * from " + tableName;
                // An ES_Tmp table lacking TableVer gets the column added by removing the final
                // character of its CREATE statement and appending a new column. For example,
                // "CREATE TABLE ES_Tmp(RtId text)" becomes "CREATE TABLE ES_Tmp(RtId
                // text,[TableVer] numeric null)". The query also aliases ver as TableVer so the
                // new column is filled.
                if (tableName.ToLower() == "es_tmp" && tableSql.ToLower().IndexOf("tablever") <= 0)
                {
                    tableSql = tableSql.Substring(0, tableSql.Length - 1);
                    tableSql += ",[TableVer] numeric null)";
                    qrySql = qrySql.Replace("*", "*,ver as TableVer");
                    
                }
                // Only CREATE TABLE statements get IF NOT EXISTS, so copying into a target that
                // already has a table does not fail on the create.
                if (tableSql.StartsWith("CREATE TABLE ")){
                    tableSql = tableSql.Replace("CREATE TABLE ", "CREATE TABLE If not exists ");
                }

                targetDba.ExecSql(ref tableSql, paras);
                // Views get only their CREATE statement; row data is copied for tables alone.
                if (tableType.ToLower() == "table")
                {

                    string sql2 = qrySql;
                    // This branch is taken when ES_Tmp already had TableVer. It keeps one row per
                    // rtid, the one the grouped subquery picks by rowid.
                    if (tableName.ToLower() == "es_tmp" && qrySql.IndexOf("ver as TableVer") < 0)
                    {
                        sql2 = "select distinct a.* from es_tmp a, (select max(tablever),rtid,_rowId_ from es_tmp b group by rtid) b where a._rowId_ = b._rowId_";
                    }
                    else if (Pubfunc.f_itemExists(tableName.ToLower(), "es_tmp,es_v_datatable,es_rtts,es_v_rtfs,es_fillstd",","))
                    {
                        // These five tables carry the unique indexes from createIndex_, so
                        // duplicate rows are removed before inserting.
                        sql2 = qrySql.Replace(" * ", " distinct * ");
                    }
                    rsSource = sourceDba.ExecQuery(sql2, paras);//有独特性字段时，需要distinct，不能重复。
                    transTable_writeLocal0(tableName, rsSource, targetDba);
                    if (rsSource != null) { rsSource.Dispose(); }

                }

                rsType.MoveNext();
            }

            // The method's result is the commit result.
            return targetDba.CommitTrans();
        }
        catch (Exception ee)
        {
            if (targetDba.inTrans)
            { targetDba.RollbackTrans(); }
            SetErr(33603, ee.Message);
            return false;
        }
        finally
        {
            if (rsType != null) { rsType.Dispose(); }
            if (rsSource != null) { rsSource.Dispose(); }
        }

    }

    /// <summary>
    /// Writes a full copy of the local database, or of sourceDba when given, into a new file at
    /// dbFile. Any existing file is deleted first so the copy starts empty. The target connection
    /// is closed afterwards whether or not the copy succeeded.
    /// </summary>
    public void CopyDBToFile(string dbFile, IDBAccessor sourceDba = null)
    {
        if (File.Exists(dbFile))
        {
            File.Delete(dbFile);
        }

        IDBAccessor sourceDba1 = sourceDba == null ? m_oLocalDba : sourceDba;

        // Opens the file under the local key "dump".
        IDBAccessor targetDba = DBHelper.CreateDba2Local("dump", dbFile);

        _CopyDB_(sourceDba1, targetDba);
        targetDba.CloseConn();
        targetDba = null;
    }

    /// <returns>返回的changed表示自从上次获取数据以来，报表的数据是否有变化，
    /// 作用不大。</returns>
    internal bool TmpDef2Local_(string rtId, ref bool changed)
    {

        // Brings a report's definition rows up to date in the local database. It returns early
        // when CheckTmpChange_ finds no change, and that check can also throw when the report is
        // checked out.
        changed = false;
        if (m_hDBTables.Count == 0)
        {
            CreateTablesFromDB_();
        }

        bool tableChanged = false;
        int verOnServer = 0;
        changed = CheckTmpChange_(rtId, ref tableChanged, ref verOnServer);
        if (!changed)
        {
            return true;
        }




        // When a caller's transaction is already open, this method neither commits nor rolls back,
        // leaving that decision to the caller.
        bool alreadyBeginTrans = m_oLocalDba.inTrans;

        try
        {
            if (!alreadyBeginTrans)
            {
                m_oLocalDba.BeginTrans();
            }

            List<string> tableNameList = new List<string>();
            List<string> whereClauseList = new List<string>();
            cESParams rtIdWheres = new cESParams();
            DBHelper.SetCol(ref rtIdWheres, "RtId", rtId, ESDataTypes.ES_text, false);
            m_oDba.BeginQueryBatch();
            // Each transTable call only queues a query. Nothing reaches the server until
            // ExecQueryBatch, and the queue order is also the order in which local rows are
            // deleted and rewritten.
            transTable(tableNameList, whereClauseList, "ES_Tmp", rtIdWheres);

            transTable(tableNameList, whereClauseList, "ES_SheetProp", rtIdWheres);



            // Definition tables such as ES_TmpProp and ES_TmpSheet are queued only when the local
            // TableVer differs from the server Ver.
            _TmpTableDef2Local(tableNameList, whereClauseList, rtId, verOnServer, tableChanged);
            _TmpWftFld_2_local_(tableNameList, whereClauseList, rtIdWheres);
            _TmpRuleDef2Local(tableNameList, whereClauseList, rtIdWheres);


            m_oDba.ExecQueryBatch();
            IESRecordset rs = null;
            for (int i = 0; i < tableNameList.Count; i++)
            {
                rs = m_oDba.get_rsListItem(i);
                // The same RtId parameter object drives both the server filter and the local
                // delete for each table.
                transTable_writeLocal1(tableNameList[i], rs, rtIdWheres, whereClauseList[i]);
            }
            m_oDba.ClearRsList();

            // Records verServer as the local TableVer for this report. The next version check then
            // sees no table change.
            _UpdateESTmpTableVer(verOnServer, rtId);

            if (!alreadyBeginTrans && m_oLocalDba.inTrans)
            {
                m_oLocalDba.CommitTrans();
            }

            return true;
        }
        catch (Exception ee)
        {
            // The finally block below still runs after this wrap, so the rollback happens before
            // the caller sees the exception.
            throw new ESCustomedException("Error in LocalDB.TmpDef2Local_: " + ee.Message);
        }
        finally
        {
            // After a successful commit, inTrans is false, so this only rolls back work from this
            // method that failed partway.
            if (!alreadyBeginTrans && m_oLocalDba.inTrans)
            {
                m_oLocalDba.RollbackTrans();
            }
        }
    }

    

    /*for word report*/
    internal bool TmpDef2Local_Word(string rtId, ref bool changed)
    {

        changed = false;
        if (m_hDBTables.Count == 0)
        {
            CreateTablesFromDB_();
        }

        bool tableChanged = false;
        int verOnServer = 0;
        changed = CheckTmpChange_Word(rtId, ref tableChanged, ref verOnServer);
        if (!changed)
        {
            return true;
        }

        bool alreadyBeginTrans = m_oLocalDba.inTrans;

        try
        {
            if (!alreadyBeginTrans)
            {
                m_oLocalDba.BeginTrans();
            }

            List<string> tableNameList = new List<string>();
            List<string> whereClauseList = new List<string>();
            cESParams rtIdWheres = new cESParams();
            DBHelper.SetCol(ref rtIdWheres, "RtId", rtId, ESDataTypes.ES_text, false);
 

            m_oDba.BeginQueryBatch();
            transTable(tableNameList, whereClauseList, "ES_TmpWord", rtIdWheres);
            _TmpTableDef2Local(tableNameList, whereClauseList, rtId, verOnServer, tableChanged);


            m_oDba.ExecQueryBatch();
            IESRecordset rs = null;
            for (int i = 0; i < tableNameList.Count; i++)
            {
                rs = m_oDba.get_rsListItem(i);
                transTable_writeLocal1(tableNameList[i], rs, rtIdWheres, whereClauseList[i]);
            }
            m_oDba.ClearRsList();

            _UpdateESTmpTableVer_Word(verOnServer, rtId);

            if (!alreadyBeginTrans && m_oLocalDba.inTrans)
            {
                m_oLocalDba.CommitTrans();
            }

            return true;
        }
        catch (Exception ee)
        {
            throw new ESCustomedException("Error in LocalDB.TmpDef2Local_Word: " + ee.Message);
        }
        finally
        {
            if (!alreadyBeginTrans && m_oLocalDba.inTrans)
            {
                m_oLocalDba.RollbackTrans();
            }
        }
    }

    /// <summary>
    /// Decides whether a Word report must be refetched. The same cached ES_TmpWord definition reads
    /// the local Ver and TableVer, then is rebound to the server to read Ver. ClearValues keeps the
    /// RtId filter for the second read.
    /// </summary>
    internal bool CheckTmpChange_Word(string rtId, ref bool tableChanged, ref int verServer)
    {
        if (m_hDBTables.Count == 0 || !m_hDBTables.ContainsKey("ES_TmpWord".ToLower()))
        {
            CreateTablesFromDB_();
        }
        // -1 marks a report with no local row yet, so it always differs from a server version.
        int verLocal = -1, tableVerLocal = -1;

        BOTable tabEsTmp = m_hDBTables["ES_TmpWord".ToLower()];

        tabEsTmp.ClearValuesAndFilter();
        tabEsTmp.SetFilter("RtId", rtId);
        tabEsTmp.Connect(m_oLocalDba);
        if (!tabEsTmp.GetOne("Ver,TableVer"))
        {
            throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
        }
        if (tabEsTmp.RecordNum > 0)
        {
            verLocal = tabEsTmp.GetFldValue<int>("Ver");
            tableVerLocal = tabEsTmp.GetFldValue<int>("TableVer");
        }


        tabEsTmp.Connect(m_oDba);
        tabEsTmp.ClearValues();
        if (!tabEsTmp.GetOne("Ver,RtName"))
        {
            throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
        }
        if (tabEsTmp.RecordNum == 0)
        {
            // A report missing on the server is an error with code 33600 and the RtId.
            throw new ESCustomedException(33600, rtId);
        }




        verServer = tabEsTmp.GetFldValue<int>("Ver");
        if (verServer <= 0)
        {
            // A null or non-positive server Ver counts as 1. For example, a new report with local
            // Ver -1 and server Ver null gives 1 against -1, so it is reported as changed.
            verServer = 1;//在ES_tmp里默认的Ver=null；
        }


        // tableChanged compares TableVer and selects whether definition tables are refetched;
        // changed compares Ver and selects whether anything is fetched at all. For example, local
        // Ver 3 with TableVer 3 against server Ver 4 sets both to true.
        tableChanged = (tableVerLocal != verServer);
        bool changed = (verLocal != verServer) || ((verServer == 0) && (verLocal == 0));

        // Even when versions match, the report is treated as changed if none of its ES_Rtts
        // entries has a local sqlite_master object named "T" followed by its RttId.
        if (!changed)
        {
            BOTable tabEsRtts = m_hDBTables["ES_Rtts".ToLower()];
            tabEsRtts.ClearValuesAndFilter();
            tabEsRtts.SetFilter("RtId", rtId);
            tabEsRtts.Connect(m_oLocalDba);
            if (!tabEsRtts.GetList(false, "RttId"))
            {
                throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
            }
            if (tabEsRtts.RecordNum > 0)
            {
                int i;int rttId;
                IESRecordset rs = new IESRecordset();
                cESParams paras;
                bool rt=false;
                // The loop stops at the first RttId whose object exists. rt is therefore false
                // only when every listed RttId lacks one.
                for (i = 0; i < tabEsRtts.RecordNum; i++)
                {
                    paras = new cESParams();
                    rttId = tabEsRtts.GetFldValue<int>("RttId", i);
                    DBHelper.SetCol(ref paras, "Name", "T"+rttId, ESDataTypes.ES_text, false);
                    // define in table "sqlite_master"
                    rs = m_oLocalDba.ExecQuery("select * from sqlite_master where Name = ?", paras);
                    using (rs)
                    {
                        if (!rs.eof)
                        {
                            rt = true;
                            break;
                        }
                        else
                        {
                            rt = false;
                        }
                    }
                }
                if (!rt)
                {
                    return true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Stores verServer as the local TableVer of the Word report's row. Non-positive versions are
    /// ignored. When clearVer is set, Ver becomes -1 so the next check sees it differ from any
    /// server version, which is at least 1.
    /// </summary>
    private void _UpdateESTmpTableVer_Word(int verServer, string rtId,bool clearVer=false)
    {
        if (verServer <= 0)
        {
            return;
        }

        BOTable tab = m_hDBTables["ES_TmpWord".ToLower()];
        tab.JoinTrans(m_oLocalDba);
        string fldList = "TableVer";
        tab.ClearValues();
        tab.SetFldValue("RtId", rtId, rtId);
        tab.SetFldValue("TableVer", verServer);
        if (clearVer)
        {
            tab.SetFldValue("Ver", -1);
            Pubfunc.f_appItemToList("Ver", ref fldList);
        }

        // Only the columns in fldList are updated, matched on RtId.
        tab.Update2DB(-1, "RtId", fldList);
    }

    /// <summary>
    /// Same version logic as CheckTmpChange_Word, but against ES_Tmp. When ifCheckOut is true it
    /// also refuses a report that the server marks as checked out.
    /// </summary>
    internal bool CheckTmpChange_(string rtId, ref bool tableChanged, ref int verServer, bool ifCheckOut = true)
    {
        if (m_hDBTables.Count == 0 || !m_hDBTables.ContainsKey("ES_Tmp".ToLower()))
        {
            CreateTablesFromDB_();
        }
        int verLocal = -1, tableVerLocal = -1;

        BOTable tabEsTmp = m_hDBTables["ES_Tmp".ToLower()];

        tabEsTmp.ClearValuesAndFilter();
        tabEsTmp.SetFilter("RtId", rtId);
        tabEsTmp.Connect(m_oLocalDba);
        if (!tabEsTmp.GetOne("Ver,TableVer"))
        {
            throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
        }
        if (tabEsTmp.RecordNum > 0)
        {
            verLocal = tabEsTmp.GetFldValue<int>("Ver");
            tableVerLocal = tabEsTmp.GetFldValue<int>("TableVer");
        }

        tabEsTmp.Connect(m_oDba);
        tabEsTmp.ClearValues();
        if (!tabEsTmp.GetOne("Ver,IfCheckout,CheckoutByName,RtName"))
        {
            throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
        }
        if (tabEsTmp.RecordNum == 0)
        {
            throw new ESCustomedException(33600, rtId);
        }

        // An IfCheckout value of 1 raises error 52808 with the report name and the name of whoever
        // checked it out, before any version is compared.
        if (ifCheckOut && tabEsTmp.GetFldValue<int>("IfCheckout") == 1)
        {
            throw new ESCustomedException(52808, tabEsTmp.GetFldText("RtName", 0), tabEsTmp.GetFldText("CheckoutbyName", 0));
        }

        verServer = tabEsTmp.GetFldValue<int>("Ver");
        if (verServer <= 0)
        {
            verServer = 1;//在ES_tmp里默认的Ver=null；
        }


        // Example: local TableVer 2 with server Ver 2 gives tableChanged false, so only the
        // always-fetched tables are refreshed.
        tableChanged = (tableVerLocal != verServer);
        bool changed = (verLocal != verServer) || ((verServer == 0) && (verLocal == 0));

        if (!changed)
        {
            BOTable tabEsRtts = m_hDBTables["ES_Rtts".ToLower()];
            tabEsRtts.ClearValuesAndFilter();
            tabEsRtts.SetFilter("RtId", rtId);
            tabEsRtts.Connect(m_oLocalDba);
            if (!tabEsRtts.GetList(false, "RttId"))
            {
                throw new ESCustomedException(tabEsTmp.ErrInfo.ToString());
            }
            if (tabEsRtts.RecordNum > 0)
            {
                int i; int rttId;
                IESRecordset rs = new IESRecordset();
                cESParams paras;
                bool rt = false;
                for (i = 0; i < tabEsRtts.RecordNum; i++)
                {
                    paras = new cESParams();
                    rttId = tabEsRtts.GetFldValue<int>("RttId", i);
                    DBHelper.SetCol(ref paras, "Name", "T" + rttId, ESDataTypes.ES_text, false);
                    // define in table "sqlite_master"
                    rs = m_oLocalDba.ExecQuery("select * from sqlite_master where Name = ?", paras);
                    using (rs)
                    {
                        if (!rs.eof)
                        {
                            rt = true;
                            break;
                        }
                        else
                        {
                            rt = false;
                        }
                    }
                }
                if (!rt)
                {
                    return true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Refetches only the template definition tables for a report and records verServer as
    /// TableVer. The local transaction is opened here unconditionally, committed on success and
    /// rolled back when an error occurs.
    /// </summary>
    internal void TmpTableDef2Local(string rtId,int verServer, bool tableChanged)
    {

        // The transaction begins before the try, so a failure to begin is not followed by a
        // rollback attempt.
        m_oLocalDba.BeginTrans();
        try
        {

        List<string> tableNameList = new List<string>();
        List<string> whereClauseList = new List<string>();

        m_oDba.BeginQueryBatch();

        cESParams rtIdWheres = new cESParams();
        // ES_Tmp is refetched only when the table version changed. The RtId parameter is always
        // added for the local deletes, and _TmpTableDef2Local builds its own parameters for the rest.
        DBHelper.SetCol(ref rtIdWheres, "RtId", rtId, ESDataTypes.ES_text, false);
        // ES_Tmp rows are replaced only together with the other definition tables.
        if (tableChanged)
        {
            transTable(tableNameList, whereClauseList, "ES_Tmp", rtIdWheres);
        }

        _TmpTableDef2Local(tableNameList, whereClauseList, rtId, verServer, tableChanged);
        m_oDba.ExecQueryBatch();

        IESRecordset rs = null;
        for (int i = 0; i < tableNameList.Count; i++)
        {
            rs = m_oDba.get_rsListItem(i);
            // Results are written in the order they were queued, so each local delete sees the
            // rows already rewritten for earlier tables.
            transTable_writeLocal1(tableNameList[i], rs, rtIdWheres, whereClauseList[i]);
        }
        m_oDba.ClearRsList();

        // tableChanged is passed as clearVer. After definitions are refetched, local Ver becomes
        // -1, and the next CheckTmpChange_ reports a change that leads TmpDef2Local_ to fetch
        // everything.
        _UpdateESTmpTableVer(verServer, rtId, tableChanged);

        m_oLocalDba.CommitTrans();
        }
        finally
        {
            if (m_oLocalDba.inTrans)
            {
                m_oLocalDba.RollbackTrans();
            }
        }
    }

    /// <summary>
    /// Same as the Word variant, but on the ES_Tmp row. A verServer of 0 or less leaves the row
    /// untouched.
    /// </summary>
    private void _UpdateESTmpTableVer(int verServer, string rtId, bool clearVer = false)
    {
        if (verServer <= 0)
        {
            return;
        }

        BOTable tab = m_hDBTables["ES_Tmp".ToLower()];
        tab.JoinTrans(m_oLocalDba);
        string fldList = "TableVer";
        tab.ClearValues();
        tab.SetFldValue("RtId", rtId, rtId);
        tab.SetFldValue("TableVer", verServer);
        if (clearVer)
        {
            tab.SetFldValue("Ver", -1);
            Pubfunc.f_appItemToList("Ver", ref fldList);
        }

        tab.Update2DB(-1, "RtId", fldList);
    }

    /// <summary>
    /// Queues the selects for a report's template definition. It always returns true and builds its
    /// own RtId parameters. Definition tables are queued only when tableChanged is set, while fill
    /// standards, form controls, sign fields and links are queued every time.
    /// </summary>
    private bool _TmpTableDef2Local(List<string> tableNameList, List<string> whereClauseList,string rtId, int verServer = -1, bool tableChanged = true, int rttId = 0)
    {
        cESParams rtIdWheres = new cESParams();
        DBHelper.SetCol(ref rtIdWheres, "RtId", rtId, ESDataTypes.ES_text, false);
        string whereClause = "";
        if (tableChanged)
        {
            transTable(tableNameList, whereClauseList, "ES_TmpProp", rtIdWheres);


            transTable(tableNameList, whereClauseList, "ES_TmpSheet", rtIdWheres);


            // When rttId is given, RttId is appended after RtId. Its position matches the second ?
            // in the ES_v_DataTable clause below.
            if (rttId != 0)
            {
                DBHelper.SetCol(ref rtIdWheres, "RttId", rttId, ESDataTypes.ES_int, false);
            }

            transTable(tableNameList, whereClauseList, "ES_Rtts", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_Rtts", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_Rtfs", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_RTFSTD", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_RTFIDBIND", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_Rtf_PropBind", rtIdWheres);
            transTable(tableNameList, whereClauseList, "ES_v_AttchFld", rtIdWheres);

            if (rttId == 0)
            {
                // Example with rttId 0: "select * from ES_v_DataTable a where DtId in (select DtId
                // from ES_Rtts where RtId=?)", bound to the report's RtId.
                whereClause += "DtId in (select DtId from ES_Rtts where RtId=?)";
            }
            else
            {
                whereClause += "DtId in (select DtId from ES_Rtts where RtId=? and RttId=?)";
            }

            transTable(tableNameList, whereClauseList, "ES_v_DataTable", rtIdWheres, whereClause);

        }


        // Locally, the matching delete joins ES_v_RTFSTD. When tableChanged is set, that table's
        // rows are rewritten earlier in the same write loop, so the delete sees the new set.
        whereClause = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.StdId=a.StdId )";
        transTable(tableNameList, whereClauseList, "ES_FillStd", rtIdWheres, whereClause);
        
        whereClause = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.StdId=a.StdId )";
        transTable(tableNameList, whereClauseList, "ES_StdFormControl", rtIdWheres, whereClause);
        

        whereClause = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.RtfId =a.RtfId )";
        transTable(tableNameList, whereClauseList, "ES_SignFld", rtIdWheres, whereClause);



        whereClause = " exists (select 1 from ES_v_Rtfs b where b.RtId=? and b.RtfId=a.RtfId)";
        transTable(tableNameList, whereClauseList, "ES_v_RtfLink", rtIdWheres, whereClause);




        // ES_v_RtfLink is queued a second time with a different clause. Each result is written in
        // its own turn, with its own delete followed by its own insert.
        whereClause = " exists (select 1 from ES_v_AttchFld b where b.RtId=? and b.Id=a.RtfId)";
        transTable(tableNameList, whereClauseList, "ES_v_RtfLink", rtIdWheres, whereClause);

        return true;
    }

    /// <summary>
    /// 只在打开报表请求报表定义时调用
    /// </summary>
    private void _TmpWftFld_2_local_(List<string> tableNameList, List<string> whereClauseList, cESParams rtIdWheres)
    {
        // The workflow rows for the report are queued first. Later clauses join ES_Workflow and
        // ES_WfTask, and locally these have been rewritten by the time the dependent deletes run.
        transTable(tableNameList, whereClauseList, "ES_WorkFlow", rtIdWheres);
        string whereClause = " exists (select 1 from ES_Workflow b where b.RtId=? and b.PId=a.PId)";
        transTable(tableNameList, whereClauseList, "ES_WfTask", rtIdWheres, whereClause);


        transTable(tableNameList, whereClauseList, "ES_WfLink", rtIdWheres, whereClause);

        // Task-level tables are matched through their task's workflow. Locally, "t.TId=a.TId"
        // becomes, for example, "t.TId=ES_WftFld.TId".
        whereClause = " exists (select 1 from ES_WfTask t,ES_Workflow p where t.PId=p.PId and p.RtId=? and t.TId=a.TId)";
        transTable(tableNameList, whereClauseList, "ES_WftFld", rtIdWheres, whereClause);


        transTable(tableNameList, whereClauseList, "ES_WftAuth", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftAuthScope", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftDataTrans", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftDeadLine", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftJointCond", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftRules", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftNotices", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_WftRoles", rtIdWheres, whereClause);

        transTable(tableNameList, whereClauseList, "ES_v_WftDataTrans", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_v_WftJointCond", rtIdWheres, whereClause);

        // This clause matches rows by RtId through ES_Workflow and is reused for the last three
        // views.
        whereClause = " exists (select 1 from ES_Workflow b where b.RtId=? and b.RtId=a.RtId)";
        transTable(tableNameList, whereClauseList, "ES_v_WfStarterAssign", rtIdWheres, whereClause);

        transTable(tableNameList, whereClauseList, "ES_v_WfLink", rtIdWheres, whereClause);

        transTable(tableNameList, whereClauseList, "ES_v_WftFld", rtIdWheres, whereClause);
    }



    /// <summary>
    /// Queues the rule tables for a report. The first four are filtered by RtId directly. The rest
    /// are matched through the report's ES_Rules rows, or, for procedure parameters, through
    /// ES_v_RuleProcedure.
    /// </summary>
    private void _TmpRuleDef2Local(List<string> tableNameList, List<string> whereClauseList, cESParams rtIdWheres)
    {
        transTable(tableNameList, whereClauseList, "ES_v_RuleQry", rtIdWheres);
        transTable(tableNameList, whereClauseList, "ES_v_AllUpdRules", rtIdWheres);
        transTable(tableNameList, whereClauseList, "ES_v_RuleInsDeta", rtIdWheres);
        transTable(tableNameList, whereClauseList, "ES_Rules", rtIdWheres);

        // This clause relies on ES_Rules being queued above, so its local rows are rewritten
        // before these deletes use them.
        string whereClause = " exists (select RuleId from ES_Rules b where b.RtId=? and b.RuleId=a.RuleId)";

        transTable(tableNameList, whereClauseList, "ES_v_RuleFill", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_v_WftRules", rtIdWheres, whereClause);

        transTable(tableNameList, whereClauseList, "ES_RuleRel_Rtfs", rtIdWheres, whereClause);

        transTable(tableNameList, whereClauseList, "ES_v_RuleUpd_CalcState", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_v_RuleUpd_AutoCommit", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_v_RuleUpd_RtIdDest", rtIdWheres, whereClause);
        transTable(tableNameList, whereClauseList, "ES_v_RuleProcedure", rtIdWheres);
        whereClause = " exists (select RuleId from ES_v_RuleProcedure b where b.RtId=? and b.RuleId=a.RuleId)";
        transTable(tableNameList, whereClauseList, "ES_v_RuleProcedureParam", rtIdWheres, whereClause);
    }


    /// <summary>
    /// Inserts one row with the given kk and rn 1 into tableName, through dba2Local or else the
    /// local accessor. Other columns are left to the table's defaults, and a failed insert is
    /// raised through ThrowError.
    /// </summary>
    internal void AddEmptyRecord_(string tableName, string kk, IDBAccessor dba2Local = null)
    {
        IDBAccessor tarDba = dba2Local == null ? m_oLocalDba : dba2Local;
        BOTable tab = new BOTable();


        tab.SetTableName(tableName, "", "", "", "");
        tab.AddField("kk", ESDataTypes.ES_text);
        tab.AddField("rn", ESDataTypes.ES_int);

        tab.SetFldValue("kk", kk, 0);
        tab.SetFldValue("rn", 1, 0);

        tab.Connect(tarDba);

        if (!tab.Add2DB(-1))
        {
            ThrowError(tab.ErrInfo);
        }
    }
    /// <summary>
    /// Returns the cached definition for a table, building both caches first if either is empty.
    /// Server-derived definitions are tried by lower-cased name first, then fixed tables by
    /// lower-cased and then by exact name, so "xlRnCn" is found only through the exact key. The
    /// result is the shared cached instance, and clearing it also clears it for every other holder.
    /// It returns null when no definition matches.
    /// </summary>
    internal BOTable GetTableDef_(string tableName, bool clearFilterAndData = true)
    {
        if (m_hDBTables.Count == 0)
        {
            CreateTablesFromDB_();
        }

        if (m_hLocalTables.Count == 0)
        {
            CreateLocalTable_();
        }
        string tableName2 = tableName.ToLower();
        BOTable tab = null;
        if (m_hDBTables.ContainsKey(tableName2))
        {
            tab = m_hDBTables[tableName2];
        }

        if (tab == null)
        {
            if (m_hLocalTables.ContainsKey(tableName2))
            {
                tab = m_hLocalTables[tableName2];
            }
            else if (m_hLocalTables.ContainsKey(tableName))
            {
                tab = m_hLocalTables[tableName];
            }
        }
        if (tab != null & clearFilterAndData)
        {
            tab.ClearValuesAndFilter();
        }
        return tab;

    }
    #endregion

    #region 外部调用代码
    /// <summary>
    /// Does nothing when no local connection was made. Otherwise it saves the whole local database
    /// to the file named by _LocalDBFileName, replacing any earlier copy. The local accessor itself
    /// is left open.
    /// </summary>
    public void CloseLocalDB()
    {
        if (m_oLocalDba == null) { return; }

        string fullName = _LocalDBFileName(m_oSt);

        CopyDBToFile(fullName);
    }

    #endregion 
}
