// Stand-in for the native CDBCommon20 library behind 022_CLDBCommon's SWIG proxies, written from
// the proxies and their callers: the CDBCommonPINVOKE entry points the proxies call. Each IntPtr is a
// handle to a managed object (CDBCommonObjects.cs); the work is in CDBCommonAccessor.cs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace CLDBCommon {

internal static partial class CDBCommonPINVOKE {
  static Accessor A(HandleRef h) => O<Accessor>(h);
  static Recordset R(HandleRef h) => O<Recordset>(h);
  static ParamSet P(HandleRef h) => O<ParamSet>(h);
  static PData D(HandleRef h) => O<PData>(h);
  static DataSource DS(HandleRef h) => O<DataSource>(h);
  static SvrInfo SI(HandleRef h) => O<SvrInfo>(h);
  static Proxy PX(HandleRef h) => O<Proxy>(h);
  static Agent AG(HandleRef h) => O<Agent>(h);

  public static void FreeWCharBuffer(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }

  // ---- delete_ (the proxies' Dispose): the handle goes; objects others hold stay ----
  public static void delete_IDBAccessor(HandleRef h) => Free(h.Handle);
  public static void delete_IESRecordset(HandleRef h) => Free(h.Handle);
  public static void delete_cESParams(HandleRef h) { P(h)?.Clear(); Free(h.Handle); }
  public static void delete_Param(HandleRef h) => Free(h.Handle);
  public static void delete_BlobParam(HandleRef h) => Free(h.Handle);
  public static void delete_cDBAccessorCreator(HandleRef h) { if (h.Handle != TheCreator.H) Free(h.Handle); }
  public static void delete_DBAgent(HandleRef h) => Free(h.Handle);
  public static void delete_ESDataSource(HandleRef h) => Free(h.Handle);
  public static void delete_ESSvrInfo(HandleRef h) => Free(h.Handle);
  public static void delete_ProxyInfo(HandleRef h) => Free(h.Handle);

  // ---- cDBAccessorCreator ----
  public static IntPtr new_cDBAccessorCreator() => Ptr(new Creator());
  public static IntPtr cDBAccessorCreator_instance() => Ptr(TheCreator);
  public static IntPtr cDBAccessorCreator_CreateAccessor__SWIG_0(HandleRef self, HandleRef svr, HandleRef proxy, string token, int dbms, int driver, bool isLocal, bool isWeb, string sesId, string serverIniInfo) {
    SvrInfo s = SI(svr) ?? new SvrInfo();
    Accessor a = Accessors.GetOrAdd(Key(s.Ip, s.Port, s.Db, sesId), k => new Accessor {
      Server = s.Ip, Port = s.Port, Db = s.Db, SesId = sesId ?? "", Dbms = dbms, IsLocal = isLocal, IsWeb = isWeb, IniInfo = serverIniInfo ?? "" });
    lock (a) {
      a.Token = token ?? "";
      if (!string.IsNullOrEmpty(serverIniInfo) && serverIniInfo != a.IniInfo) { a.IniInfo = serverIniInfo; a.Src = null; if (a.Tx == null) a.Close(); }
    }
    return Ptr(a);
  }
  public static IntPtr cDBAccessorCreator_CreateAccessor__SWIG_1(HandleRef self, HandleRef svr, HandleRef proxy, string token, int dbms, int driver, bool isLocal, bool isWeb, string sesId) =>
    cDBAccessorCreator_CreateAccessor__SWIG_0(self, svr, proxy, token, dbms, driver, isLocal, isWeb, sesId, "");
  public static void cDBAccessorCreator_RemoveAccessor__SWIG_0(HandleRef self, HandleRef svr, string sesId) {
    SvrInfo s = SI(svr) ?? new SvrInfo();
    if (Accessors.TryRemove(Key(s.Ip, s.Port, s.Db, sesId), out Accessor a)) lock (a) a.Close();
  }
  /// <summary>A local SQLite store per key: in memory when no file is named.</summary>
  public static IntPtr cDBAccessorCreator_CreateAccessor__SWIG_2(HandleRef self, string key, string file) =>
    Ptr(Locals.GetOrAdd(key ?? "", k => new Accessor { LocalKey = k, SqliteFile = file ?? "", Db = k, Dbms = dsSqlite, IsLocal = true }));
  public static void cDBAccessorCreator_InitSqlite(HandleRef self, HandleRef p) { Accessor a = A(p); a?.Run(0, () => { a.Open(); return 0; }); }
  public static int cDBAccessorCreator_errNumber(HandleRef self) => O<Creator>(self)?.ErrNum ?? 0;
  public static IntPtr cDBAccessorCreator_errDescription(HandleRef self) => S(O<Creator>(self)?.ErrDesc);
  public static void cDBAccessorCreator_RemoveAccessor__SWIG_1(HandleRef self, string key) {
    if (Locals.TryRemove(key ?? "", out Accessor a)) lock (a) a.Close();
  }
  public static bool cDBAccessorCreator_CheckIsLocal(HandleRef self, string server) {
    string s = (server ?? "").Trim();
    if (s == "" || s == "." || s.Equals("localhost", StringComparison.OrdinalIgnoreCase) || s.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
    return IPAddress.TryParse(s, out IPAddress ip) && (IPAddress.IsLoopback(ip) || NetworkInterface.GetAllNetworkInterfaces()
      .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(ip)));
  }
  /// <summary>Closes the server connections (the pooled ones too, so that a database can be dropped);
  /// the next call reads server.ini again.</summary>
  public static void cDBAccessorCreator_clearSqlServerConns(HandleRef self) {
    foreach (Accessor a in Accessors.Values) lock (a) { a.Close(); a.Src = null; a.IniInfo = ""; }
    Npgsql.NpgsqlConnection.ClearAllPools();
  }

