/*
 * Gathers the database chores that client and server code share: string encryption through native
 * exports, building and releasing accessors, issuing system IDs, writing operation logs, binding
 * typed query parameters, small schema changes, catalogue probes and linked servers. Most methods
 * take an IDBAccessor, or build one from a CESTypeConnState with CreateDba, and branch on its
 * DBMSType to pick the SQL dialect. Two process-wide dictionaries, keyed by lower-cased database
 * name, cache whether sync is on and which prefix sync adds to IDs, so ES_SyncSetting is read once
 * per database. Every SetCol call appends at cols.count, so SetCol calls must follow the order of
 * the ? placeholders.
 */
using System;
using System.Runtime.InteropServices;

using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CLDBCommon;

using System.Net.NetworkInformation;
using System.Net;
using System.Net.Mail;
using System.Web;

//The Database Accessing Help Libraries.
public static partial class DBHelper
{
    #region SM4加解密相关
    public const string CSTPATH_EXTMP = "extmp";
    /// <summary>
    /// Key that DataEncryptSM4, DataDecryptSM4 and CasePicLinkDownloadUrlEncryptSM3 pass to the _2
    /// SM4 pair. If it changes, values stored under the old key no longer decrypt. DataDecryptSM4
    /// then returns them with the marker still on, because an empty decryption result falls back to
    /// the input.
    /// </summary>
    public const string cstEncryptKey = "<ENCRYPT_KEY>";
    /// <summary>
    /// Prefix that DataEncryptSM4 puts in front of ciphertext. DataDecryptSM4 only decrypts strings
    /// that start with it, and DataEncryptSM4 returns such strings unchanged, so a value never gets
    /// encrypted twice.
    /// </summary>
    public const string cstEncrypted = "ESEncrypted:";
    public const string cstEnctyptedShowAs = "******";

    /// <summary>
    /// CasePicLinkDownloadUrl用于生成临时文件的下载链接。该下载链接携带的加密串中要有一定机制保证客户端只能下载自己的临时文件。
    /// 由于返回的文件服务器地址已经是地址服务器生成的专用地址，并通过认证，故下载地址中只要携带sessionId即可。
    /// 将包含sesId的串用AES加密，放在query中传输。 sesId之外的串间隔时间和每秒都会变化无法再用此串加密同一个sesId用于下载（而是要解密后再判断）。
    /// 如果返回的仍然是专用的文件服务器地址且不再通过地址服务器来转换，则需要包含sessionId,caseId,timestamp new DE().GetTime(),随机数126 + r / 4096 * (9998 - 126),nType
    /// </summary>
    public const string cstDownloadUrlNeedSM3 = "(DownloadUrlNeedSM3)";//临时路径需要SM3;
    public const string cstDownloadUrlToBeGenerated = "(DownloadUrlToBeGenerated)";//临时路径待生成
    #region SM4加解密dll导出函数(注意参数顺序)
    /// <summary>
    /// 3DES加密字符串：成功将**返回密文**，失败返回空串！
    /// </summary>
    /// <param name="message">待加密的明文</param>
    /// <param name="cipher">加密密钥</param>
    /// <returns></returns>
    [DllImport("ESCApi20", EntryPoint = "Encrypt3", CharSet = CharSet.Unicode)]
    private static extern IntPtr _Encrypt3(string message, string cipher);

    /// <summary>
    /// 3DES解密字符串：成功将**返回明文**，失败返回空串！
    /// </summary>
    /// <param name="message">待解密的密文</param>
    /// <param name="cipher">加密密钥</param>
    /// <returns></returns>
    [DllImport("ESCApi20", EntryPoint = "Decrypt3", CharSet = CharSet.Unicode)]
    private static extern IntPtr _Decrypt3(string message, string cipher);

    /// <summary> 
    /// 3DES解密字符串：成功将**返回明文**，失败返回空串！（注意，Newton.Json中的加密串中用\ 做转义符的特殊一点，解密前要将\\替换为\ 才可以解密）
    /// </summary> 
    /// <param name="message">待解密的密文</param>
    /// <param name="cipher">加密密钥</param>
    /// <returns></returns>
    [DllImport("ESCApi20", EntryPoint = "Decrypt3_utf8", CharSet = CharSet.Unicode)]
    private static extern IntPtr _Decrypt3_utf8(string message, string cipher);

    /// <summary> 
    /// SM4加密 message：待加密的明文 cipher：加密密钥 IntPtr 返回密文，失败返回空串 
    /// </summary> 
    [DllImport("ESCApi20", EntryPoint = "EncryptSM4", CharSet = CharSet.Unicode)]
    private static extern IntPtr _EncryptSM4(string message, string cipher);

    /// <summary> 
    /// SM4解密 message：待解密的密文 cipher：加密密钥 IntPtr 返回明文，失败返回空串 
    /// </summary> 
    [DllImport("ESCApi20", EntryPoint = "DecryptSM4", CharSet = CharSet.Unicode)]
    private static extern IntPtr _DecryptSM4(string message, string cipher);

    /// <summary> 
    /// SM4加密_2 message：待加密的明文 cipher：加密密钥 IntPtr 返回密文，失败返回空串 
    /// </summary> 
    [DllImport("ESCApi20", EntryPoint = "EncryptSM4_2", CharSet = CharSet.Unicode)]
    private static extern IntPtr _EncryptSM4_2(string message, string cipher);

    /// <summary>
    /// SM4解密_2 message：待解密的密文 cipher：加密密钥 IntPtr 返回明文，失败返回空串 
    /// </summary>
    [DllImport("ESCApi20", EntryPoint = "DecryptSM4_2", CharSet = CharSet.Unicode)]
    private static extern IntPtr _DecryptSM4_2(string message, string cipher);

    /// <summary>
    /// 求SM3摘要信息 message：摘要的原输入串 IntPtr 返回SM3摘要
    /// </summary>
    [DllImport("ESCApi20", EntryPoint = "SM3", CharSet = CharSet.Unicode)]
    private static extern IntPtr _SM3(string message);

