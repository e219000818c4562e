/*
 * Wraps a native parameter table of named, typed columns and rows. Typed setters such as SetInt,
 * SetDate and SetText choose the matching AddParam, AddBlob or AddBlobFromStr overload. Readers
 * such as valStr, get_ValInt and get_ValText fetch a cell by row and column. Dates travel as OLE
 * Automation doubles in both directions, and strings returned by native code are copied and then
 * freed with FreeWCharBuffer. Tables can be combined through Add or Append and written to or read
 * from CDR stream wrappers.
 */
using System;
using System.Runtime.InteropServices;

namespace CLDBCommon {

public partial class cESParams : IDisposable {
  /// <summary>
  /// Handle to the native table. It is zeroed when disposed, which makes later disposal calls do
  /// nothing.
  /// </summary>
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal cESParams(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, which is how Add and Append pass a null argument on to
  /// native code.
  /// </summary>
  internal static HandleRef getCPtr(cESParams obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Clears ownership before Dispose so the native table survives, then hands its handle to the
  /// caller. Throws if this wrapper does not own the table.
  /// </summary>
  internal static HandleRef swigRelease(cESParams obj) {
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
  /// Finalizer path; the native table is still deleted if this wrapper owns it.
  /// </summary>
  ~cESParams() {
    Dispose(false);
  }

  /// <summary>
  /// Both properties call native code on every read.
  /// </summary>
  public int count { get => Count(); }
  public int rowCount { get => RowCount(); }
  /// <summary>
  /// Resolves to the int AddParam overload that takes an operator; isNull defaults to false and op
  /// to "=".
  /// </summary>
  public void SetInt(int idxZeroBased, string name, int v, bool isNull=false, string op="=") { AddParam(idxZeroBased, name, v,isNull,op); }
  /// <summary>
  /// Doubles are tagged esTypeDecimal.
  /// </summary>
  public void SetDouble(int idxZeroBased, string name, double v, bool isNull=false, string op="=") { AddParam(idxZeroBased, name, v,isNull,ESDataTypes.esTypeDecimal, op); }
  /// <summary>
  /// Dates become OLE Automation doubles tagged esTypeDate. For example, 1900-01-01 becomes 2.0,
  /// because day 0 is 1899-12-30.
  /// </summary>
  public void SetDate(int idxZeroBased, string name, DateTime v, bool isNull=false, string op="=") { AddParam(idxZeroBased, name, v.ToOADate(),isNull, ESDataTypes.esTypeDate, op); }
  /// <summary>
  /// plainText comes before isNull here, in the same order as the string AddParam overload it
  /// calls.
  /// </summary>
  public void SetText(int idxZeroBased, string name, string v, bool plainText=false, bool isNull=false, string op="=") { AddParam(idxZeroBased, name, v,plainText,isNull,op); }
  /// <summary>
  /// SetBlob passes a file name, while SetBlobStr passes the value itself as a string.
  /// </summary>
  public void SetBlob(int idxZeroBased, string name, string fileName, bool isNull=false) {AddBlob(idxZeroBased, name, fileName, isNull); }
  public void SetBlobStr(int idxZeroBased, string name, string v,bool isNull=false) { AddBlobFromStr(idxZeroBased, name, v, isNull); }
  /// <summary>
  /// Reverses SetDate: 2.0 gives 1900-01-01. FromOADate throws ArgumentException if the stored
  /// double is outside the OLE Automation date range.
  /// </summary>
  public DateTime get_ValDate(int row, int col) { return DateTime.FromOADate(get_ValDouble(row, col)); }

  /// <summary>
  /// Both constructors create a native table owned by this wrapper, so disposing the wrapper
  /// deletes the table.
  /// </summary>
  public cESParams(bool isBlob) : this(CDBCommonPINVOKE.new_cESParams__SWIG_0(isBlob), true) {
  }

  public cESParams() : this(CDBCommonPINVOKE.new_cESParams__SWIG_1(), true) {
  }

  public int Count() {
    int ret = CDBCommonPINVOKE.cESParams_Count(swigCPtr);
    return ret;
  }

  public int RowCount() {
    int ret = CDBCommonPINVOKE.cESParams_RowCount(swigCPtr);
    return ret;
  }

  public bool isBlobParams() {
    bool ret = CDBCommonPINVOKE.cESParams_isBlobParams(swigCPtr);
    return ret;
  }

  public Param item(int index) {
    IntPtr cPtr = CDBCommonPINVOKE.cESParams_item(swigCPtr, index);
    // The Param is created with cMemoryOwn false, so it does not take ownership of the native
    // item. A zero pointer from native code gives null.
    return (cPtr == IntPtr.Zero) ? null : new Param(cPtr, false);
  }

  public bool valIsNull(int row, int col) {
    bool ret = CDBCommonPINVOKE.cESParams_valIsNull(swigCPtr, row, col);
    return ret;
  }

  public string valStr(int row, int col) {
    // The string is copied before its buffer is freed.
    IntPtr p = CDBCommonPINVOKE.cESParams_valStr(swigCPtr, row, col);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public int get_ValInt(int row, int col) {
    int ret = CDBCommonPINVOKE.cESParams_get_ValInt(swigCPtr, row, col);
    return ret;
  }

  public double get_ValDouble(int row, int col) {
    double ret = CDBCommonPINVOKE.cESParams_get_ValDouble(swigCPtr, row, col);
    return ret;
  }

  public void set_isBlobParams(bool isBlob) {
    CDBCommonPINVOKE.cESParams_set_isBlobParams(swigCPtr, isBlob);
  }

  public string get_name(int colIndexBaseZero) {
    IntPtr p = CDBCommonPINVOKE.cESParams_get_name(swigCPtr, colIndexBaseZero);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public string get_ValText(int rowFromZero, int colFromZero) {
    IntPtr p = CDBCommonPINVOKE.cESParams_get_ValText(swigCPtr, rowFromZero, colFromZero);
    string ret = Marshal.PtrToStringUni(p);
    CDBCommonPINVOKE1.FreeWCharBuffer(p);
    return ret;
  }

  public bool itemPlainText(int idxZeroBased) {
    bool ret = CDBCommonPINVOKE.cESParams_itemPlainText(swigCPtr, idxZeroBased);
    return ret;
  }

  public ESDataTypes itemDataType(int idxZeroBased) {
    // Cast from the native int. A value with no matching ESDataTypes member still casts without
    // error.
    ESDataTypes ret = (ESDataTypes)CDBCommonPINVOKE.cESParams_itemDataType(swigCPtr, idxZeroBased);
    return ret;
  }

  public void Clear() {
    CDBCommonPINVOKE.cESParams_Clear(swigCPtr);
  }

  public void SetNumber(int num) {
    CDBCommonPINVOKE.cESParams_SetNumber(swigCPtr, num);
  }

  public void InitParam(int colIndexBaseZero, string name, ESDataTypes type, int rowNumber) {
    // type is sent as its int value, like every ESDataTypes argument in this class.
    CDBCommonPINVOKE.cESParams_InitParam(swigCPtr, colIndexBaseZero, name, (int)type, rowNumber);
  }

  public void SetNull(int index, string name, ESDataTypes type) {
    CDBCommonPINVOKE.cESParams_SetNull(swigCPtr, index, name, (int)type);
  }

  public void AddParam(int index, string name, string v, bool plainText, bool isNull, string op) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_0(swigCPtr, index, name, v, plainText, isNull, op);
  }

  public void AddParam(int index, string name, string v, bool plainText, bool isNull) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_1(swigCPtr, index, name, v, plainText, isNull);
  }

  public void AddParam(int index, string name, string v, bool plainText) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_2(swigCPtr, index, name, v, plainText);
  }

  public void AddParam(int index, string name, string v) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_3(swigCPtr, index, name, v);
  }

  public void AddParam(int index, string name, int v, bool isNull, string op) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_4(swigCPtr, index, name, v, isNull, op);
  }

