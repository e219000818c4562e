// Stand-in for the native CDBCommon20 library behind 022_CLDBCommon's SWIG proxies, written from
// the proxies and their callers: the accessor (IDBAccessor) and the buffered recordset
// (IESRecordset). openGauss, KingbaseES and PostgreSQL go through Npgsql, local stores (esDsSqlite,
// CreateAccessor_Local) through Microsoft.Data.Sqlite. The SQL is run as the program writes it, with
// what openGauss does and PostgreSQL does not (OpenGaussOnly).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;

namespace CLDBCommon {

internal static partial class CDBCommonPINVOKE {
  /// <summary>One "?" argument: a value bound as its type, or (plain text) written into the SQL.</summary>
  internal struct Arg { internal bool Plain; internal object V; internal int T; }
  internal static List<Arg> Args(ParamSet p, int row) =>
    p == null ? new List<Arg>() : p.Cols.Select(c => new Arg { Plain = c.PlainText, V = c.Val(row), T = c.DataType }).ToList();

  /// <summary>A buffered result: field names, ESDataTypes, scales and rows, read with a cursor.</summary>
  internal class Recordset : Obj {
    internal string[] Names = new string[0];
    internal int[] Types = new int[0], Scales = new int[0];
    internal List<object[]> Rows = new List<object[]>();
    internal int Pos, Total, Dbms, ErrNum;
    internal string ErrDesc = "";
    internal bool Eof => Pos < 0 || Pos >= Rows.Count;
    internal int Index(string name) => Array.FindIndex(Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    internal int Field(string name) {
      int i = Index(name);
      if (i < 0) { ErrNum = -1; ErrDesc = $"The field '{name}' is not in the recordset."; }
      return i;
    }
    internal object Cur(int col) => Eof || col < 0 || col >= Names.Length ? null : Rows[Pos][col];

    internal static Recordset Read(DbDataReader rd, int dbms, int pageSize, int pageNo) {
      var rs = new Recordset { Dbms = dbms };
      while (rd.FieldCount == 0 && rd.NextResult()) { }
      int n = rd.FieldCount;
      rs.Names = new string[n]; rs.Types = new int[n]; rs.Scales = new int[n];
      string[] decl = new string[n];
      if (rd is NpgsqlDataReader) {
        var schema = rd.GetColumnSchema();
        for (int i = 0; i < n; i++) { rs.Types[i] = TypeOf(rd.GetFieldType(i)); rs.Scales[i] = schema[i].NumericScale ?? 0; }
      }
      for (int i = 0; i < n; i++) { rs.Names[i] = rd.GetName(i); if (rd is SqliteDataReader) decl[i] = rd.GetDataTypeName(i) == "BLOB" ? null : rd.GetDataTypeName(i); }
      var all = new List<object[]>();
      while (rd.Read()) {
        var row = new object[n];
        for (int i = 0; i < n; i++) {
          row[i] = Norm(rd.GetValue(i));
          if (all.Count == 0 && rd is SqliteDataReader) decl[i] = row[i] == null && rd.GetDataTypeName(i) == "BLOB" ? null : rd.GetDataTypeName(i);
        }
        all.Add(row);
      }
      if (rd is SqliteDataReader) {
        for (int i = 0; i < n; i++) {
          object first = all.Select(r => r[i]).FirstOrDefault(v => v != null);
          rs.Types[i] = decl[i] != null ? TypeOfDecl(decl[i]) : first != null ? TypeOf(first.GetType()) : tString;
        }
      }
      rs.Total = all.Count;
      rs.Rows = pageSize > 0 ? all.Skip((Math.Max(pageNo, 1) - 1) * pageSize).Take(pageSize).ToList() : all;
      return rs;
    }
    static int TypeOf(Type t) {
      if (t == typeof(bool) || t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(byte) || t == typeof(sbyte)) return tInt;
      if (t == typeof(decimal) || t == typeof(double) || t == typeof(float)) return tDecimal;
      if (t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(DateOnly) || t == typeof(TimeOnly) || t == typeof(TimeSpan)) return tDate;
      return t == typeof(byte[]) ? tBlob : tString;
    }
    static int TypeOfDecl(string d) {
      d = d.ToUpperInvariant();
      if (d.Contains("INT") || d.Contains("BIT") || d.Contains("BOOL")) return tInt;
      if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB")) return tString;
      if (d.Contains("BLOB") || d.Contains("BINARY") || d.Contains("IMAGE")) return tBlob;
      if (d.Contains("DATE") || d.Contains("TIME")) return tDate;
      if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("NUM") || d.Contains("DEC") || d.Contains("MONEY")) return tDecimal;
      return tString;
    }
    static readonly DateTime OaZero = new DateTime(1899, 12, 30);
    static object Norm(object v) {
      switch (v) {
        case DBNull _: return null;
        case bool b: return b ? 1L : 0L;
        case DateTime u when u.Kind == DateTimeKind.Utc: return u.ToLocalTime();
        case DateOnly d: return d.ToDateTime(TimeOnly.MinValue);
        case TimeOnly t: return OaZero + t.ToTimeSpan();
        case TimeSpan s: return OaZero + s;
        case DateTimeOffset o: return o.DateTime;
        case Guid g: return g.ToString();
        default: return v;
      }
    }
  }