  // ---- IDBAccessor ----
  public static int IDBAccessor_ErrNumber(HandleRef h) => A(h).ErrNum;
  public static IntPtr IDBAccessor_ErrDescription(HandleRef h) => S(A(h).ErrDesc);
  public static void IDBAccessor_myRaiseError(HandleRef h, int n, string d) { A(h).ErrNum = n; A(h).ErrDesc = d ?? ""; }
  public static bool IDBAccessor_closed(HandleRef h) => A(h).Conn == null;
  public static bool IDBAccessor_InTrans(HandleRef h) => A(h).Tx != null;
  public static bool IDBAccessor_InQryBatch(HandleRef h) => A(h).InBatch;
  public static bool IDBAccessor_IsLocal(HandleRef h) => A(h).IsLocal;
  public static int IDBAccessor_dbmsType(HandleRef h) => A(h).Dbms;
  public static int IDBAccessor_RsListLengh(HandleRef h) => A(h).RsList.Count;
  public static IntPtr IDBAccessor_get_rsListItem_nouse(HandleRef h, int i) { Accessor a = A(h); return i >= 0 && i < a.RsList.Count ? Ptr(a.RsList[i]) : IntPtr.Zero; }
  public static int IDBAccessor_CommandCount(HandleRef h) => A(h).Batch.Count;
  public static int IDBAccessor_AffectedRows(HandleRef h) => A(h).Affected;
  public static IntPtr IDBAccessor_Server(HandleRef h) => S(A(h).Server);
  public static int IDBAccessor_port(HandleRef h) => A(h).Port;
  public static IntPtr IDBAccessor_Db(HandleRef h) => S(A(h).Db);
  public static void IDBAccessor_set_isNotLocal(HandleRef h) => A(h).IsLocal = false;
  /// <summary>sql's "?" take paras in order, once per parameter row; plainText runs sql as it is.</summary>
  public static bool IDBAccessor_ExecSql(HandleRef h, ref IntPtr sql, HandleRef paras, string dsName, bool plainText, int useTrans) {
    Accessor a = A(h); string s = Marshal.PtrToStringUni(sql); ParamSet p = P(paras);
    return a.Run(false, () => { a.ExecSql(s, p, plainText, useTrans != 0); return true; });
  }
  public static int IDBAccessor_InsertTable__SWIG_0(HandleRef h, string table, HandleRef cols, string db, string dsName, int useTrans) {
    Accessor a = A(h); return a.Run(-1, () => { a.Insert(table, P(cols), db, useTrans != 0); return 0; });
  }
  public static int IDBAccessor_InsertTable__SWIG_1(HandleRef h, string table, HandleRef cols, string db, string dsName) => IDBAccessor_InsertTable__SWIG_0(h, table, cols, db, dsName, 1);
  public static int IDBAccessor_InsertTable__SWIG_2(HandleRef h, string table, HandleRef cols, string db) => IDBAccessor_InsertTable__SWIG_0(h, table, cols, db, "", 1);
  public static int IDBAccessor_InsertTable__SWIG_3(HandleRef h, string table, HandleRef cols) => IDBAccessor_InsertTable__SWIG_0(h, table, cols, "", "", 1);
  public static int IDBAccessor_UpdateTable(HandleRef h, string table, HandleRef set, HandleRef wheres, string db, string dsName, int useTrans) {
    Accessor a = A(h); return a.Run(-1, () => { a.Update(table, P(set), P(wheres), db, useTrans != 0); return 0; });
  }
  public static int IDBAccessor_DeleteTable(HandleRef h, string table, HandleRef wheres, string db, string dsName, int useTrans) {
    Accessor a = A(h); return a.Run(-1, () => { a.Delete(table, P(wheres), db, useTrans != 0); return 0; });
  }
  public static IntPtr IDBAccessor_SelectTable(HandleRef h, string table, string flds, HandleRef wheres, string orderBy, string db, string dsName, int size, int no, bool noLock) {
    Accessor a = A(h); return Ptr(a.Run(null, () => a.SelectTable(table, flds, P(wheres), orderBy, db, size, no, noLock)));
  }
  public static IntPtr IDBAccessor_ExecQuery(HandleRef h, string sql, HandleRef paras, string dsName, int size, int no) {
    Accessor a = A(h); return Ptr(a.Run(null, () => a.Select(sql, Args(P(paras), 0), size, no)));
  }
  /// <summary>Runs the query now. clearList empties the recordset list first; unless clearLast, the
  /// result stays in the list too. plainText runs sql as it is.</summary>
  public static IntPtr IDBAccessor_CommitQuery(HandleRef h, string sql, HandleRef paras, string dsName, int size, int no, bool plainText, bool clearList, bool clearLast, bool logAction) {
    Accessor a = A(h);
    return Ptr(a.Run(null, () => {
      if (clearList) a.ClearList();
      Recordset rs = a.Query(sql, plainText ? null : Args(P(paras), 0), size, no);
      if (!clearLast) a.RsList.Add(rs);
      return rs;
    }));
  }
  public static bool IDBAccessor_BeginTrans(HandleRef h) { Accessor a = A(h); return a.Run(false, () => { a.Open(); a.Tx ??= a.Conn.BeginTransaction(); return true; }); }
  public static bool IDBAccessor_CommitTrans(HandleRef h) { Accessor a = A(h); return a.Run(false, () => { a.EndTx(true); return true; }); }
  public static int IDBAccessor_RollbackTrans(HandleRef h) { Accessor a = A(h); return a.Run(-1, () => { a.EndTx(false); return 0; }); }
  /// <summary>A batch's results are the list from its first entry on: what an earlier query left in the list goes out of it (it is not freed).</summary>
  public static int IDBAccessor_BeginQueryBatch(HandleRef h) { Accessor a = A(h); lock (a) { a.Batch.Clear(); a.RsList.Clear(); a.InBatch = true; } return 0; }
  public static bool IDBAccessor_ExecQueryBatch(HandleRef h) { Accessor a = A(h); return a.Run(false, a.ExecBatch); }
  public static void IDBAccessor_ClearRsList(HandleRef h) { Accessor a = A(h); lock (a) a.ClearList(); }
  public static int IDBAccessor_SetBlob__SWIG_0(HandleRef h, string table, HandleRef cols, HandleRef wheres, string db, string dsName) {
    Accessor a = A(h); return a.Run(-1, () => { a.Update(table, P(cols), P(wheres), db, true); return 0; });
  }
  public static int IDBAccessor_SetBlob__SWIG_1(HandleRef h, string table, HandleRef cols, HandleRef wheres, string db) => IDBAccessor_SetBlob__SWIG_0(h, table, cols, wheres, db, "");
  public static int IDBAccessor_CloseConn(HandleRef h) { Accessor a = A(h); return a.Run(-1, () => { a.Close(); return 0; }); }
  public static int IDBAccessor_MakeSql(HandleRef h, ref IntPtr sql, HandleRef paras) {
    Accessor a = A(h); string s = Marshal.PtrToStringUni(sql);
    string r = a.Run<string>(null, () => a.MakeSql(s, P(paras)));
    if (r == null) return -1;
    SetRefStr(ref sql, r);
    return 0;
  }
  public static bool IDBAccessor_SaveIntoLocalDB__SWIG_0(HandleRef h, HandleRef rs, string table, string kk, string fldsNotWrite) {
    Accessor a = A(h); return a.Run(false, () => a.SaveInto(R(rs), table, kk, fldsNotWrite));
  }
  public static bool IDBAccessor_SaveIntoLocalDB__SWIG_1(HandleRef h, HandleRef rs, string table, string kk) => IDBAccessor_SaveIntoLocalDB__SWIG_0(h, rs, table, kk, "");

