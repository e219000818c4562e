/*
 * Wraps two native objects, a database accessor and a recordset, in managed classes. Each class
 * holds a handle plus an ownership flag and forwards its calls through platform invoke. The
 * accessor runs SQL and table operations, and calls that yield rows return a recordset wrapper
 * that owns its native object; get_rsListItem is the exception, since it borrows an entry from the
 * accessor's list. The default-argument overloads on the accessor swap a null parameter set for an
 * empty one, call the full native overload, then turn a nonzero error number into an
 * ApplicationException. The recordset exposes a cursor and typed field reads, and get_fields,
 * GetRows and the enumerator all read the row under the cursor, with GetRows and the enumerator
 * moving it forward. Strings that come back from native code are copied into managed strings and
 * then released through FreeWCharBuffer.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon {
public partial class IDBAccessor : IDisposable {
  /// <summary>
  /// Handle of the native accessor; it is replaced by a zero handle once disposed, so any later
  /// disposal finds nothing to do.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object on disposal; false for borrowed pointers
  /// and after ownership has been released.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Wraps an existing native pointer; cMemoryOwn decides whether Dispose will delete it.
  /// </summary>
  internal IDBAccessor(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Gives the handle to pass to native calls; a null wrapper maps to a zero handle instead of
  /// throwing.
  /// </summary>
  internal static HandleRef getCPtr(IDBAccessor obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands the native object to a new owner. It refuses when this wrapper does not own the object.
  /// It clears the flag first, so the Dispose that follows only zeroes the handle without deleting.
  /// It then returns the handle captured before that. A null wrapper yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(IDBAccessor obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  /// <summary>
  /// Finalizer path: deletes an owned native object if Dispose was never called.
  /// </summary>
  ~IDBAccessor() {
    Dispose(false);
  }

  /// <summary>
  /// Suppressing finalization afterwards keeps the finalizer from running disposal a second time.
  /// </summary>
  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Locks the wrapper so a Dispose call and the finalizer can't both delete. The flag is cleared
  /// before the delete call and the handle zeroed after it, so any repeat sees a zero handle and
  /// does nothing. The disposing argument does not change the path.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_IDBAccessor(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Leaves the handle at its default zero value and ownership false, so Dispose has nothing to
  /// delete.
  /// </summary>
  public IDBAccessor() {
  }

  /// <summary>
  /// These lowercase properties each forward to the method of the same name with a capital, so
  /// every read is a fresh native call, not a cached value.
  /// </summary>
  public string server {
    get {
      return Server();
    }
  }

  public string db {
    get {
      return Db();
    }
  }

  public DBMSTypes DBMSType {
    get {
      return dbmsType();
    }
  }

  public int errNumber {
    get {
      return ErrNumber();
    }
  }

  public string errDescription {
    get {
      return ErrDescription();
    }
  }

  public bool inQryBatch {
    get {
      return InQryBatch();
    }
  }

  public bool inTrans {
    get {
      return InTrans();
    }
  }

  public int rsListLengh {
    get {
      return RsListLengh();
    }
  }

  public int affectedRows {
    get {
      return AffectedRows();
    }
  }

  public int commandCount {
    get {
      return CommandCount();
    }
  }

  /// <summary>
  /// Wraps the list entry without ownership, so disposing the result does not delete the native
  /// recordset, which stays with the accessor's list. A zero pointer comes back as null. Unlike
  /// get_rsListItem_nouse, no pending native exception is checked here.
  /// </summary>
  public IESRecordset get_rsListItem(int Index) {
    IntPtr cPtr = CDBCommonPINVOKE.IDBAccessor_get_rsListItem_nouse(swigCPtr, Index);
    return (cPtr == IntPtr.Zero) ? null : new IESRecordset(cPtr, false);
  }

  /// <summary>
  /// Convenience form: a null parameter set becomes an empty one. With five arguments the call
  /// binds to the virtual five-parameter overload, not back to this one. Afterwards a nonzero
  /// errNumber throws; for example, error 5 with text x gives the message "(5) x".
  /// </summary>
  public IESRecordset ExecQuery(string sql, cESParams paras = null, string dsName = "", int pagesize = 0, int pageno = 0, int temp = 0) {
    IESRecordset ret = ExecQuery(sql, paras ?? new cESParams() , dsName, pagesize, pageno);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret;
  }

  /// <summary>
  /// Page size and page number are fixed at 0 here, and the four flags go through unchanged. Null
  /// parameters and errors are handled as in ExecQuery.
  /// </summary>
  public IESRecordset CommitQuery(string sql, cESParams paras = null, string dsName = "", bool plainText = false, bool clearList_Boolean = true, bool clearLast = false, bool logAction = false) {
    IESRecordset ret = CommitQuery(sql, paras ?? new cESParams() , dsName, 0,0, plainText, clearList_Boolean, clearLast, logAction);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret;
  }

  /// <summary>
  /// Maps the native int to bool: 0 gives true and any other value false. So a native 1 returns
  /// false even when errNumber is 0 and nothing throws.
  /// </summary>
  public bool DeleteTable(string table, cESParams wheres, string db = "", string dsName = "", int useTrans_Integer = 1, int temp = 0) {
    int ret = DeleteTable(table, wheres ?? new cESParams() , db, dsName, useTrans_Integer);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret==0;
  }

  /// <summary>
  /// The statement goes by ref because the native call can hand back different text, which ends up
  /// in sql. Errors become exceptions as in ExecQuery.
  /// </summary>
  public bool ExecSql(ref string sql, cESParams paras = null, string dsName = "", bool plainText = false, int useTrans_Integer = 1, int temp = 0) {
    bool ret = ExecSql(ref sql, paras ?? new cESParams() , dsName, plainText, useTrans_Integer);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret;
  }
  /// <summary>ExecSql in the form ESUserRepo calls it (one statement, the accessor's own transaction).</summary>
  public bool ExecSqlOneTime(ref string sql, cESParams paras = null) { return ExecSql(ref sql, paras); }

  /// <summary>
  /// Unlike the other wrappers, cols is passed through as is, so a null set reaches native code as
  /// a zero handle. A native 0 returns true.
  /// </summary>
  public bool InsertTable(string table, cESParams cols, string db = "", string dsName = "", int useTrans_Integer = 1, int temp = 0) {
    int ret = InsertTable(table, cols, db, dsName, useTrans_Integer);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret==0;
  }

  /// <summary>
  /// Selects with paging off (0, 0). A non-null result owns its native recordset, so the caller is
  /// responsible for disposing it.
  /// </summary>
  public IESRecordset SelectTable(string table, string flds = "*", cESParams wheres = null, string orderBy = "", string db = "", string dsName = "", bool withNoLock = false) {
    IESRecordset ret = SelectTable(table, flds, wheres ?? new cESParams() , orderBy, db, dsName, 0, 0, withNoLock);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret;
  }

  public bool UpdateTable(string table, cESParams @set, cESParams wheres, string db = "", string dsName = "", int useTrans_Integer = 1, int temp = 0) {
    int ret = UpdateTable(table, @set, wheres ?? new cESParams() , db, dsName, useTrans_Integer);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret==0;
  }

  /// <summary>
  /// Calls the five-argument native SetBlob, with the same null, error and 0-as-true handling as
  /// UpdateTable.
  /// </summary>
  public bool SetBlob(string table, cESParams @set, cESParams wheres, string db = "", string dsName = "", int temp = 0) {
    int ret = SetBlob(table, @set, wheres ?? new cESParams() , db, dsName);
    if (errNumber != 0) throw new ApplicationException($"({errNumber}) {errDescription}");
    return ret==0;
  }

  /// <summary>
  /// Error state lives in the native accessor; the convenience wrappers read it right after each of
  /// their calls.
  /// </summary>
  public int ErrNumber() {
    return CDBCommonPINVOKE.IDBAccessor_ErrNumber(swigCPtr);
  }

  /// <summary>
  /// The native side returns a wide-character buffer that the caller must release. The text is
  /// copied into a managed string first, and only then is the buffer freed through FreeWCharBuffer.
  /// Server, Db, get_fieldName and the text getters keep the same copy-then-free order.
  /// </summary>
  public string ErrDescription() {
    IntPtr ptr = CDBCommonPINVOKE.IDBAccessor_ErrDescription(swigCPtr);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public void myRaiseError(int errNum, string errDesc) {
    CDBCommonPINVOKE.IDBAccessor_myRaiseError(swigCPtr, errNum, errDesc);
  }

  public bool closed() {
    return CDBCommonPINVOKE.IDBAccessor_closed(swigCPtr);
  }

  public virtual bool InTrans() {
    return CDBCommonPINVOKE.IDBAccessor_InTrans(swigCPtr);
  }

  public virtual bool InQryBatch() {
    return CDBCommonPINVOKE.IDBAccessor_InQryBatch(swigCPtr);
  }

  public virtual bool IsLocal() {
    return CDBCommonPINVOKE.IDBAccessor_IsLocal(swigCPtr);
  }

  /// <summary>
  /// The native int is cast to DBMSTypes without a range check, so an unknown code becomes an
  /// unnamed enum value rather than an error.
  /// </summary>
  public virtual DBMSTypes dbmsType() {
    return (DBMSTypes)CDBCommonPINVOKE.IDBAccessor_dbmsType(swigCPtr);
  }

  public virtual int RsListLengh() {
    return CDBCommonPINVOKE.IDBAccessor_RsListLengh(swigCPtr);
  }

  /// <summary>
  /// Wraps the entry with ownership, so disposing or finalizing the result deletes the native
  /// recordset; contrast get_rsListItem, which only borrows it. The pending-exception check runs
  /// after wrapping, so on a throw the wrapper is left to the finalizer.
  /// </summary>
  public virtual IESRecordset get_rsListItem_nouse(int Index) {
    IntPtr cPtr = CDBCommonPINVOKE.IDBAccessor_get_rsListItem_nouse(swigCPtr, Index);
    IESRecordset ret = (cPtr == IntPtr.Zero) ? null : new IESRecordset(cPtr, true);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int CommandCount() {
    return CDBCommonPINVOKE.IDBAccessor_CommandCount(swigCPtr);
  }

  public virtual int AffectedRows() {
    return CDBCommonPINVOKE.IDBAccessor_AffectedRows(swigCPtr);
  }

  public virtual string Server() {
    IntPtr ptr = CDBCommonPINVOKE.IDBAccessor_Server(swigCPtr);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual int port() {
    return CDBCommonPINVOKE.IDBAccessor_port(swigCPtr);
  }

  public virtual string Db() {
    IntPtr ptr = CDBCommonPINVOKE.IDBAccessor_Db(swigCPtr);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual void set_isNotLocal() {
    CDBCommonPINVOKE.IDBAccessor_set_isNotLocal(swigCPtr);
  }

  /// <summary>
  /// Copies sql into an unmanaged UTF-16 buffer and passes its address by ref, so native code can
  /// replace it. The finally block runs even when a pending exception is rethrown. It copies
  /// whatever buffer the pointer then holds back into sql, and frees it through FreeWCharBuffer.
  /// </summary>
  public virtual bool ExecSql(ref string sql, cESParams paras, string dsName, bool plainText, int useTrans_Integer) {
    IntPtr swig_ptr__sql = Marshal.StringToHGlobalUni(sql);
    try {
        bool ret = CDBCommonPINVOKE.IDBAccessor_ExecSql(swigCPtr, ref swig_ptr__sql, cESParams.getCPtr(paras), dsName, plainText, useTrans_Integer);
        // Native code stores an exception instead of throwing across the boundary; this rethrows
        // the stored one as a managed exception.
        if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
        return ret;
    } finally {  
            sql = Marshal.PtrToStringUni(swig_ptr__sql);
            CDBCommonPINVOKE1.FreeWCharBuffer(swig_ptr__sql);
        }
  }

  /// <summary>
  /// The InsertTable overloads differ only in how many trailing arguments reach native code; the
  /// shorter ones leave the omitted ones to the native side.
  /// </summary>
  public virtual int InsertTable(string table, cESParams cols, string dbName, string dsName, int useTrans_Integer) {
    int ret = CDBCommonPINVOKE.IDBAccessor_InsertTable__SWIG_0(swigCPtr, table, cESParams.getCPtr(cols), dbName, dsName, useTrans_Integer);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int InsertTable(string table, cESParams cols, string dbName, string dsName) {
    int ret = CDBCommonPINVOKE.IDBAccessor_InsertTable__SWIG_1(swigCPtr, table, cESParams.getCPtr(cols), dbName, dsName);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int InsertTable(string table, cESParams cols, string dbName) {
    int ret = CDBCommonPINVOKE.IDBAccessor_InsertTable__SWIG_2(swigCPtr, table, cESParams.getCPtr(cols), dbName);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int InsertTable(string table, cESParams cols) {
    int ret = CDBCommonPINVOKE.IDBAccessor_InsertTable__SWIG_3(swigCPtr, table, cESParams.getCPtr(cols));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int UpdateTable(string table, cESParams @set, cESParams wheres, string dbName, string dsName, int useTrans_Integer) {
    int ret = CDBCommonPINVOKE.IDBAccessor_UpdateTable(swigCPtr, table, cESParams.getCPtr(@set), cESParams.getCPtr(wheres), dbName, dsName, useTrans_Integer);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int DeleteTable(string table, cESParams wheres, string dbName, string dsName, int useTrans_Integer) {
    int ret = CDBCommonPINVOKE.IDBAccessor_DeleteTable(swigCPtr, table, cESParams.getCPtr(wheres), dbName, dsName, useTrans_Integer);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Full select: a non-zero result is wrapped with ownership and a zero pointer returns null,
  /// which the convenience SelectTable passes straight back.
  /// </summary>
  public virtual IESRecordset SelectTable(string table, string flds, cESParams wheres, string orderBy, string dbName, string dsName, int pagesize, int pageno, bool withNoLock) {
    IntPtr cPtr = CDBCommonPINVOKE.IDBAccessor_SelectTable(swigCPtr, table, flds, cESParams.getCPtr(wheres), orderBy, dbName, dsName, pagesize, pageno, withNoLock);
    IESRecordset ret = (cPtr == IntPtr.Zero) ? null : new IESRecordset(cPtr, true);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual IESRecordset ExecQuery(string sql, cESParams paras, string dsName, int pagesize, int pageno) {
    IntPtr cPtr = CDBCommonPINVOKE.IDBAccessor_ExecQuery(swigCPtr, sql, cESParams.getCPtr(paras), dsName, pagesize, pageno);
    IESRecordset ret = (cPtr == IntPtr.Zero) ? null : new IESRecordset(cPtr, true);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Same wrapping and pending-exception order as ExecQuery; the paging values and four flags go to
  /// native code unchanged.
  /// </summary>
  public virtual IESRecordset CommitQuery(string sql, cESParams paras, string dsName, int pagesize, int pageno, bool plainText, bool clearList_Boolean, bool clearLast, bool logAction) {
    IntPtr cPtr = CDBCommonPINVOKE.IDBAccessor_CommitQuery(swigCPtr, sql, cESParams.getCPtr(paras), dsName, pagesize, pageno, plainText, clearList_Boolean, clearLast, logAction);
    IESRecordset ret = (cPtr == IntPtr.Zero) ? null : new IESRecordset(cPtr, true);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Transaction and batch calls skip the pending-exception check and return the native result
  /// directly; InTrans and InQryBatch report the state they leave.
  /// </summary>
  public virtual bool BeginTrans() {
    bool ret = CDBCommonPINVOKE.IDBAccessor_BeginTrans(swigCPtr);
    return ret;
  }

  public virtual bool CommitTrans() {
    bool ret = CDBCommonPINVOKE.IDBAccessor_CommitTrans(swigCPtr);
    return ret;
  }

  public virtual int RollbackTrans() {
    int ret = CDBCommonPINVOKE.IDBAccessor_RollbackTrans(swigCPtr);
    return ret;
  }

  public virtual int BeginQueryBatch() {
    int ret = CDBCommonPINVOKE.IDBAccessor_BeginQueryBatch(swigCPtr);
    return ret;
  }

  public virtual bool ExecQueryBatch() {
    bool ret = CDBCommonPINVOKE.IDBAccessor_ExecQueryBatch(swigCPtr);
    return ret;
  }

  public virtual void ClearRsList() {
    CDBCommonPINVOKE.IDBAccessor_ClearRsList(swigCPtr);
  }

  public virtual int SetBlob(string table, cESParams cols, cESParams wheres, string dbName, string dsName) {
    int ret = CDBCommonPINVOKE.IDBAccessor_SetBlob__SWIG_0(swigCPtr, table, cESParams.getCPtr(cols), cESParams.getCPtr(wheres), dbName, dsName);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int SetBlob(string table, cESParams cols, cESParams wheres, string dbName) {
    int ret = CDBCommonPINVOKE.IDBAccessor_SetBlob__SWIG_1(swigCPtr, table, cESParams.getCPtr(cols), cESParams.getCPtr(wheres), dbName);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int CloseConn() {
    int ret = CDBCommonPINVOKE.IDBAccessor_CloseConn(swigCPtr);
    return ret;
  }

  /// <summary>
  /// Uses the same by-ref buffer exchange as ExecSql. sql is copied out and then replaced by the
  /// text native code leaves at the pointer. The buffer is freed even when an exception is
  /// rethrown.
  /// </summary>
  public virtual int MakeSql(ref string sql, cESParams paras) {
    IntPtr swig_ptr__sql = Marshal.StringToHGlobalUni(sql);
    try {
        int ret = CDBCommonPINVOKE.IDBAccessor_MakeSql(swigCPtr, ref swig_ptr__sql, cESParams.getCPtr(paras));
        if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
        return ret;
    } finally {  
            sql = Marshal.PtrToStringUni(swig_ptr__sql);
            CDBCommonPINVOKE1.FreeWCharBuffer(swig_ptr__sql);
        }
  }

  /// <summary>
  /// Passes the recordset's handle, or a zero handle for null; the wrapper rs keeps its own
  /// ownership flag unchanged.
  /// </summary>
  public virtual bool SaveIntoLocalDB(IESRecordset rs, string table, string kk, string fldsNotWrite) {
    bool ret = CDBCommonPINVOKE.IDBAccessor_SaveIntoLocalDB__SWIG_0(swigCPtr, IESRecordset.getCPtr(rs), table, kk, fldsNotWrite);
    return ret;
  }

  public virtual bool SaveIntoLocalDB(IESRecordset rs, string table, string kk) {
    bool ret = CDBCommonPINVOKE.IDBAccessor_SaveIntoLocalDB__SWIG_1(swigCPtr, IESRecordset.getCPtr(rs), table, kk);
    return ret;
  }

}

/// <summary>
/// Indexer wrapper so callers can write rs.fields[...]. It keeps a reference to the recordset and
/// forwards each read to get_fields with no default, so a missing or null value reads as null.
/// </summary>
public class IESRecordsetFields {
  private readonly IESRecordset rs;
  internal IESRecordsetFields(IESRecordset rs) { this.rs = rs; }
  public object this[object idxZeroBased_Or_FieldName] { get { return rs.get_fields(idxZeroBased_Or_FieldName); } }
}

/// <summary>
/// Indexer wrapper for rs.fieldName[i]; each read is a native get_fieldName call that copies and
/// frees the returned buffer.
/// </summary>
public class IESRecordsetFieldNames {
  private readonly IESRecordset rs;
  internal IESRecordsetFieldNames(IESRecordset rs) { this.rs = rs; }
  public string this[int colIndex] { get { return rs.get_fieldName(colIndex); } }
}

public partial class IESRecordset : IDisposable {
  /// <summary>
  /// Handle of the native recordset, zeroed after disposal like the accessor's.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when disposal must delete the native recordset; false for entries borrowed through
  /// get_rsListItem.
  /// </summary>
  protected bool swigCMemOwn;

  internal IESRecordset(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IESRecordset obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Same ownership hand-over as the accessor's swigRelease: only an owning wrapper can release,
  /// and it is disposed without deleting.
  /// </summary>
  internal static HandleRef swigRelease(IESRecordset obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~IESRecordset() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Same locked, delete-once disposal as the accessor.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_IESRecordset(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }
  public IESRecordset() {
  }
  /// <summary>
  /// Lowercase properties forward to the native methods on each read; eof in particular changes as
  /// the cursor moves.
  /// </summary>
  public int fieldCount {
    get {
      return FieldCount();
    }
  }

  public bool eof {
    get {
      return Eof();
    }
  }

  public int rowCount {
    get {
      return RowCount();
    }
  }

  public DBMSTypes DBMSType {
    get {
      return dbmsType();
    }
  }

  /// <summary>
  /// Dates travel as OLE Automation doubles, where the whole part counts days and the fraction the
  /// time of day; for example, a fraction of 0.5 is noon.
  /// </summary>
  public DateTime get_fieldsDate(int colIndex) {
            return DateTime.FromOADate(this.get_fieldsDouble(colIndex));
  }

  /// <summary>
  /// The default is turned into an OLE Automation double before the native call, so it comes back
  /// through the same conversion as a real value.
  /// </summary>
  public DateTime get_fieldsDate(int colIndex, DateTime defaultV) {
            double oaDefaultV = defaultV.ToOADate();
            return DateTime.FromOADate(this.get_fieldsDouble(colIndex, oaDefaultV));
  }

  public DateTime get_fieldsDate(string colName) {
            return DateTime.FromOADate(this.get_fieldsDouble(colName));
  }

  public DateTime get_fieldsDate(string colName, DateTime defaultV) {
            double oaDefaultV = defaultV.ToOADate();
            return DateTime.FromOADate(this.get_fieldsDouble(colName, oaDefaultV));
   }

  /// <summary>
  /// 本函数查不到值时返回空值
  /// </summary>
  /// <param name="idxZeroBased_Or_FieldName">列号（从0开始）或列名</param>
  /// <param name="defaultValue">查询的值为空时的默认值</param>
  /// <returns></returns>
  public object get_fields(object idxZeroBased_Or_FieldName, object defaultValue = null) {
            // A string argument is looked up by name; any other argument is unboxed as int, so a
            // boxed long or short throws InvalidCastException.
            object ret = null;
            int iFld = -1;
            string fldName = "";
            if (idxZeroBased_Or_FieldName is string) {
                fldName = idxZeroBased_Or_FieldName.ToString();
                iFld = this.get_fieldIndex(fldName);
            } else {
                iFld = (int)idxZeroBased_Or_FieldName;
            }

            // A negative index or a null column returns defaultValue, but a default of null or
            // Missing.Value gives null. For example, get_fields("x", 0) on a null column returns a
            // boxed 0.
            if(iFld<0 || this.get_fieldIsNull(iFld)) {
                if(defaultValue != null && defaultValue != System.Reflection.Missing.Value) {
                    ret = defaultValue;
                } else {
                    ret = null;
                }
                return ret;
            }

            // The column type picks the boxed result: string, int, double, or DateTime from the
            // OLE Automation double, and any other type yields null. The defaults passed here only
            // matter if native code finds no value after the null check.
            switch(this.get_fieldType(iFld)) {
                case ESDataTypes.esTypeString:
                    ret = this.get_fieldsText(iFld, "");
                break;
                case ESDataTypes.esTypeInt:
                    ret = this.get_fieldsInt(iFld, 0);
                break;
                case ESDataTypes.esTypeDecimal:
                    ret = this.get_fieldsDouble(iFld, 0);
                break;
                case ESDataTypes.esTypeDate:
                    ret = this.get_fieldsDate(iFld);
                break;
                default:
                    ret = null;
                    break;
            }
            return ret;
  }

  /// <summary>rs.fields[index or name] as callers write it: the value that get_fields gives.</summary>
  public IESRecordsetFields fields { get { return new IESRecordsetFields(this); } }
  /// <summary>
  /// By-name shorthands for the typed getters, with defaults 0 and empty text.
  /// </summary>
  public int fieldsInt(string colName, int defaultV = 0) { return get_fieldsInt(colName, defaultV); }
  public string fieldsText(string colName, string defaultV = "") { return get_fieldsText(colName, defaultV); }
  /// <summary>rs.fieldName[index] as callers write it.</summary>
  public IESRecordsetFieldNames fieldName { get { return new IESRecordsetFieldNames(this); } }
  /// <summary>foreach over a recordset: the recordset itself at each row, from the cursor row to the end.</summary>
  public System.Collections.Generic.IEnumerator<IESRecordset> GetEnumerator() {
    // The cursor moves only when the caller asks for the next item, so values must be read inside
    // the loop body. Collecting the items gives the same object repeated, left at the end.
    for (; !eof; MoveNext()) yield return this;
  }

  public object[,] GetRows(int RowCount = -1, int StartIdxZeroBased = -1, bool TransPosed = false) {
            // A non-negative StartIdxZeroBased shifts every cell by that amount in both
            // dimensions, leaving the leading rows and columns null. For example, start 1 with 3
            // fields and 4 rows gives a 4 by 5 array with data at [1..3, 1..4].
            int ooo = (StartIdxZeroBased >=0 ? StartIdxZeroBased : 0);
            // The row total comes from RowCount, not from the cursor position. A positive RowCount
            // smaller than that caps it, while 0 or a negative value keeps all rows.
            int rowC = this.RowCount();
    if (RowCount > 0 && RowCount < rowC) {
                rowC = RowCount;
    }
            int fldC = this.FieldCount();
            CLDBCommon.ESDataTypes[] FDT = new ESDataTypes[fldC];    //fields types
            // The first index is the field and the second the row, so ret[f, r] holds field f of
            // row r, before the offset.
            object[,] ret = new object[fldC + ooo, rowC + ooo];

            // Types are read once per column rather than once per cell.
            for(int i = 0; i < fldC; i++) {
                FDT[i] = this.get_fieldType(i);
            }
            for(int r = 0; r < rowC; r++) {
                for(int f = 0; f < fldC; f++) {
                    // Every read uses the row under the cursor; null cells stay null whatever
                    // their type.
                    if (this.get_fieldIsNull(f)) {
                        ret[f + ooo, r + ooo] = null;
                        continue;
                    }
                    switch(FDT[f]) {
                        case ESDataTypes.esTypeString:
                        ret[f + ooo, r + ooo] = this.get_fieldsText(f);
                        break;
                        case ESDataTypes.esTypeInt:
                        ret[f + ooo, r + ooo] = this.get_fieldsInt(f, 0);
                        break;
                        case ESDataTypes.esTypeDecimal:
                        ret[f + ooo, r + ooo] = this.get_fieldsDouble(f, 0);
                        break;
                        case ESDataTypes.esTypeDate:
                        ret[f + ooo, r + ooo] = DateTime.FromOADate(this.get_fieldsDouble(f, 0));
                        break;
                        default:
                        ret[f + ooo, r + ooo] = null;
                        break;
                    }
                }
                // Advances the cursor once per row, so afterwards it sits rowC rows further on.
                // Position it first, for instance with MoveFirst, to read from the top.
                this.MoveNext();
            }

            return ret;
  }

  /// <summary>
  /// Recordset error state, kept apart from the accessor's errNumber.
  /// </summary>
  public int errNumber() {
    return CDBCommonPINVOKE.IESRecordset_errNumber(swigCPtr);
  }

  public string errDescription() {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_errDescription(swigCPtr);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public void myRaiseError(int errNum, string errDesc) {
    CDBCommonPINVOKE.IESRecordset_myRaiseError(swigCPtr, errNum, errDesc);
  }

  public virtual int RowCount() {
    return CDBCommonPINVOKE.IESRecordset_RowCount(swigCPtr);
  }

  public virtual int totalCount() {
    return CDBCommonPINVOKE.IESRecordset_totalCount(swigCPtr);
  }

  public virtual DBMSTypes dbmsType() {
    return (DBMSTypes)CDBCommonPINVOKE.IESRecordset_dbmsType(swigCPtr);
  }

  public virtual string get_fieldName(int colIndex) {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_get_fieldName(swigCPtr, colIndex);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual int get_fieldIndex(string colName) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldIndex(swigCPtr, colName);
    return ret;
  }

  public virtual int TryGetFieldIndex(string colName) {
    int ret = CDBCommonPINVOKE.IESRecordset_TryGetFieldIndex(swigCPtr, colName);
    return ret;
  }

  public virtual ESDataTypes get_fieldType(int colIndex) {
    ESDataTypes ret = (ESDataTypes)CDBCommonPINVOKE.IESRecordset_get_fieldType__SWIG_0(swigCPtr, colIndex);
    return ret;
  }

  public virtual ESDataTypes get_fieldType(string colName) {
    ESDataTypes ret = (ESDataTypes)CDBCommonPINVOKE.IESRecordset_get_fieldType__SWIG_1(swigCPtr, colName);
    return ret;
  }

  public virtual int FieldCount() {
    return CDBCommonPINVOKE.IESRecordset_FieldCount(swigCPtr);
  }

  public virtual int get_fieldScale(int colIndex) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldScale__SWIG_0(swigCPtr, colIndex);
    return ret;
  }

  public virtual int get_fieldScale(string colName) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldScale__SWIG_1(swigCPtr, colName);
    return ret;
  }

  public virtual bool get_fieldIsNull(int colIndex) {
    bool ret = CDBCommonPINVOKE.IESRecordset_get_fieldIsNull__SWIG_0(swigCPtr, colIndex);
    return ret;
  }

  public virtual bool get_fieldIsNull(string colName) {
    bool ret = CDBCommonPINVOKE.IESRecordset_get_fieldIsNull__SWIG_1(swigCPtr, colName);
    return ret;
  }

  public virtual void setFieldsText(int colIndex, int rowIndex, string val) {
    CDBCommonPINVOKE.IESRecordset_setFieldsText(swigCPtr, colIndex, rowIndex, val);
  }

  /// <summary>
  /// The text getters all copy the returned buffer before freeing it; the overloads with defaultV
  /// pass it to native code for it to return when needed.
  /// </summary>
  public virtual string get_fieldsText(int colIndex, string defaultV) {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_get_fieldsText__SWIG_0(swigCPtr, colIndex, defaultV);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual string get_fieldsText(int colIndex) {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_get_fieldsText__SWIG_1(swigCPtr, colIndex);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual string get_fieldsText(string colName, string defaultV) {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_get_fieldsText__SWIG_2(swigCPtr, colName, defaultV);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual string get_fieldsText(string colName) {
    IntPtr ptr = CDBCommonPINVOKE.IESRecordset_get_fieldsText__SWIG_3(swigCPtr, colName);
    string ret = Marshal.PtrToStringUni(ptr);
    CDBCommonPINVOKE1.FreeWCharBuffer(ptr);
    return ret;
  }

  public virtual int get_fieldsInt(int colIndex, int defaultV) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldsInt__SWIG_0(swigCPtr, colIndex, defaultV);
    return ret;
  }

  public virtual int get_fieldsInt(int colIndex) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldsInt__SWIG_1(swigCPtr, colIndex);
    return ret;
  }

  public virtual int get_fieldsInt(string colName, int defaultV) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldsInt__SWIG_2(swigCPtr, colName, defaultV);
    return ret;
  }

  public virtual int get_fieldsInt(string colName) {
    int ret = CDBCommonPINVOKE.IESRecordset_get_fieldsInt__SWIG_3(swigCPtr, colName);
    return ret;
  }

  public virtual double get_fieldsDouble(int colIndex, double defaultV) {
    double ret = CDBCommonPINVOKE.IESRecordset_get_fieldsDouble__SWIG_0(swigCPtr, colIndex, defaultV);
    return ret;
  }

  public virtual double get_fieldsDouble(int colIndex) {
    double ret = CDBCommonPINVOKE.IESRecordset_get_fieldsDouble__SWIG_1(swigCPtr, colIndex);
    return ret;
  }

  public virtual double get_fieldsDouble(string colName, double defaultV) {
    double ret = CDBCommonPINVOKE.IESRecordset_get_fieldsDouble__SWIG_2(swigCPtr, colName, defaultV);
    return ret;
  }

  public virtual double get_fieldsDouble(string colName) {
    double ret = CDBCommonPINVOKE.IESRecordset_get_fieldsDouble__SWIG_3(swigCPtr, colName);
    return ret;
  }

  /// <summary>
  /// Release and Close only call native code; this wrapper's handle and ownership flag stay as they
  /// were, so Dispose still decides deletion.
  /// </summary>
  public virtual void Release() {
    CDBCommonPINVOKE.IESRecordset_Release(swigCPtr);
  }

  public void ClearError() {
    CDBCommonPINVOKE.IESRecordset_ClearError(swigCPtr);
  }

  /// <summary>
  /// isNull is set by native code to report a null blob; the bool result is passed back unchanged
  /// after the pending-exception check.
  /// </summary>
  public virtual bool ReadBlobToFile(int colIndex, string fileName, ref bool isNull) {
    bool ret = CDBCommonPINVOKE.IESRecordset_ReadBlobToFile__SWIG_0(swigCPtr, colIndex, fileName, ref isNull);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual bool ReadBlobToFile(string colName, string fileName, ref bool isNull) {
    bool ret = CDBCommonPINVOKE.IESRecordset_ReadBlobToFile__SWIG_1(swigCPtr, colName, fileName, ref isNull);
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// The blob text comes back through the same by-ref buffer exchange as ExecSql. s is copied out,
  /// replaced by the buffer native code leaves, and that buffer is freed in finally.
  /// </summary>
  public virtual bool ReadBlobToStr(int colIndex, ref string s, ref bool isNull) {
    IntPtr swig_ptr__s = Marshal.StringToHGlobalUni(s);
    try {
        bool ret = CDBCommonPINVOKE.IESRecordset_ReadBlobToStr__SWIG_0(swigCPtr, colIndex, ref swig_ptr__s, ref isNull);
        if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
        return ret;
    } finally {  
            s = Marshal.PtrToStringUni(swig_ptr__s);
            CDBCommonPINVOKE1.FreeWCharBuffer(swig_ptr__s);
        }
  }

  public virtual bool ReadBlobToStr(string colName, ref string s, ref bool isNull) {
    IntPtr swig_ptr__s = Marshal.StringToHGlobalUni(s);
    try {
        bool ret = CDBCommonPINVOKE.IESRecordset_ReadBlobToStr__SWIG_1(swigCPtr, colName, ref swig_ptr__s, ref isNull);
        if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
        return ret;
    } finally {  
            s = Marshal.PtrToStringUni(swig_ptr__s);
            CDBCommonPINVOKE1.FreeWCharBuffer(swig_ptr__s);
        }
  }

  /// <summary>
  /// Cursor calls go straight to native code with no pending-exception check; the enumerator and
  /// GetRows drive Eof and MoveNext.
  /// </summary>
  public virtual bool Eof() {
    bool ret = CDBCommonPINVOKE.IESRecordset_Eof(swigCPtr);
    return ret;
  }

  public virtual bool bof() {
    bool ret = CDBCommonPINVOKE.IESRecordset_bof(swigCPtr);
    return ret;
  }

  public virtual void MoveNext() {
    CDBCommonPINVOKE.IESRecordset_MoveNext(swigCPtr);
  }

  public virtual void MovePrevious() {
    CDBCommonPINVOKE.IESRecordset_MovePrevious(swigCPtr);
  }

  public virtual void MoveFirst() {
    CDBCommonPINVOKE.IESRecordset_MoveFirst(swigCPtr);
  }

  public virtual void MoveLast() {
    CDBCommonPINVOKE.IESRecordset_MoveLast(swigCPtr);
  }

  /// <summary>
  /// Acts on the native recordset only; Dispose is still needed to delete an owned native object.
  /// </summary>
  public virtual void Close() {
    CDBCommonPINVOKE.IESRecordset_Close(swigCPtr);
  }

}

/// <summary>
/// Declares the native export that frees wide-character buffers handed out by CDBCommon20; every
/// string getter here calls it after copying the text.
/// </summary>
internal class CDBCommonPINVOKE1 {
  [DllImport("CDBCommon20", EntryPoint = "FreeWCharBuffer")]
  public static extern void FreeWCharBuffer(IntPtr v);
}
}