  /// <summary>IDBAccessor: one connection's work for a database (server accessors) or a local store.</summary>
  internal class Accessor : Obj {
    internal string Server = "", Db = "", Token = "", SesId = "", IniInfo = "", LocalKey, SqliteFile = "";
    internal int Port, Dbms, Affected, ErrNum;
    internal bool IsLocal, IsWeb, InBatch, HasTemp;
    internal string ErrDesc = "";
    internal DataSource Src;
    internal DbConnection Conn;
    internal DbTransaction Tx;
    internal List<(string sql, List<Arg> args, int size, int no)> Batch = new List<(string, List<Arg>, int, int)>();
    internal List<Recordset> RsList = new List<Recordset>();
    bool Sqlite => LocalKey != null;
    int Kind => Sqlite ? dsSqlite : Src?.Dbms ?? Dbms;

    /// <summary>Runs one call: clears the error, records any failure in ErrNumber/ErrDescription.
    /// A server connection is held only while a transaction is open or once a temporary table is made on it
    /// (the table lives as long as the connection, as on the server).</summary>
    internal T Run<T>(T fail, Func<T> f) {
      lock (this) {
        ErrNum = 0; ErrDesc = "";
        try { return f(); }
        catch (Exception e) {
          ErrNum = e is SqliteException se ? se.SqliteErrorCode : -1;
          ErrDesc = e.Message;
          return fail;
        } finally {
          if (Tx == null && !Sqlite && !HasTemp) Close();
        }
      }
    }
    internal void Close() { EndTx(false); Conn?.Dispose(); Conn = null; HasTemp = false; }
    internal void EndTx(bool commit) {
      if (Tx == null) return;
      DbTransaction t = Tx; Tx = null;
      try { if (commit) t.Commit(); else if (t.Connection != null) t.Rollback(); } finally { t.Dispose(); }
    }

    /// <summary>Where a server accessor connects: the serverIniInfo it was made with, else the [DB]
    /// section of server.ini beside the program (or in the working directory).</summary>
    void Resolve() {
      if (Src != null) return;
      var ds = new DataSource();
      if (IniInfo != "") ds.Delist(IniInfo);
      else {
        string f = new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }
          .Select(d => Path.Combine(d, "server.ini")).FirstOrDefault(File.Exists);
        if (f == null) throw new FileNotFoundException($"server.ini, which names the database for {Server}:{Port}, is not beside the program ({AppContext.BaseDirectory}) nor in the working directory.");
        ds = DataSource.FromIni(f);
      }
      if (!ds.IsPg) throw new NotSupportedException($"DBMS type {ds.Dbms} is not available here: this data layer connects to openGauss, KingbaseES and PostgreSQL.");
      Src = ds;
    }
    internal void Open() {
      if (Conn != null && Conn.State == ConnectionState.Open) return;
      Close();
      if (Sqlite) {
        var b = new SqliteConnectionStringBuilder { DataSource = SqliteFile == "" ? LocalKey : SqliteFile };
        if (SqliteFile == "") { b.Mode = SqliteOpenMode.Memory; b.Cache = SqliteCacheMode.Shared; }
        Conn = new SqliteConnection(b.ConnectionString);
      } else {
        Resolve();
        Conn = new NpgsqlConnection(Src.PgConnStr(Src.MainDb != "" ? Src.MainDb : "postgres", Db != "" ? Db : Src.Db));
      }
      Conn.Open();
    }