    /// <summary>
    /// Each public wrapper calls its native export and converts the returned pointer with Str. A
    /// null pointer from the library becomes "", and callers in this class treat "" as failure.
    /// </summary>
    public static string Encrypt3(string message, string cipher) { return Str(_Encrypt3(message, cipher)); }
    public static string Decrypt3(string message, string cipher) { return Str(_Decrypt3(message, cipher)); }
    public static string Decrypt3_utf8(string message, string cipher) { return Str(_Decrypt3_utf8(message, cipher)); }
    public static string EncryptSM4(string message, string cipher) { return Str(_EncryptSM4(message, cipher)); }
    public static string DecryptSM4(string message, string cipher) { return Str(_DecryptSM4(message, cipher)); }
    /// <summary> 用系统密码等所用的密钥解密（与 EncryptSM4(..., "<SM4_KEY>") 对应） </summary>
    public static string DecryptSM4(string message) { return DecryptSM4(message, "<SM4_KEY>"); }
    /// <summary>
    /// The _2 pair backs the field hardening in DataEncryptSM4/DataDecryptSM4 and the download-link
    /// keys. EncryptSM4/DecryptSM4 back the database-password helpers and DecryptMessage.
    /// </summary>
    public static string EncryptSM4_2(string message, string cipher) { return Str(_EncryptSM4_2(message, cipher)); }
    public static string DecryptSM4_2(string message, string cipher) { return Str(_DecryptSM4_2(message, cipher)); }
    /// <summary>The first ODBC driver of this machine for the DBMS kind (the names the installer
    /// offers for it); "" when there is none.</summary>
    public static string GetDBDriver(DBMSTypes dbms)
    {
        // Maps the DBMS kind to a substring of a driver name. Other kinds give "", and the loop
        // then matches nothing, so the result is "". Example: KINGBASEES with drivers ["PostgreSQL
        // Unicode", "KingbaseES ODBC"] returns the second one, because the match ignores case.
        string s = dbms == DBMSTypes.MSSQLSERVER ? "sql server" : dbms == DBMSTypes.KINGBASEES ? "kingbase"
            : dbms == DBMSTypes.DM ? "dm" : dbms == DBMSTypes.OPENGAUSS ? "postgresql" : "";
        // Drivers are scanned in the order GetOdbcDriversLinux returns them, and the first one
        // that contains the substring wins.
        foreach (var d in new DBAgent().GetOdbcDriversLinux())
            if (s != "" && d.Contains(s, StringComparison.OrdinalIgnoreCase)) return d;
        return "";
    }
    /// <summary>The one-argument form: no key is passed, the native library uses its own.</summary>
    public static string EncryptSM4_2(string message) { return Str(_EncryptSM4_2(message, null)); }
    /// <summary>
    /// SM3 returns the digest text as the native library formats it; SM3_Str upper-cases it.
    /// </summary>
    public static string SM3(string message) { return Str(_SM3(message)); }
    /// <summary>
    /// IntPtr.Zero is the failure signal from the native side. Other pointers are read as
    /// null-terminated UTF-16, which matches CharSet.Unicode on the imports.
    /// </summary>
    private static string Str(IntPtr p) { return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p); }
    #endregion
    /// <summary>
    /// 数据库加固：将**明文转为密文**
    /// </summary>
    /// <param name="v"></param>
    /// <returns></returns>
	public static string DataEncryptSM4(object v)
    {
        // Null and empty values map to "" so that empty columns stay empty and never gain the
        // marker.
        if (v == null || string.IsNullOrEmpty(v.ToString()))
        {
            return "";
        }
        else if (v.ToString().StartsWith(cstEncrypted))
            return v.ToString();
        else
        {
            // cstEncryptKey 公用常量加密密钥
            string s = EncryptSM4_2(v.ToString(), cstEncryptKey); 
            // An empty result from the native call is taken as failure, and the plain text is then
            // stored as it is, without the marker. DataDecryptSM4 later passes such text through
            // unchanged. Example: "abc" that encrypts to "X1" is stored as "ESEncrypted:X1".
            if (!string.IsNullOrEmpty(s))
                s = cstEncrypted + s;
            else
                s = v.ToString();
            return s;
        }

    }
    /// <summary>
    /// 数据库加固：将**密文转为明文**
    /// </summary>
    /// <param name="v"></param>
    /// <returns></returns>
    public static string DataDecryptSM4(object v)
    {
        // Mirrors DataEncryptSM4. Null or empty input gives "", text without the marker is
        // returned as it is, and only marked text is stripped and decrypted.
        if (v == null || string.IsNullOrEmpty(v.ToString()))
            return "";
        else if (!v.ToString().StartsWith(cstEncrypted))
            return v.ToString();
        else if (v.ToString().Length < cstEncrypted.Length)
            return v.ToString();
        else
        {
            // Example: "ESEncrypted:X1" loses its 12-character marker, and "X1" goes to
            // DecryptSM4_2. If decryption gives "", the whole original string, marker included, is
            // returned.
            string s = v.ToString();
            s = s.Substring(cstEncrypted.Length);
            // cstEncryptKey 公用常量加密密钥
            s = DecryptSM4_2(s, cstEncryptKey);
            //防止解密失败，异常，导致无法登陆
            if (s == "")
                s = v.ToString();
            return s;
        }
    }

    /// <summary>
    /// 批量解密rs中的密码，无论是否加密过，过程安全。rs必须可以滚动，2010-10-27提出
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="flds">指定要解密的字段名列表，为空则对所有字符串类型的字段</param>
    /// <returns></returns>
    public static IESRecordset DataDecryptSM4_rs(this IESRecordset rs, string flds = "")
    {
        // Walks every row and rewrites text columns in place. The finally block rewinds to the
        // first row whether the walk finishes, returns early or throws, so callers can read rs
        // from the top afterwards. rs must therefore support scrolling back.
        try
        {
            if (rs == null)
                return rs;
            if (rs.eof)
                return rs;
            string fldName = "";
            string str, strTmp;
            // i is the zero-based row index given to setFieldsText. It has to advance together
            // with MoveNext, or decrypted values land on the wrong row.
            int i = 0;//开头加固所加，经典bug，忘记i++；
            while (!rs.eof)
            {
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) != ESDataTypes.esString)
                        continue;//必须是文本字段
                    fldName = rs.get_fieldName(j);
                    // An empty flds means every text column. Otherwise the column name must be one
                    // of the comma-separated items, as Pubfunc.f_itemExists decides.
                    if (flds == "" || Pubfunc.f_itemExists(fldName, flds, ","))
                    {
                        str = rs.get_fieldsText(j, "");
                        strTmp = DataDecryptSM4(str);//自动验证是否加密过否则直接返回原值，故无需区分
                        // Only a non-empty result that differs from the stored text is written
                        // back. Plain values and failed decryptions come back unchanged and leave
                        // the row alone.
                        if (strTmp != "" && strTmp != str)
                        {
                            rs.setFieldsText(j, i, strTmp);
                        }
                    }
                }
                i++;
                rs.MoveNext();
            }
        }
        finally
        {
            // The null check is repeated because the early returns inside try also run this block,
            // including the one for a null rs.
            if (rs != null)
                rs.MoveFirst();
        }
        return rs;
    }
    /// <summary>
    /// 但凡一列中含有标  则进行处理：
    /// 这种处理符合显示语义，且不需要修改T_CASE_PIC表结构。该方法按到目前为止的约定“DOWNLOADURL_NEED_SM3”就是需要处理的标志。
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="flds"></param>
    /// <returns></returns>
    public static IESRecordset CasePicLinkDownloadUrlEncryptSM3_rs(this IESRecordset rs, string flds = "")
    {
        // Same row walk as DataDecryptSM4_rs, but each text cell goes through
        // CasePicLinkDownloadUrlEncryptSM3. Only cells that start with the download marker change,
        // and the recordset is rewound in finally.
        try
        {
            if (rs == null)
                return rs;
            if (rs.eof)
                return rs;
            string fldName = "";
            string str, strTmp;
            int i = 0;//开头加固所加，经典bug，忘记i++；
            while (!rs.eof)
            {
                for (int j = 0; j < rs.fieldCount; j++)
                {
                    if (rs.get_fieldType(j) != ESDataTypes.esString)
                        continue;//必须是文本字段
                    fldName = rs.get_fieldName(j);
                    if (flds == "" || Pubfunc.f_itemExists(fldName, flds, ","))
                    {
                        str = rs.get_fieldsText(j, "");
                        strTmp = CasePicLinkDownloadUrlEncryptSM3(str);
                        // Unmarked cells come back identical and are skipped, so only the marked
                        // links are written through setFieldsText for row i.
                        if (strTmp != "" && strTmp != str)
                        {
                            rs.setFieldsText(j, i, strTmp);
                        }
                    }
                }
                i++;
                rs.MoveNext();
            }
        }
        finally
        {
            if (rs != null)
                rs.MoveFirst();
        }
        return rs;
    }
    /// <summary>
    /// 但凡一列中含有标  则进行处理：安全只能借助SM3，不能再用AES
    /// </summary>
    /// <param name="v"></param>
    /// <returns></returns>
    public static string CasePicLinkDownloadUrlEncryptSM3(object v)
    {
        // Empty input gives "", and any value not starting with cstDownloadUrlNeedSM3 is returned
        // unchanged.
        if (v == null || string.IsNullOrEmpty(v.ToString()))
        {
            return "";
        }
        else if (!v.ToString().StartsWith(cstDownloadUrlNeedSM3))
        {
            return v.ToString();
        }
        else
        {
            //v=cstDownloadUrlNeedSM3+"?sesid=..&type=TMP|FULLFILE"
            string str = v.ToString();
            // Example: "(DownloadUrlNeedSM3)base?sesid=S&type=TMP" splits at '?' into
            // "(DownloadUrlNeedSM3)base" and "sesid=S&type=TMP". The query part is encrypted with
            // the shared key and URL-encoded, and the result is "base?key=" followed by the
            // encoded ciphertext.
            string[] strs = str.Split('?');
            // The value must contain a '?', because strs[1] is read without a length check. Only
            // the text between the first and second '?' is encrypted.
            string v1 = strs[1];
            string s1 = EncryptSM4_2(v1, cstEncryptKey);
            // URL-encoding keeps characters in the ciphertext from being read as query syntax when
            // the link is parsed.
            string s1s = Extensions.UrlEncode(s1);
            //最终v=strs[0]+"key="+s1
            return string.Format("{0}?key={1}",strs[0].Replace(cstDownloadUrlNeedSM3,"") , s1s);
        }
    }

    /// <summary>
    /// 将s计算为SM3摘要.返回大写16进制表示!
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string SM3_Str(string s)
    {
        // Upper-casing makes the hex digest comparable with other upper-case digests whatever case
        // the native library uses. A failed digest stays "".
        return SM3(s).ToUpper();
    }
    #endregion

    /// <summary>
    /// An unassigned state (assigned == 0) returns null, and any exception from the creator is also
    /// turned into null, so callers must check the result.
    /// </summary>
    public static IDBAccessor CreateDba(CESTypeConnState st, string serverIniInfo = "")
    {
        if (st.assigned == 0)
        {
            return null;
        }
        try
        {
            cDBAccessorCreator dbaCreator = new cDBAccessorCreator();
            // All connection details come from st. RemoveDba later identifies the accessor by
            // server, port, db and sesId, so the same state values should be passed to both.
            IDBAccessor dba = dbaCreator.CreateAccessor(st.server, st.port, st.proxy, st.db, st.token, st.dbmsType, st.dbDriverType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId, serverIniInfo);
            return dba;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// 使用后释放
    /// </summary>
    /// <param name="st"></param>
    /// <returns></returns>
    public static void RemoveDba(CESTypeConnState st)
    {
        // Releasing is best effort: unassigned states are ignored and every error from
        // RemoveAccessor is swallowed.
        if (st.assigned == 0)
            return;
        try
        {
            cDBAccessorCreator dbaCreator = new cDBAccessorCreator();
            dbaCreator.RemoveAccessor(st.server, st.port, st.db, st.loginInfo.sesId);
        }
        catch { }
    }

    public static IDBAccessor CreateDba2Local(string key, string fileName = "")
    {
        // A local accessor needs a key, and its absence throws ESProgException. fileName is passed
        // on unchanged, with "" as the default.
        if (string.IsNullOrEmpty(key))
        {
            throw new ESProgException("Must provide parameter 'key' to 'CreateLocalDba'");
        }
        cDBAccessorCreator dbaCreator = new cDBAccessorCreator();
        IDBAccessor dba = dbaCreator.CreateAccessor_Local(key, fileName);
        return dba;
    }

    /// <summary>
    /// The system columns of a web API's data tables (update time, record id, parent row number, row
    /// number), named as the report tables' system columns are (DBPub.GetSysFldName).
    /// </summary>
    public static Dictionary<CESEnum_SysFld_WebApi, string> GetWepApiSysFld(IDBAccessor dba)
    {
        // The dictionary is rebuilt on every call and does not depend on dba: the four system
        // column names are fixed strings.
        return new Dictionary<CESEnum_SysFld_WebApi, string> {
            { CESEnum_SysFld_WebApi.sysUpdTime, "ExcelServerUPDTIME" }, { CESEnum_SysFld_WebApi.sysRcId, "ExcelServerRCID" },
            { CESEnum_SysFld_WebApi.sysPRN, "ExcelServerPRN" }, { CESEnum_SysFld_WebApi.sysRn, "ExcelServerRN" } };
    }

    public static string WebApiSysFldName(CESEnum_SysFld_WebApi fldName, IDBAccessor dba)
    {
        // An enum value that is not in the dictionary throws KeyNotFoundException.
        return GetWepApiSysFld(dba)[fldName];
    }


    /// <summary>
    /// SQLServer、Oracle、SybaseASE都已验证。
    /// 暂时粗略认为同样。
    /// 【修改20221018】：该函数结果对外保证可以满足下述需求；但内层加了功能：获取的是n个SysId；只需要最后一个SysId的情况，在本方法内已经处理。特此说明。
    /// 【需求】GetSysId(dba, CESEnum_SysId.SysIdPerson)一定保证了返回的ID即使只有PERSON_YYYYMMDD[ID]的情况也可以保证每天的ID都能从1开始。
    /// exec GetNewId ?,!!!如果没有2个参数将返回 名称 为Source的一个系统ID，而不会报错
    /// </summary>
    /// <returns></returns>
    public static int GetSysId(this IDBAccessor dba, CESEnum_SysId idName, int n = 1)
    {
        // A count of zero or less is raised to 1, so the procedure is always asked for at least
        // one ID.
        if(n <= 0)
        {
            n = 1;
        }
        int id = 0;
        try
        {
            // The call form depends on the DBMS: a plain procedure call by default, parentheses
            // for DM, ODBC call braces for Pgsql and a call statement for OpenGauss. Both
            // parameters are bound by position, idName first and n second.
            string sql = "GetNewId ?,?";
            if(dba.DBMSType== DBMSTypes.DM)
            {
                sql = "GetNewId (?,?)";
            }
            else if(dba.DBMSType == DBMSTypes.Pgsql)
            {
                sql = "{call GetNewId (?,?)}";
            }
            else if(dba.DBMSType  == DBMSTypes.OpenGauss)
            {
                sql = "call GetNewId (?,?)";
            }
            cESParams p = new cESParams();
            p.SetInt(0, "idName", (int)idName, false, "=");
            p.SetInt(1, "n", n, false, "=");
            IESRecordset rs = dba.ExecQuery(sql, p);
            // The accessor reports errors through errNumber and errDescription rather than by
            // throwing, so they are checked here and raised as ESDBException.
            if (dba.errNumber != 0)
            {
                throw new ESDBException(dba.errDescription);
            }
            // No row means the procedure knows no counter for this ID name, and that is reported
            // as ESProgException.
            if (rs.eof)
            {
                throw new ESProgException(string.Format("The SysId {0} is not defined", idName));
            }
            // Only column 0 is read here; GetSysId_s also reads the date, the width and the prefix
            // columns.
            id = rs.get_fieldsInt(0);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return id;
    }
    /// <summary>
    /// 有db则会另建dba！注意
    /// </summary>
    /// <param name="st"></param>
    /// <param name="db"></param>
    /// <returns></returns>
    public static int GetSysId(CESTypeConnState st, CESEnum_SysId idName, int n = 1,string db = "")
    {
        // A non-empty db that differs from st.db is set on st1 before a new accessor is built, so
        // the ID is drawn from that database's counter.
        CESTypeConnState st1 = st;
        if(!string.IsNullOrEmpty(db) )
        {
            if (db != st.db)
                st1.db = db;
        }
        IDBAccessor dba = CreateDba(st1, "");
        return GetSysId(dba, idName, n);
    }
    /// <summary>
    /// 新增GetSysId_s 方法向前兼容
    /// 
    /// 【修改20221018】：根据GetSysId的修改而修改，返回的ID日期部分可以保证和系统日期一致。取最后一个ID即为所需要的n个
    /// SQLServer、Oracle、SybaseASE都已验证。
    /// 暂时粗略认为同样。
    /// exec GetNewId ?,!!!如果没有2个参数将返回 名称 为Source的一个系统ID，而不会报错
    /// </summary>
    /// <returns></returns>
    public static string GetSysId_s(IDBAccessor dba, CESEnum_SysId idName, int n = 1)
    {
        string sid = "";
        try
        {
            // Same per-DBMS call forms as GetSysId, but against GetNewId_s, whose row also carries
            // the date, the digit width and the prefix.
            string sql = "GetNewId_s ?,?";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = "GetNewId_s (?,?)";
            }
            else if (dba.DBMSType == DBMSTypes.Pgsql)
            {
                sql = "{call GetNewId_s (?,?)}";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = "call GetNewId_s (?,?)";
            }
            cESParams p = new cESParams();
            p.SetInt(0, "idName", (int)idName, false, "=");
            p.SetInt(1, "n", n, false, "=");
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (dba.errNumber != 0)
            {
                throw new ESDBException(dba.errDescription);
            }
            if (rs.eof)
            {
                throw new ESProgException(string.Format("The SysId {0} is not defined.", idName));
            }
            // Columns are 0 the first ID, 1 the date, 2 the digit width and 3 the prefix. All of
            // them are read before the recordset is disposed just below.
            int id = rs.get_fieldsInt(0);
            DateTime d = rs.get_fieldsDate(1);
            int noNum = rs.get_fieldsInt(2);
            string prefix = rs.get_fieldsText(3, "");

            rs.Dispose();//触发未释放对象GC机制
            // Only these ID kinds receive the sync node prefix through GetSyncPrefix. Every other
            // kind keeps the prefix returned by the procedure.
            switch (idName)
            {
                case CESEnum_SysId.SysIdPiId:
                case CESEnum_SysId.SysIdWiId:
                case CESEnum_SysId.SysIdRcId:
                case CESEnum_SysId.SysIdPicNo:
                case CESEnum_SysId.SysIdLinkNo:
                    GetSyncPrefix(dba,ref prefix);
                    break;
            }
            // A width of 0 means none was configured, and it falls back to six digits.
            if (noNum == 0)//fldName varchar[15]
                noNum = 6;
            string str = "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i=0;i<n; i++)
            {
                // Each ID is prefix, then the date as yyyyMMdd, then the counter zero-padded to
                // noNum digits. Example: prefix "PI", noNum 6, id 42 and n 2 give "PI" + date +
                // "000042" and "PI" + date + "000043". A counter longer than noNum is not cut,
                // only left unpadded.
                str = prefix + string.Format("{0:yyyyMMdd}", d) + string.Format("{0:D" + noNum.ToString() + "}", id + i);
                sb.Append( str).Append(",");
            }
            // Drops the trailing comma. n must be positive: with n <= 0 the builder is empty and
            // ToString(0, -1) throws ArgumentOutOfRangeException.
            sid = sb.ToString(0, sb.Length - 1);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return sid;
    }
    /// <summary>
    /// Overload that can point st at another database before building an accessor, then delegates
    /// to the accessor form.
    /// </summary>
    public static string GetSysId_s(CESTypeConnState st, CESEnum_SysId idName, int n = 1, string db = "")
    {
        CESTypeConnState st1 = st;
        if (!string.IsNullOrEmpty(db))
        {
            if (db != st.db)
                st1.db = db;
        }
        IDBAccessor dba = CreateDba(st1, "");
        return GetSysId_s(dba, idName, n);
    }

    /// <summary>
    /// 20230926，原方案会有死锁现象，相当于问题。
    /// 获取SYSID的前缀，根据是否为同步模式，以及同步节点类型来确定是否要追加前缀（如果为向上级发布，则自身单号前缀要兼容数据到上级数据库，则将向上级的发布的同步节点号追加为ID前缀；反之则不需要增加前缀）。
    /// 由于SysId从getId1序列获取的机制，可保证生成的ID在数据库共享环境下也是不会出现重ID的情况。
    /// 不过暂未测试（ES_HomeInfo相关数据依赖的SysId不需要做前缀处理，如果后续需要处理再做开发）
    ///     进销值仓单号可能也需要处理
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="prefix"></param>
    private static void GetSyncPrefix(IDBAccessor dba, ref string prefix)
    {
        // Databases without sync leave prefix untouched and never reach the prefix cache.
        if (!CheckNeedSync(dba))
            return;
        //查找是否有前缀，没有将查数据库
        string subServerNo = "";
        // Cache keys are lower-cased database names, so names that differ only in case share one
        // entry.
        string usedb = dba.db.ToLower();

        // A cached "" means the database was already looked up and needs no prefix. Prepending it
        // leaves prefix unchanged.
        if (m_hPrefixIdForSync.TryGetValue(usedb,out subServerNo))
        {
            prefix = subServerNo + prefix;
        }
        else
        {
            // "ESSystem..Table" is the SqlServer form with an empty owner; every other kind gets
            // "ESSystem.Table".
            string sql = "select UseSync,SyncRole,SubServerNo from ESSystem..ES_SyncSetting where DB=?";
            if (dba.DBMSType != DBMSTypes.SqlServer)
                sql = sql.Replace("ESSystem..", "ESSystem.");

            cESParams p = new cESParams();
            SetCol(ref p, "DB", dba.db, ESDataTypes.esString);

            IESRecordset rs = dba.ExecQuery(sql, p);

            using (rs)
            {
                if (!rs.eof)
                {
                    bool b1 = rs.get_fieldsInt("UseSync") == 1;
                    CESEnum_SyncRole r1 = (CESEnum_SyncRole)rs.get_fieldsInt("SyncRole");
                    // Only a database that uses sync and has the Subscriber role gets its
                    // SubServerNo in front. Other roles and UseSync values leave subServerNo
                    // empty. Example: SubServerNo "02" and prefix "PI" give "02PI".
                    if (b1 && r1 == CESEnum_SyncRole.Subscriber)//如果订阅的话，是上级，则要在前面加后缀，以保证和本地的SysId不同 
                    {
                        subServerNo = rs.get_fieldsText("SubServerNo"); //数据库在同步机制下，使用这个参数生成id
                        prefix = subServerNo + prefix;
                    }
                    //不然不用加，因为同步发布的话 因为本身就是上级是正的
                }
            }

            // The result, even an empty one, is cached so later calls skip the query. TryAdd keeps
            // the value that was stored first when the key already exists.
            m_hPrefixIdForSync.TryAdd(usedb, subServerNo);
        }
    }

    /// <summary>
    /// GetSysId：返回SysId和前缀。预存过程GetSysId
    /// 批量取机制新，可以批量返回一批id（希望返回的accNo要短，对于SqlServer边要保证不能超过8*count，否则会导致AccNo出错。而该算法无法限制用户一天业务量，所以超过了会报错）
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="idName"></param>
    /// <param name="n"></param>
    /// <param name="prefix"></param>
    /// <param name="noNum"></param>
    /// <returns></returns>
    public static int GetSysId_ns(IDBAccessor dba, CESEnum_SysId idName, int n, ref string prefix, ref int noNum)
    {
        // Returns the first ID of a block of n. The ref parameters hand back the text that goes
        // before the counter and the counter width, so the caller formats id through id+n-1
        // itself. No sync prefix is added on this path.
        try
        {
            string sql = "GetNewId_s ?,?";//SQLServer、Oracle、SybaseASE都已验证

            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = "GetNewId_s (?,?)";
            }
            else if(dba.DBMSType== DBMSTypes.Pgsql)
            {

                sql = "{call GetNewId_s (?,?)}";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = "call GetNewId_s (?,?)";
            }
            cESParams p = new cESParams();
            p.SetInt(0, "idName", (int)idName, false, "=");
            p.SetInt(1, "n", n, false, "=");
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (dba.errNumber != 0)
            {
                throw new ESDBException(dba.errDescription);
            }
            if (rs.eof)
            {
                throw new ESProgException(string.Format("The SysId {0} is not defined.", idName));
            }
            int id = rs.get_fieldsInt(0);
            DateTime d = rs.get_fieldsDate(1);
            //按预想的写法，这个noNum是个固定不变的配置值，同一个系统设定一个值无所谓
            noNum = rs.get_fieldsInt(2);

            //prefix = ? 以便返回上级同步的前缀串
            string pref = rs.get_fieldsText(3, "");
            // Unlike GetSysId_s, prefix here already ends with the date. Example: pref "AC"
            // becomes "AC" followed by the date as yyyyMMdd.
            prefix = pref+string.Format("{0:yyyyMMdd}", d);
            if (noNum == 0)//fldName varchar[15]
                noNum = 6;
            // The last ID of the block must fit in noNum digits. Example: noNum 6, id 999998, n 3:
            // the last ID is 1000000 with seven digits, so the call throws. With n 2 the last ID
            // is 999999 and fits.
            if ((id + n-1).ToString().Length > noNum)
            {
                throw new Exception(string.Format("The SysId [{0}] has exceeded the daily generation limit.Please try again tomorrow.", idName));
            }
            return id;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }//end of GetSysId

    /// <summary>
    /// Default values per data type. The esDouble default is a boxed decimal zero rather than a
    /// double, and DftValue returns "" for any type not listed.
    /// </summary>
    private static Dictionary<ESDataTypes, object> dftValueDic = new Dictionary<ESDataTypes, object>() {
        {ESDataTypes.esString,""},
        {ESDataTypes.esNText,""},
        {ESDataTypes.esInt,0},
        {ESDataTypes.esDouble,decimal.Zero},
        {ESDataTypes.esDateTime,new DateTime()},
    };
    public static object DftValue(ESDataTypes dataType)
    {
        object ret;
        if (!dftValueDic.TryGetValue(dataType, out ret))
        {
            ret = "";//默认为字符串类型
        }
        return ret;
    }

    /// <summary>
    /// Db和登陆账号加密使用的字符串。
    /// </summary>
    private static string KeyIni_()
    {
        // concat1 is a rotation offset clamped to 0..9, and the result is array[concat1..9]
        // followed by array[0..concat1-1]. With concat1 = 0, as here, the first loop appends all
        // ten characters in order and the second appends none. An offset of 3 would give
        // characters 3..9 and then 0..2.
        int concat1 = 0;
        if (concat1 < 0)
        {
            concat1 = 0;
        }
        else if (concat1 > 9)
        {
            concat1 = 9;
        }
        int index = -1;
        // Ten slots, one per character assigned below; index ends at 9, the last slot.
        char[] array = new char[10];
        index++;
        array[index] = '<';
        index++;
        array[index] = 'K';
        index++;
        array[index] = 'E';
        index++;
        array[index] = 'Y';
        index++;
        array[index] = '_';
        index++;
        array[index] = 'H';
        index++;
        array[index] = 'E';
        index++;
        array[index] = 'R';
        index++;
        array[index] = 'E';
        index++;
        array[index] = '>';
        string text = "";
        for (int num = concat1; num <= 9; num++)
        {
            text += array[num].ToString();
        }
        for (int i = 0; i <= concat1 - 1; i++)
        {
            text += array[i].ToString();
        }
        return text;
    }

    internal static string EncryptDbPwd_(string pwd)
    {
        // The key from KeyIni_ is shared by EncryptDbPwd_, DecryptDbPwd_ and DecryptMessage's
        // callers. Changing the key builder breaks decryption of every value encrypted before the
        // change.
        string s= EncryptSM4(pwd, KeyIni_());
        return s;
    }
    internal static string DecryptDbPwd_(string pwd, bool useOld = false)
    {
        string str = "";
        // With useOld, 3DES decryption is tried first and a non-empty result is returned at once.
        // Otherwise, or when it fails, DecryptMessage tries SM4 and then 3DES.
        if (useOld)
        {
            str = Decrypt3(pwd, KeyIni_());
            if (!string.IsNullOrEmpty(str))
            {
                //我的解密失败后wps表单却能解密，不知道原理，该代码添加是防止该异常场景
                return str;
            }
        }

        str = DecryptMessage(pwd, KeyIni_());
        return str;
    }

    internal static string DecryptMessage(string cipher, string key)
    {
        // SM4 is tried first. An empty result counts as failure and the 3DES format is tried, so
        // values stored under either scheme decrypt; if both fail the result is "".
        string s = DecryptSM4(cipher , key);
        if (s == "")
        {
            s = Decrypt3(cipher , key);
        }
        return s;
    }

    public static CESTypeConnState GetConnOnServer(string serverIniInfo, string db)
    {
        // Builds a state for server-side code from serverIniInfo split on "||~||": server, port,
        // DBMS kind, user, password, default db, dtc host and driver type, in that order. Fewer
        // than eight parts throws IndexOutOfRangeException, and a non-numeric port, kind or driver
        // throws FormatException.
        CESTypeConnState st = new CESTypeConnState();

        string dp = serverIniInfo;//服务端申请某一数据库的accessor时，数据库信息直接传入
        string[] ss = dp.Split(new string[] { "||~||" }, System.StringSplitOptions.None);
        string dbServer = ss[0];
        int dbPort = int.Parse(ss[1]);
        int dbmsType = int.Parse(ss[2]);
        string dbUid = ss[3];
        string dbPwd = ss[4];
        string dbInDbSet = ss[5];//假如视图中db为空，则使用默认数据库
        string dtcHost = ss[6];
        int dbDriverType = int.Parse(ss[7]);

        st.loginInfo.sesId = "";
        // An empty db falls back to the database named in serverIniInfo.
        st.db = string.IsNullOrEmpty(db) ? dbInDbSet : db;
        st.isLocal = 1;
        st.assigned = 1;
        // The accessor service is always addressed on the local host at port 7777. dbServer and
        // dbPort carry the database location separately.
        st.server = "127.0.0.1";//在服务端运行，则直接使用本地服务
        st.port = 7777;

        st.dtcHost = dtcHost;
        st.dbServer = dbServer;
        st.dbPort = dbPort;
        st.dbmsType = (DBMSTypes)dbmsType;
        st.dbDriverType = (EnumDriverType)dbDriverType;
        st.uid = dbUid;
        st.pwd = dbPwd;
        // pwdPlain is 1 here, while GetConnBeforeLogin's local branch sets 0 for the password it
        // reads from server.ini.
        st.pwdPlain = 1;//服务器上运行，通常是Server.ini中的敏感信息是加密的，需要解密后使用。
        st.loginInfo.appNo = (int)CESEnum_AppNo.WebServer;
        st.loginInfo.loginType = CESEnum_LoginType.logUnknow;
        st.proxy = new ProxyInfo();

        return st;
    }

    /// <summary>
    /// 无需预登陆。形成CESTypeConnState的过程，用于拿到token和sesId并对数据库信息做一些补充。
    /// 函数尽量做成无状态的，没有依赖关系。
    /// 执行前func不保证ini中底层数据一定有效（特别是Web接口传入的参数是否是有效的，只能认为是用户设定的，不保证有效），可以在该函数中做一些检测。
    /// CESTypeConnState值说明：
    /// 调用本函数后，最不济st的这些项可以拿到有效的值——isLocal；server；port；token；uid；pwd；pwdPlain；dbmsType；dbDriverType；loginInfo.appNo。
    /// 一般还能拿到值的有 [总计10个]——dtcHost；dbServer；dbPort和assigned。
    /// 通常都还能拿到的[总计35个]：sesId；db；loginInfo[14个 （appId；appName；loginTime；loginType；sysDate；sysTime；....userLogin；userName；userId；deptId；deptFullName；agentId；agentLogin；agentName）]
    ///                              clientInfo[4个 ip；webOrTerminal；computerName；clientXLLoginTime]；userRights；userRightsEx；showHomeInfo
    /// </summary>
    /// <param name="server"></param>
    /// <param name="port"></param>
    /// <param name="db"></param>
    /// <param name="iniFile"></param>
    /// <param name="proxy"></param>
    /// <returns></returns>
    public static CESTypeConnState GetConnBeforeLogin(string server, int port, string db, string iniFile = "", ProxyInfo proxy = null)
    {
        // A local server reads everything from server.ini and needs no pre-login. A remote server
        // gets a virtual login with a fixed pre-login user, which yields a token, the DBMS kind
        // and the driver type. Both paths then resolve the database alias and prepare the work
        // directory.
        CESTypeConnState st = new CESTypeConnState();
        try
        {
            st.proxy = new ProxyInfo();
            // Local states are marked assigned right away; remote ones are marked assigned only
            // after VirLogin succeeds.
            if (ComputerHelper.IsLocalHost(server))//连接本地数据库
            {
                //对服务器plugin函数，ini的路径是完整的；其他情况是用‘开放平台’生成的standalonerpa中的数据库地址中已经记录了server.ini的路径，通常位于remote_rpa/的根目录下
                ServerIni serverIni = new ServerIni();
                string useIniFile = iniFile;
                // When no ini path is given, server.ini is looked for in the application base
                // directory.
                if (iniFile == "")
                {
                    //假如未指定server.ini的具体路径，则按CESCapi20的规则去当前目录的根目录下找server.ini
                    useIniFile = AppDomain.CurrentDomain.BaseDirectory + "server.ini";
                }

                serverIni.Read(useIniFile);
                st.loginInfo.sesId = "";
                st.db = db;
                st.isLocal = 1;
                st.assigned = 1;
                st.server = serverIni.server;
                st.port = serverIni.port;

                st.dtcHost = serverIni.dtcHost;
                st.dbServer = serverIni.dbServer;
                st.dbPort = serverIni.dbPort;
                st.dbmsType = serverIni.dbmsType;
                st.dbDriverType = serverIni.driverType;
                st.uid = serverIni.dbUid;
                st.pwd = serverIni.dbPwd;
                st.pwdPlain = 0;//ini中的密码加密
            }
            else
            {
                st.loginInfo.sesId = "";
                st.db = db;
                st.isLocal = 0;
                // assigned stays 0 until VirLogin succeeds. A failed login throws with the agent's
                // error text, and the catch below wraps it as ESDBException.
                st.assigned = 0;
                st.server = server;
                st.port = port;
                if (proxy != null)//客户端使用，设定代理信息;平台服务器相关的文件服务器连接中有使用，**默认为本类中的ProxyInfo.getDefault()**
                {
                    st.proxy = proxy;
                }
                string token = "";
                DBAgent DG = new DBAgent();
                DBMSTypes dbmsTypes = DBMSTypes.SqlServer;
                EnumDriverType driverType = EnumDriverType.Unknow;
                string dbUser;

                //谨防该文件被直接获取后的恶意修改
                //解密用大概率方式解密
                //为了防止用户恶意窃取和肆意修改，解密不需要使用旧方式，升级后这种场景已经不需要了
                dbUser = EncryptDbPwd_("<PRELOGIN_SECRET>");//该用户只有预登录的权限
                // The pre-login user name is sent in the form produced by EncryptDbPwd_, and the
                // token, DBMS kind and driver type come back through the ref arguments.
                if (DG.VirLogin(st.server, st.port, st.proxy, dbUser, ref token, ref dbmsTypes, ref driverType))
                {
                    st.token = token;
                    st.dbmsType = dbmsTypes;
                    st.dbDriverType = driverType;
                    st.assigned = 1;
                }
                else
                {
                    throw new Exception(DG.ErrDesc);
                }
            }
            // ESSYSTEM and ESUPG, in any case, are used as given. Any other name is treated as a
            // database or application alias and resolved through ES_Application, which also fills
            // appId and appName; an alias with no match leaves db as "".
            if (st.db.ToUpper() != "ESSYSTEM" && st.db.ToUpper() != "ESUPG")
            {
                int appId = 0;
                string appName = "";
                // _GetLoginDb points st.db at ESSystem to run its lookup, and this assignment
                // replaces that with the resolved name.
                st.db = _GetLoginDb(st.db, st, ref appId, ref appName);
                //强制应用模式下从平台传入
                st.loginInfo.appId = appId;
                st.loginInfo.appName = appName;
            }
            // The work directory is Temp under the base directory, or chart when a wwwroot folder
            // exists there, and it is created if missing.
            st.loginInfo.workDir = AppDomain.CurrentDomain.BaseDirectory + "Temp";
            if(ExecOnWeb())
                st.loginInfo.workDir = AppDomain.CurrentDomain.BaseDirectory + "chart";
            if (!Directory.Exists(st.loginInfo.workDir))
                Directory.CreateDirectory(st.loginInfo.workDir);//现场编辑和插图使用
        }
        catch (Exception ex)
        {
            // Every failure, including ini reading and login errors, surfaces as ESDBException
            // with the original as the inner exception.
            throw new ESDBException("Error: " + ex.Message, ex);
        }
        return st;
    }
    /// <summary>
    /// 根据用户名使用数据库参数，这函数使用的表：ES_Application
    /// 返回appId和appName，已增加支持数据库别名
    /// </summary>
    /// <param name="dbAlias"></param>
    /// <param name="st"></param>
    /// <returns></returns>
    public static string _GetLoginDb(string dbAlias, CESTypeConnState st,ref int appId,ref string appName)
    {
        // The lookup always runs in ESSystem, so st.db is overwritten here before the accessor is
        // built.
        st.db = "ESSystem";
        IDBAccessor dba = DBHelper.CreateDba(st);
        // The alias matches either the Db column or the AppName column, both bound to the same
        // value. With several matching rows, only the first is read.
        string sql = "select Db,AppId,AppName from ES_Application where Db=? or AppName=?";
        cESParams p = new cESParams();
        SetCol(ref p, "Db", dbAlias, ESDataTypes.esString);
        SetCol(ref p, "AppName", dbAlias, ESDataTypes.esString);
        IESRecordset rs = dba.ExecQuery(sql, p);
        string db = "";
        if (!rs.eof)
        {
            db = rs.get_fieldsText("Db");
            appId = rs.get_fieldsInt("AppId", 0);
            appName = rs.get_fieldsText("AppName", "");
        }
        rs.Close();//如果不执行close就返回的话，会阻止本进程sql server的isolation改变（quit server）
        return db;
    }
    public static void CloseConnBeforeLogin(CESTypeConnState st)
    {
        try
        {
            // Only remote states that hold a token have a pre-login session to end. Local states
            // skip this, and any error from VirLogout is swallowed.
            if (st.isLocal == 0 && !string.IsNullOrEmpty(st.token))
            {
                DBAgent DG = new DBAgent();
                DG.VirLogout(st.server, st.port, st.proxy, st.token);

                st.token = "";
                DG = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// 把Recordset的部分内容进行摘要描述，用于日志记录。
    /// startIndex和endIndex都是base-zero.
    /// endIndex等于0，则与rs.fieldCount-1等价。这种情况下，如果恰好用rs.updateOne而不是addNew，xpath里面的内容是相同的，那么UpdateOne的结果还是可以记录到日志中的；
    /// 如果用了AddNew，那么endIndex必须置为rs.FieldCount-2才可以避免出现增加行列的现象（行主内存表第一行相当是array，会增加数据项）。
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="startIndex"></param>
    /// <param name="endIndex"></param>
    /// <returns></returns>
    public static string RecAbstract(IESRecordset rs, int startIndex = 0, int endIndex = 0)
    {
        // Builds name=value pairs for columns iStart..iEnd, and an endIndex of 0 means the last
        // column. A start beyond the last column is pulled back to that column.
        string s = "";
        int iStart = startIndex;
        if (iStart > rs.fieldCount - 1)
            iStart = rs.fieldCount - 1;
        int iEnd = endIndex == 0 ? rs.fieldCount - 1 : endIndex;
        for (int i = iStart; i <= iEnd; i++)
        {
            // The separator depends on the absolute column index, so a start above 0 also gives a
            // leading comma. Example: startIndex 1 and endIndex 2 over columns A, B, C give
            // ",B=..,C=..".
            if (i > 0)
                s += ",";
            s += rs.get_fieldName(i);
            s += "=";
            s += rs.get_fields(i, null).ToString();
        }
        return s;
    }

    /// <summary>
    /// 解释字段名
    /// </summary>
    /// <param name="fldSpec"></param>
    /// <param name="dbms"></param>
    /// <returns></returns>
    public static string _pureFldName(string fldSpec, DBMSTypes dbms)
    {
        //无论它是否含有[比如Table.[FldName] as [XX]],[Table.FldName] as [XX],[Table.FldName] as XX
        // if it is [fldname] as xx then we should remove brackets  finally
        string s = fldSpec;
        // Cuts the alias first, then the first table qualifier, then brackets. Example: "T.[Fld]
        // as [XX]" becomes "[XX]" after the alias cut, has no dot, and comes out as "XX".
        // "T.[Fld]" becomes "[Fld]" and then "Fld". The " as " search is case-sensitive.
        int k = s.IndexOf(" as ");
        if (k >= 0)
            s = s.Substring(k + 4);
        // Only the first dot counts, so "Db.T.Fld" keeps "T.Fld".
        k = s.IndexOf(".");
        if (k >= 0)
            s = s.Substring(k + 1);
        s = SqlHelper.RemoveBrackets(s, dbms);
        return s;
    }//end of _pureFldName
    /// <summary>
    /// 把Recordset的部分字段内容进行摘要描述，用于日志记录。fldNames 是逗号分隔的fldNames  tableName.FldName as FldAs也可以。
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="fldNames">Table.FLdName as FldAs也可以而不需要提供dbms信息！5.0.11.3【特别在日志记录中】</param>
    /// <param name="dbms"></param>
    /// <param name="withHead">返回字符串中第i个是否含有字段名标识。
    /// 在批量验证日志(如验证函数、验证关系等功能中的日志查询中)中，要按行显示，因此要求摘要中含有头标识；然而在修改日志中则要求直接显示fldValue1,fldValue2显示修改前、后的值。</param>
    /// <returns></returns>
    public static string RecAbstract(IESRecordset rs, string fldNames, DBMSTypes dbms, bool withHead = true, string splitChar = ",")
    {
        // Any error, such as a missing column, is returned as the message text instead of being
        // thrown, so the caller still gets a string for its log.
        try
        {
            if (string.IsNullOrEmpty(fldNames))
                return "";
            string s = "";
            string[] ss = fldNames.Split(',');
            for (int i = 0; i < ss.Length; i++)
            {
                if (i > 0)
                    s += splitChar;
                // withHead writes the name exactly as given in fldNames, alias included, while the
                // value is read with the name that _pureFldName leaves.
                if (withHead)
                {
                    s += ss[i];
                    s += "=";
                }
                s += rs.get_fields(_pureFldName(ss[i], dbms), "").ToString();
            }
            return s;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }//end of RecAbstract(string FldNames)
    /// <summary>
    /// 用于在RecAbstract之前检查fldName互用性，防止被清空
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="FldNames"></param>
    /// <param name="dbms"></param>
    /// <returns></returns>
    public static bool _FldsInRs(IESRecordset rs, string FldNames, DBMSTypes dbms)
    {
        // True only when every listed name, after _pureFldName, has an index of 0 or more in rs.
        // Empty input and the first missing name both return false.
        if (string.IsNullOrEmpty(FldNames))
            return false;
        string[] ss = FldNames.Split(',');
        string s = "";
        bool yes = false;
        for (int i = 0; i < ss.Length; i++)//不能连表查询，只能通用方法，ORACLE和ACCESS仍然方法名区分大小写
        {
            s = _pureFldName(ss[i], dbms);
            yes = rs.TryGetFieldIndex(s) >= 0;
            if (!yes)
                return false;
        }
        return true;
    }//end of _FldsInRs;
    /// <summary>
    /// Stores each field's position in rs as TryGetFieldIndex reports it. As _FldsInRs reads that
    /// call, a negative index means the column is absent.
    /// </summary>
    public static void GetFldColIndexInRs(IESRecordset rs, Dictionary<string, BOFld> flds)
    {
        foreach (BOFld f in flds.Values)
        {
            f.ColIndexInRs = rs.TryGetFieldIndex(f.FldName);
        }
    }

    /// <summary>
    /// 为了统一单号的接口方式，所有的方式都提供类级别的操作日志接口给调用者使用。
    /// 该log类表示 使用DBMS来记录日志。
    /// </summary>
    /// <returns></returns>
    public static void LogAction(ESLogItem logItem, IDBAccessor dba, CESTypeConnState conn)
    {
        // The repository is connected with conn, joined to dba, and then given the item together
        // with dba, in that order.
        ESLogRepo logRepo = new ESLogRepo();
        logRepo.Connect(conn);
        logRepo.JoinTrans(dba);
        logRepo.Add(logItem, dba);
    }
    /// <summary>
    /// 需要该方法原因：带事务情况下，要对同一个accessor进行操作若使用LogAction则会出现cmd在处于打开状态再次调用的情况
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="st"></param>
    /// <param name="funcName"></param>
    /// <param name="opDesc"></param>
    public static void LogSysAction(IDBAccessor dba,CESTypeConnState st, string funcName, string opDesc)
    {
        ESSysLogRepo logRepo = new ESSysLogRepo();
        logRepo.Connect(st);
        logRepo.JoinTrans(dba);
        // The item is always recorded as an ExcelClient user operation with an empty last
        // argument.
        ESLogItem logItem = new ESLogItem(funcName, opDesc, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
        logRepo.Add(logItem);
    }

    public static void LogAction(CESTypeConnState st, string funcName, string opDesc = "", string rtId = "", string rcId = "", string wiId = "",
        CESEnum_LogType logType = CESEnum_LogType.UserOperation)
    {
        // Builds an accessor of its own from st, writes the log row through the dba overload and
        // commits.
        IDBAccessor dba = CreateDba(st);
        LogAction(dba, st, funcName, opDesc, rtId, rcId, wiId, logType);
        // The commit is needed because this accessor belongs to this call only; the dba overload
        // below leaves committing to its caller.
        dba.CommitTrans();
    }
    /// <summary>
    /// 写入操作日志
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="st"></param>
    /// <param name="funcName"></param>
    /// <param name="opDesc"></param>
    /// <param name="rtId"></param>
    /// <param name="rcId"></param>
    /// <param name="wiId"></param>
    /// <param name="logType"></param>
    public static void LogAction(IDBAccessor dba, CESTypeConnState st, string funcName, string opDesc = "", string rtId = "", string rcId = "", string wiId = ""
      , CESEnum_LogType logType = CESEnum_LogType.UserOperation)
    {
        try
        {
            // OpDesc is cut to its first 2000 characters before the insert.
            if (opDesc.Length > 2000)
                opDesc = opDesc.Substring(0, 2000);

            //20210701 在带事务的情况下不符合逻辑 获取id用dba可防止锁表不释放的情况发送
            //单号问题涉及到日志 如传入常见异常日志在事务里会写入日志 所以对于日志的代码获取单号需特殊处理
            string logId = GetSysId_s(dba, CESEnum_SysId.SysIdLogId);

            // Eighteen placeholders, filled by the SetCol calls below in the same order. SetCol
            // appends at cols.count, so reordering those calls would pair values with the wrong
            // columns.
            string s = "insert into ES_Log(LogId,SesId,UserId,UserLogin,UserName,Computer,Ip,AgentId,AgentLogin,AgentName,AppNo,LoginType,LogType,FuncName,OpDesc,RtId,RcId,WiId) values (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            cESParams p = new cESParams();
            SetCol(ref p, "LogId", logId, ESDataTypes.esString);
            SetCol(ref p, "SesId", st.loginInfo.sesId, ESDataTypes.esString);
            SetCol(ref p, "UserId", st.loginInfo.userId, ESDataTypes.esInt);
            SetCol(ref p, "UserLogin", st.loginInfo.userLogin, ESDataTypes.esString);
            SetCol(ref p, "UserName", st.loginInfo.userName, ESDataTypes.esString);
            SetCol(ref p, "Computer", st.clientInfo.computerName, ESDataTypes.esString);
            SetCol(ref p, "Ip", st.clientInfo.ip, ESDataTypes.esString);
            SetCol(ref p, "AgentId", st.loginInfo.agentId, ESDataTypes.esString);
            SetCol(ref p, "AgentLogin", st.loginInfo.agentLogin, ESDataTypes.esString);
            SetCol(ref p, "AgentName", st.loginInfo.agentName, ESDataTypes.esString);
            SetCol(ref p, "AppNo", st.loginInfo.appNo, ESDataTypes.esInt);
            SetCol(ref p, "LoginType", (int)st.loginInfo.loginType, ESDataTypes.esInt);
            SetCol(ref p, "LogType", (int)logType, ESDataTypes.esInt);
            SetCol(ref p, "FuncName", funcName, ESDataTypes.esString);
            SetCol(ref p, "OpDesc", opDesc, ESDataTypes.esString);
            SetCol(ref p, "RtId", rtId, ESDataTypes.esString);
            SetCol(ref p, "RcId", rcId, ESDataTypes.esString);
            SetCol(ref p, "WiId", wiId, ESDataTypes.esString);
            dba.ExecSql(ref s, p);
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as a plain Exception that carries only the message.
            throw new Exception("Error in DBHelper.LogAction: " + ex.Message);
        }
    }

    public static void SetCol(ref cESParams cols, string name, string v, ESDataTypes dataType = ESDataTypes.esString
        , bool isNull = false, string op = null, bool plainText = false, int idxBaseZero = -1)
    {
        // A negative idxBaseZero means append at cols.count, the next free position; a value of 0
        // or more places the parameter at that position.
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (isNull)
        {
            // NULLs of type esNText are bound as esString.
            if (dataType == ESDataTypes.esNText)
            {
                dataType = ESDataTypes.esString;
            }
            cols.SetNull(idx, name, dataType);
        }
        else if (plainText)
        {
            // plainText passes true as SetText's fourth argument. This branch calls v.ToString()
            // without a null check.
            cols.SetText(idx, name, v.ToString(), true, false, op);
        }
        else
        {
            switch (dataType)
            {
                case ESDataTypes.esString:
                    if (v == null)
                        cols.SetText(idx, name, "", false, false, op);
                    else
                        cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
                case ESDataTypes.esInt:
                    // A null or non-numeric string is bound as a NULL int (the true flag) with
                    // value 0 instead of throwing. Numeric text is converted with Convert.ToInt32.
                    if (v == null || (v != null && !Pubfunc.IsNumeric(v.ToString())))
                        cols.SetInt(idx, name, 0, true, op);
                    else
                        cols.SetInt(idx, name, Convert.ToInt32(v), false, op);
                    break;
                case ESDataTypes.esDouble:
                    if (v == null || (v != null && !Pubfunc.IsNumeric(v.ToString())))
                        cols.SetDouble(idx, name, 0, true, op);
                    else
                        cols.SetDouble(idx, name, Convert.ToDouble(v), false, op);
                    break;
                case ESDataTypes.esDateTime:
                    // A null or empty date becomes NULL. Text that Pubfunc.IsDate rejects throws;
                    // a conversion error after that check is turned into NULL by the catch.
                    if (v == null || string.IsNullOrEmpty(v.ToString()))
                    {
                        cols.SetNull(idx, name, dataType);
                    }
                    else
                    {
                        if (!Pubfunc.IsDate(v.ToString()))
                        {
                            throw new Exception(string.Format("Invalid date format:{0}", v.ToString()));
                        }
                        try
                        {
                            cols.SetDate(idx, name, Convert.ToDateTime(v), false, op);
                        }
                        catch
                        {
                            cols.SetNull(idx, name, dataType);//数据库返回的时间的值是空字符串或者是空值，结果就会导致程序报错，修正后将该日期返回为空。
                        }
                    }
                    break;
                // Any other type is bound as text, with null becoming "".
                default:
                    if (v == null)
                        cols.SetText(idx, name, "", false, false, op);
                    else
                        cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
            }
        }
    }
    /// <summary>
    /// Same layout as the string overload, for an int value. bNull starts false and is never set,
    /// so the int and double cases always bind the converted value.
    /// </summary>
    public static void SetCol(ref cESParams cols, string name, int v, ESDataTypes dataType = ESDataTypes.esInt
        , bool isNull = false, string op = null, bool plainText = false, int idxBaseZero = -1)
    {
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (isNull)
        {
            if (dataType == ESDataTypes.esNText)
            {
                dataType = ESDataTypes.esString;
            }
            cols.SetNull(idx, name, dataType);
        }
        else if (plainText)
        {
            cols.SetText(idx, name, v.ToString(), true, false, op);
        }
        else
        {
            bool bNull = false;
            switch (dataType)
            {
                case ESDataTypes.esString:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
                case ESDataTypes.esInt:
                    if (bNull)
                        cols.SetInt(idx, name, 0, true, op);
                    else
                        cols.SetInt(idx, name, Convert.ToInt32(v), false, op);
                    break;
                case ESDataTypes.esDouble:
                    if (bNull)
                        cols.SetDouble(idx, name, 0, true, op);
                    else
                        cols.SetDouble(idx, name, Convert.ToDouble(v), false, op);
                    break;
                case ESDataTypes.esDateTime:
                    if (string.IsNullOrEmpty(v.ToString()))
                    {
                        cols.SetNull(idx, name, dataType);
                    }
                    else
                    {
                        if (!Pubfunc.IsDate(v.ToString()))
                        {
                            throw new Exception(string.Format("Invalid date format:{0}", v.ToString()));
                        }
                        try
                        {
                            cols.SetDate(idx, name, Convert.ToDateTime(v), false, op);
                        }
                        catch
                        {
                            cols.SetNull(idx, name, dataType);//数据库返回的时间的值是空字符串或者是空值，结果就会导致程序报错，修正后将该日期返回为空。
                        }
                    }
                    break;
                default:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
            }
        }
    }
    public static void SetCol(ref cESParams cols, string name, double v, ESDataTypes dataType = ESDataTypes.esDouble
        , bool isNull = false, string op = null, bool plainText = false, int idxBaseZero = -1)
    {
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (isNull)
        {
            if (dataType == ESDataTypes.esNText)
            {
                dataType = ESDataTypes.esString;
            }
            cols.SetNull(idx, name, dataType);
        }
        else if (plainText)
        {
            cols.SetText(idx, name, v.ToString(), true, false, op);
        }
        else
        {
            bool bNull = false;
            switch (dataType)
            {
                case ESDataTypes.esString:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
                case ESDataTypes.esInt:
                    if (bNull)
                        cols.SetInt(idx, name, 0, true, op);
                    else
                        cols.SetInt(idx, name, Convert.ToInt32(v), false, op);
                    break;
                case ESDataTypes.esDouble:
                    if (bNull)
                        cols.SetDouble(idx, name, 0, true, op);
                    else
                        cols.SetDouble(idx, name, Convert.ToDouble(v), false, op);
                    break;
                case ESDataTypes.esDateTime:
                    if (string.IsNullOrEmpty(v.ToString()))
                    {
                        cols.SetNull(idx, name, dataType);
                    }
                    else
                    {
                        if (!Pubfunc.IsDate(v.ToString()))
                        {
                            throw new Exception(string.Format("Invalid date format:{0}", v.ToString()));
                        }
                        try
                        {
                            cols.SetDate(idx, name, Convert.ToDateTime(v), false, op);
                        }
                        catch
                        {
                            cols.SetNull(idx, name, dataType);//数据库返回的时间的值是空字符串或者是空值，结果就会导致程序报错，修正后将该日期返回为空。
                        }
                    }
                    break;
                default:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
            }
        }
    }
    /// <summary>
    /// DateTime overload with the same layout. With the default esDateTime type the value must pass
    /// Pubfunc.IsDate on its ToString text before SetDate binds it.
    /// </summary>
    public static void SetCol(ref cESParams cols, string name, DateTime v, ESDataTypes dataType = ESDataTypes.esDateTime
        , bool isNull = false, string op = null, bool plainText = false, int idxBaseZero = -1)
    {
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (isNull)
        {
            if (dataType == ESDataTypes.esNText)
            {
                dataType = ESDataTypes.esString;
            }
            cols.SetNull(idx, name, dataType);
        }
        else if (plainText)
        {
            cols.SetText(idx, name, v.ToString(), true, false, op);
        }
        else
        {
            bool bNull = false;
            switch (dataType)
            {
                case ESDataTypes.esString:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
                case ESDataTypes.esInt:
                    if (bNull)
                        cols.SetInt(idx, name, 0, true, op);
                    else
                        cols.SetInt(idx, name, Convert.ToInt32(v), false, op);
                    break;
                case ESDataTypes.esDouble:
                    if (bNull)
                        cols.SetDouble(idx, name, 0, true, op);
                    else
                        cols.SetDouble(idx, name, Convert.ToDouble(v), false, op);
                    break;
                case ESDataTypes.esDateTime:
                    if (string.IsNullOrEmpty(v.ToString()))
                    {
                        cols.SetNull(idx, name, dataType);
                    }
                    else
                    {
                        if (!Pubfunc.IsDate(v.ToString()))
                        {
                            throw new Exception(string.Format("Invalid date format:{0}", v.ToString()));
                        }
                        try
                        {
                            cols.SetDate(idx, name, Convert.ToDateTime(v), false, op);
                        }
                        catch
                        {
                            cols.SetNull(idx, name, dataType);//数据库返回的时间的值是空字符串或者是空值，结果就会导致程序报错，修正后将该日期返回为空。
                        }
                    }
                    break;
                default:
                    bNull = false;
                    cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
            }
        }
    }
    /// <summary>
    /// Same index rule as SetCol: a negative idxBaseZero appends at cols.count, and esNText is
    /// bound as esString.
    /// </summary>
    public static void SetColNull(cESParams cols, string name,
        ESDataTypes dataType, int idxBaseZero = -1)
    {
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (dataType == ESDataTypes.esNText)
        {
            dataType = ESDataTypes.esString;
        }
        cols.SetNull(idx, name, dataType);
    }
    /// <summary>
    /// 该方法将设置到集合内的值采用object类型，如果是datetime类型,则可以采用new datetime类型，否则将被认为是String类型
    /// </summary>
    /// <param name="cols"></param>
    /// <param name="name"></param>
    /// <param name="v"></param>
    /// <param name="dataType"></param>
    /// <param name="isNull"></param>
    /// <param name="op"></param>
    /// <param name="plainText"></param>
    /// <param name="idxBaseZero"></param>
    public static void SetColObject(ref cESParams cols, string name, object v, ESDataTypes dataType
    , bool isNull = false, string op = null, bool plainText = false, int idxBaseZero = -1)
    {
        // Differs from the string SetCol in the numeric cases: only string values go through
        // IsNumeric. A boxed number goes straight to Convert, and a non-numeric object of another
        // type throws from Convert.
        int idx = idxBaseZero;
        if (idx < 0)
        {
            idx = cols.count;
        }
        if (isNull)
        {
            if (dataType == ESDataTypes.esNText)
            {
                dataType = ESDataTypes.esString;
            }
            cols.SetNull(idx, name, dataType);
        }
        else if (plainText)
        {
            cols.SetText(idx, name, v.ToString(), true, false, op);
        }
        else
        {
            switch (dataType)
            {
                case ESDataTypes.esString:
                    if (v == null)
                        cols.SetText(idx, name, "", false, false, op);
                    else
                        cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
                case ESDataTypes.esInt:
                    if (v == null || (v is string && !Pubfunc.IsNumeric(v.ToString())))
                        cols.SetInt(idx, name, 0, true, op);
                    else
                        cols.SetInt(idx, name, Convert.ToInt32(v), false, op);
                    break;
                case ESDataTypes.esDouble:
                    if (v == null || (v is string && !Pubfunc.IsNumeric(v.ToString())))
                        cols.SetDouble(idx, name, 0, true, op);
                    else
                        cols.SetDouble(idx, name, Convert.ToDouble(v), false, op);
                    break;
                case ESDataTypes.esDateTime:
                    if (v == null || string.IsNullOrEmpty(v.ToString()))
                    {
                        cols.SetNull(idx, name, dataType);
                    }
                    else
                    {
                        if (!Pubfunc.IsDate(v.ToString()))
                        {
                            throw new Exception(string.Format("Invalid date format:{0}", v.ToString()));
                        }
                        try
                        {
                            cols.SetDate(idx, name, Convert.ToDateTime(v), false, op);
                        }
                        catch
                        {
                            cols.SetNull(idx, name, dataType);//数据库返回的时间的值是空字符串或者是空值，结果就会导致程序报错，修正后将该日期返回为空。
                        }
                    }
                    break;
                default:
                    if (v == null)
                        cols.SetText(idx, name, "", false, false, op);
                    else
                        cols.SetText(idx, name, v.ToString(), false, false, op);
                    break;
            }
        }
    }

    /// <summary>
    /// 基础类型转化为SQLSERVER、ORACLE对应的字段类型
    /// </summary>
    /// <param name="baseType"></param>
    /// <param name="l"></param>
    /// <param name="dec"></param>
    /// <param name="dbms"></param>
    /// <returns></returns>
    public static string TypeSpec(CESEnum_BaseType baseType, int l = 0, int dec = 0
        , DBMSTypes dbms = DBMSTypes.SqlServer)
    {
        // Every DBMS currently uses the SqlServer mapping. dbms is still passed through, so ntext
        // becomes text for other kinds.
        string s = "";
        switch (dbms)
        {
            case DBMSTypes.SqlServer:
                s = _TypeSpec_SqlServer(baseType, l, dec, dbms);
                break;
            default:
                s = _TypeSpec_SqlServer(baseType, l, dec, dbms);
                break;
        }
        return s;
    }//end of TypeSpec

    private static string _TypeSpec_SqlServer(CESEnum_BaseType baseType, int l = 0, int dec = 0, DBMSTypes dbms = DBMSTypes.SqlServer)
    {
        string s = "";
        switch (baseType)
        {

            case CESEnum_BaseType.esBaseTypeNum:
                // Examples: (0,0) and (10,0) give int, (19,0) gives bigint, (10,2) gives
                // decimal(10,2), and (20,0) gives decimal(20,0).
                if (l == 0 && dec == 0)
                    s = "int";
                else if (l <= 10 && dec == 0)
                    s = "int";
                else if (l <= 19 && dec == 0)
                    s = "bigint";
                else
                    s = string.Format("decimal({0},{1})", l, dec);
                break;
            case CESEnum_BaseType.esBaseTypeString:
                s = "nvarchar";
                // A length of 0 leaves nvarchar without a size; l = 50 gives nvarchar(50).
                if (l > 0)
                    s += "(" + l.ToString() + ")";
                break;
            case CESEnum_BaseType.esBaseTypeDate:
                s = "datetime";
                break;
            case CESEnum_BaseType.esBaseTypePic:
            case CESEnum_BaseType.esBaseTypeLink:
                // Picture and link columns are sized directly from l, whatever its value.
                s = "nvarchar(" + l.ToString() + ")";
                break;
            case CESEnum_BaseType.esBaseTypeNText:
                if (dbms != DBMSTypes.SqlServer)
                    s = "text";
                else
                    s = "ntext";
                break;
        }
        return s;
    }

    /// <summary>
    /// 用Orcle和SQLServer都能兼容的方式来检测表是否存在。
    /// Accept two type DBMSTypes.SqlServer or DBMSTypes.Oracle.
    /// 如果DB是Access或其他数据库（SybaseASE），可能需要重载提供其他参数。
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public static bool TableExists(IDBAccessor dba, string tableName)
    {
        // Looks the table up in sysobjects with xType 'U' by default, in sysobjects with subtype$
        // UTAB in the current schema for DM, and in information_schema for OpenGauss/Pgsql. The
        // bound name is always lower-cased.
        bool ret = false;
        IESRecordset rs = null;
        try
        {
            string sql = "select * from sysobjects where name=? and xType='U'";
            if (dba.DBMSType== DBMSTypes.DM)
            {
                sql = "select * from sysobjects where name=? and subtype$ = 'UTAB' and SCHID=CURRENT_SCHID";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss ||dba.DBMSType == DBMSTypes.Pgsql)
            {
                sql = "SELECT * FROM information_schema.TABLES WHERE table_schema=CURRENT_SCHEMA AND table_name=?";
            }
            cESParams p = new cESParams();
            SetCol(ref p, "name", tableName.ToLower(), ESDataTypes.esString);
            rs = dba.ExecQuery(sql, p);
            ret = rs.rowCount > 0;
            return ret;
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper.TableExists: " + ex.Message);
        }
        finally
        {
            // using on a possibly null rs disposes it when the query ran and does nothing when
            // ExecQuery was never reached.
            using (rs) { }
        }
    }
    public static bool ViewExists(IDBAccessor dba, string ViewName)
    {
        // Mirrors TableExists with xType 'V' or subtype$ VIEW. For OpenGauss/Pgsql it queries
        // information_schema.TABLES, which lists views as well as tables.
        bool ret = false;
        IESRecordset rs = null;
        try
        {
            string sql = "select * from sysobjects where name=? and xType='V'";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                sql = "select * from sysobjects where name=? and subtype$ = 'VIEW' and SCHID=CURRENT_SCHID";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                sql = "SELECT * FROM information_schema.TABLES WHERE table_schema=CURRENT_SCHEMA AND table_name=?";
            }
            cESParams p = new cESParams();
            SetCol(ref p, "name", ViewName.ToLower(), ESDataTypes.esString);
            rs = dba.ExecQuery(sql, p);
            ret = rs.rowCount > 0;
            return ret;
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper.TableExists: " + ex.Message);
        }
        finally
        {
            using (rs) { }
        }
    }
    /// <summary>
    /// 只实现SqlServer、Oracle、sybase都可以执行的一种方式。 如果是其他数据库类型，需要重载函数提供新的实现。
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="fldName"></param>
    public static void AddFld(IDBAccessor dba,string tableName, string fldName, string fldType)
    {
        try
        {
            string s = "";
            // The table-existence test is part of the executed batch, so a missing table leaves
            // nothing to alter and raises no error. The single ? is bound to the lower-cased table
            // name at the end.
            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                s = "if exists(select * from sysobjects where name=? and xType='U') ";
                s = s + " alter table [" + tableName + "]";
                s = s + " add [" + fldName + "] " + fldType;
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "declare";
                s += " cnt int;";
                s += "begin";
                s += " select count(*) into cnt from sysobjects where name=? and subtype$ = 'UTAB' and SCHID=CURRENT_SCHID;";
                s += " if cnt > 0 then";
                // In DM and Pgsql the ALTER runs through execute immediate inside an anonymous
                // block. The names are bracketed by SqlHelper.AddSquareBrackets for the DBMS, and
                // fldType is inserted as text.
                s += "  execute immediate 'alter table {0} add {1} {2}';";
                s += "end if;";
                s += "end;";
                s = string.Format(s, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType)
                    , SqlHelper.AddSquareBrackets(fldName, dba.DBMSType), fldType);
            }
            else if (dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "declare";
                s += " cnt int;";
                s += "begin";
                s += " select count(*) into cnt from information_schema.TABLES where table_schema=CURRENT_SCHEMA AND table_name=?;";
                s += " if cnt > 0 then";
                s += "  execute immediate 'alter table {0} add {1} {2}';";
                s += "end if;";
                s += "end;";
                s = string.Format(s, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType)
                    , SqlHelper.AddSquareBrackets(fldName, dba.DBMSType), fldType);
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss)
            {
                s = "declare";
                s += " cnt int;";
                s += "begin";
                s += " select count(*) into cnt from information_schema.TABLES where table_schema=CURRENT_SCHEMA AND table_name=?;";
                s += " if cnt > 0 then";
                // OpenGauss runs the ALTER directly and adds the collation clause that
                // SqlHelper.OpenGaussCollate returns for the type.
                s += "  alter table {0} add {1} {2} {3};";
                s += "end if;";
                s += "end;";
                s = string.Format(s, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType)
                    , SqlHelper.AddSquareBrackets(fldName, dba.DBMSType), fldType,SqlHelper.OpenGaussCollate(fldType));
            }
            else
            {
                throw new Exception("AddFld Not Supported");
            }
            cESParams p = new cESParams();
            p.SetText(0, "name", tableName.ToLower(), false, false, "=");
            dba.ExecSql(ref s, p);
        }
        catch (Exception ex)
        {
            throw new Exception(("Error in DBHelper.AddFld: " + ex.Message));
        }
    }

    /// <summary>
    /// 由于普通类型如字符串NVarchar(20)->NVarchar(260)，使用;以保证理论上无法再修改的ntext类型可以被修改
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <param name="oldName"></param>
    /// <param name="newName"></param>
    /// <param name="newType"></param>
    /// <param name="notNull"></param>
    public static void ModifyFldType(IDBAccessor dba, string tableName, string oldName, string newName, string newType
        ,bool notNull = false)
    {
        //name nvarchar(70) NULL
        //如果表本身不存在，则这个地方退出
        try
        {
            // A missing table returns silently. The type change runs first and the rename second,
            // so both statements use oldName.
            if (!TableExists(dba, tableName))
                return;
            cESParams p = new cESParams();
            string s = "";

            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                // notNull gives "not null"; otherwise the column ends with " null" and is made
                // nullable.
                s = string.Format("alter table [{0}] alter column [{1}] {2} {3} null", tableName, oldName, newType, notNull ? "not" : "");
                dba.ExecSql(ref s, p);//不管alter column是否成功 都先alter 再rename
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = string.Format("alter table \"{0}\" MODIFY \"{1}\" {2} {3} null", tableName, oldName, newType, notNull ? "not" : "");
                dba.ExecSql(ref s, p);
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss)
            {
                s = "begin ";
                s += string.Format("alter table \"{0}\" MODIFY \"{1}\" {2};", tableName, oldName, newType);
                // OpenGauss changes the type and the NULL rule in two statements inside one block,
                // and notNull chooses set or drop not null.
                s += string.Format("alter table \"{0}\" alter column \"{1}\" {2} not null;", tableName, oldName, notNull? "set":"drop");
                s += "end;";
                dba.ExecSql(ref s, p);
            }
            else if (dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "begin ";
                // Pgsql converts the column to nvarchar first and then to newType, and finally
                // sets or drops NOT NULL, all in one block.
                s += string.Format("alter table \"{0}\" alter column \"{1}\" TYPE {2};", tableName, oldName, "nvarchar");
                s += string.Format("alter table \"{0}\" alter column \"{1}\" TYPE {2};", tableName, oldName, newType);
                s += string.Format("alter table \"{0}\" alter column \"{1}\" {2} not null;", tableName, oldName, notNull? "set":"drop");
                s += "end;";
                dba.ExecSql(ref s, p);
            }
            else
            {
                throw new Exception("ModifyFldType Not Supported");
            }

            // The rename uses sp_rename on SqlServer and ALTER TABLE with RENAME for DM, OpenGauss
            // and Pgsql; any other kind throws.
            if (newName != oldName)
            {
                if (dba.DBMSType == DBMSTypes.SqlServer)
                {
                    s = string.Format("exec sp_rename N'{0}.{1}',N'{2}'", tableName, oldName, newName);
                }
                else if (dba.DBMSType == DBMSTypes.DM)
                {
                    s = string.Format("alter table \"{0}\" alter column \"{1}\" RENAME TO \"{2}\"", tableName, oldName, newName);
                }
                else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
                {
                    s = string.Format("alter table \"{0}\" RENAME COLUMN \"{1}\" TO \"{2}\"", tableName, oldName, newName);
                }
                else
                {
                    throw new Exception("ModifyFldType Not Supported");
                }
                dba.ExecSql(ref s, p);
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper.ModifyFldType: " + ex.Message);
        }
    }

    /// <summary>
    /// Equal names do nothing. The statement starts in the sp_rename form, and DM and
    /// OpenGauss/Pgsql swap in their ALTER TABLE form; any other kind runs the sp_rename text.
    /// </summary>
    public static void ModifyFldName(IDBAccessor dba, string tableName, string oldName, string newName)
    {
        try
        {
            //如果表本身不存在，则这个地方退出
            if (!TableExists(dba, tableName))
                return;
            cESParams p = new cESParams();
            string s="";

            if (newName != oldName)
            {
                
                s = string.Format("exec sp_rename N'{0}.{1}',N'{2}'", tableName, oldName, newName);
                if (dba.DBMSType == DBMSTypes.DM)
                {
                    s = string.Format("alter table \"{0}\" alter column \"{1}\" RENAME TO \"{2}\"", tableName, oldName, newName);
                }
                else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
                {
                    s = string.Format("alter table \"{0}\" RENAME COLUMN \"{1}\" TO \"{2}\"", tableName, oldName, newName);
                }
                dba.ExecSql(ref s, p);
            }

        }
        catch (Exception ex)
        {
            throw new Exception(("Error in DBHelper.ModifyFldName: " + ex.Message));
        }
    }

    /// <summary>
    /// 在已有主键的情况下比较要增加的主键索引和原有的字段，如果已经一致则无需处理，否则需要创建新的主键，并删除原来的主键。
    /// 主键和索引在SQLSERVER、Oracle中，完全是同一概念，名称也可以一样。
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <param name="idxName"></param>
    /// <param name="idxFlds"></param>
    public static void CreatePk(IDBAccessor dba, string tableName, string idxName, string idxFlds)
    {
        // Reads the current primary key. If its column list equals idxFlds, nothing changes;
        // otherwise the old key is dropped and the new one is added.
        try
        {
            string s = "";
            string pkName = "", pkFlds = "";
            _GetPkName(dba, tableName, ref pkName, ref pkFlds);
            cESParams p = new cESParams();
            //先删除，再新建
            if (!string.IsNullOrEmpty(pkName))
            {
                // The comparison is a plain string compare against the list from _GetPkName, so
                // any difference in spacing or column order counts as different and rebuilds the
                // key.
                if (pkFlds == idxFlds)
                    return;
                if (dba.DBMSType != DBMSTypes.SqlServer)
                {
                    s = "ALTER TABLE " + SqlHelper.AddSquareBrackets(tableName, dba.DBMSType) + " DROP CONSTRAINT " + pkName;
                }
                else
                {
                    s = "if exists(select * from sysobjects where xType='PK' and name=N'" + pkName + "') ";
                    s = s + " alter table [" + tableName + "] drop constraint [" + pkName + "]";
                }
                dba.ExecSql(ref s, p);
            }

            //再构建新的主键
            idxFlds = SqlHelper.AddSquareBrackets(idxFlds, ',', dba.DBMSType);
            // idxFlds has been bracketed per column above, and the new key is added under idxName.
            if (dba.DBMSType != DBMSTypes.SqlServer)
            {
                s = @"ALTER TABLE " + SqlHelper.AddSquareBrackets(tableName, dba.DBMSType) + " ADD CONSTRAINT " + idxName + " PRIMARY KEY(" + idxFlds + ") ";
            }
            else
            {
                s = "alter table [" + tableName + "]";
                s = s + " add constraint [" + idxName + "] primary key (" + idxFlds + ")";
            }
            dba.ExecSql(ref s, p);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper.CreatePk: " + ex.Message);
        }
    }

    public static bool CheckIndexExists(IDBAccessor dba, string tableName, string idxName)
    {
        IESRecordset rs = null;
        try
        {
            // For OpenGauss/Pgsql both names are lower-cased to match pg_indexes. SqlServer
            // resolves the table through object_id, and any other kind throws.
            string s = "";
            bool toLower = false;
            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                s = "select * from sysindexes where id=object_id(?) and name=?";
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select * from user_indexes,sysobjects where sysobjects.TYPE$='SCH' and sysobjects.ID = CURRENT_SCHID and sysobjects.name = user_indexes.TABLE_OWNER and user_indexes.table_name=? and index_name=?";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT * from pg_indexes WHERE tablename=? AND indexname=?";
                toLower = true;
            }
            else
            {
                throw new Exception("CheckIndexExists Not Supported");
            }
            cESParams p = new cESParams();
            SetCol(ref p, "tableName", toLower ? tableName.ToLower() : tableName, ESDataTypes.esString);
            SetCol(ref p, "idxName", toLower ? idxName.ToLower() : idxName, ESDataTypes.esString);
            rs = dba.ExecQuery(s, p);
            bool bR = rs.rowCount > 0;
            return bR;
        }
        finally
        {
            using (rs) { }
        }
    }

    /// <summary>
    /// create idx on table if not
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <param name="idxName"></param>
    /// <param name="idxFlds"></param>
    /// <param name="isUnique"></param>
    /// <param name="clustered"></param>
    public static void CreateIndex(IDBAccessor dba, string tableName, string idxName, string idxFlds, bool isUnique = false
        , bool clustered = false, bool overwrite = false)
    {
        // Brackets are stripped first so the existence test sees the plain name. An existing index
        // returns early, unless overwrite drops it first.
        tableName = SqlHelper.RemoveBrackets(tableName, dba.DBMSType);
        //因为该函数是建议函数，不会报错，所以忽略工具传入的参数错误或者遗漏，检测返回
        if (CheckIndexExists(dba, tableName, idxName))
        {
            if(overwrite)
                DropIndex(dba, tableName, idxName, true);
            else
                return;
        }
        string s = "";
        if (dba.DBMSType == DBMSTypes.SqlServer)
        {
            // On SqlServer the CREATE is guarded by a table-existence test and placed on the
            // PRIMARY filegroup. {0} is UNIQUE or empty, and {1} is the clustering choice.
            s = string.Format("if exists(select * from sysobjects where name=N'{3}' and xtype='U') create {0} {1} INDEX [{2}] ON [{3}] ({4}) on [PRIMARY]"
                        , (isUnique ? "UNIQUE" : ""), (clustered ? "CLUSTERED" : "NONCLUSTERED")
                        , idxName, tableName, idxFlds);
        }
        else if (dba.DBMSType != DBMSTypes.SqlServer)
        {
            // Other kinds ignore clustered, and idxFlds is used as given, without bracketing.
            s = "create {1} INDEX {2} ON {0} ({3})";
            s = string.Format(s, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType), 
                (isUnique ? "UNIQUE" : ""), SqlHelper.AddSquareBrackets(idxName, dba.DBMSType), idxFlds);
        }
        else
        {
            throw new Exception("CreateIndex Not Supported");
        }
        cESParams p = new cESParams();
        dba.ExecSql(ref s, p);
    }

    public static void DropIndex(IDBAccessor dba, string tableName, string idxName, bool isIndex = false)
    {
        // An index that CheckIndexExists does not find needs no drop. isIndex selects DROP INDEX,
        // otherwise the name is dropped as a table constraint; failures become ESProgException
        // 40805 with the table name and message.
        try
        {
            //因为该函数是建议函数，不会报错，所以忽略工具传入的参数错误或者遗漏，检测返回
            if (!CheckIndexExists(dba, tableName, idxName))
                return;

            string s = "";
            if (isIndex)
            {
                if (dba.DBMSType == DBMSTypes.SqlServer)
                {
                    s = string.Format("drop index [{0}].[{1}]", tableName, idxName);
                }
                else if(dba.DBMSType!= DBMSTypes.SqlServer)
                {
                    s = string.Format("drop index IF EXISTS {0}", SqlHelper.AddSquareBrackets(idxName, dba.DBMSType));
                }
                else
                {
                    throw new Exception("DropIndex Not Supported");
                }
            }
            else
            {
                s = string.Format("alter table {0} drop constraint {1}", SqlHelper.AddSquareBrackets(tableName, dba.DBMSType), SqlHelper.AddSquareBrackets(idxName, dba.DBMSType));
            }
            cESParams p = new cESParams();
            dba.ExecSql(ref s, p);
        }
        catch (Exception ex)
        {
            throw new ESProgException(40805, new string[] { tableName, ex.Message });
        }
    }

    /// <summary>
    /// Drops whatever primary key _GetPkName finds; a table without one is left alone.
    /// </summary>
    public static void DropPk(IDBAccessor dba, string tableName)
    {
        try
        {
            string s = "";
            string pkName = "", pkFlds = "";
            _GetPkName(dba, tableName, ref pkName, ref pkFlds);
            cESParams p = new cESParams();
            if (!string.IsNullOrEmpty(pkName))
            {
                if (dba.DBMSType != DBMSTypes.SqlServer)
                {
                    s = "ALTER TABLE " + SqlHelper.AddSquareBrackets(tableName, dba.DBMSType) + " DROP CONSTRAINT " + pkName;
                }
                else
                {
                    s = "if exists(select * from sysobjects where xType='PK' and name=N'" + pkName + "') ";
                    s = s + " alter table [" + tableName + "] drop constraint [" + pkName + "]";
                }
                dba.ExecSql(ref s, p);
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper.DropPk: " + ex.Message);
        }
    }



    /// <summary>
    /// 获取表的主键名和主键字段
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <param name="pkName"></param>
    /// <param name="pkFlds"></param>
    private static void _GetPkName(IDBAccessor dba, string tableName, ref string pkName, ref string pkFlds)
    {
        IESRecordset rs = null;
        try
        {
            // SqlServer uses sp_helpindex and takes the first row whose description contains
            // "primary key". The DM and OpenGauss/Pgsql queries return only primary-key rows with
            // the same column names, so their first row is taken.
            string s = "sp_helpindex ?";
            bool toLower = false;
            if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select cols.constraint_name as index_name,listagg(column_name,',') within group(order by position) as index_keys,'' as index_description";
                s += " from user_cons_columns cols join user_constraints cons on cols.constraint_name = cons.constraint_name";
                s += " where cons.constraint_type = 'P' and cols.owner = (select name from sysobjects where id=CURRENT_SCHID and type$='SCH')";
                s += " and cols.table_name=?";
                s += " group by cols.constraint_name";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT";
                s += " tc.constraint_name AS index_name,listagg(kcu.column_name,',') within group(order by ordinal_position) AS index_keys,'' as index_description";
                s += " FROM information_schema.table_constraints AS tc JOIN information_schema.key_column_usage AS kcu";
                s += " ON tc.constraint_name = kcu.constraint_name AND tc.constraint_schema = kcu.constraint_schema";
                s += " WHERE tc.constraint_type='PRIMARY KEY' AND tc.table_name=?";
                s += " group by tc.constraint_name";
                toLower = true;
            }
            cESParams p = new cESParams();
            SetCol(ref p, "tableName", toLower ? tableName.ToLower() : tableName, ESDataTypes.esString);
            rs = dba.ExecQuery(s, p);
            string sDesc = "";
            while (!rs.eof)
            {
                sDesc = rs.get_fieldsText("index_description");
                // On SqlServer the match is case-sensitive on "primary key"; any other kind
                // accepts the first row.
                if (sDesc.IndexOf("primary key") >= 0 || dba.DBMSType!=DBMSTypes.SqlServer)
                {
                    pkName = rs.get_fieldsText("index_name");
                    pkFlds = rs.get_fieldsText("index_keys");
                    break;
                }
                rs.MoveNext();
            }
            // pkName and pkFlds keep the values the caller passed in when no key row is found.
            rs.Close();
        }
        catch (Exception ex)
        {
            throw new Exception("Error in DBHelper._GetPkName: " + ex.Message);
        }
        finally
        {
            using (rs) { }
        }
    }

    /// <summary>
    /// 删除字段
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    /// <param name="fldNames">可以是逗号分开的多个字段名</param>
    internal static void DeleteFlds(IDBAccessor dba, string tableName, string fldNames)
    {
        // Outside SqlServer, after a table check, one drop statement per comma-separated field is
        // joined into a single batch. SqlServer puts the whole list into one guarded ALTER.
        string s = "";
        cESParams p = new cESParams();
        if (dba.DBMSType != DBMSTypes.SqlServer)
        {
            if (!TableExists(dba, tableName))
                return;
            string s1 = "alter table {0} drop column {1};";
            string[] ss = fldNames.Split(',');
            for (int i = 0; i < ss.Length; i++)
            {
                Pubfunc.f_appItemToList(string.Format(s1, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType), SqlHelper.AddSquareBrackets(ss[i],dba.DBMSType)), ref s, "", false);
            }
        }
        else
        {
            s = "if exists(select * from sysobjects";
            s += " where name=? and xtype='U')";
            s += " alter table [{0}] drop column {1}";
            // fldNames goes into the statement text unchanged, so names that need brackets must
            // arrive bracketed.
            s = string.Format(s, tableName, fldNames);
            p.SetText(0, "tableName", tableName, false, false, "=");
        }
        dba.ExecSql(ref s, p);//在SQLSERVER、Oracle中都如此使用
    }

    /// <summary>
    /// Same catalogue queries as TableExists, with the lower-cased name bound at slot 0. Errors
    /// propagate, and rs is disposed in finally.
    /// </summary>
    public static bool CheckTableExists(IDBAccessor dba,string tableName)
    {
        IESRecordset rs = null;
        try
        {
            string s = "";
            s = "select * from sysobjects where name=? and xtype='U'";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select * from sysobjects where name=? and subtype$ = 'UTAB' and SCHID=CURRENT_SCHID";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT * FROM information_schema.TABLES WHERE table_schema=CURRENT_SCHEMA AND table_name=?";
            }
            cESParams p = new cESParams();
            p.SetText(0, "tableName", tableName.ToLower(), false, false, "=");
            rs = dba.ExecQuery(s, p);
            bool bRet = rs.rowCount > 0;
            return bRet;
        }
        finally
        {
            using(rs) { }
        }
    }

    /// <summary>
    /// Builds its own accessor from st, and both names are lower-cased before binding. On
    /// SqlServer, id=object_id(?) resolves the table.
    /// </summary>
    public static bool CheckFldExists(CESTypeConnState st,string tableName, string fldName)
    {
        IESRecordset rs = null;
        try
        {
            string str = "";
            if (st.dbmsType == DBMSTypes.DM)
            {
                str = "select * from dba_tab_columns where column_name=? and table_name=? and owner=(select name from sysobjects where id=CURRENT_SCHID and type$='SCH')";
            }
            else if (st.dbmsType == DBMSTypes.OpenGauss || st.dbmsType == DBMSTypes.Pgsql)
            {
                str = "SELECT * FROM information_schema.columns c WHERE table_schema=CURRENT_SCHEMA AND column_name=? AND table_name=?";
            }
            else
            {
                str = "select * from syscolumns where name=? and id=object_id(?)";
            }
            cESParams p = new cESParams();
            p.SetText(0, "name", fldName.ToLower(), false, false, "=");
            p.SetText(1, "id", tableName.ToLower(), false, false, "=");
            IDBAccessor dba = DBHelper.CreateDba(st);
            rs = dba.ExecQuery(str, p);
            bool rBo = rs.rowCount > 0;
            return rBo;
        }
        finally
        {
            using (rs) { }
        }
    }
    
    /// <summary>
    /// Reads the database clock; on any failure or an empty result it falls back to the local
    /// machine's clock.
    /// </summary>
    public static void GetSysDate(IDBAccessor dba, ref DateTime currentDate, ref DateTime currentDateTime)
    {
        try
        {
            string sql = "select getdate() as currentTime";
            if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
                sql = "select now() as currentTime";
            cESParams p = new cESParams();
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (rs != null && !rs.eof)
            {
                DateTime t = rs.get_fieldsDate(0);
                rs.Dispose();
                //返回的因为已经是vDate随时间需要准确到秒，所以
                //格式化，防止传值到后面再+1.DateTime接口问题。SQL的写法问题
                currentDateTime = t;
                // Keeps the date part with the time at 00:00:00. Example: 14:05:09 on some day
                // gives that day at midnight here and the full moment in currentDateTime.
                currentDate = new DateTime(t.Year,t.Month,t.Day);
                return;
            }
        }
        catch (Exception)
        {

        }
        currentDate = DateTime.Today;
        currentDateTime = DateTime.Now;
    }

    /// <summary>
    /// Returns false when neither userId nor sesId is given, after refreshing only the dates.
    /// Otherwise it resolves the user and either returns true or throws.
    /// </summary>
    public static bool GetSysVar(ref CESType_SysVar sysVar,IDBAccessor dba, CESTypeConnState st,string sesId, int userId=0)
    {
        if(userId == 0 && string.IsNullOrEmpty(sesId))
        {
            GetSysDate(dba, ref sysVar.CurrentDate, ref sysVar.CurrentTime);
            return false;
        }
        cESParams p = new cESParams();
        IESRecordset rs = null;
        // A zero userId comes from the session: the current session's user from st, any other
        // session from ES_SesLog in ESSystem.
        if (userId == 0)//用户id为0表示需要根据sesid去求用户id
        {
            if (sesId == st.loginInfo.sesId)
                userId = st.loginInfo.userId;
            else
            {
                SetCol(ref p, "SesId", sesId, ESDataTypes.esString);
                rs = dba.SelectTable("ES_SesLog", "UserId", p, "", "ESSystem", "", false);

                if (rs == null)
                    throw new ESDBException(40202, new string[] { dba.errDescription });
                // A failed query throws ESDBException 40202, and an unknown session throws 40203.
                if (rs.eof)
                    throw new ESDBException(40203, new string[] { sesId });
                userId = rs.get_fieldsInt(0);
                rs.Close();
            }
        }
        //查看是否已经用户信息全是自己的，防止再查询一次更新userId只是为了更新动态信息
        if (userId!=0 && userId == sysVar.UserId)
        {
            // When sysVar already holds this user, only the clock fields are refreshed and the
            // view is not queried.
            GetSysDate(dba, ref sysVar.CurrentDate, ref sysVar.CurrentTime);
            return true;
        }
        //根据userId动态的获取相关的依赖DeptId等的信息，这些依赖的信息根据userId来进行动态的变化
        //完整字段 "vDate,cast(vNow as nvarchar(50)) as vNow,vUserName as UserName,vUserLogin as UserLogin,vUserDisp as DispName,vDeptNo as DeptNo,vDept as DeptName,vDeptFullName as DeptFullName, vOrgNo as OrgNo,vOrg as OrgName,vOrgFullName as OrgFullName"
        //2024-6-18 仅仅需要这几个信息. 查询vNow时会出现 “ Cast Operator is not supported ”（POSTGRES需用char代替），4500+record每次都需要0.6s或更多，若去掉cast快一倍
        p.Clear();
        // p was cleared first, so the SesId parameter from the session lookup is not bound again.
        SetCol(ref p, "UserId", userId, ESDataTypes.esInt);
        rs = dba.SelectTable("ES_v_sysVar_User1", "vDate,vNow,vUserName as UserName,vUserLogin as UserLogin,vUserDisp as DispName,vDeptNo as DeptNo,vDept as DeptName,vDeptFullName as DeptFullName, vOrgNo as OrgNo,vOrg as OrgName,vOrgFullName as OrgFullName", p, "", "", "", false);//对于预登陆的情况
        if (rs == null)
            throw new ESDBException(40202, new string[] { dba.errDescription });
        if (rs.eof)
            throw new ESDBException(40201, new string[] { userId.ToString() });

        sysVar.UserId = userId;
        sysVar.UserLogin = rs.get_fieldsText("UserLogin");
        sysVar.UserName = rs.get_fieldsText("UserName");
        sysVar.UserDispName = rs.get_fieldsText("DispName");
        sysVar.DeptNo = rs.get_fieldsText("DeptNo");
        sysVar.DeptName = rs.get_fieldsText("DeptName");
        sysVar.DeptDispName = "";//暂时不提供这个接口  后续需要完善
        sysVar.DeptFullName = rs.get_fieldsText("DeptFullName");

        // vDate is parsed from text with DateTime.Parse under the current culture, whereas vNow is
        // read as a date directly.
        sysVar.CurrentDate = DateTime.Parse(rs.get_fieldsText("vDate"));
        sysVar.CurrentTime = rs.get_fieldsDate("vNow");       
        sysVar.OrgNo = rs.get_fieldsText("OrgNo");
        sysVar.OrgName = rs.get_fieldsText("OrgName");
        sysVar.OrgDispName = "";//暂时不提供这个接口  后续需要完善
        sysVar.OrgFullName = rs.get_fieldsText("OrgFullName");//end of 5.0.8.3版本变更    

        return true;
    }
    /// <summary>
    /// 命题工具不再使用
    /// </summary>
    /// <param name="baseType"></param>
    /// <param name="l"></param>
    /// <param name="dec"></param>
    /// <returns></returns>
    public static ESDataTypes BaseType2DataType(CESEnum_BaseType baseType, int l = 0, int dec = 0)
    {
        // Numbers without decimals and with a length up to 10 map to esInt, all others to
        // esDouble. Example: l 10, dec 0 gives esInt; l 12, dec 0 gives esDouble, although
        // TypeSpec makes that column a bigint.
        ESDataTypes dataType = ESDataTypes.esString;
        switch (baseType)
        {
            case CESEnum_BaseType.esBaseTypeDate:
                dataType = ESDataTypes.esDateTime;
                break;
            case CESEnum_BaseType.esBaseTypeString:
            case CESEnum_BaseType.esBaseTypePic:
            case CESEnum_BaseType.esBaseTypeLink:
            case CESEnum_BaseType.esBaseTypeNText:
            case CESEnum_BaseType.esBaseTypeFpTmp:
                dataType = ESDataTypes.esString;
                break;
            case CESEnum_BaseType.esBaseTypeNum:
                if (dec == 0 && l <= 10)
                    dataType = ESDataTypes.esInt;
                else
                    dataType = ESDataTypes.esDouble;
                break;
            default:
                break;
        }
        return dataType;
    }
    /// <summary>
    /// 当前只能支持命题工具表格里面的类型到枚举的映射
    /// </summary>
    /// <param name="dataType"></param>
    /// <returns></returns>
    public static ESDataTypes DataTypeString2Enum(string dataType)
    {
        // The type name is lower-cased and matched against comma lists. text and ntext are in the
        // first list and map to esString, and unknown names also map to esString.
        dataType = dataType.ToLower();
        if (Pubfunc.f_itemExists(dataType, "text,ntext,varchar,char,nvarchar,nchar", ","))
            return ESDataTypes.esString;//20129.2.01.20：logsum为ntext类型
        else if (Pubfunc.f_itemExists(dataType, "text,ntext", ","))
            return ESDataTypes.esNText;//去除Word、Link类型
        else if (Pubfunc.f_itemExists(dataType, "tinyint,smallint,int,bigint,integer", ","))
            return ESDataTypes.esInt;
        else if (Pubfunc.f_itemExists(dataType, "money,float,decimal,numeric", ","))
            return ESDataTypes.esDouble;
        else if (Pubfunc.f_itemExists(dataType, "date,time,datetime,datetime2,smalldatetime", ","))
            return ESDataTypes.esDateTime;
        else
            return ESDataTypes.esString;//假如不包含在上述类型中则取为字符串类型，网址：ES7接口表中的gainWayUrl
    }

    private static Dictionary<ESDataTypes, CESEnum_BaseType> dataType2BaseTypeDic = new Dictionary<ESDataTypes, CESEnum_BaseType>() {
        {ESDataTypes.esInt,CESEnum_BaseType.esBaseTypeNum},
        {ESDataTypes.esDouble,CESEnum_BaseType.esBaseTypeNum},
        {ESDataTypes.esString,CESEnum_BaseType.esBaseTypeString},
        {ESDataTypes.esDateTime,CESEnum_BaseType.esBaseTypeDate},
        {ESDataTypes.esNText,CESEnum_BaseType.esBaseTypeNText},
    };
    /// <summary>
    /// Types not in the table map to esBaseTypeString.
    /// </summary>
    public static CESEnum_BaseType DataType2BaseType(ESDataTypes dt)
    {
        CESEnum_BaseType ret = CESEnum_BaseType.esBaseTypeString;
        if (!dataType2BaseTypeDic.TryGetValue(dt, out ret))
        {
            ret = CESEnum_BaseType.esBaseTypeString;
        }
        return ret;
    }

    /// <summary>
    /// 主要用于防止orcale大小写鉴别的问题
    /// </summary>
    /// <param name="dbms"></param>
    /// <returns></returns>
    public static bool DsOpd(DBMSTypes dbms)
    {
        // True for SqlServer and both Oracle kinds.
        return (dbms == DBMSTypes.SqlServer || IsOracle(dbms));
    }
    public static bool IsOracle(DBMSTypes dbms)
    {
        return (dbms == DBMSTypes.Oracle || dbms == DBMSTypes.Oracle8);
    }
    public static bool IsACCESS(DBMSTypes dbms)
    {
        return (dbms == DBMSTypes.Access);
    }

    /// <summary>
    /// esBaseTypeNText maps to esString and every number to esDouble. Unlisted values give
    /// esString.
    /// </summary>
    private static Dictionary<CESEnum_BaseType, ESDataTypes> convertExpType2DataTypeDic = new Dictionary<CESEnum_BaseType, ESDataTypes>() {
        {CESEnum_BaseType.esBaseTypeNum,ESDataTypes.esDouble},
        {CESEnum_BaseType.esBaseTypeString,ESDataTypes.esString},
        {CESEnum_BaseType.esBaseTypeNText,ESDataTypes.esString},
        {CESEnum_BaseType.esBaseTypeDate,ESDataTypes.esDateTime},
    };
    /// <summary>
    /// 将解析出来的表达式的类型转化为数据库中的字段类型.ET.DataType
    /// Convert the expression's CESEnum_BaseType to database ESDataType
    /// if it is esBaseTypeString then return esString.   This is only used by CreateUpdateSpSql method, so you are at your own risk when using other caller.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public static ESDataTypes ConvertExpType2DataType(int t)
    {
        // The int is cast to the enum without a range check, and an unknown value ends up as
        // esString.
        CESEnum_BaseType ct = (CESEnum_BaseType)t;
        return ConvertExpType2DataType(ct);
    }
    public static ESDataTypes ConvertExpType2DataType(CESEnum_BaseType t)
    {
        ESDataTypes et = ESDataTypes.esString;
        if (!convertExpType2DataTypeDic.TryGetValue(t, out et))
        {
            et = ESDataTypes.esString;
        }
        return et;
    }


    /// <summary>
    /// SQLite and MDB share the SQLite names; SqlServer, DM, OpenGauss and Pgsql share the
    /// SqlServer-style names. Any other kind returns "".
    /// </summary>
    public static string InnerType(DBMSTypes dbms,ESDataTypes dataType, int len = 0
        ,int dec = 0,bool isIdentity =false)
    {
        string s = "";
        switch (dbms)
        {
            case DBMSTypes.SQLite:
            case DBMSTypes.MDB:
                s = _InnerType_SQLite(dataType, len, dec);
                break;
            case DBMSTypes.SqlServer:
            case DBMSTypes.DM:
            case DBMSTypes.OpenGauss:
            case DBMSTypes.Pgsql:
                s = _InnerType_Sqlserver(dataType, dbms, len, dec, isIdentity);
                break;
        }
        return s;
    }
    private static string _InnerType_Sqlserver(ESDataTypes dataType, DBMSTypes dbms, int len = 0
        ,int dec = 0, bool isIdentity =false)
    {
        string s = "";
        switch (dataType)
        {
            case ESDataTypes.esString:
                s = string.Format("nvarchar({0})", len);
                break;
            case ESDataTypes.esInt:
                s = "int";
                break;
            case ESDataTypes.esDouble:
                // A decimal without a length is unsized; len 18 with dec 4 gives decimal(18,4).
                s = len > 0 ? string.Format("decimal({0},{1})", len, dec) : "decimal";
                break;
            case ESDataTypes.esDateTime:
                s = "datetime";
                break;
            case ESDataTypes.esNText:
                // esNText becomes blob for OpenGauss/Pgsql and image elsewhere.
                if(dbms ==  DBMSTypes.OpenGauss || dbms == DBMSTypes.Pgsql)
                    s = "blob";
                else
                    s = "image";
                break;
        }
        // Identity adds AUTO_INCREMENT PRIMARY KEY for OpenGauss/Pgsql and identity(1,1)
        // elsewhere. Example: esInt with isIdentity on SqlServer gives "int identity(1,1)".
        if(isIdentity)
        {
            if(dbms == DBMSTypes.Pgsql || dbms == DBMSTypes.OpenGauss)
                s += " AUTO_INCREMENT PRIMARY KEY";  
            else
                s += " identity(1,1)";
        }
        return s;
    }

    private static Dictionary<ESDataTypes, string> innerTypeSQLiteDic = new Dictionary<ESDataTypes, string>() {
        {ESDataTypes.esString,"text"},
        {ESDataTypes.esInt,"integer"},
        {ESDataTypes.esDouble,"numeric"},
        {ESDataTypes.esDateTime,"datetime"},
    };
    private static string _InnerType_SQLite(ESDataTypes dataType, int len = 0, int dec = 0)
    {
        string s = "";

        // esNText and any other unlisted type map to text.
        if (!innerTypeSQLiteDic.TryGetValue(dataType, out s))
        {
            s = "text";//默认是字符串类型
        }
        return s;
    }
    /// <summary>
    /// 删除表格，如果表格存在则继续删除，不存在直接退出
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tableName"></param>
    public static void DropTable(IDBAccessor dba, string tableName)
    {
        // Returns when CheckTableExists finds nothing. SqlServer keeps an exists guard in the
        // statement, while other kinds use drop table if exists.
        if (!CheckTableExists(dba, tableName))
            return;//如果表格不存在则直接退出

        string s = "if exists (select * from sysobjects where name=N'{0}' and xType='U') drop table {1}";
        //注意用这个不能再加参数了，参数会不断叠加的，原因时单引号参数太多？
        s = string.Format(s, tableName, SqlHelper.AddSquareBrackets(tableName, dba.DBMSType));
        if (dba.DBMSType != DBMSTypes.SqlServer)
        {
            s = string.Format("drop table if exists {0}", SqlHelper.AddSquareBrackets(tableName, dba.DBMSType));
        }
        cESParams p = new cESParams();
        dba.ExecSql(ref s, p);//在SQLSERVER、Oracle中都如此使用
    }
    public static void RenameTable(IDBAccessor dba,string oldName,string newName)
    {
        if (!CheckTableExists(dba, oldName))
            return;//如果表格不存在则直接退出

        string s="";
        // Outside SqlServer both names are double-quoted, so their case is kept exactly as passed.
        if (dba.DBMSType != DBMSTypes.SqlServer)
        {
            s = "ALTER TABLE \"{0}\" RENAME TO \"{1}\"";
        }
        else
        {
            s = "exec sp_rename N'{0}',N'{1}'";
        }
        s = string.Format(s, oldName, newName);
        cESParams p = new cESParams();
        dba.ExecSql(ref s, p);
    }

    #region code copyed from PubRoutine(common for server and client)
	
    /// <summary>
    /// Starts from loginInfo.workDir or, when it is empty, from Chart or Temp under the current
    /// directory. Off the web it adds the session and kk as subfolders; the folder is then created,
    /// with errors ignored.
    /// </summary>
    public static string GetKKWkDir(CESTypeConnState st, string kk = "")
    {
        // 50调用制式完成目录初始化； 调用完成O/S当前目录默认为Temp目录；WebServiceLxf类中部分接口使用；
        string s = st.loginInfo.workDir;
        if(string.IsNullOrEmpty(s))
        {
            string bace = System.Environment.CurrentDirectory;
            s = bace + "/" + (DBHelper.ExecOnWeb(st) ? "Chart" : "Temp");
        }
        // On the web the directory is returned without session or kk subfolders.
        if (ExecOnWeb(st))
        {
            //如果在Web，则不要添加SessionId，否则认为是旧版的临时目录。在Web中某些Route决定了只能以appdomain+\\chart为目录根目录，静态世界上，程序并发情况下，以sessionId创建文件夹仍需要被编译器支持访问，偏偏他不认，
            //所以要能访问只能始终保持cahrt为访问目录，根据传入的CommonId来确定顺序（放弃使用加密路径的想法）
        }
        else
        {
            // The EndsWith test keeps the session folder from being added twice when workDir
            // already ends with it. Example: workDir "Temp", sesId "S1" and kk "K" give Temp, S1
            // and K joined by the platform separator.
            if (!string.IsNullOrEmpty(st.loginInfo.sesId) && !s.EndsWith(Path.DirectorySeparatorChar + st.loginInfo.sesId))
                s = s + Path.DirectorySeparatorChar + st.loginInfo.sesId;

            if (!string.IsNullOrEmpty(kk))
            {
                s = s + Path.DirectorySeparatorChar + kk;
            }
        }
        // 仅用于构造依赖的完备的临时目录的目录结果，不保证获取的时候一定能获取到【因为没有设定字符集导致临时目录替换时，WXL中sStr.Replace(..)报异常】
        try
        {
            if (!Directory.Exists(s))
                Directory.CreateDirectory(s);
        }
        catch { }
        return s;
    }//end of GetKKWkDir

    /// <summary>
    /// 仅返回Excel客户端是否需要将服务器文件拿到本地去
    /// </summary>
    public static bool NeedDownLoadXlsFile(CESTypeConnState st)
    {
        //指定为图形界面登陆时需要规则编辑用文件
        if (st.loginInfo.loginType == CESEnum_LoginType.logWpsJsCln)
        {
            // The logWpsJsCln login always needs the file. Any other login needs it only off the
            // web.
            return true;
        }
        return !ExecOnWeb(st);
    }//end of NeedDownLoadXlsFile;
    /// <summary>
    /// 在当前进程中，如果没有指定客户端信息[一般是API、Processor中调用]，则任何情况下均认为是在Web环境运行
    /// </summary>
    /// <param name="st"></param>
    /// <returns></returns>
    public static bool ExecOnWeb(CESTypeConnState st)
    {
        // An assigned state counts as web when appNo is WebClient or WebService. An unassigned one
        // counts as web when Web.config sits in the base directory.
        bool r= ((st.assigned!=0) && (st.loginInfo.appNo == (int)CESEnum_AppNo.WebClient ||
            st.loginInfo.appNo == (int)CESEnum_AppNo.WebService))//如果已经预登陆，那么需要该信息便赋值啦
            ||
            (st.assigned == 0 &&
                File.Exists(AppDomain.CurrentDomain.BaseDirectory+Path.DirectorySeparatorChar+"Web.config"));
        return r;
    }//end of ExecOnWeb;defaultForWeb;
    /// <summary>
    /// 是否在Web下运行（只时ASP.NET环境）
    /// </summary>
    /// <returns></returns>
    public static bool ExecOnWeb()
    {
        // The parameterless form only checks for a wwwroot folder in the base directory, so it can
        // disagree with ExecOnWeb(st).
        return Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "wwwroot");
    }
    /// <summary>
    /// 数据库管理工具中导出程序的文件名（Kingbase、DM），其他数据库为空串
    /// </summary>
    public static string GetDumpexeName(DBMSTypes dbmsType)
    {
        // Any kind other than KINGBASEES and DM gives "".
        return dbmsType == DBMSTypes.KINGBASEES ? "sys_dump" : dbmsType == DBMSTypes.DM ? "dexp" : "";
    }
    /// <summary>
    /// 获取当前C#代码所在的目录
    /// 利用反射机制通过CodeBase获取当前代码的位置.
    /// </summary>
    /// <returns>返回当前程序所在目录.</returns>
    public static string GetCurrentDir()
    {
        // CodeBase is a file URI, so it goes through Uri.LocalPath before the directory is taken;
        // a trailing separator is added.
        string rc = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath) + Path.DirectorySeparatorChar;
        return rc;
    }//end of GetCurrentDir;

    /// <summary>
    /// An unknown session gives an empty CESType_Operator, and only the first row is read.
    /// </summary>
    public static CESType_Operator GetOperator(IDBAccessor dba, string sesId)
    {
        CESType_Operator op = new CESType_Operator();
        cESParams p = new cESParams();
        SetCol(ref p, "SesId", sesId, ESDataTypes.esString);
        IESRecordset rs = dba.SelectTable("ES_v_SessionUser", "*", p, "", "", "", true);
        if (rs.rowCount > 0)
        {
            op.UserId = rs.get_fieldsInt("UserId", 0);
            op.UserLogin = rs.get_fieldsText("UserLogin", "");
            op.UserName = rs.get_fieldsText("UserName", "");
            op.DeptId = rs.get_fieldsInt("DeptId", 0);
            op.DeptName = rs.get_fieldsText("DeptName", "");
            op.AgentId = rs.get_fieldsInt("AgentId", 0);
            op.AgentName = rs.get_fieldsText("AgentName", "");
            op.OpenId = rs.get_fieldsText("OpenId", "");
        }
        rs.Dispose();//触发未释放对象GC机制
        return op;
    }
    /// <summary>
    /// Reads from the current position to the end and leaves rs at eof, so callers must rewind
    /// before reusing it. Example: values 1, 2, 3 give "1,2,3".
    /// </summary>
    public static string LinkFldValue(IESRecordset rs, int fldIndex, string splitChar = ",")
    {
        string s = "";
        bool first = true;
        while (!rs.eof)
        {
            if (!first)
                s += splitChar;
            s += rs.get_fields(fldIndex, "").ToString();
            if (first)
                first = false;
            rs.MoveNext();
        }
        return s;
    }
    /// <summary>
    /// 将一个字段的值用逗号隔开，可用于批量计算。
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="fldName"></param>
    /// <param name="splitChar"></param>
    /// <returns></returns>
    public static string LinkFldValue(IESRecordset rs, string fldName, string splitChar = ",")
    {
        string s = "";
        bool first = true;
        while (!rs.eof)
        {
            if (!first)
                s += splitChar;
            s += rs.get_fields(fldName, "").ToString();
            if (first)
                first = false;
            rs.MoveNext();
        }
        return s;
    }

    /// <summary>
    /// MariaDBMigrate：兼容性改造
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="name"></param>
    /// <param name="dbmsType"></param>
    /// <param name="dataSrc"></param>
    /// <param name="port"></param>
    /// <param name="db"></param>
    /// <param name="uid"></param>
    /// <param name="pwd"></param>
    /// <param name="provider">如果会话节点中设定以 IP[:port]/dbName 的形式给出，则该provider给出ODBC的短语如：MSDASQL.1</param>
    /// <returns></returns>
    public static bool AddLinkSvr(IDBAccessor dba, string name, DBMSTypes dbmsType, string dataSrc, int port = 0, string db = ""
        ,string uid = "", string pwd ="", string provider = "")
    {
        // Registers a linked server with sp_addlinkedserver, choosing the provider per source
        // kind. When uid is given, remote credentials are then mapped with sp_addlinkedsrvlogin.
        // Kinds without a case skip straight to the login step.
        string s = "";
        cESParams p = new cESParams();
        switch (dbmsType)
        {
            case DBMSTypes.SqlServer:
                s = "sp_addlinkedserver @server=?,@srvproduct='',@provider=?,@datasrc=?,@catalog=?";
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provider", string.IsNullOrEmpty(provider) ? "SQLOLEDB":provider, ESDataTypes.esString);
                // A non-zero port is added after a comma. Example: "host" and 1433 give
                // "host,1433".
                SetCol(ref p, "datasrc", dataSrc + (port == 0 ? "" : "," + port.ToString()), ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.Access:
                // The .accdb suffix selects the ACE provider and any other file selects Jet. An
                // explicit provider overrides both and goes into the statement text, not into a
                // parameter.
                string ps = "";
                //20170506 高版本下加载新驱动.如果dataSrc不以.accdb后缀结尾，则还是使用默认的方案。
                if (dataSrc.EndsWith(".accdb",StringComparison.OrdinalIgnoreCase))
                    ps = "Microsoft.ACE.OLEDB.12.0";
                else 
                    ps = "Microsoft.Jet.OLEDB.4.0";
                if (!string.IsNullOrEmpty(provider))
                {
                    ps = provider;
                }
                s = "sp_addlinkedserver @server=?,@srvproduct='OLE DB Provider for Jet',@provider='{0}',@datasrc=?,@catalog=?";
                s = string.Format(s, ps);
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                // A password is passed as the provider string ";pwd=..." through one more bound
                // parameter.
                if (!string.IsNullOrEmpty(pwd))//第三方库需要使用密码并且通过该连接访问(后期要增加访问其他可以采用此连接方式）
                {
                    s = s + ",@provstr=?";
                    SetCol(ref p, "provstr", ";pwd="+pwd, ESDataTypes.esString);
                }
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.Oracle:
                s = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider=?,@datasrc=?,@catalog=?";
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provider", string.IsNullOrEmpty(provider) ? "MSDAORA":provider, ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.Oracle8:
                // Provider options are set first, each as a separate statement. The server is then
                // added with a fetch size, and rpc out is enabled with a freshly cleared parameter
                // list.
                p.Clear();

                s = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'AllowInProcess', 1 ";
                dba.ExecSql(ref s, p, "", false, 0, 0);//单独执行

                s = "sp_MSset_oledb_prop 'ORAOLEDB.Oracle', N'DynamicParameters', 1 ";
                dba.ExecSql(ref s, p, "", false, 0, 0);//单独执行

                s = "sp_addlinkedserver @server=?,@srvproduct='Oracle',@provider=?,@datasrc=?,@catalog=?,@location=N'FetchSize=2000'";
                SetCol(ref p, "name",name, ESDataTypes.esString);
                SetCol(ref p, "provider", string.IsNullOrEmpty(provider) ? "ORAOLEDB.Oracle":provider, ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                dba.ExecSql(ref s, p);

                s = "sp_serveroption @server=?, @optname=N'rpc out', @optvalue=N'true'";

                p.Clear();
                SetCol(ref p, "name", name, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.SybaseASE:
                int port1 = port;
                // A port of 0 becomes 5000. Without uid, the provider string uses User ID=sa with
                // an empty pwd.
                if (port1 == 0)
                    port1 = 5000;
                string provstr = "";
                provstr = "Provider=Sybase.ASEOLEDBProvider;";
                if (!string.IsNullOrEmpty(uid))
                    provstr += string.Format("User ID={0};pwd={1};", uid, pwd);
                else
                    provstr += "User ID=sa;pwd=;";

                s = "sp_addlinkedserver @server=?,@srvproduct='',";
                s += "@provider='Sybase.ASEOLEDBProvider',";
                s += "@datasrc=null,@location=null,";
                s += "@provstr=?,@catalog=?";
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provstr", provstr, ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.MySql:
            case DBMSTypes.TeraData:
            case DBMSTypes.DB2:
            case DBMSTypes.Informix:
            case DBMSTypes.DM:
            case DBMSTypes.ODBCFullDSN:
                string db1 = db;
                // For MySql and TeraData the catalog is sent as "".
                if (dbmsType == DBMSTypes.MySql || dbmsType == DBMSTypes.TeraData)
                    db1 = "";//mysql、TERADATA驱动中已经存在catalog的处理，所以此处参数不用
                s = "sp_addlinkedserver @server=?,@srvproduct='',@provider=?,";
                s += "@datasrc=?,@catalog=?";

                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provider",string.IsNullOrEmpty(provider) ? "MSDASQL":provider, ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                SetCol(ref p, "catalog", db1, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.SybaseIQ:
                s = "sp_addlinkedserver @server=?,@srvproduct='',@provider=?,";
                s += "@datasrc=?";
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provider", string.IsNullOrEmpty(provider) ? "ASAProv.90":provider, ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.HANA:
                s = "sp_addlinkedserver @server=?,@srvproduct='SAPHana',@provider=?,@datasrc=?,@catalog=?";
                SetCol(ref p, "name", name, ESDataTypes.esString);
                SetCol(ref p, "provider", string.IsNullOrEmpty(provider) ? "MSDASQL":provider , ESDataTypes.esString);
                SetCol(ref p, "datasrc", dataSrc, ESDataTypes.esString);
                SetCol(ref p, "catalog", db, ESDataTypes.esString);
                dba.ExecSql(ref s, p);
                break;
        }

        // Access gets only the login mapping, without a remote user or password.
        if (!string.IsNullOrEmpty(uid))
        {
            s = "sp_addlinkedsrvlogin @rmtsrvname = ?, @useself = 'False', @locallogin = NULL";
            p.Clear();
            SetCol(ref p, "name", name, ESDataTypes.esString);
            if (dbmsType != DBMSTypes.Access)//20190221 bug修正 .Access类型的话 这样是错误的。 Microsoft Access上进行链接
            {
                s += ",@rmtuser = ?,@rmtpassword = ?";

                SetCol(ref p, "uid", uid, ESDataTypes.esString);
                SetCol(ref p, "pwd", pwd, ESDataTypes.esString);
            }
            dba.ExecSql(ref s, p);
        }
        return true;
    }//end of AddLinkSvr;
    
    /// <summary>
    /// 限达梦
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="name"></param>
    /// <param name="dbmsType"></param>
    /// <param name="dataSrc"></param>
    /// <param name="port"></param>
    /// <param name="db"></param>
    /// <param name="uid"></param>
    /// <param name="pwd"></param>
    /// <param name="provider"></param>
    /// <returns></returns>
    public static bool AddLinkSvr_DM(IDBAccessor dba, string name, DBMSTypes dbmsType, string dataSrc, int port = 0, string db = ""
        , string uid = "", string pwd = "", string provider = "")
    {
        // Creates a DM link: ODBC for DM, SqlServer and HANA, and ORACLE with the user upper-cased
        // for both Oracle kinds; every other kind throws. Name, user, password and data source are
        // formatted into the statement text.
        string s = "";
        cESParams p = new cESParams();
        switch (dbmsType)
        {
            case DBMSTypes.DM:
                s = string.Format("create link \"{0}\" connect 'ODBC' with \"{1}\" identified by \"{2}\" using '{3}';", name, uid, pwd, dataSrc);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.SqlServer:
                s = string.Format("create link \"{0}\" connect 'ODBC' with \"{1}\" identified by \"{2}\" using '{3}';", name, uid, pwd, dataSrc);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.SybaseIQ:
                throw new Exception("暂不支持此数据库");
            case DBMSTypes.Oracle8:
            case DBMSTypes.Oracle:
                s = string.Format("create link \"{0}\" connect 'ORACLE' with \"{1}\" identified by \"{2}\" using '{3}';", name, uid.ToUpper(), pwd, dataSrc);
                dba.ExecSql(ref s, p);
                break;
            case DBMSTypes.ODBCFullDSN:
                throw new Exception("暂不支持此数据库");
            case DBMSTypes.Access:
                throw new Exception("暂不支持此数据库");
            case DBMSTypes.DB2:
                throw new Exception("暂不支持此数据库");
            case DBMSTypes.HANA:
                s = string.Format("create link \"{0}\" connect 'ODBC' with \"{1}\" identified by \"{2}\" using '{3}';", name, uid, pwd, dataSrc);
                dba.ExecSql(ref s, p);
                break;
            default:
                throw new Exception("暂不支持此数据库");
        }
        return true;
    }
    
    public static bool AddLinkSvr_Kingbase(IDBAccessor dba, string name, DBMSTypes dbmsType, string dataSrc, int port = 0, string db = ""
        , string uid = "", string pwd = "", string provider = "")
    {
        throw new Exception("暂不支持");
    }
	
    /// <summary>
    /// MariaDBMigrate：兼容性改造
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    internal static bool RemoveLinkSvr(IDBAccessor dba,string name)
    {
        // On SqlServer a missing linked server returns true without running anything. Other kinds
        // run their drop directly, and DM uses DROP LINK IF EXISTS with the name concatenated.
        DBMSTypes dbmsType = DBMSTypes.SqlServer;
        string ds = "";
        int port = 0;
        string db = "";

        if (dba.DBMSType == DBMSTypes.SqlServer)
        {
            if (!CheckLinkSvrExists(dba, name, ref dbmsType, ref ds, ref port, ref db))
                return true;//链接服务器不存在直接退出
        }
        /*---例外情况*/
        string s = "sp_dropserver ?, 'droplogins'";
        if (dba.DBMSType == DBMSTypes.DM)
        {
            s = "DROP LINK IF EXISTS " + name;
        }
        /*---例外情况*/

        cESParams p = new cESParams();
        SetCol(ref p, "server", name, ESDataTypes.esString);
        dba.ExecSql(ref s, p);
        return true;
    }
    /// <summary>
    /// 检查链接的数据库服务器是否存在
    /// </summary>
    /// <param name="name"></param>
    /// <param name="dbmsType"></param>
    /// <param name="dataSrc"></param>
    /// <param name="port"></param>
    /// <param name="catalog"></param>
    /// <returns></returns>
    private static bool CheckLinkSvrExists(IDBAccessor dba, string name,ref DBMSTypes dbmsType,ref string dataSrc
        ,ref int port,ref string catalog)
    {
        IESRecordset rs = null;
        try
        {
            cESParams p = new cESParams();
            SetCol(ref p, "srvname", name, ESDataTypes.esString);
            // Reads master's sysservers row for the name. A data source "host,port" is split into
            // dataSrc and port, and an unparsable port leaves 0. The provider name sets dbmsType;
            // an unknown provider leaves dbmsType as passed.
            rs = dba.SelectTable("sysservers", "*", p, "", "master");
            if (rs.eof)
                return false;

            string providerName = rs.get_fieldsText("providername", "");
            string dataSource = rs.get_fieldsText("datasource","");
            catalog = rs.get_fieldsText("catalog","");
            port = 0;

            string dsTmp = "", sTmp = "";
            if (Pubfunc.SplitStr(dataSource, ',', ref dsTmp, ref sTmp))
            {
                dataSrc = dsTmp;
                int.TryParse(sTmp, out port);
            }
            else
            {
                dataSrc = dataSource;
            }
            switch (providerName)
            {
                case "SQLOLEDB":
                    dbmsType = DBMSTypes.SqlServer;
                    break;
                case "Microsoft.ACE.OLEDB.12.0":
                case "Microsoft.Jet.OLEDB.4.0":
                    dbmsType = DBMSTypes.Access;
                    break;
                case "MSDAORA":
                    dbmsType = DBMSTypes.Oracle;
                    break;
                case "ORAOLEDB.Oracle":
                    dbmsType = DBMSTypes.Oracle8;
                    break;
                case "Sybase.ASEOLEDBProvider":
                    dbmsType = DBMSTypes.SybaseASE;
                    break;
                case "MSDASQL":
                    dbmsType = DBMSTypes.ODBCDSN;
                    break;
                case "ASAProv.90":
                    dbmsType = DBMSTypes.SybaseIQ;
                    break;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure becomes ESCustomedException 40815 with the server name and message.
            throw new ESCustomedException(40815, new string[] { name, ex.Message });
        }
        finally
        {
            using (rs) { }
        }
    }
    #endregion

    /// <summary>
    /// A SqlServer dbName without a dot gets db..table, leaving the owner empty; a dbName that
    /// already holds a dot gets one dot. Example: ("T","Db") gives "Db..T", and ("T","Db.dbo")
    /// gives "Db.dbo.T".
    /// </summary>
    public static string GetTableName(string tabName, string dbName = "", DBMSTypes dbms = DBMSTypes.SqlServer)
    {
        string s = "";
        if (string.IsNullOrEmpty(dbName))
            s = tabName;
        else
        {
            if (dbms == DBMSTypes.SqlServer)//sqlserver中db.owner.table,错误
                s = dbName + "." + (!dbName.Contains(".") ? "." : "") + tabName;
            else
                s = dbName + "." + tabName;
        }
        return s;
    }
    /// <summary>
    /// 获取指定表的字段长度,Map表result/match/tally多个fld的数据类型不会变化可以只获取一次的.
    /// 目前该方法不再供服务器及工具类中核心业务功能使用
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="table"></param>
    /// <returns></returns>
    public static Dictionary<string, int> GetColumnLen(IDBAccessor dba, string table)
    {
        // Keys are lower-cased column names. Length is 0 for ntext; otherwise it is col_prec, or
        // col_len when the precision is 0. The DM and OpenGauss/Pgsql queries report col_prec as
        // 0, so their character length is used.
        Dictionary<string, int> dic = new Dictionary<string, int>();
        if (string.IsNullOrEmpty(table))
            return dic;

        string sql = "exec sp_MShelpcolumns @tablename=?";
        bool toLower = false;
        if (dba.DBMSType == DBMSTypes.DM)
        {
            sql = "select column_name as col_name,data_type as col_basetypename,0 as col_prec,char_length as col_len, data_scale as col_scale";
            sql += " from dba_tab_columns where table_name=? and owner=(select name from sysobjects where id=CURRENT_SCHID and type$='SCH')";
        }
        else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
        {
            sql = "SELECT column_name AS col_name,data_type AS col_basetypename,0 as col_prec,character_maximum_length as col_len, 0 as col_scale";
            sql += " FROM information_schema.columns c WHERE table_schema=CURRENT_SCHEMA AND table_name=?";
            toLower = true;
        }
        cESParams p = new cESParams();
        SetCol(ref p, "tablename", toLower ? table.ToLower() : table, ESDataTypes.esString);
        IESRecordset rs = null;
        try
        {
            rs = dba.ExecQuery(sql, p);
            CESType_DDColumn fld = null;
            string fldName = "";
            int iLen = 0, iScale = 0;
            while (!rs.eof)
            {
                fld = new CESType_DDColumn();
                fldName = rs.get_fieldsText("col_name", "");
                if (rs.get_fieldsText("col_basetypename", "").ToLower() == "ntext")
                {
                    iLen = 0;
                }
                else
                {
                    iLen = rs.get_fieldsInt("col_prec", 0);
                    if (iLen == 0)
                        iLen = rs.get_fieldsInt("col_len", 0);
                }
                iScale = rs.get_fieldsInt("col_scale", 0);
                dic.Add(fldName.ToLower(), iLen);
                rs.MoveNext();
            }
            return dic;
        }
        catch (Exception ex)
        {
            throw new ESCustomedException(ex.Message);
        }
        finally
        {
            using (rs) { }
        }
    }//end of GetColumnLen

    /// <summary>
    /// Returns 0 when the query gives no row, and rs is closed in finally.
    /// </summary>
    public static int GetSqlServerVer(CESTypeConnState st)
    {
        int ver = 0;

        IESRecordset rs = null;
        IDBAccessor dba = DBHelper.CreateDba(st);
        try
        {
            rs = dba.ExecQuery("select cast(databasepropertyex('master', 'version') as int ) as Ver");
            //2000是250；2005是611；2008是655【猜测应该是状态级别，如sp_1，sp_2.准确的数值准确到几位？】
            if (rs != null && rs.rowCount > 0)
            {
                ver = Convert.ToInt32(rs.get_fields("Ver", null));
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            if (rs != null)
            {
                rs.Close();
            }
        }
        return ver;
    }//GetSqlServerVer;
    
    /// <summary>
    /// Codes: 1 numeric (esInt without decimals, esDouble with them), 2 string, 3 date. Every other
    /// code is string.
    /// </summary>
    public static ESDataTypes GetBaseTypeFromBaseTypeInDB(int btInDB, int dec = 0)
    {
        ESDataTypes dt;
        switch (btInDB)
        {
            case 1:
                dt = dec == 0 ? ESDataTypes.esInt : ESDataTypes.esDouble;
                break;
            case 2://不用再处理esFpTemp啦
                dt = ESDataTypes.esString;
                break;
            case 3:
                dt = ESDataTypes.esDateTime;
                break;
            default:
                dt = ESDataTypes.esString;
                break;
        }
        return dt;
    }
    /// <summary>
    /// 返回指定类型类型的缺省值
    /// </summary>
    /// <param name="baseType"></param>
    /// <returns></returns>
    public static object DftValue(CESEnum_BaseType baseType)
    {
        // Unlike DftValue(ESDataTypes), numbers default to an int 0 here.
        object v;
        switch (baseType)
        {
            case CESEnum_BaseType.esBaseTypeNum:
                v = 0;
                break;
            case CESEnum_BaseType.esBaseTypeString:
                v = "";
                break;
            case CESEnum_BaseType.esBaseTypeDate:
                v = new DateTime();
                break;
            default:
                v = "";
                break;
        }
        return v;
    }//end of DftValue;

    /// <summary>
    /// 获取包含指定字段串中所有字段的表名串。
    /// 这个函数返回值每次测试时都有区别！估计与排序有关
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="flds"></param>
    /// <returns></returns>
    public static string GetTabsContainsFlds(IDBAccessor dba, string flds)
    {
        string tn = "";
        IESRecordset rs = null;
        try
        {
            // The comma list becomes a quoted SQL IN list with single quotes doubled. Example:
            // "A,B'C" becomes "'A','B''C'".
            flds = "'" + flds.Replace("'", "''").Replace(",", "','") + "'";
            //由于，df.Descr in ('robbery')会把robbery这个表名也返回来
            string s = "";
            if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select distinct cols.table_name from dba_tab_columns cols, sysobjects objs";
                s += " where cols.column_name in (" + flds + ") and cols.table_name = objs.name and objs.subtype$ = 'UTAB' and objs.SCHID = CURRENT_SCHID";
                s += " and cols.owner = (select name from sysobjects where id = CURRENT_SCHID and type$='SCH')";
                s += " order by cols.table_name desc";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT t.table_name FROM information_schema.TABLES t, information_schema.columns c ";
                s += " WHERE c.table_schema=CURRENT_SCHEMA AND t.table_type='BASE TABLE' and t.table_name=c.table_name and c.column_name IN (" + flds.ToLower() + ")";
                s += " ORDER BY t.table_name desc";
            }
            else
            {
                // A table is listed when it has any of the fields. Names come in descending order
                // and are joined with commas.
                s = "select [name] from sysobjects where id in (select id from syscolumns where [name] in (" + flds + ")) and xtype='U' order by [name] desc";
            }
            rs = dba.ExecQuery(s);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref tn, ",", false);

                rs.MoveNext();
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            if (rs != null) rs.Close();
        }
        return tn;
    }

    /// <summary>
    /// CESTypeconnState请调用方负责，一定要给默认，本函数只使用到该参数db
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="st"></param>
    /// <param name="db"></param>
    /// <param name="tname"></param>
    /// <param name="from"></param>
    /// <param name="where"></param>
    /// <param name="w"></param>
    public static void InsertData2_d_(IDBAccessor dba, CESTypeConnState st,string db, string tname, string from, string where, cESParams w)
    {
        IESRecordset rs = null;
        try
        {
            // Copies rows into the <tname>_d_ table only when sync is on for the target database
            // and that table exists there. A db different from dba's gets an accessor of its own.
            IDBAccessor dba1 = dba;
            CESTypeConnState st1 = st;
            if (!string.IsNullOrEmpty(db))
            {
                if (dba1.db != db)
                {
                    st1.db = db;
                    dba1 = CreateDba(st1,"");
                }
            }
            if (!CheckNeedSync(dba1))
                return;
            string s1 = tname + "_d_";
            string s = "";
            bool toLower = false;
            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                s = "select [name] from sysobjects where [name] = ? and xtype='U'";
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select name from sysobjects where subtype$ = 'UTAB' and name = ? and SCHID=CURRENT_SCHID;";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT table_name FROM information_schema.TABLES WHERE table_schema=CURRENT_SCHEMA AND table_name=?";
                toLower = true;
            }
            else
            {
                throw new Exception("InsertData2_d_ Not Supported");
            }
            cESParams p = new cESParams();
            SetCol(ref p, "name", toLower ? s1.ToLower() : s1, ESDataTypes.esString);
            rs = dba1.ExecQuery(s, p);//防止部分库和应用系统同同步配置DB不同
            if (rs.eof)
                return;//防止部分库和应用系统同同步配置DB不同

            // With db set, the target is qualified with db and the DBMS's separator. Example:
            // tname "T", from "T" and where "Id=?" give "insert into Db" + separator + "T_d_
            // select T.* from T where Id=?", with w binding the placeholders.
            string dbp = string.IsNullOrEmpty(db) ? "" : db + SqlHelper.DBNameSepTName(st.dbmsType);
            s = "insert into "+dbp + s1 + " select " + tname + ".* from " + from;

            if (!string.IsNullOrEmpty(where))
                s = s + " where " + where;

            //Excel默认是异步调用，所以正常情况下，如果没有瑕疵，那么不至于把数据搞成空掉。
            bool bR = dba.ExecSql(ref s, w);
            // ExecSql signals failure by returning false, and the message comes from
            // dba.errDescription.
            if (!bR)
                throw new Exception(dba.errDescription);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }
    }

    /// <summary>
    /// 表中包含UpdTime字段时刷新其值
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="tname"></param>
    /// <param name="from"></param>
    /// <param name="where"></param>
    /// <param name="w"></param>
    public static void RefreshUpdTime(IDBAccessor dba, string tname, string from, string where, cESParams w)
    {
        // Sets UpdTime to the database clock only when tname has an UpdTime column. from and where
        // are appended as given, and w binds the placeholders in where.
        IESRecordset rs = null;
        try
        {
            //检测是否包含该字段
            string s = "";
            bool toLower = false;
            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                s = "select [name] from sysobjects where [name] = ? and id in (select id from syscolumns where [name] = 'UpdTime') and xtype='U'";
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select name from sysobjects where name = ? and id in (select id from syscolumns where name = 'UpdTime') and subtype$ = 'UTAB' and SCHID=CURRENT_SCHID";
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "SELECT table_name FROM information_schema.columns c WHERE table_schema=CURRENT_SCHEMA AND table_name=? AND column_name='updtime'";
                toLower = true;
            }
            else
            {
                throw new Exception("RefreshUpdTime Not Supported");
            }
            cESParams p = new cESParams();
            SetCol(ref p, "name", toLower ? tname.ToLower() : tname, ESDataTypes.esString);
            rs = dba.ExecQuery(s, p);
            if (rs.eof)
                return; //如果不包含该字段，说明不进行Upd时间同步

            // getdate() is the default form, and OpenGauss/Pgsql use now().
            s = "update " + tname + " set UpdTime=getdate()";
            if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
                s = "update " + tname + " set UpdTime=now()";
            if (!string.IsNullOrEmpty(from))
                s += " from " + from;

            if (!string.IsNullOrEmpty(where))
                s = s + " where " + where;

            bool bR = dba.ExecSql(ref s, w);
            if (!bR)
                throw new Exception(dba.errDescription);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            if (rs != null)
                rs.Close();
        }
    }

    /// <summary>
    /// 获取当前用户所拥有的权限所有数据库
    /// </summary>
    /// <param name="st"></param>
    /// <param name="uid"></param>
    public static List<string> GetGlobalUserDb(CESTypeConnState st, string uid)
    {
        // The query always runs in ESSystem. A department path is matched against each ES_DeptApp
        // department as ".id.", so applications granted to departments above the user also count.
        // Example: path ".1.5.9." matches DeptId 5.
        if (st.db != "ESSystem")
            st.db = "ESSystem";
        IDBAccessor dba = CreateDba(st);
        // 50组织机构路径方案兼容调整[使用聚合处理]
        string sql = @"SELECT distinct app.Db
          FROM ES_User u left join ES_Dept d on u.DeptId = d.DeptId
          left join  ES_DeptApp a on d.Path like '%.'+ convert(varchar(10), a.DeptId) +'.%'
          left join ES_Application app on a.AppId = app.AppId where UserLogin=?";
        // OpenGauss/Pgsql build the same pattern with || and cast instead of + and convert.
        if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
        {
            sql = @"SELECT distinct app.Db
              FROM ES_User u left join ES_Dept d on u.DeptId = d.DeptId
              left join  ES_DeptApp a on d.Path like '%.'|| cast(a.DeptId AS varchar(10)) ||'.%'
              left join ES_Application app on a.AppId = app.AppId where UserLogin=?";
        }
        cESParams p = new cESParams();
        p.SetText(0, "UserLogin", uid, false, false, "=");
        IESRecordset rs = dba.ExecQuery(sql, p);
        if (rs == null) throw new Exception(dba.errDescription);
        List<string> lRet = new List<string>();
        while (!rs.eof)
        {
            lRet.Add(rs.get_fieldsText("Db"));

            rs.MoveNext();
        }
        return lRet;
    }
    /// <summary>
    /// 清理无效引用和数据，暂时依赖ES_V_DataRef视图，故订阅时建议不要刷该视图来进行无效数据清理工作，且发布时必须保证该视图是可用的（只依赖ES_Fact）
    /// 
    /// "delete from ESCC_20110714 where FactId not in (select FactId from es_fact);"+
    /// 20110722 bug1.修正
    /// 20130418.增加在Orcle中的支持，去掉其对SqlServer的数据表/参数的依赖（参数未作检查）
    /// 20220422 新增和数据筛选算法一样的clear逻辑：先筛选数据，然后转成语句直接执行（测试友好，且输出内容更明确）
    /// </summary>
    /// <param name="st"></param>
    public static void DeleteInvalidRef(CESTypeConnState st)
    {
        // Skips ESSystem. Otherwise all deletes run as one batch followed by a commit, and a
        // failed commit throws ESDBException.
        if (st.db.ToLower() == "essystem")
            return;
        IDBAccessor dba = CreateDba(st);
        string s = "";
        // Each rule table loses the rows whose reference in ES_v_DataRef has no RtName, and
        // ES_Rules is handled last in this group.
        s += "delete from ES_RuleFill where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleFill.ruleId = RefId );";
        s += "delete from ES_RuleQry where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleQry.ruleId = RefId );";
        s += "delete from ES_RuleUpd where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleUpd.ruleId = RefId );";
        s += "delete from ES_RuleNewCase where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleNewCase.ruleId = RefId );";
        s += "delete from ES_RuleDelCase where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleDelCase.ruleId = RefId );";
        s += "delete from ES_RuleDelDetail where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleDelDetail.ruleId = RefId );";
        s += "delete from ES_RuleInsDetail where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleInsDetail.ruleId = RefId );";
        s += "delete from ES_RuleInsDT where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleInsDT.ruleId = RefId );";
        s += "delete from ES_URuleFill where exists (select 1 from ES_v_DataRef where RtName is null and ES_URuleFill.ruleId = RefId );";
        s += "delete from ES_URuleFillRt where exists (select 1 from ES_v_DataRef where RtName is null and ES_URuleFillRt.ruleId = RefId );";
        s += "delete from ES_RuleRel_DT where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleRel_DT.ruleId = RefId );";
        s += "delete from ES_RuleRel_DTFld where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleRel_DTFld.ruleId = RefId );";
        s += "delete from ES_RuleRel_Rtfs where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleRel_Rtfs.ruleId = RefId );";
        s += "delete from ES_RuleRel_Rtts where exists (select 1 from ES_v_DataRef where RtName is null and ES_RuleRel_Rtts.ruleId = RefId );";
        s += "delete from ES_Rules where exists (select 1 from ES_v_DataRef where RtName is null and ES_Rules.ruleId = RefId );";
        //删除表中以及ES_V_DataRef视图底层引用中都未包含的Rule表的数据（不应该出现）,如果某表为空， 则可能导致清除所有rule，该判断必须放在最后
        //需要特别注意：第三方数据库，底层引用的表和Wd表是同名且不存在的情况
        s += "delete from ES_Rules where not exists (select 1 from ES_Tmp where ES_Rules.rtId = rtId union select 1 from ES_TmpWord where ES_Rules.rtId = rtId);";

        // After ES_Rules has been pruned, the dependent rule tables drop rows whose ruleId is no
        // longer in ES_Rules, so these statements must come after the ES_Rules deletes.
        s += "delete from ES_RuleRel_DtFld where not exists(select ruleId from es_rules where ES_RuleRel_DtFld.ruleid=es_rules.ruleid);";
        s += "delete from ES_RuleRel_Dt where not exists(select ruleId from es_rules where ES_RuleRel_Dt.ruleid=es_rules.ruleid);";
        s += "delete from ES_URuleFill where not exists(select ruleId from es_rules where ES_URuleFill.ruleid=es_rules.ruleid);";
        s += "delete from ES_RuleRel_Rtts where not exists(select ruleId from es_rules where ES_RuleRel_Rtts.ruleid=es_rules.ruleid);";
        s += "delete from ES_RuleRel_Rtfs where not exists(select ruleId from es_rules where ES_RuleRel_Rtfs.ruleid=es_rules.ruleid);";
        s += "delete from ES_RuleFill where not exists(select ruleId from es_rules where ES_RuleFill.ruleid=es_rules.ruleid);";
        s += "delete from ES_URuleFillRt where not exists(select ruleId from es_rules where ES_URuleFillRt.ruleid=es_rules.ruleid);";

        // Standard-field and data-reference rows that point at missing fill standards are removed
        // last.
        s += "delete from ES_StdFld where StdId not in (select StdId from es_fillstd);";
        //编辑器无法在Access\ORACLE数据库中删除内置引擎表的数据引用填表标
        //需要特别注意：不能在第三方数据库，底层引用的表和wd表是同名且不存在的情况下执行下列第三方数据库的语句。
        s += "delete from ES_DataRef where refType=2 and objType=2 and cast(refId as int) not in (select stdId from es_fillstd);";
        s += "delete from ES_DataRef where objtype = 2 and refType = 2 and not exists(select 1 from ES_RTF_STD where cast(ES_DataRef.Mainrefid as int) = ES_RTF_STD.rtfId and cast(ES_DataRef.refId as int) = ES_RTF_STD.StdId) ;";
        dba.ExecSql(ref s);
        bool bRet = dba.CommitTrans();
        if (!bRet) throw new ESDBException(dba.errDescription);
    }

    /// <summary>
    /// 同步模式下各数据库ID前缀的缓存
    /// </summary>
    /// <returns></returns>
    private static Dictionary<string, string> m_hPrefixIdForSync = new Dictionary<string, string>();

    /// <summary>
    /// 同步模式下各个数据库是否配置了同步参数
    /// 20130123 add usedb索引，对HashTable-sysinfoidnomdb进行管理.2011-07-25调整为使用Dictionary而不是Hashtable.2013-1-23.重要的是，如果dba.DB=“”，则服务器将自动去数据并赋值（作为一种约定不再表述为“ES_”）.
    /// 数据库别名：1.ES_HomeInfo达到目的;2.多个数据库配置同一设备的情况HOME表无法区分,则设备采用原始数据库,HOME采用数据库连接本身的设备别名[FROM_DB]
    /// </summary>
    private static Dictionary<string, int> m_hNeedSync = new Dictionary<string, int>();
    /// <summary>
    /// The result is cached per lower-cased database name, 1 for on and 0 for off. The lock guards
    /// only the dictionary, so two first calls may both query, and the first one to store its value
    /// wins.
    /// </summary>
    internal static bool CheckNeedSync(IDBAccessor dba)
    {
        lock (m_hNeedSync)
        {
            if (m_hNeedSync.ContainsKey(dba.db.ToLower()))
                return m_hNeedSync[dba.db.ToLower()] == 1;
        }

        // For ESSystem itself, sync counts as on when any row has UseSync = 1. Other databases
        // need their own row with UseSync 1, and a missing row means off.
        bool isEsDb = dba.db.ToLower() == "essystem";

        IESRecordset rs;
        cESParams p = new cESParams();
        string sql;
        bool bRet = false;

        if (isEsDb)//如果是系统系统数据库，那么不需要使用Where DB=？
        {
            sql = "select UseSync from ESSystem..ES_SyncSetting where UseSync = 1";
            if (dba.DBMSType != DBMSTypes.SqlServer)
                sql = sql.Replace("ESSystem..", "ESSystem.");
            rs = dba.ExecQuery(sql, p);
            using (rs)
            {
                bRet = !rs.eof;
            }
        }
        else
        {
            sql = "select UseSync from ESSystem..ES_SyncSetting where DB=?";
            if (dba.DBMSType != DBMSTypes.SqlServer)
                sql = sql.Replace("ESSystem..", "ESSystem.");
            SetCol(ref p, "DB", dba.db, ESDataTypes.esString);

            rs = dba.ExecQuery(sql, p);
            using (rs)
            {
                if (!rs.eof)
                {
                    bRet = rs.get_fieldsInt("UseSync", 0) == 1;
                }
                else
                {
                    bRet = false;
                }
            }
        }
        lock (m_hNeedSync)
        {
            if (!m_hNeedSync.ContainsKey(dba.db.ToLower()))
                m_hNeedSync.Add(dba.db.ToLower(), bRet ? 1 : 0);
        }
        return bRet;
    }

    /// <summary>
    /// 判断指定数据库中是否存在ES_HomeInfo表
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="db"></param>
    /// <returns></returns>
    internal static bool IsESdb(IDBAccessor dba, string db)
    {
        // SqlServer formats the db name into the statement. DM finds the schema by name, and
        // OpenGauss/Pgsql use a lower-cased schema name and the lower-case table name.
        bool ret = false;
        cESParams p = new cESParams();
        string s = string.Format("select * from {0}..sysobjects where name='{1}' and xtype='U'", db, "ES_HomeInfo");
        if (dba.DBMSType == DBMSTypes.DM)
        {
            s = string.Format("select * from sysobjects where name='{0}' and subtype$ = 'UTAB' and schid=(select id from sysobjects where name=? and type$='SCH')", "ES_HomeInfo");
            SetCol(ref p, "name", db, ESDataTypes.esString);
        }
        else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
        {
            s = "SELECT * FROM information_schema.tables c WHERE table_schema=? AND table_name='es_homeinfo'";
            SetCol(ref p, "table_schema", db.ToLower(), ESDataTypes.esString);
        }
        IESRecordset rs = dba.ExecQuery(s, p);
        using (rs)
        {
            ret = rs.rowCount > 0;
        }
        return ret;
    }

    /// <summary>
    /// 判断指定数据库中是否没有任何用户表
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="db"></param>
    /// <returns></returns>
    internal static bool ExistsNullDB(IDBAccessor dba, string db)
    {
        // True only when the count of user tables is 0. Unsupported kinds and any error give
        // false.
        try
        {
            string s = "";
            cESParams p = new cESParams();
            if (dba.DBMSType == DBMSTypes.SqlServer)
            {
                s = string.Format("select count(*) from {0}..sysobjects where xtype='U'", db);
            }
            else if (dba.DBMSType == DBMSTypes.OpenGauss || dba.DBMSType == DBMSTypes.Pgsql)
            {
                s = "select count(*) from pg_tables where schemaname = ?";
                SetCol(ref p, "schemaname", db.ToLower(), ESDataTypes.esString);
            }
            else if (dba.DBMSType == DBMSTypes.DM)
            {
                s = "select count(*) from dba_tables where owner = ?";
                SetCol(ref p, "owner", db, ESDataTypes.esString);
            }
            else
            {
                throw new Exception("unknown " + dba.DBMSType.ToString());
            }
            IESRecordset rs = dba.ExecQuery(s, p);
            using (rs)
            {
                if (rs == null)
                    return false;
                return rs.get_fieldsInt(0) == 0;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 复杂标准用于获取数据库名、设备名、工装名、查询名、功能模块名/菜单编码等参数使用【一站式平台模式】
    /// 本程序暂时没有提供判别是否是综合分析数据库（对于一站式平台中功能数据库，服务器不需要查找该信息）
    /// 但是特别需要注意，在一站式中，实际运行的数据库是指功能数据库，查找的信息是在ESSystem..ES_Application
    /// (或者调用方需要在connState中提供db信息，否则默认为ESSystem可能是个问题）.因为本程序中只提供针对ESSystem库的查询
    /// 考虑dbname大小写开关
    /// </summary>
    /// <param name="st"></param>
    /// <returns></returns>
    public static string GetDBManageTool(CESTypeConnState st)
    {

        // Reads DBManageTool from the ES_SysInfo row with Id 1 in ESSystem. No row, or any error,
        // gives "".
        try
        {
            CESTypeConnState st1 = st;
            st1.db = "ESSystem";

            IDBAccessor dba = CreateDba(st1);
            cESParams p = new cESParams();
            p.SetInt( 0, "Id", 1, false,"=");

            IESRecordset rs = dba.SelectTable("ES_SysInfo", "DBManageTool", p, "", "", "", false);

            if (rs.eof)
            {
                return "";
            }
            return rs.get_fieldsText(0,"");
        }
        catch(Exception)
        {
            return "";
        }
    }
    /// <summary>
    /// 查询数据库的兼容模式
    /// </summary>
    /// <param name="dba"></param>
    public static CesEnum_DBCompatibilityMode GetDBCompMode(IDBAccessor dba)
    {
        // Only Pgsql is queried: a database_mode of mysql, in any case, gives MySql, any other
        // value gives Oracle, and no row throws. All other kinds report Oracle.
        if(dba.DBMSType == DBMSTypes.Pgsql)
        {
            string sql;
            cESParams p = new CLDBCommon.cESParams();
            sql = "SHOW database_mode";
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (!rs.eof)
            {
                string modetext = rs.get_fieldsText(0).ToLower();
                if (modetext == "mysql")
                    return CesEnum_DBCompatibilityMode.MySql;
                else
                    return CesEnum_DBCompatibilityMode.Oracle;
            }
            else {
                throw new Exception("Get CompatibilityMode Error.");
            }
        }
        else {
            return CesEnum_DBCompatibilityMode.Oracle;
        }
    }
}//end of DBHelper;