  // ---- IESRecordset ----
  public static int IESRecordset_errNumber(HandleRef h) => R(h).ErrNum;
  public static IntPtr IESRecordset_errDescription(HandleRef h) => S(R(h).ErrDesc);
  public static void IESRecordset_myRaiseError(HandleRef h, int n, string d) { R(h).ErrNum = n; R(h).ErrDesc = d ?? ""; }
  public static void IESRecordset_ClearError(HandleRef h) { R(h).ErrNum = 0; R(h).ErrDesc = ""; }
  public static int IESRecordset_RowCount(HandleRef h) => R(h).Rows.Count;
  public static int IESRecordset_totalCount(HandleRef h) => R(h).Total;
  public static int IESRecordset_dbmsType(HandleRef h) => R(h).Dbms;
  public static int IESRecordset_FieldCount(HandleRef h) => R(h).Names.Length;
  public static IntPtr IESRecordset_get_fieldName(HandleRef h, int i) { Recordset r = R(h); return S(i >= 0 && i < r.Names.Length ? r.Names[i] : ""); }
  public static int IESRecordset_get_fieldIndex(HandleRef h, string name) => R(h).Field(name);
  public static int IESRecordset_TryGetFieldIndex(HandleRef h, string name) => R(h).Index(name);
  public static int IESRecordset_get_fieldType__SWIG_0(HandleRef h, int i) { Recordset r = R(h); return i >= 0 && i < r.Types.Length ? r.Types[i] : 0; }
  public static int IESRecordset_get_fieldType__SWIG_1(HandleRef h, string name) => IESRecordset_get_fieldType__SWIG_0(h, R(h).Field(name));
  public static int IESRecordset_get_fieldScale__SWIG_0(HandleRef h, int i) { Recordset r = R(h); return i >= 0 && i < r.Scales.Length ? r.Scales[i] : 0; }
  public static int IESRecordset_get_fieldScale__SWIG_1(HandleRef h, string name) => IESRecordset_get_fieldScale__SWIG_0(h, R(h).Field(name));
  public static bool IESRecordset_get_fieldIsNull__SWIG_0(HandleRef h, int i) => R(h).Cur(i) == null;
  public static bool IESRecordset_get_fieldIsNull__SWIG_1(HandleRef h, string name) => R(h).Cur(R(h).Field(name)) == null;
  public static void IESRecordset_setFieldsText(HandleRef h, int col, int row, string v) {
    Recordset r = R(h);
    if (row >= 0 && row < r.Rows.Count && col >= 0 && col < r.Names.Length) r.Rows[row][col] = v;
  }
  public static IntPtr IESRecordset_get_fieldsText__SWIG_0(HandleRef h, int i, string dft) => S(Txt(R(h).Cur(i), dft));
  public static IntPtr IESRecordset_get_fieldsText__SWIG_1(HandleRef h, int i) => S(Txt(R(h).Cur(i), ""));
  public static IntPtr IESRecordset_get_fieldsText__SWIG_2(HandleRef h, string name, string dft) => S(Txt(R(h).Cur(R(h).Field(name)), dft));
  public static IntPtr IESRecordset_get_fieldsText__SWIG_3(HandleRef h, string name) => S(Txt(R(h).Cur(R(h).Field(name)), ""));
  public static int IESRecordset_get_fieldsInt__SWIG_0(HandleRef h, int i, int dft) => Int(R(h).Cur(i), dft);
  public static int IESRecordset_get_fieldsInt__SWIG_1(HandleRef h, int i) => Int(R(h).Cur(i), 0);
  public static int IESRecordset_get_fieldsInt__SWIG_2(HandleRef h, string name, int dft) => Int(R(h).Cur(R(h).Field(name)), dft);
  public static int IESRecordset_get_fieldsInt__SWIG_3(HandleRef h, string name) => Int(R(h).Cur(R(h).Field(name)), 0);
  public static double IESRecordset_get_fieldsDouble__SWIG_0(HandleRef h, int i, double dft) => Dbl(R(h).Cur(i), dft);
  public static double IESRecordset_get_fieldsDouble__SWIG_1(HandleRef h, int i) => Dbl(R(h).Cur(i), 0);
  public static double IESRecordset_get_fieldsDouble__SWIG_2(HandleRef h, string name, double dft) => Dbl(R(h).Cur(R(h).Field(name)), dft);
  public static double IESRecordset_get_fieldsDouble__SWIG_3(HandleRef h, string name) => Dbl(R(h).Cur(R(h).Field(name)), 0);
  public static void IESRecordset_Release(HandleRef h) => IESRecordset_Close(h);
  public static void IESRecordset_Close(HandleRef h) { Recordset r = R(h); if (r != null) { r.Rows = new System.Collections.Generic.List<object[]>(); r.Pos = 0; } }
  /// <summary>Writes the field's bytes to fileName; a NULL field writes nothing and sets isNull.</summary>
  public static bool IESRecordset_ReadBlobToFile__SWIG_0(HandleRef h, int i, string fileName, ref bool isNull) {
    Recordset r = R(h); object v = r.Cur(i);
    isNull = v == null;
    if (isNull) return true;
    try { File.WriteAllBytes(fileName, v as byte[] ?? Encoding.UTF8.GetBytes(Txt(v, ""))); return true; }
    catch (Exception e) { r.ErrNum = -1; r.ErrDesc = e.Message; return false; }
  }
  public static bool IESRecordset_ReadBlobToFile__SWIG_1(HandleRef h, string name, string fileName, ref bool isNull) => IESRecordset_ReadBlobToFile__SWIG_0(h, R(h).Field(name), fileName, ref isNull);
  public static bool IESRecordset_ReadBlobToStr__SWIG_0(HandleRef h, int i, ref IntPtr s, ref bool isNull) {
    object v = R(h).Cur(i);
    isNull = v == null;
    SetRefStr(ref s, Txt(v, ""));
    return true;
  }
  public static bool IESRecordset_ReadBlobToStr__SWIG_1(HandleRef h, string name, ref IntPtr s, ref bool isNull) => IESRecordset_ReadBlobToStr__SWIG_0(h, R(h).Field(name), ref s, ref isNull);
  public static bool IESRecordset_Eof(HandleRef h) => R(h).Eof;
  public static bool IESRecordset_bof(HandleRef h) => R(h).Pos < 0 || R(h).Rows.Count == 0;
  public static void IESRecordset_MoveNext(HandleRef h) { Recordset r = R(h); if (r.Pos < r.Rows.Count) r.Pos++; }
  public static void IESRecordset_MovePrevious(HandleRef h) { Recordset r = R(h); if (r.Pos >= 0) r.Pos--; }
  public static void IESRecordset_MoveFirst(HandleRef h) => R(h).Pos = 0;
  public static void IESRecordset_MoveLast(HandleRef h) => R(h).Pos = Math.Max(R(h).Rows.Count - 1, 0);

