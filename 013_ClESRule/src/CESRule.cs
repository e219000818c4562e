namespace ClESRule;

using CLDBCommon;
using CESDB_DSType_ENUM = CLDBCommon.DBMSTypes;

using System;
using System.Runtime.InteropServices;
using CESDB_DSType_ENUM = CLDBCommon.DBMSTypes;

public partial class CESExpresstion : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// cMemoryOwn decides whether this wrapper frees the native object when it is disposed or
  /// finalized; wrappers around pointers owned elsewhere must pass false.
  /// </summary>
  internal CESExpresstion(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, so native calls receive a null pointer rather than a
  /// NullReferenceException being thrown here.
  /// </summary>
  internal static HandleRef getCPtr(CESExpresstion obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands the native pointer to the caller and makes this wrapper give up ownership. Only an
  /// owning wrapper can do this; afterwards Dispose no longer frees the native object, and the
  /// caller becomes responsible for it. A null wrapper yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(CESExpresstion obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      // Ownership is cleared before Dispose so that disposing does not free the pointer that is
      // about to be returned.
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  /// <summary>
  /// The finalizer only runs if Dispose was never called; it passes false so managed members are
  /// not touched during finalization.
  /// </summary>
  ~CESExpresstion() {
    Dispose(false);
  }

  /// <summary>
  /// Suppressing finalization after an explicit Dispose keeps the native object from being released
  /// twice.
  /// </summary>
  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

 ///<summary>
///  return vrule ID
/// </summary>
  public string RtId {
    get {
      return get_rtId();
    }
  }

 ///<summary>
///  return vrule error number
/// </summary>
  public int ErrNumber {
    get {
      return errNumber();
    }
  }

 ///<summary>
///  return vrule error number description of last call
/// </summary>
  public string ErrDescription {
    get {
      return errDescription();
    }
  }

 ///<summary>
///  in is for form data or not
/// </summary>
  public int FormDataIn {
    set {
      set_formDataIn(value);
		}
    get {
      return get_formDataIn();
    }
  }

 ///<summary>
///  true for case check vrule, sysvar on rcId like 1rcId, _1rcId, false for resp check vrule
/// </summary>
  public bool ThiscaseVarOn1RcId {
    set {
      set_thiscaseVarOn1RcId(value);
		}
    get {
      return get_thiscaseVarOn1RcId();
    }
  }

 ///<summary>
///  for server runtime new format condition expression
/// </summary>
  public bool UseIsNull {
    set {
      set_useIsNull(value);
		}
    get {
      return get_useIsNull();
    }
  }

 ///<summary>
///  @parsedXml rule xml buffer get by call Verify(...)
///  @sqlSyntaxType sql Type of condition expression,integer corespondence to CESDB_DSType_ENUM
///  @finalXml xml buffer after binary
///  @targetExpr and converted to sql sentense for the speccify sqlSyntaxType
///  @havingExpr and converted to sql having clause for the speccify sqlSyntaxType
///  @getHavingExpr true for get sql having clause, false get sql where clause default false
///  @return true - success, false - failure
/// </summary>
  public bool GetSpec(string parsedXml, int sqlSyntaxType, ref string finalXml, ref string targetExpr, ref string havingExpr, bool getHavingExpr) {
    // The integer is cast to CESDB_DSType_ENUM without a range check, so a value with no named
    // member is still passed on to the engine.
    return GetSpec(parsedXml, (CESDB_DSType_ENUM)sqlSyntaxType, ref finalXml, ref targetExpr, ref havingExpr, getHavingExpr);
  }

 ///<summary>
///  @DBMSType database type CESDB_DSType_ENUM
///  @dbDriverType driver type CESDB_DriverType_ENUM
/// </summary>
  public void Connect(string ip, int port, string proxyInfo, string db, string token, int DBMSType, int dbDriverType, bool isLocal, bool isWeb, string sesId) {
    // The integer arguments are cast without validation; both must match CESDB_DSType_ENUM and
    // CESDB_DriverType_ENUM values.
    Connect(ip, port, proxyInfo, db, token, (CESDB_DSType_ENUM)DBMSType, (CESDB_DriverType_ENUM)dbDriverType, isLocal, isWeb, sesId);
  }

  public int errNumber() {
    int ret = CESRulePINVOKE.CESExpresstion_errNumber(swigCPtr);
    return ret;
  }

  public string errDescription() {
    // The engine returns a newly allocated wide string; it is copied to a managed string and then
    // freed here, so every call to this getter allocates and releases one native buffer.
    IntPtr errDes = CESRulePINVOKE.CESExpresstion_errDescription(swigCPtr);
    string ret = Marshal.PtrToStringUni(errDes);
    CDBCommonPINVOKE.FreeWCharBuffer(errDes);
    return ret;
  }

  /// <summary>
  /// The wrapper made by this constructor owns the new native object and frees it when disposed.
  /// </summary>
  public CESExpresstion() : this(CESRulePINVOKE.new_CESExpresstion(), true) {
  }

  public void setLanguage(string lang) {
    CESRulePINVOKE.CESExpresstion_setLanguage(swigCPtr, lang);
  }

  public bool Verify(ESRuleDataType exprDatatype, string expr, ref string parsedXml) { 
    // The current parsedXml is copied into a native buffer so the engine can read it and replace
    // the pointer; the finally block always reads the pointer back and frees it, so parsedXml is
    // overwritten even when the call fails or throws.
    IntPtr parsedXml_ptr = Marshal.StringToHGlobalUni(parsedXml);
    try {
      bool ret = CESRulePINVOKE.CESExpresstion_Verify(swigCPtr, (int)exprDatatype, expr, ref parsedXml_ptr);
      return ret; } finally {
      // Read before freeing: once FreeWCharBuffer runs, the pointer must not be touched again.
      parsedXml = Marshal.PtrToStringUni(parsedXml_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(parsedXml_ptr);
    }
  }

  public bool GetSpec(string parsedXml, CESDB_DSType_ENUM sqlSyntaxType, ref string finalXml, ref string targetExpr, ref string havingExpr, bool getHavingExpr) { 
    // All three in/out strings are copied to native buffers before the call; each is read back and
    // freed in the finally block in the same order, so a change here must keep every allocation
    // paired with one read and one free.
    IntPtr finalXml_ptr = Marshal.StringToHGlobalUni(finalXml);
    IntPtr targetExpr_ptr = Marshal.StringToHGlobalUni(targetExpr);
    IntPtr havingExpr_ptr = Marshal.StringToHGlobalUni(havingExpr);
    try {
      bool ret = CESRulePINVOKE.CESExpresstion_GetSpec__SWIG_0(swigCPtr, parsedXml, (int)sqlSyntaxType, ref finalXml_ptr, ref targetExpr_ptr, ref havingExpr_ptr, getHavingExpr);
      return ret; } finally {
      // Each output is converted to a managed string before its buffer is released; swapping these
      // two lines would read freed memory.
      finalXml = Marshal.PtrToStringUni(finalXml_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(finalXml_ptr);
      targetExpr = Marshal.PtrToStringUni(targetExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(targetExpr_ptr);
      havingExpr = Marshal.PtrToStringUni(havingExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(havingExpr_ptr);
    }
  }

  /// <summary>
  /// Same buffer handling as the overload above, without the getHavingExpr flag; the engine decides
  /// which clause it fills.
  /// </summary>
  public bool GetSpec(string parsedXml, CESDB_DSType_ENUM sqlSyntaxType, ref string finalXml, ref string targetExpr, ref string havingExpr) { 
    IntPtr finalXml_ptr = Marshal.StringToHGlobalUni(finalXml);
    IntPtr targetExpr_ptr = Marshal.StringToHGlobalUni(targetExpr);
    IntPtr havingExpr_ptr = Marshal.StringToHGlobalUni(havingExpr);
    try {
      bool ret = CESRulePINVOKE.CESExpresstion_GetSpec__SWIG_1(swigCPtr, parsedXml, (int)sqlSyntaxType, ref finalXml_ptr, ref targetExpr_ptr, ref havingExpr_ptr);
      return ret; } finally {
      finalXml = Marshal.PtrToStringUni(finalXml_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(finalXml_ptr);
      targetExpr = Marshal.PtrToStringUni(targetExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(targetExpr_ptr);
      havingExpr = Marshal.PtrToStringUni(havingExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(havingExpr_ptr);
    }
  }

  public void Connect(string ip, int port, string proxyInfo, string db, string token, CESDB_DSType_ENUM DBMSType, CESDB_DriverType_ENUM dbDriverType, bool isLocal, bool isWeb, string sesId) {
    CESRulePINVOKE.CESExpresstion_Connect(swigCPtr, ip, port, proxyInfo, db, token, (int)DBMSType, (int)dbDriverType, isLocal, isWeb, sesId);
  }

  public string GetDict_operators() {
    IntPtr str = CESRulePINVOKE.CESExpresstion_GetDict_operators(swigCPtr);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  public string GetDict_funcs() {
    IntPtr str = CESRulePINVOKE.CESExpresstion_GetDict_funcs(swigCPtr);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  public string GetDict_sysVar() {
    IntPtr str = CESRulePINVOKE.CESExpresstion_GetDict_sysVar(swigCPtr);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  public string GetSysTabName(ESRuleSymbolType symbol, string name) {
    IntPtr str = CESRulePINVOKE.CESExpresstion_GetSysTabName(swigCPtr, (int)symbol, name);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  public bool SetRt(string rtId) {
    bool ret = CESRulePINVOKE.CESExpresstion_SetRt(swigCPtr, rtId);
    return ret;
  }

  public bool SetDts(string dts) {
    bool ret = CESRulePINVOKE.CESExpresstion_SetDts(swigCPtr, dts);
    return ret;
  }

  /// <summary>
  /// Returns the engine's integer result directly; the wrapper does not interpret it.
  /// </summary>
  public int ReplaceDtOrDfNames(string tabNames, string fldNames) {
    int ret = CESRulePINVOKE.CESExpresstion_ReplaceDtOrDfNames(swigCPtr, tabNames, fldNames);
    return ret;
  }

  public string ChangeExpWithNewDtDfNames(string tabNames, string fldNames, string expr) {
    IntPtr str = CESRulePINVOKE.CESExpresstion_ChangeExpWithNewDtDfNames(swigCPtr, tabNames, fldNames, expr);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  public bool SetCAXDD(int docType, string ddXml) {
    bool ret = CESRulePINVOKE.CESExpresstion_SetCAXDD(swigCPtr, docType, ddXml);
    return ret;
  }

  public int Compose(string finalXml, ref string targetExpr) { 
    // targetExpr goes both in and out: its current value is handed to the engine, and it is
    // replaced by whatever the engine leaves in the buffer, even if the call throws.
    IntPtr targetExpr_ptr = Marshal.StringToHGlobalUni(targetExpr);
    try {
      int ret = CESRulePINVOKE.CESExpresstion_Compose__SWIG_0(swigCPtr, finalXml, ref targetExpr_ptr);
      return ret; } finally {
      targetExpr = Marshal.PtrToStringUni(targetExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(targetExpr_ptr);
    }
  }

  public int Compose(string finalXml, ref string whereExpr, ref string havingExpr) { 
    // Both clause strings are round-tripped through native buffers; each is read back before it is
    // freed.
    IntPtr whereExpr_ptr = Marshal.StringToHGlobalUni(whereExpr);
    IntPtr havingExpr_ptr = Marshal.StringToHGlobalUni(havingExpr);
    try {
      int ret = CESRulePINVOKE.CESExpresstion_Compose__SWIG_1(swigCPtr, finalXml, ref whereExpr_ptr, ref havingExpr_ptr);
      return ret; } finally {
      whereExpr = Marshal.PtrToStringUni(whereExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(whereExpr_ptr);
      havingExpr = Marshal.PtrToStringUni(havingExpr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(havingExpr_ptr);
    }
  }

  public void AddIsNull(ESRuleDataType iType, ref string sText) { 
    // sText is rewritten in place by the engine; the finally block always copies the result back
    // and frees the buffer.
    IntPtr sText_ptr = Marshal.StringToHGlobalUni(sText);
    try {
      CESRulePINVOKE.CESExpresstion_AddIsNull(swigCPtr, (int)iType, ref sText_ptr);
    } finally {
      sText = Marshal.PtrToStringUni(sText_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(sText_ptr);
    }
  }

  public void RemoveDt(ref string expr, string dtNames, ESRuleDataType exprDatatype) { 
    // expr is updated in place; the table names to strip are passed by value and are not changed.
    IntPtr expr_ptr = Marshal.StringToHGlobalUni(expr);
    try {
      CESRulePINVOKE.CESExpresstion_RemoveDt(swigCPtr, ref expr_ptr, dtNames, (int)exprDatatype);
    } finally {
      expr = Marshal.PtrToStringUni(expr_ptr);
      CDBCommonPINVOKE.FreeWCharBuffer(expr_ptr);
    }
  }

  public bool IsDtsInExp(string dtNames, string expr) {
    bool ret = CESRulePINVOKE.CESExpresstion_IsDtsInExp(swigCPtr, dtNames, expr);
    return ret;
  }

  /// <summary>
  /// Raw accessor behind FormDataIn; the property and this method reach the same native field.
  /// </summary>
  public void set_formDataIn(int v) {
    CESRulePINVOKE.CESExpresstion_set_formDataIn(swigCPtr, v);
  }

  public int get_formDataIn() {
    int ret = CESRulePINVOKE.CESExpresstion_get_formDataIn(swigCPtr);
    return ret;
  }

  /// <summary>
  /// Raw accessor behind UseIsNull.
  /// </summary>
  public void set_useIsNull(bool v) {
    CESRulePINVOKE.CESExpresstion_set_useIsNull(swigCPtr, v);
  }

  public bool get_useIsNull() {
    bool ret = CESRulePINVOKE.CESExpresstion_get_useIsNull(swigCPtr);
    return ret;
  }

  public void set_rtId(string v) {
    CESRulePINVOKE.CESExpresstion_set_rtId(swigCPtr, v);
  }

  /// <summary>
  /// Each read allocates a native copy of the ID, which is freed once it has been converted.
  /// </summary>
  public string get_rtId() {
    IntPtr str = CESRulePINVOKE.CESExpresstion_get_rtId(swigCPtr);
    string ret = Marshal.PtrToStringUni(str);
    CDBCommonPINVOKE.FreeWCharBuffer(str);
    return ret;
  }

  /// <summary>
  /// Raw accessor behind ThiscaseVarOn1RcId.
  /// </summary>
  public bool get_thiscaseVarOn1RcId() {
    bool ret = CESRulePINVOKE.CESExpresstion_get_thiscaseVarOn1RcId(swigCPtr);
    return ret;
  }

  public void set_thiscaseVarOn1RcId(bool v) {
    CESRulePINVOKE.CESExpresstion_set_thiscaseVarOn1RcId(swigCPtr, v);
  }

}

/// <summary>
/// Holds only static getters for the built-in variable names; every property read calls the engine
/// and frees the returned buffer, so callers that read one often may want to cache the value.
/// </summary>
public class CESRule {
 ///<summary>
///  user_name
/// </summary>
  public static string kSysVarUserName {
    get {
      // The string is copied before its native buffer is freed, so the returned value stays valid
      // after the free.
      IntPtr str = CESRulePINVOKE.kSysVarUserName_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  login_name
/// </summary>
  public static string kSysVarUserLogin {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserLogin_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  display_name
/// </summary>
  public static string kSysVarUserDisp {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserDisp_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  depart_name
/// </summary>
  public static string kSysVarUserDept {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserDept_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  depart_for_work
/// </summary>
  public static string kSysVarUserWorkDept {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserWorkDept_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  depart_id
/// </summary>
  public static string kSysVarUserDeptId {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserDeptId_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  org_name
/// </summary>
  public static string kSysVarUserOrg {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserOrg_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  current_date
/// </summary>
  public static string kSysVarCurrentDate {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarCurrentDate_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  current_datetime
/// </summary>
  public static string kSysVarCurrentDateTime {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarCurrentDateTime_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  current_task
/// </summary>
  public static string kSysVarCurrentTask {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarCurrentTask_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  current_rcid
/// </summary>
  public static string kSysVarCurrentRcId {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarCurrentRcId_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  depart_for_work_path
/// </summary>
  public static string kSysVarUserDeptFullName {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserDeptFullName_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  org_for_work_path
/// </summary>
  public static string kSysVarUserOrgFullName {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserOrgFullName_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  mobile_phone
/// </summary>
  public static string kSysVarUserMobilePhone {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserMobilePhone_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  user_agent
/// </summary>
  public static string kSysVarUserAgentName {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarUserAgentName_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

 ///<summary>
///  web_api, true - 为WEB API会话时；false - 为C/S、WEB客户端会话
/// </summary>
  public static string kSysVarWebApi {
    get {
      IntPtr str = CESRulePINVOKE.kSysVarWebApi_get();
      string ret = Marshal.PtrToStringUni(str);
      CDBCommonPINVOKE.FreeWCharBuffer(str);
      return ret;
    }
  }

  public CESRule() {
  }

}
