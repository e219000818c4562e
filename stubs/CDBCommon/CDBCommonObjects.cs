// Stand-in for the native CDBCommon20 library behind 022_CLDBCommon's SWIG proxies, written from
// the proxies and their callers: the managed objects that the IntPtr handles of the proxies point
// at (parameter sets, recordsets, data sources, server and proxy descriptors, agents), kept in a
// handle table. The database work is in CDBCommonAccessor.cs, the entry points in CDBCommonPINVOKE.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CLDBCommon {

internal static partial class CDBCommonPINVOKE {
  /// <summary>Every object a proxy holds; H is its handle while one is given out.</summary>
  internal class Obj { internal IntPtr H; }

  static readonly ConcurrentDictionary<IntPtr, Obj> objs = new ConcurrentDictionary<IntPtr, Obj>();
  static long lastHandle;

  /// <summary>The object's handle, registering it on first use (one handle per object).</summary>
  internal static IntPtr Ptr(Obj o) {
    if (o == null) return IntPtr.Zero;
    lock (o) {
      if (o.H == IntPtr.Zero) { o.H = (IntPtr)Interlocked.Increment(ref lastHandle); objs[o.H] = o; }
      return o.H;
    }
  }
  internal static T O<T>(HandleRef h) where T : Obj => objs.TryGetValue(h.Handle, out Obj o) ? o as T : null;
  internal static void Free(IntPtr h) { if (objs.TryRemove(h, out Obj o)) o.H = IntPtr.Zero; }
  /// <summary>Returned texts are HGlobal (malloc) buffers that the proxies free with FreeWCharBuffer.</summary>
  internal static IntPtr S(string s) => Marshal.StringToHGlobalUni(s ?? "");
  internal static void SetRefStr(ref IntPtr p, string s) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); p = S(s); }

  internal const int tString = 1, tInt = 2, tDecimal = 3, tDate = 4, tBlob = 5;
  internal const int dsSqlite = -1, dsSqlServer = 0, dsSybase = 2, dsSqlAnywhere = 8, dsPostgreSQL = 12, dsKingbaseES = 14, dsOpenGauss = 15;
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  // ---- value conversions shared by parameters and recordsets ----
  internal static string Txt(object v, string dft) {
    switch (v) {
      case null: return dft;
      case string s: return s;
      case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
      case byte[] b: return Encoding.UTF8.GetString(b);
      default: return Convert.ToString(v, Inv);
    }
  }
  internal static double Dbl(object v, double dft) {
    switch (v) {
      case null: return dft;
      case DateTime d: return d.ToOADate();
      case string s:
        if (double.TryParse(s, NumberStyles.Float, Inv, out double x)) return x;
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out DateTime t) ? t.ToOADate() : dft;
      case byte[] _: return dft;
      default: return Convert.ToDouble(v, Inv);
    }
  }
  internal static int Int(object v, int dft) {
    switch (v) {
      case null: return dft;
      case string s:
        if (int.TryParse(s, NumberStyles.Integer, Inv, out int i)) return i;
        return double.TryParse(s, NumberStyles.Float, Inv, out double x) ? (int)Math.Truncate(x) : dft;
      case long l: return unchecked((int)l);
      case int n: return n;
      case byte[] _: return dft;
      default: return unchecked((int)(long)Math.Truncate(Dbl(v, dft)));
    }
  }
  /// <summary>A parameter value as its column type wants it bound: string, long, double, DateTime or bytes.</summary>
  internal static object Typed(object v, int type) {
    if (v == null || v is string && type != tBlob) return v;
    switch (type) {
      case tString: return Txt(v, "");
      case tInt: return v is DateTime ? v : Convert.ToInt64(v, Inv);
      case tDecimal: return v is DateTime ? v : Convert.ToDouble(v, Inv);
      case tDate: return v is DateTime ? v : DateTime.FromOADate(Convert.ToDouble(v, Inv));
      case tBlob: return v is string s ? Encoding.UTF8.GetBytes(s) : v;
      default: return v;
    }
  }

  /// <summary>A parameter (Param/BlobParam, or one column of a cESParams): name, type, comparison
  /// operator, plain-text flag and one value per row (null for NULL).</summary>
  internal class PData : Obj {
    internal int Ordinal, IoFlag = 1, DataType = tString, MaxLength, Precision, Scale, NullCount, Dbms, DataStyle, FileLength;
    internal string Name = "", Op = "=", FileName = "";
    internal bool PlainText, IsBlob, IsNullFlag;
    internal List<object> Vals = new List<object>();
    internal int Fill;
    internal Obj DataVec, NullVec;
    /// <summary>Writes the next row: a column made by InitParam fills its rows in turn; each further
    /// value adds a row (callers build multi-row sets by setting the same index again).</summary>
    internal void Put(object v) {
      if (Fill < Vals.Count) Vals[Fill] = v; else Vals.Add(v);
      Fill++;
      if (v == null) NullCount++;
    }
    internal object Val(int row) => Vals.Count == 0 ? null : Vals[Math.Min(Math.Max(row, 0), Vals.Count - 1)];
    internal void CopyFrom(PData f) {
      Ordinal = f.Ordinal; IoFlag = f.IoFlag; DataType = f.DataType; MaxLength = f.MaxLength; Precision = f.Precision;
      Scale = f.Scale; NullCount = f.NullCount; Dbms = f.Dbms; Name = f.Name; Op = f.Op; PlainText = f.PlainText;
      Vals = new List<object>(f.Vals); Fill = f.Fill;
      if (IsBlob && f.IsBlob) { DataStyle = f.DataStyle; FileLength = f.FileLength; FileName = f.FileName; IsNullFlag = f.IsNullFlag; }
    }
    internal void SetRows(int n) {
      while (Vals.Count < n) Vals.Add(null);
      if (Vals.Count > n) Vals.RemoveRange(n, Vals.Count - n);
      Fill = Math.Min(Fill, n);
    }
    internal uint Size() => (uint)Vals.Sum(v => v is byte[] b ? b.Length : v is string s ? s.Length * 2 : v == null ? 0 : 8);
  }
  /// <summary>What m_p_vec_Data / m_vec_Null hand out: a view of one parameter's values or null flags.</summary>
  internal class VecView : Obj { internal PData Of; internal bool Nulls; }

  /// <summary>cESParams: parameter columns by ordinal.</summary>
  internal class ParamSet : Obj {
    internal bool IsBlob;
    internal List<PData> Cols = new List<PData>();
    internal int RowCount => Cols.Count == 0 ? 0 : Math.Max(1, Cols.Max(c => c.Vals.Count));
    internal PData Col(int i) {
      while (Cols.Count <= i) Cols.Add(new PData { Ordinal = Cols.Count, IsBlob = IsBlob });
      return Cols[i];
    }
    internal PData At(int i) => i >= 0 && i < Cols.Count ? Cols[i] : null;
    internal void Set(int i, string name, object v, int type, bool plain, string op) {
      PData c = Col(i);
      c.Name = name ?? ""; c.DataType = type; c.PlainText = plain; c.Op = string.IsNullOrWhiteSpace(op) ? "=" : op.Trim();
      c.Put(v);
    }
    internal void Clear() { foreach (PData c in Cols) Free(c.H); Cols.Clear(); }
  }

  /// <summary>ESDataSource: the database a connection goes to, as server.ini's [DB] section holds it.</summary>
  internal class DataSource : Obj {
    internal string Name = "", Server = "", Db = "", Uid = "", Pwd = "", DtcHost = "", SplitToken = ";", DriverName = "",
      Driver = "", ConnStrTemplate = "", ConnStr = "", Encoding = "", MainDb = "";
    internal int Dbms, Port, SupportTrans = 1, DriverType;
    internal bool PwdIsEncrypted, IsGB;
    internal void Init(string name = "", int dbms = dsSqlServer, string server = "", int port = 0, string db = "", string uid = "",
        string pwd = "", bool enc = false, string dtc = "", int trans = 1) {
      Name = name ?? ""; Dbms = dbms; Server = server ?? ""; Port = port; Db = db ?? ""; Uid = uid ?? ""; Pwd = pwd ?? "";
      PwdIsEncrypted = enc; DtcHost = dtc ?? ""; SupportTrans = trans;
    }
    const string Sep = "||~||";
    /// <summary>The serverIniInfo text: the eight fields that DBHelper.GetConnOnServer reads, then the
    /// driver settings, the main database, the encrypted flag and the name. An eight-field text (the
    /// server's) carries server.ini's password, which is tried as encrypted.</summary>
    internal string Enlist() => string.Join(Sep, Server, Port, Dbms, Uid, Pwd, Db, DtcHost, DriverType,
      DriverName, ConnStrTemplate, Encoding, MainDb, PwdIsEncrypted ? 1 : 0, Name);
    internal void Delist(string info) {
      string[] f = (info ?? "").Split(new[] { Sep }, StringSplitOptions.None);
      string F(int i) => i < f.Length ? f[i] : "";
      int N(int i) => int.TryParse(F(i), out int n) ? n : 0;
      Init(F(13), N(2), F(0), N(1), F(5), F(3), F(4), f.Length > 12 ? N(12) == 1 : true, F(6), SupportTrans);
      DriverType = N(7); DriverName = F(8); ConnStrTemplate = F(9); Encoding = F(10); MainDb = F(11);
      IsGB = Encoding.Equals("GBK", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Reads the [DB] section of a server.ini file (the keys ServerIni writes).</summary>
    internal static DataSource FromIni(string file) {
      var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      string sect = "";
      foreach (string raw in File.ReadAllLines(file)) {
        string l = raw.Trim();
        if (l.StartsWith(";") || l.StartsWith("#")) continue;
        if (l.StartsWith("[") && l.EndsWith("]")) { sect = l.Substring(1, l.Length - 2).Trim(); continue; }
        int eq = l.IndexOf('=');
        if (eq > 0 && sect.Equals("DB", StringComparison.OrdinalIgnoreCase)) ini[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
      }
      string G(string k) => ini.TryGetValue(k, out string v) ? v : "";
      int.TryParse(G("DBType"), out int dbms); int.TryParse(G("DBPort"), out int port); int.TryParse(G("DriverType"), out int drv);
      var ds = new DataSource();
      ds.Init("", dbms, G("DBServer"), port, G("DB"), G("UID"), G("PWD"), true, G("DTCHOST"));
      ds.DriverType = drv; ds.DriverName = G("Driver"); ds.ConnStrTemplate = G("ConnStrTemplate"); ds.Encoding = G("Encoding");
      ds.MainDb = G("MainDatabase") != "" ? G("MainDatabase") : G("EntryDb");
      ds.PwdOld = G("PWDType") == "";
      return ds;
    }
    internal bool PwdOld;
    /// <summary>An encrypted password is opened with the program's own DBHelper.DecryptDbPwd_ (the key
    /// is the program's); a text that does not decrypt is used as it is.</summary>
    internal string PlainPwd() {
      if (!PwdIsEncrypted || Pwd == "") return Pwd;
      var m = typeof(CDBCommonPINVOKE).Assembly.GetType("DBHelper")?.GetMethod("DecryptDbPwd_",
        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
      string p = null;
      try { p = m?.Invoke(null, new object[] { Pwd, PwdOld }) as string; } catch (Exception) { }
      return string.IsNullOrEmpty(p) ? Pwd : p;
    }
    internal bool IsPg => Dbms == dsPostgreSQL || Dbms == dsKingbaseES || Dbms == dsOpenGauss;
    /// <summary>The Npgsql connection string: openGauss, KingbaseES and PostgreSQL keep the program's
    /// databases (ESSystem, ...) as schemas of one main database, so db becomes the search path.</summary>
    internal string PgConnStr(string database, string schema) {
      var b = new Npgsql.NpgsqlConnectionStringBuilder {
        Host = Server == "" ? "127.0.0.1" : Server, Port = Port > 0 ? Port : 5432, Username = Uid, Password = PlainPwd(),
        Database = database, Timeout = 15 };
      if (!string.IsNullOrEmpty(schema)) b.SearchPath = schema.ToLowerInvariant() + ",public";
      return b.ConnectionString;
    }
  }

  internal class SvrInfo : Obj { internal string Ip = "", Db = "", Name = ""; internal int Port; }
  internal class Proxy : Obj { internal int Type; internal string Server = "", User = "", Pwd = ""; internal int Port; }

  /// <summary>DBAgent: login-session state (server, token, default database) and the connection test.</summary>
  internal class Agent : Obj {
    internal string Server = "", Token = "", DefaultDb = "", ErrDesc = "";
    internal int ErrNum;
    internal bool IsLocal;
    internal DataSource Ds = new DataSource();
    internal bool Refuse() {
      ErrNum = -1;
      ErrDesc = $"The application server at {Server} cannot be reached: its session protocol is not available on this system.";
      return false;
    }
  }

  /// <summary>The single cDBAccessorCreator: accessors by server, port, db, session and thread, and
  /// local SQLite stores by key.</summary>
  internal class Creator : Obj {
    internal int ErrNum; internal string ErrDesc = "";
  }
  internal static readonly Creator TheCreator = new Creator();
  internal static readonly ConcurrentDictionary<string, Accessor> Accessors = new ConcurrentDictionary<string, Accessor>();
  internal static readonly ConcurrentDictionary<string, Accessor> Locals = new ConcurrentDictionary<string, Accessor>();
  static string Key(string server, int port, string db, string sesId) =>
    $"{server}|{port}|{db}|{sesId}|{Environment.CurrentManagedThreadId}".ToLowerInvariant();

  /// <summary>SWIG's carrier for an exception raised inside a native call, rethrown by the proxy.</summary>
  public class SWIGPendingException {
    [ThreadStatic] static Exception pending;
    public static bool Pending => pending != null;
    public static void Set(Exception e) { if (pending != null) throw new ApplicationException("FATAL: An earlier pending exception from unmanaged code was missed and thus not thrown (" + pending + ")", e); pending = e; }
    public static Exception Retrieve() { Exception e = pending; pending = null; return e; }
  }
  static int NotCdr() {
    SWIGPendingException.Set(new NotSupportedException("CDR streams belong to the application server's wire protocol, which this data layer does not speak."));
    return -1;
  }
}
}