  // ---- cESParams ----
  public static IntPtr new_cESParams__SWIG_0(bool isBlob) => Ptr(new ParamSet { IsBlob = isBlob });
  public static IntPtr new_cESParams__SWIG_1() => Ptr(new ParamSet());
  public static int cESParams_Count(HandleRef h) => P(h).Cols.Count;
  public static int cESParams_RowCount(HandleRef h) => P(h).RowCount;
  public static bool cESParams_isBlobParams(HandleRef h) => P(h).IsBlob;
  public static void cESParams_set_isBlobParams(HandleRef h, bool v) => P(h).IsBlob = v;
  public static IntPtr cESParams_item(HandleRef h, int i) => Ptr(P(h).At(i));
  public static bool cESParams_valIsNull(HandleRef h, int row, int col) => P(h).At(col)?.Val(row) == null;
  public static IntPtr cESParams_valStr(HandleRef h, int row, int col) => cESParams_get_ValText(h, row, col);
  public static IntPtr cESParams_get_ValText(HandleRef h, int row, int col) { PData c = P(h).At(col); return S(c == null ? "" : Txt(Typed(c.Val(row), c.DataType), "")); }
  public static int cESParams_get_ValInt(HandleRef h, int row, int col) => Int(P(h).At(col)?.Val(row), 0);
  public static double cESParams_get_ValDouble(HandleRef h, int row, int col) => Dbl(P(h).At(col)?.Val(row), 0);
  public static IntPtr cESParams_get_name(HandleRef h, int col) => S(P(h).At(col)?.Name);
  public static bool cESParams_itemPlainText(HandleRef h, int col) => P(h).At(col)?.PlainText ?? false;
  public static int cESParams_itemDataType(HandleRef h, int col) => P(h).At(col)?.DataType ?? 0;
  public static void cESParams_Clear(HandleRef h) => P(h).Clear();
  public static void cESParams_SetNumber(HandleRef h, int n) {
    ParamSet p = P(h);
    if (n > 0) p.Col(n - 1);
    while (p.Cols.Count > Math.Max(n, 0)) { Free(p.Cols[^1].H); p.Cols.RemoveAt(p.Cols.Count - 1); }
  }
  public static void cESParams_SetBlobNumber(HandleRef h, int n) { P(h).IsBlob = true; cESParams_SetNumber(h, n); }
  public static void cESParams_InitParam(HandleRef h, int col, string name, int type, int rows) {
    PData c = P(h).Col(col);
    c.Name = name ?? ""; c.DataType = type; c.Vals.Clear(); c.Fill = 0; c.NullCount = 0; c.SetRows(Math.Max(rows, 0));
  }
  public static void cESParams_SetNull(HandleRef h, int i, string name, int type) => P(h).Set(i, name, null, type, false, "=");
  public static void cESParams_AddParam__SWIG_0(HandleRef h, int i, string name, string v, bool plain, bool isNull, string op) => P(h).Set(i, name, isNull ? null : v ?? "", tString, plain, op);
  public static void cESParams_AddParam__SWIG_1(HandleRef h, int i, string name, string v, bool plain, bool isNull) => cESParams_AddParam__SWIG_0(h, i, name, v, plain, isNull, "=");
  public static void cESParams_AddParam__SWIG_2(HandleRef h, int i, string name, string v, bool plain) => cESParams_AddParam__SWIG_0(h, i, name, v, plain, false, "=");
  public static void cESParams_AddParam__SWIG_3(HandleRef h, int i, string name, string v) => cESParams_AddParam__SWIG_0(h, i, name, v, false, false, "=");
  public static void cESParams_AddParam__SWIG_4(HandleRef h, int i, string name, int v, bool isNull, string op) => P(h).Set(i, name, isNull ? null : (object)v, tInt, false, op);
  public static void cESParams_AddParam__SWIG_5(HandleRef h, int i, string name, int v, bool isNull) => cESParams_AddParam__SWIG_4(h, i, name, v, isNull, "=");
  public static void cESParams_AddParam__SWIG_6(HandleRef h, int i, string name, int v) => cESParams_AddParam__SWIG_4(h, i, name, v, false, "=");
  public static void cESParams_AddParam__SWIG_10(HandleRef h, int i, string name, double v, bool isNull, int type, string op) => P(h).Set(i, name, isNull ? null : (object)v, type, false, op);
  public static void cESParams_AddParam__SWIG_11(HandleRef h, int i, string name, double v, bool isNull, int type) => cESParams_AddParam__SWIG_10(h, i, name, v, isNull, type, "=");
  public static void cESParams_AddParam__SWIG_12(HandleRef h, int i, string name, double v, bool isNull) => cESParams_AddParam__SWIG_10(h, i, name, v, isNull, tDecimal, "=");
  public static void cESParams_AddParam__SWIG_13(HandleRef h, int i, string name, double v) => cESParams_AddParam__SWIG_10(h, i, name, v, false, tDecimal, "=");
  /// <summary>A blob from a file's bytes (a missing file raises its IOException to the caller).</summary>
  public static void cESParams_AddBlob__SWIG_0(HandleRef h, int i, string name, string fileName, bool isNull) {
    P(h).Set(i, name, isNull ? null : string.IsNullOrEmpty(fileName) ? new byte[0] : File.ReadAllBytes(fileName), tBlob, false, "=");
    P(h).At(i).FileName = fileName ?? "";
  }
  public static void cESParams_AddBlob__SWIG_1(HandleRef h, int i, string name, string fileName) => cESParams_AddBlob__SWIG_0(h, i, name, fileName, false);
  public static void cESParams_AddBlobFromStr__SWIG_0(HandleRef h, int i, string name, string v, bool isNull) => P(h).Set(i, name, isNull ? null : Encoding.UTF8.GetBytes(v ?? ""), tBlob, false, "=");
  public static void cESParams_AddBlobFromStr__SWIG_1(HandleRef h, int i, string name, string v) => cESParams_AddBlobFromStr__SWIG_0(h, i, name, v, false);
  /// <summary>Add puts the other set's columns after these; Append adds its rows to these columns.</summary>
  public static void cESParams_Add(HandleRef h, HandleRef other) {
    ParamSet p = P(h);
    foreach (PData c in P(other)?.Cols ?? new System.Collections.Generic.List<PData>()) { var n = new PData { IsBlob = c.IsBlob }; n.CopyFrom(c); n.Ordinal = p.Cols.Count; p.Cols.Add(n); }
  }
  public static void cESParams_Append(HandleRef h, HandleRef other) {
    ParamSet p = P(h), o = P(other);
    for (int i = 0; o != null && i < o.Cols.Count; i++) { PData c = p.Col(i); if (c.Name == "") c.CopyFrom(o.Cols[i]); else foreach (object v in o.Cols[i].Vals) c.Put(v); }
  }
  public static void cESParams_RemoveLastRow(HandleRef h) {
    int n = P(h).RowCount;
    foreach (PData c in P(h).Cols) if (c.Vals.Count == n && n > 0) c.SetRows(n - 1);
  }
  public static int cESParams_toCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static int cESParams_fromCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static uint cESParams_size(HandleRef h) => (uint)P(h).Cols.Sum(c => c.Size());