    /// <summary>A command for sql whose "?" marks take args in order; plain-text args are written in
    /// as they are. "?" inside quotes or comments is left alone; with no args the SQL goes as given.</summary>
    DbCommand Cmd(string sql, List<Arg> args) {
      sql = OpenGaussOnly(sql);
      HasTemp |= Regex.IsMatch(sql, @"\bcreate\s+temp(orary)?\s+table\b", RegexOptions.IgnoreCase);
      DbCommand cmd = Conn.CreateCommand();
      cmd.Transaction = Tx;
      if (args == null || args.Count == 0) { cmd.CommandText = sql; return cmd; }
      var sb = new StringBuilder();
      int k = 0;
      for (int i = 0; i < sql.Length; i++) {
        char c = sql[i];
        char next = i + 1 < sql.Length ? sql[i + 1] : ' ';
        int end = -1;
        if (c == '\'' || c == '"') { end = sql.IndexOf(c, i + 1); if (end < 0) end = sql.Length - 1; }
        else if (c == '-' && next == '-') { end = sql.IndexOf('\n', i); if (end < 0) end = sql.Length - 1; }
        else if (c == '/' && next == '*') { end = sql.IndexOf("*/", i + 2); end = end < 0 ? sql.Length - 1 : end + 1; }
        if (end >= 0) { sb.Append(sql, i, end - i + 1); i = end; continue; }
        if (c != '?' || k >= args.Count) { sb.Append(c); continue; }
        Arg a = args[k++];
        if (a.Plain) { sb.Append(Txt(a.V, "")); continue; }
        object v = Typed(a.V, a.T);
        if (sql.StartsWith("do $es$")) { sb.Append(v == null ? "null" : "'" + Txt(v, "").Replace("'", "''") + "'"); continue; } // a block takes no parameters: its values are written in
        int n = cmd.Parameters.Count + 1;
        if (Sqlite) {
          sb.Append("$p").Append(n);
          cmd.Parameters.Add(new SqliteParameter("$p" + n, v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : v ?? DBNull.Value));
        } else {
          sb.Append('$').Append(n);
          // concat's arguments are of any type, so the server cannot type an untyped one: a string goes as text
          bool inConcat = v is string && Regex.IsMatch(sb.ToString(), @"\bconcat\s*\([^()]*\$\d+$", RegexOptions.IgnoreCase);
          cmd.Parameters.Add(v is byte[] ? new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Bytea, Value = v }
            : new NpgsqlParameter { NpgsqlDbType = inConcat ? NpgsqlDbType.Text : NpgsqlDbType.Unknown, Value = PgText(v) });
        }
      }
      cmd.CommandText = sb.ToString();
      return cmd;
    }
    /// <summary>What openGauss does with the SQL the program sends it and PostgreSQL, which stands in for
    /// the openGauss server, does not: a database's compatibility mode is left out of "create database";
    /// quoted names are compared without case (enable_ignore_case_in_dquotes, shown as on); "select top N"
    /// takes the first N rows; the pseudo-column rownum numbers the rows as they come; "delete table" needs no "from"; "alter table ... modify column type" changes the column's type; "exec procedure args" is a call, and "call" runs a function as well as a procedure;
    /// a table's columns take the types of the databases the program creates (dbcompatibility 'B'):
    /// nvarchar, datetime, blob and int AUTO_INCREMENT, and a cast takes nvarchar; the MySQL collation utf8_general_ci
    /// is taken (and left out here); length() takes a number (as its text); pg_proc's boolean proretset compared with 0 or 1 is
    /// false or true (int4 casts to boolean implicitly); "from table(f(...))" selects from the table function f; an update's SET may name its columns
    /// under the table's alias ("update t a set a.col = ..."); an anonymous block ([declare ...] begin ... end) runs as a do block,
    /// its "execute immediate '...'" as execute of that SQL taken as above, as its own table statements are, its values written in.</summary>
    string OpenGaussOnly(string sql) {
      if (Sqlite || Kind != dsOpenGauss) return sql;
      const RegexOptions i = RegexOptions.IgnoreCase;
      if (Regex.IsMatch(sql, @"^\s*show\s+enable_ignore_case_in_dquotes\b", i)) return "select 'on' as enable_ignore_case_in_dquotes";
      if (Regex.IsMatch(sql, @"^\s*(alter\s+database\s+\S+\s+)?set\s+enable_ignore_case_in_dquotes\b", i)) return "select 1";
      sql = Regex.Replace(sql, @"\s+dbcompatibility\s*=\s*'[^']*'", "", i);
      if (Regex.IsMatch(sql, @"^\s*(create|alter)\s+(temporary\s+)?table\b", i)) {
        sql = Regex.Replace(sql, @"\bnvarchar\s*\(", "varchar(", i);
        sql = Regex.Replace(sql, @"\bdatetime\b", "timestamp", i);
        sql = Regex.Replace(sql, @"\bblob\b", "bytea", i);
        sql = Regex.Replace(sql, @"\bint\s+AUTO_INCREMENT\b", "serial", i);
      }
      sql = Regex.Replace(sql, @"\bas\s+nvarchar\b", "as varchar", i);
      sql = Regex.Replace(sql, @"\brownum\b", "row_number() over ()", i);
      sql = Regex.Replace(sql, @"(\balter\s+table\s+\S+\s+)modify\s+(""[^""]*""|\w+)\s+(nvarchar\s*\(|datetime\b)?", m => m.Groups[1].Value + "alter column " + m.Groups[2].Value +
        " type " + (m.Groups[3].Value == "" ? "" : char.ToLowerInvariant(m.Groups[3].Value[0]) == 'n' ? "varchar(" : "timestamp"), i);
      sql = Regex.Replace(sql, @"\s+collate\s+'?utf8_general_ci'?", "", i);
      sql = Regex.Replace(sql, @"\blength\s*\(([\w.]+\s*[-+][^()']*)\)", "length(cast(($1) as text))", i);
      sql = Regex.Replace(sql, @"\bproretset\s*=\s*([01])\b", "proretset = $1::boolean", i);
      sql = Regex.Replace(sql, @"(\bfrom\s+)table\s*\(((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)", "$1$2", i);
      Match upd = Regex.Match(sql, @"^\s*update\s+[\w.""]+\s+(?:as\s+)?(?!set\b)(\w+)\s+set\s+", i);
      string alias = upd.Groups[1].Value + ".";
      for (int k = upd.Index + upd.Length, depth = 0, item = k; upd.Success && k < sql.Length; k++) {
        if (k == item && string.Compare(sql, k, alias, 0, alias.Length, true) == 0) sql = sql.Remove(k, alias.Length);
        char c = sql[k];
        if (c == '\'' || c == '"') k = Math.Max(sql.IndexOf(c, k + 1), k);
        else if (c == '(' || c == ')') depth += c == '(' ? 1 : -1;
        else if (depth == 0 && c == ',') item = k + 1;
        else if (depth == 0 && k == item && char.IsWhiteSpace(c)) item++;
        else if (depth == 0 && Regex.IsMatch(sql.Substring(k), @"^\s(from|where)\s", i)) break;
      }
      var sb = new StringBuilder(sql);
      for (int k = 0; k < sb.Length; k++) {
        char c = sb[k];
        if (c == '\'') { while (++k < sb.Length && sb[k] != '\'') { } }
        else if (c == '-' && k + 1 < sb.Length && sb[k + 1] == '-') { while (++k < sb.Length && sb[k] != '\n') { } }
        else if (c == '"') { while (++k < sb.Length && sb[k] != '"') sb[k] = char.ToLowerInvariant(sb[k]); }
      }
      sql = sb.ToString();
      for (Match m; (m = Regex.Match(sql, @"\bselect\s+(distinct\s+)?(top\s+(\d+)\s+)", i)).Success; ) {
        int end = m.Index + m.Length, depth = 0;
        for (; end < sql.Length && depth >= 0; end++) {
          if (sql[end] == '\'' || sql[end] == '"') end = Math.Max(sql.IndexOf(sql[end], end + 1), end);
          else depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
        }
        if (depth < 0) end--;
        else while (end > 0 && (char.IsWhiteSpace(sql[end - 1]) || sql[end - 1] == ';')) end--;
        sql = sql.Substring(0, end) + " limit " + m.Groups[3].Value + sql.Substring(end);
        sql = sql.Remove(m.Groups[2].Index, m.Groups[2].Length);
      }
      sql = Regex.Replace(sql, @"^\s*delete(?>\s+)(?!from\b)", "delete from ", i);
      if (Regex.IsMatch(sql, @"^\s*(declare\b.*?)?begin\s+.*\bend\s*;?\s*$", i | RegexOptions.Singleline))
        return "do $es$ " + Regex.Replace(Regex.Replace(sql, @"\bexecute\s+immediate\s+'((?:[^']|'')*)'", m => "execute '" + OpenGaussOnly(m.Groups[1].Value.Replace("''", "'")).Replace("'", "''") + "'", i),
          @"(?<=(;|\bthen|\bbegin)\s*)(create|alter)\s+table\b[^;]*", m => OpenGaussOnly(m.Value), i) + " $es$";
      var exec = Regex.Match(sql, @"^\s*exec\s+(\w+)\s*(.*?)\s*$", i | RegexOptions.Singleline);
      if (exec.Success) sql = "call " + exec.Groups[1].Value + " (" + exec.Groups[2].Value.Trim('(', ')') + ")";
      Match call = Regex.Match(sql, @"^\s*call\s+([\w.""]+)\s*\(", i);
      if (call.Success) {
        using DbCommand q = Conn.CreateCommand();
        q.Transaction = Tx;
        q.CommandText = "select prokind from pg_proc where oid = to_regproc($1)";
        q.Parameters.Add(new NpgsqlParameter { Value = call.Groups[1].Value });
        if (Convert.ToString(q.ExecuteScalar()) == "f") sql = sql.Substring(0, call.Index) + "select * from " + sql.Substring(call.Groups[1].Index);
      }
      return sql;
    }
    /// <summary>Values go to PostgreSQL as untyped text, so the server types them from where they stand
    /// (as an ODBC driver's character parameters are).</summary>
    static object PgText(object v) => v switch {
      null => DBNull.Value,
      DateTime d => d.ToString(d.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
      double x => x.ToString("R", CultureInfo.InvariantCulture),
      _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>In an open PostgreSQL transaction a failed statement is undone alone (a savepoint), so
    /// the transaction goes on as on the other DBMS kinds.</summary>
    T Guarded<T>(Func<T> f) {
      if (!(Tx is NpgsqlTransaction t)) return f();
      t.Save("es_sp");
      try { T r = f(); t.Release("es_sp"); return r; }
      catch { try { t.Rollback("es_sp"); } catch (Exception) { } throw; }
    }
    /// <summary>Writes with useTrans run in a transaction of their own when none is open, committed when
    /// they are done (inside BeginTrans they join the caller's). A statement that PostgreSQL refuses inside a transaction block runs on its own.
    /// A local store's statement outside a transaction stands alone, as SQLite's do: the case's engine
    /// and its form share that store over several connections.</summary>
    internal int Write(bool useTrans, Func<int> body) {
      Open();
      bool began = false;
      if (useTrans && Tx == null && !Sqlite) { Tx = Conn.BeginTransaction(); began = true; }
      try { Affected = began ? body() : Guarded(body); if (began) EndTx(true); }
      catch (Exception e) when (began) {
        EndTx(false);
        if (!(e is PostgresException pe && pe.SqlState == "25001")) throw;
        Affected = body();
      }
      return Affected;
    }
    internal int NonQuery(string sql, List<Arg> args) { using DbCommand c = Cmd(sql, args); return c.ExecuteNonQuery(); }
    internal Recordset Query(string sql, List<Arg> args, int size, int no) {
      Open();
      return Guarded(() => {
        using DbCommand c = Cmd(sql, args);
        using DbDataReader rd = c.ExecuteReader();
        return Recordset.Read(rd, Dbms, size, no);
      });
    }
    /// <summary>A query: run now, or queued while a query batch is open (an empty recordset stands in).</summary>
    internal Recordset Select(string sql, List<Arg> args, int size, int no) {
      if (!InBatch) return Query(sql, args, size, no);
      Batch.Add((sql, args, size, no));
      return new Recordset { Dbms = Dbms };
    }
    internal bool ExecBatch() {
      var q = Batch.ToList();
      Batch.Clear(); InBatch = false;
      foreach (var b in q) RsList.Add(Query(b.sql, b.args, b.size, b.no));
      return true;
    }
    internal void ClearList() { foreach (Recordset r in RsList) Free(r.H); RsList.Clear(); }

    // ---- SQL built from cESParams ----
    string Qualify(string table, string db) {
      if (string.IsNullOrEmpty(db) || Sqlite || table.Contains('.')) return table;
      int k = Kind;
      return db + (k == dsSqlServer || k == dsSybase || k == dsSqlAnywhere ? ".." : ".") + table;
    }
    /// <summary>" where a = ? and b like ? ...": op per column ("=" when empty), plain-text values
    /// written in (e.g. "in (1,2)"), NULL compared with is / is not.</summary>
    static string Where(ParamSet w, int row, List<Arg> args) {
      var parts = new List<string>();
      foreach (PData c in w?.Cols ?? new List<PData>()) {
        if (c.Name == "") continue;
        object v = c.Val(row);
        if (c.PlainText) parts.Add($"{c.Name} {c.Op} {Txt(v, "")}");
        else if (v == null && (c.Op == "=" || c.Op == "<>" || c.Op == "!=")) parts.Add($"{c.Name} is {(c.Op == "=" ? "" : "not ")}null");
        else { parts.Add($"{c.Name} {c.Op} ?"); args.Add(new Arg { V = v, T = c.DataType }); }
      }
      return parts.Count == 0 ? "" : " where " + string.Join(" and ", parts);
    }
    static string Assign(ParamSet s, int row, List<Arg> args) => string.Join(",", s.Cols.Where(c => c.Name != "").Select(c => {
      args.Add(new Arg { Plain = c.PlainText, V = c.Val(row), T = c.DataType });
      return c.Name + " = ?";
    }));
    internal Recordset SelectTable(string table, string flds, ParamSet w, string orderBy, string db, int size, int no, bool noLock) {
      var args = new List<Arg>();
      string sql = $"select {(string.IsNullOrWhiteSpace(flds) ? "*" : flds)} from {Qualify(table, db)}"
        + (noLock && Kind == dsSqlServer ? " with(nolock)" : "") + Where(w, 0, args)
        + (string.IsNullOrWhiteSpace(orderBy) ? "" : " order by " + orderBy);
      return Select(sql, args, size, no);
    }
    internal int Insert(string table, ParamSet cols, string db, bool useTrans) {
      var named = cols.Cols.Where(c => c.Name != "").ToList();
      // a local store's columns are quoted: a copied column may bear a keyword's name (notnull)
      string sql = $"insert into {Qualify(table, db)} ({string.Join(",", named.Select(c => Sqlite && !c.Name.StartsWith("\"") ? "\"" + c.Name + "\"" : c.Name))}) values ({string.Join(",", named.Select(c => "?"))})";
      return Write(useTrans, () => Enumerable.Range(0, cols.RowCount).Sum(r =>
        NonQuery(sql, named.Select(c => new Arg { Plain = c.PlainText, V = c.Val(r), T = c.DataType }).ToList())));
    }
    internal int Update(string table, ParamSet set, ParamSet w, string db, bool useTrans) =>
      Write(useTrans, () => Enumerable.Range(0, Math.Max(Math.Max(set.RowCount, w?.RowCount ?? 0), 1)).Sum(r => {
        var args = new List<Arg>();
        string sql = $"update {Qualify(table, db)} set {Assign(set, r, args)}";
        return NonQuery(sql + Where(w, r, args), args);
      }));
    internal int Delete(string table, ParamSet w, string db, bool useTrans) =>
      Write(useTrans, () => Enumerable.Range(0, Math.Max(w?.RowCount ?? 0, 1)).Sum(r => {
        var args = new List<Arg>();
        string sql = $"delete from {Qualify(table, db)}" + Where(w, r, args);
        return NonQuery(sql, args);
      }));
    internal int ExecSql(string sql, ParamSet p, bool plainText, bool useTrans) =>
      Write(useTrans, () => plainText || p == null || p.Cols.Count == 0 ? NonQuery(sql, null)
        : Enumerable.Range(0, p.RowCount).Sum(r => NonQuery(sql, Args(p, r))));

    /// <summary>Writes each parameter's value over its name ("&lt;name&gt;", or the name as given when it
    /// starts with "&lt;") in sql, as a literal of this DBMS.</summary>
    internal string MakeSql(string sql, ParamSet p) {
      foreach (PData c in p?.Cols ?? new List<PData>()) {
        if (c.Name == "") continue;
        string mark = c.Name.StartsWith("<") ? c.Name : "<" + c.Name + ">";
        object v = Typed(c.Val(0), c.DataType);
        string lit = c.PlainText ? Txt(v, "") : v == null ? "null" : v is string || v is DateTime
          ? (Kind == dsSqlServer && !(v is DateTime) ? "N'" : "'") + Txt(v, "").Replace("'", "''") + "'"
          : v is byte[] ? mark : Txt(v, "");
        sql = sql.Replace(mark, lit);
      }
      return sql;
    }

    /// <summary>Writes a recordset's rows into table: kk (when given) and every field the table has,
    /// except those listed in fldsNotWrite.</summary>
    internal bool SaveInto(Recordset rs, string table, string kk, string fldsNotWrite) {
      Recordset shape = Query($"select * from {table} where 1=0", null, 0, 0);
      var skip = new HashSet<string>((fldsNotWrite ?? "").Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
      bool withKk = !string.IsNullOrEmpty(kk) && shape.Index("kk") >= 0;
      var idx = Enumerable.Range(0, rs.Names.Length).Where(i => shape.Index(rs.Names[i]) >= 0 && !skip.Contains(rs.Names[i])
        && !(withKk && rs.Names[i].Equals("kk", StringComparison.OrdinalIgnoreCase))).ToList();
      var names = (withKk ? new[] { "kk" } : new string[0]).Concat(idx.Select(i => rs.Names[i])).ToList();
      string sql = $"insert into {table} ({string.Join(",", names)}) values ({string.Join(",", names.Select(n => "?"))})";
      Write(true, () => rs.Rows.Sum(row => NonQuery(sql,
        (withKk ? new[] { new Arg { V = kk, T = tString } } : new Arg[0]).Concat(idx.Select(i => new Arg { V = row[i], T = rs.Types[i] })).ToList())));
      return true;
    }
  }
}
}