  public void AddParam(int index, string name, int v, bool isNull) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_5(swigCPtr, index, name, v, isNull);
  }

  public void AddParam(int index, string name, int v) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_6(swigCPtr, index, name, v);
  }

  public void AddParam(int index, string name, double v, bool isNull, ESDataTypes dataType, string op) {
    // These overloads let a double be stored under an explicit type, which is how SetDouble and
    // SetDate tag decimals and dates.
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_10(swigCPtr, index, name, v, isNull, (int)dataType, op);
  }

  public void AddParam(int index, string name, double v, bool isNull, ESDataTypes dataType) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_11(swigCPtr, index, name, v, isNull, (int)dataType);
  }

  public void AddParam(int index, string name, double v, bool isNull) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_12(swigCPtr, index, name, v, isNull);
  }

  public void AddParam(int index, string name, double v) {
    CDBCommonPINVOKE.cESParams_AddParam__SWIG_13(swigCPtr, index, name, v);
  }

  public void SetBlobNumber(int num) {
    CDBCommonPINVOKE.cESParams_SetBlobNumber(swigCPtr, num);
  }

  public void AddBlob(int index, string name, string fileName, bool isNull) {
    // fileName is passed on unchanged; no check for the file's existence is made here.
    CDBCommonPINVOKE.cESParams_AddBlob__SWIG_0(swigCPtr, index, name, fileName, isNull);
  }

  public void AddBlob(int index, string name, string fileName) {
    CDBCommonPINVOKE.cESParams_AddBlob__SWIG_1(swigCPtr, index, name, fileName);
  }

  public void AddBlobFromStr(int index, string name, string v, bool isNull) {
    CDBCommonPINVOKE.cESParams_AddBlobFromStr__SWIG_0(swigCPtr, index, name, v, isNull);
  }

  public void AddBlobFromStr(int index, string name, string v) {
    CDBCommonPINVOKE.cESParams_AddBlobFromStr__SWIG_1(swigCPtr, index, name, v);
  }

  public void Add(cESParams params_) {
    // A null params_ reaches native code as a zero handle. Native errors are rethrown after the
    // call.
    CDBCommonPINVOKE.cESParams_Add(swigCPtr, cESParams.getCPtr(params_));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void Append(cESParams params_) {
    // Same null handling and rethrow rule as Add.
    CDBCommonPINVOKE.cESParams_Append(swigCPtr, cESParams.getCPtr(params_));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
  }

  public void RemoveLastRow() {
    CDBCommonPINVOKE.cESParams_RemoveLastRow(swigCPtr);
  }

  public virtual int toCDR(SWIGTYPE_p_ACE_OutputCDR cdr) {
    // Writes the table into the given output stream wrapper and returns the native int result.
    // Pending native errors are rethrown.
    int ret = CDBCommonPINVOKE.cESParams_toCDR(swigCPtr, SWIGTYPE_p_ACE_OutputCDR.getCPtr(cdr));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual int fromCDR(SWIGTYPE_p_ACE_InputCDR cdr) {
    // Reads the table from the given input stream wrapper, with the same rethrow rule as toCDR.
    int ret = CDBCommonPINVOKE.cESParams_fromCDR(swigCPtr, SWIGTYPE_p_ACE_InputCDR.getCPtr(cdr));
    if (CDBCommonPINVOKE.SWIGPendingException.Pending) throw CDBCommonPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual uint size() {
    uint ret = CDBCommonPINVOKE.cESParams_size(swigCPtr);
    return ret;
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock serialises disposal. The native table is deleted only when owned, and the handle is
  /// zeroed in either case.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          CDBCommonPINVOKE.delete_cESParams(swigCPtr);
        }
        // After this, getCPtr returns a zero handle for this wrapper.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