  // ---- Param / BlobParam ----
  public static IntPtr new_Param(int index) => Ptr(new PData { Ordinal = index });
  public static IntPtr new_BlobParam(int index) => Ptr(new PData { Ordinal = index, IsBlob = true, DataType = tBlob });
  public static IntPtr BlobParam_SWIGUpcast(IntPtr p) => p;
  public static void Param_m_lOrdinal_set(HandleRef h, int v) => D(h).Ordinal = v;
  public static int Param_m_lOrdinal_get(HandleRef h) => D(h).Ordinal;
  public static void Param_m_sName_set(HandleRef h, string v) => D(h).Name = v ?? "";
  public static IntPtr Param_m_sName_get(HandleRef h) => S(D(h).Name);
  public static void Param_m_ioFlag_set(HandleRef h, int v) => D(h).IoFlag = v;
  public static int Param_m_ioFlag_get(HandleRef h) => D(h).IoFlag;
  public static void Param_m_DataType_set(HandleRef h, int v) => D(h).DataType = v;
  public static int Param_m_DataType_get(HandleRef h) => D(h).DataType;
  public static void Param_m_lMaxLength_set(HandleRef h, int v) => D(h).MaxLength = v;
  public static int Param_m_lMaxLength_get(HandleRef h) => D(h).MaxLength;
  public static void Param_m_lPrecision_set(HandleRef h, int v) => D(h).Precision = v;
  public static int Param_m_lPrecision_get(HandleRef h) => D(h).Precision;
  public static void Param_m_lScale_set(HandleRef h, int v) => D(h).Scale = v;
  public static int Param_m_lScale_get(HandleRef h) => D(h).Scale;
  public static void Param_m_lRowCount_set(HandleRef h, int v) => D(h).SetRows(Math.Max(v, 0));
  public static int Param_m_lRowCount_get(HandleRef h) => D(h).Vals.Count;
  public static void Param_setRowNumber(HandleRef h, int n) => D(h).SetRows(Math.Max(n, 0));
  static IntPtr View(PData d, bool nulls) {
    ref Obj slot = ref (nulls ? ref d.NullVec : ref d.DataVec);
    slot ??= new VecView { Of = d, Nulls = nulls };
    return Ptr(slot);
  }
  /// <summary>The data and null vectors are views of the parameter: setting one copies the other
  /// parameter's values (or its NULL marks) into this one.</summary>
  static void SetView(PData d, HandleRef v, bool nulls) {
    PData f = O<VecView>(v)?.Of;
    if (f == null) return;
    if (!nulls) { d.Vals = new System.Collections.Generic.List<object>(f.Vals); d.Fill = f.Fill; return; }
    d.SetRows(Math.Max(d.Vals.Count, f.Vals.Count));
    for (int i = 0; i < f.Vals.Count; i++) if (f.Vals[i] == null) d.Vals[i] = null;
  }
  public static void Param_m_p_vec_Data_set(HandleRef h, HandleRef v) => SetView(D(h), v, false);
  public static IntPtr Param_m_p_vec_Data_get(HandleRef h) => View(D(h), false);
  public static void Param_m_p_vec_Data_HasNull_set(HandleRef h, HandleRef v) => SetView(D(h), v, true);
  public static IntPtr Param_m_p_vec_Data_HasNull_get(HandleRef h) => View(D(h), true);
  public static void Param_m_vec_Null_set(HandleRef h, HandleRef v) => SetView(D(h), v, true);
  public static IntPtr Param_m_vec_Null_get(HandleRef h) => View(D(h), true);
  public static void Param_m_lNullCount_set(HandleRef h, int v) => D(h).NullCount = v;
  public static int Param_m_lNullCount_get(HandleRef h) => D(h).NullCount;
  public static void Param_m_bPlainText_set(HandleRef h, bool v) => D(h).PlainText = v;
  public static bool Param_m_bPlainText_get(HandleRef h) => D(h).PlainText;
  public static void Param_m_sOp_set(HandleRef h, string v) => D(h).Op = string.IsNullOrWhiteSpace(v) ? "=" : v.Trim();
  public static IntPtr Param_m_sOp_get(HandleRef h) => S(D(h).Op);
  public static void Param_m_DBMSType_set(HandleRef h, int v) => D(h).Dbms = v;
  public static int Param_m_DBMSType_get(HandleRef h) => D(h).Dbms;
  public static IntPtr Param_value(HandleRef h) => S(Txt(Typed(D(h).Val(0), D(h).DataType), ""));
  public static void Param_Release(HandleRef h) { PData d = D(h); d.Vals.Clear(); d.Fill = 0; d.NullCount = 0; }
  public static bool Param_InitData__SWIG_0(HandleRef h, int type, string name) { Param_Release(h); D(h).DataType = type; D(h).Name = name ?? ""; return true; }
  public static bool Param_InitData__SWIG_1(HandleRef h, int type) => Param_InitData__SWIG_0(h, type, D(h).Name);
  public static void Param_CopyFrom(HandleRef h, HandleRef f) { if (D(f) != null) D(h).CopyFrom(D(f)); }
  public static int Param_toCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static int Param_fromCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static uint Param_size(HandleRef h) => D(h).Size();
  public static void Param_MakeNullDataVector__SWIG_0(HandleRef h, int dbms) { D(h).Dbms = dbms; Param_MakeNullDataVector__SWIG_1(h); }
  public static void Param_MakeNullDataVector__SWIG_1(HandleRef h) => D(h).NullCount = D(h).Vals.Count(v => v == null);
  public static void BlobParam_m_iDataStyle_set(HandleRef h, int v) => D(h).DataStyle = v;
  public static int BlobParam_m_iDataStyle_get(HandleRef h) => D(h).DataStyle;
  public static void BlobParam_m_isNull_set(HandleRef h, bool v) => D(h).IsNullFlag = v;
  public static bool BlobParam_m_isNull_get(HandleRef h) => D(h).IsNullFlag;
  public static void BlobParam_m_s_FileName_set(HandleRef h, string v) => D(h).FileName = v ?? "";
  public static IntPtr BlobParam_m_s_FileName_get(HandleRef h) => S(D(h).FileName);
  public static void BlobParam_m_lFileLength_set(HandleRef h, int v) => D(h).FileLength = v;
  public static int BlobParam_m_lFileLength_get(HandleRef h) => D(h).FileLength;
  public static void BlobParam_m_aFileCache_set(HandleRef h, HandleRef v) => SetView(D(h), v, false);
  public static IntPtr BlobParam_m_aFileCache_get(HandleRef h) => View(D(h), false);
  public static void BlobParam_Release(HandleRef h) { Param_Release(h); D(h).FileLength = 0; }
  public static void BlobParam_CopyFrom(HandleRef h, HandleRef f) => Param_CopyFrom(h, f);
  public static void BlobParam_SetStr(HandleRef h, string v) {
    PData d = D(h); byte[] b = Encoding.UTF8.GetBytes(v ?? "");
    Param_Release(h); d.Put(b); d.FileLength = b.Length; d.IsNullFlag = false;
  }
  public static int BlobParam_toCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static int BlobParam_fromCDR(HandleRef h, HandleRef cdr) => NotCdr();
  public static uint BlobParam_size(HandleRef h) => D(h).Size();

  // ---- ESDataSource ----
  static IntPtr NewDs(Action<DataSource> init) { var d = new DataSource(); init(d); return Ptr(d); }
  public static IntPtr new_ESDataSource__SWIG_0() => NewDs(d => { });
  public static IntPtr new_ESDataSource__SWIG_1(string n, int t, string s, int p, string db, string u, string pw, bool e, string dtc, int tr) => NewDs(d => d.Init(n, t, s, p, db, u, pw, e, dtc, tr));
  public static IntPtr new_ESDataSource__SWIG_2(string n, int t, string s, int p, string db, string u, string pw, bool e, string dtc) => NewDs(d => d.Init(n, t, s, p, db, u, pw, e, dtc));
  public static IntPtr new_ESDataSource__SWIG_3(string n, int t, string s, int p, string db, string u, string pw, bool e) => NewDs(d => d.Init(n, t, s, p, db, u, pw, e));
  public static IntPtr new_ESDataSource__SWIG_4(string n, int t, string s, int p, string db, string u, string pw) => NewDs(d => d.Init(n, t, s, p, db, u, pw));
  public static IntPtr new_ESDataSource__SWIG_5(string n, int t, string s, int p, string db, string u) => NewDs(d => d.Init(n, t, s, p, db, u));
  public static IntPtr new_ESDataSource__SWIG_6(string n, int t, string s, int p, string db) => NewDs(d => d.Init(n, t, s, p, db));
  public static IntPtr new_ESDataSource__SWIG_7(string n, int t, string s, int p) => NewDs(d => d.Init(n, t, s, p));
  public static IntPtr new_ESDataSource__SWIG_8(string n, int t, string s) => NewDs(d => d.Init(n, t, s));
  public static IntPtr new_ESDataSource__SWIG_9(string n, int t) => NewDs(d => d.Init(n, t));
  public static IntPtr new_ESDataSource__SWIG_10(string n) => NewDs(d => d.Init(n));
  public static void ESDataSource_init__SWIG_0(HandleRef h, string n, int t, string s, int p, string db, string u, string pw, bool e, string dtc, int tr) => DS(h).Init(n, t, s, p, db, u, pw, e, dtc, tr);
  public static void ESDataSource_init__SWIG_1(HandleRef h, string n, int t, string s, int p, string db, string u, string pw, bool e, string dtc) => DS(h).Init(n, t, s, p, db, u, pw, e, dtc);
  public static void ESDataSource_init__SWIG_2(HandleRef h, string n, int t, string s, int p, string db, string u, string pw, bool e) => DS(h).Init(n, t, s, p, db, u, pw, e);
  public static void ESDataSource_init__SWIG_3(HandleRef h, string n, int t, string s, int p, string db, string u, string pw) => DS(h).Init(n, t, s, p, db, u, pw);
  public static void ESDataSource_init__SWIG_4(HandleRef h, string n, int t, string s, int p, string db, string u) => DS(h).Init(n, t, s, p, db, u);
  public static void ESDataSource_init__SWIG_5(HandleRef h, string n, int t, string s, int p, string db) => DS(h).Init(n, t, s, p, db);
  public static void ESDataSource_init__SWIG_6(HandleRef h, string n, int t, string s, int p) => DS(h).Init(n, t, s, p);
  public static void ESDataSource_init__SWIG_7(HandleRef h, string n, int t, string s) => DS(h).Init(n, t, s);
  public static void ESDataSource_init__SWIG_8(HandleRef h, string n, int t) => DS(h).Init(n, t);
  public static void ESDataSource_init__SWIG_9(HandleRef h, string n) => DS(h).Init(n);
  public static void ESDataSource_init__SWIG_10(HandleRef h) => DS(h).Init();
  public static void ESDataSource_initDriver(HandleRef h, int type, string name, string tmpl, string enc, string mainDb) {
    DataSource d = DS(h);
    d.DriverType = type; d.DriverName = name ?? ""; d.ConnStrTemplate = tmpl ?? ""; d.Encoding = enc ?? ""; d.MainDb = mainDb ?? "";
    d.IsGB = d.Encoding.Equals("GBK", StringComparison.OrdinalIgnoreCase);
  }
  public static IntPtr ESDataSource_enlist(HandleRef h) => S(DS(h).Enlist());
  public static void ESDataSource_delist(HandleRef h, string info) => DS(h).Delist(info);
  /// <summary>m_sDBConnStr becomes the connection string this data layer opens for the source.</summary>
  public static void ESDataSource_makeConnStr(HandleRef h) {
    DataSource d = DS(h);
    d.ConnStr = d.IsPg ? d.PgConnStr(d.MainDb != "" ? d.MainDb : "postgres", d.Db) : "";
  }
  public static void ESDataSource_m_sName_set(HandleRef h, string v) => DS(h).Name = v ?? "";
  public static IntPtr ESDataSource_m_sName_get(HandleRef h) => S(DS(h).Name);
  public static void ESDataSource_m_DBMSType_set(HandleRef h, int v) => DS(h).Dbms = v;
  public static int ESDataSource_m_DBMSType_get(HandleRef h) => DS(h).Dbms;
  public static void ESDataSource_m_sDBServer_set(HandleRef h, string v) => DS(h).Server = v ?? "";
  public static IntPtr ESDataSource_m_sDBServer_get(HandleRef h) => S(DS(h).Server);
  public static void ESDataSource_m_sDB_set(HandleRef h, string v) => DS(h).Db = v ?? "";
  public static IntPtr ESDataSource_m_sDB_get(HandleRef h) => S(DS(h).Db);
  public static void ESDataSource_m_sUid_set(HandleRef h, string v) => DS(h).Uid = v ?? "";
  public static IntPtr ESDataSource_m_sUid_get(HandleRef h) => S(DS(h).Uid);
  public static void ESDataSource_m_sPwd_set(HandleRef h, string v) => DS(h).Pwd = v ?? "";
  public static IntPtr ESDataSource_m_sPwd_get(HandleRef h) => S(DS(h).Pwd);
  public static void ESDataSource_m_lDBPort_set(HandleRef h, int v) => DS(h).Port = v;
  public static int ESDataSource_m_lDBPort_get(HandleRef h) => DS(h).Port;
  public static void ESDataSource_m_bPwdIsEncrypted_set(HandleRef h, bool v) => DS(h).PwdIsEncrypted = v;
  public static bool ESDataSource_m_bPwdIsEncrypted_get(HandleRef h) => DS(h).PwdIsEncrypted;
  public static void ESDataSource_m_iSupportTrans_set(HandleRef h, int v) => DS(h).SupportTrans = v;
  public static int ESDataSource_m_iSupportTrans_get(HandleRef h) => DS(h).SupportTrans;
  public static void ESDataSource_m_sDTCHostName_set(HandleRef h, string v) => DS(h).DtcHost = v ?? "";
  public static string ESDataSource_m_sDTCHostName_get(HandleRef h) => DS(h).DtcHost;
  public static void ESDataSource_splitToken_set(HandleRef h, string v) => DS(h).SplitToken = v ?? "";
  public static IntPtr ESDataSource_splitToken_get(HandleRef h) => S(DS(h).SplitToken);
  public static void ESDataSource_m_iDBDriverType_set(HandleRef h, int v) => DS(h).DriverType = v;
  public static int ESDataSource_m_iDBDriverType_get(HandleRef h) => DS(h).DriverType;
  public static void ESDataSource_m_sDBDriverName_set(HandleRef h, string v) => DS(h).DriverName = v ?? "";
  public static IntPtr ESDataSource_m_sDBDriverName_get(HandleRef h) => S(DS(h).DriverName);
  public static void ESDataSource_m_sDBDriver_set(HandleRef h, string v) => DS(h).Driver = v ?? "";
  public static IntPtr ESDataSource_m_sDBDriver_get(HandleRef h) => S(DS(h).Driver);
  public static void ESDataSource_m_sDBConnStrTemplate_set(HandleRef h, string v) => DS(h).ConnStrTemplate = v ?? "";
  public static IntPtr ESDataSource_m_sDBConnStrTemplate_get(HandleRef h) => S(DS(h).ConnStrTemplate);
  public static void ESDataSource_m_sDBConnStr_set(HandleRef h, string v) => DS(h).ConnStr = v ?? "";
  public static IntPtr ESDataSource_m_sDBConnStr_get(HandleRef h) => S(DS(h).ConnStr);
  public static void ESDataSource_m_sDBEncoding_set(HandleRef h, string v) => DS(h).Encoding = v ?? "";
  public static IntPtr ESDataSource_m_sDBEncoding_get(HandleRef h) => S(DS(h).Encoding);
  public static void ESDataSource_m_bIsGB_set(HandleRef h, bool v) => DS(h).IsGB = v;
  public static bool ESDataSource_m_bIsGB_get(HandleRef h) => DS(h).IsGB;
  public static void ESDataSource_m_sMainDataBase_set(HandleRef h, string v) => DS(h).MainDb = v ?? "";
  public static IntPtr ESDataSource_m_sMainDataBase_get(HandleRef h) => S(DS(h).MainDb);

  // ---- ESSvrInfo / ProxyInfo ----
  public static IntPtr new_ESSvrInfo__SWIG_0() => Ptr(new SvrInfo());
  public static IntPtr new_ESSvrInfo__SWIG_1(string ip, int port, string db, string name) => Ptr(new SvrInfo { Ip = ip ?? "", Port = port, Db = db ?? "", Name = name ?? "" });
  public static IntPtr new_ESSvrInfo__SWIG_2(string ip, int port, string db) => new_ESSvrInfo__SWIG_1(ip, port, db, "");
  public static IntPtr new_ESSvrInfo__SWIG_3(string ip, int port) => new_ESSvrInfo__SWIG_1(ip, port, "", "");
  public static void ESSvrInfo_init__SWIG_0(HandleRef h, string ip, int port, string db, string name) { SvrInfo s = SI(h); s.Ip = ip ?? ""; s.Port = port; s.Db = db ?? ""; s.Name = name ?? ""; }
  public static void ESSvrInfo_init__SWIG_1(HandleRef h, string ip, int port, string db) => ESSvrInfo_init__SWIG_0(h, ip, port, db, "");
  public static void ESSvrInfo_init__SWIG_2(HandleRef h, string ip, int port) => ESSvrInfo_init__SWIG_0(h, ip, port, "", "");
  public static void ESSvrInfo_ServerIp_set(HandleRef h, string v) => SI(h).Ip = v ?? "";
  public static IntPtr ESSvrInfo_ServerIp_get(HandleRef h) => S(SI(h).Ip);
  public static void ESSvrInfo_ServerPort_set(HandleRef h, int v) => SI(h).Port = v;
  public static int ESSvrInfo_ServerPort_get(HandleRef h) => SI(h).Port;
  public static void ESSvrInfo_DefaultDB_set(HandleRef h, string v) => SI(h).Db = v ?? "";
  public static IntPtr ESSvrInfo_DefaultDB_get(HandleRef h) => S(SI(h).Db);
  public static void ESSvrInfo_ServerName_set(HandleRef h, string v) => SI(h).Name = v ?? "";
  public static IntPtr ESSvrInfo_ServerName_get(HandleRef h) => S(SI(h).Name);
  public static IntPtr new_ProxyInfo__SWIG_0() => Ptr(new Proxy());
  public static IntPtr new_ProxyInfo__SWIG_1(int type, string server, int port, string user, string pwd) => Ptr(new Proxy { Type = type, Server = server ?? "", Port = port, User = user ?? "", Pwd = pwd ?? "" });
  public static void ProxyInfo_init(HandleRef h, int type, string server, int port, string user, string pwd) { Proxy p = PX(h); p.Type = type; p.Server = server ?? ""; p.Port = port; p.User = user ?? ""; p.Pwd = pwd ?? ""; }
  public static void ProxyInfo_type_set(HandleRef h, int v) => PX(h).Type = v;
  public static int ProxyInfo_type_get(HandleRef h) => PX(h).Type;
  public static void ProxyInfo_server_set(HandleRef h, string v) => PX(h).Server = v ?? "";
  public static IntPtr ProxyInfo_server_get(HandleRef h) => S(PX(h).Server);
  public static void ProxyInfo_port_set(HandleRef h, int v) => PX(h).Port = v;
  public static int ProxyInfo_port_get(HandleRef h) => PX(h).Port;
  public static void ProxyInfo_userName_set(HandleRef h, string v) => PX(h).User = v ?? "";
  public static IntPtr ProxyInfo_userName_get(HandleRef h) => S(PX(h).User);
  public static void ProxyInfo_userPwd_set(HandleRef h, string v) => PX(h).Pwd = v ?? "";
  public static IntPtr ProxyInfo_userPwd_get(HandleRef h) => S(PX(h).Pwd);

  // ---- DBAgent ----
  public static IntPtr new_DBAgent() => Ptr(new Agent());
  static void AgInit(HandleRef h, string server, string token, bool isLocal, string db) {
    Agent g = AG(h); g.Server = server ?? ""; g.Token = token ?? ""; g.IsLocal = isLocal; if (db != null) g.DefaultDb = db;
  }
  public static void DBAgent_init__SWIG_0(HandleRef h, HandleRef svr, HandleRef proxy, string token, bool isLocal) { SvrInfo s = SI(svr) ?? new SvrInfo(); AgInit(h, s.Ip, token, isLocal, s.Db); }
  public static void DBAgent_init__SWIG_1(HandleRef h, HandleRef svr, HandleRef proxy, string token) => DBAgent_init__SWIG_0(h, svr, proxy, token, false);
  public static void DBAgent_init__SWIG_2(HandleRef h, HandleRef svr, HandleRef proxy) => DBAgent_init__SWIG_0(h, svr, proxy, "", false);
  public static void DBAgent_init__SWIG_3(HandleRef h, string server, HandleRef proxy, string token, bool isLocal, string db) => AgInit(h, server, token, isLocal, db);
  public static void DBAgent_init__SWIG_4(HandleRef h, string server, HandleRef proxy, string token, bool isLocal) => AgInit(h, server, token, isLocal, null);
  public static void DBAgent_init__SWIG_5(HandleRef h, string server, HandleRef proxy, string token) => AgInit(h, server, token, false, null);
  public static void DBAgent_init__SWIG_6(HandleRef h, string server, HandleRef proxy) => AgInit(h, server, "", false, null);
  public static void DBAgent_initDB__SWIG_0(HandleRef h, int t, string s, int p, string db, string u, string pw, string dtc, bool e) => AG(h).Ds.Init("", t, s, p, db, u, pw, e, dtc);
  public static void DBAgent_initDB__SWIG_1(HandleRef h, int t, string s, int p, string db, string u, string pw, string dtc) => AG(h).Ds.Init("", t, s, p, db, u, pw, false, dtc);
  public static void DBAgent_initDB__SWIG_2(HandleRef h, int t, string s, int p, string db, string u, string pw) => AG(h).Ds.Init("", t, s, p, db, u, pw);
  public static void DBAgent_initDB__SWIG_3(HandleRef h, int t, string s, int p, string db, string u) => AG(h).Ds.Init("", t, s, p, db, u);
  public static void DBAgent_initDB__SWIG_4(HandleRef h, int t, string s, int p, string db) => AG(h).Ds.Init("", t, s, p, db);
  public static void DBAgent_initDB__SWIG_5(HandleRef h, int t, string s, int p) => AG(h).Ds.Init("", t, s, p);
  public static void DBAgent_initDB__SWIG_6(HandleRef h, int t, string s) => AG(h).Ds.Init("", t, s);
  public static void DBAgent_initDB__SWIG_7(HandleRef h, int t) => AG(h).Ds.Init("", t);
  public static void DBAgent_initDB__SWIG_8(HandleRef h) => AG(h).Ds.Init();
  public static void DBAgent_initDB__SWIG_9(HandleRef h, HandleRef ds) { if (DS(ds) != null) AG(h).Ds.Delist(DS(ds).Enlist()); }
  public static void DBAgent_SetDB(HandleRef h, string db) { AG(h).DefaultDb = db ?? ""; AG(h).Ds.Db = db ?? ""; }
  /// <summary>Opens (and closes) a connection with the given settings; false with ErrNum/ErrDesc when it fails.</summary>
  public static bool DBAgent_CanConnect(HandleRef h, int dbms, string server, int port, string db, string uid, string pwd, bool enc, int driverType, string driverName, string tmpl, string encoding, string mainDb) {
    Agent g = AG(h);
    var d = new DataSource();
    d.Init("", dbms, server, port, db, uid, pwd, enc);
    g.ErrNum = 0; g.ErrDesc = "";
    try {
      if (!d.IsPg) throw new NotSupportedException($"DBMS type {dbms} is not available here: this data layer connects to openGauss, KingbaseES and PostgreSQL.");
      using var c = new Npgsql.NpgsqlConnection(d.PgConnStr(!string.IsNullOrEmpty(mainDb) ? mainDb : !string.IsNullOrEmpty(db) ? db : "postgres", null));
      c.Open();
      return true;
    } catch (Exception e) { g.ErrNum = -1; g.ErrDesc = e.Message; return false; }
  }
  public static bool DBAgent_SendMsg(HandleRef h, string s) => AG(h).Refuse();
  public static bool DBAgent_Shakehand(HandleRef h) => AG(h).Refuse();
  public static void DBAgent_CloseConn(HandleRef h) { }
  public static bool DBAgent_Login(HandleRef h, string server, int port, HandleRef proxy, string loginInfo, ref IntPtr sesInfo, ref IntPtr token) { AG(h).Server = $"{server}:{port}"; return AG(h).Refuse(); }
  public static bool DBAgent_VirLogin(HandleRef h, string server, int port, HandleRef proxy, string loginInfo, ref IntPtr token, ref DBMSTypes dbms, ref EnumDriverType driver) { AG(h).Server = $"{server}:{port}"; return AG(h).Refuse(); }
  public static void DBAgent_VirLogout(HandleRef h, string server, int port, HandleRef proxy, string token) { }
  public static void DBAgent_SetIsLocal(HandleRef h, bool v) => AG(h).IsLocal = v;
  public static bool DBAgent_isLocal(HandleRef h) => AG(h).IsLocal;
  public static IntPtr DBAgent_token(HandleRef h) => S(AG(h).Token);
  public static IntPtr DBAgent_ServerName(HandleRef h) => S(AG(h).Server);
  public static IntPtr DBAgent_DefaultDB(HandleRef h) => S(AG(h).DefaultDb);
  public static void DBAgent_m_errNumber_set(HandleRef h, int v) => AG(h).ErrNum = v;
  public static int DBAgent_m_errNumber_get(HandleRef h) => AG(h).ErrNum;
  public static void DBAgent_m_errDesc_set(HandleRef h, string v) => AG(h).ErrDesc = v ?? "";
  public static IntPtr DBAgent_m_errDesc_get(HandleRef h) => S(AG(h).ErrDesc);
}
}
