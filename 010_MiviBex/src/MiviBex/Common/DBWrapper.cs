// MiviBex.Common: the database access of 025. Queries go through Dapper;
// openGauss, KingbaseES and PostgreSQL run through Npgsql (the program's databases ESSystem, ESApp1...
// are schemas of the main database, so a db name becomes the search path). The other DBMS kinds
// have no provider in this build.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using CLDBCommon;
using Dapper;
using Npgsql;

namespace MiviBex.Common
{
    /// <summary>The configured DBMS kind (setting DBProduct) and connection string.</summary>
    public static class DBFactory
    {
        private static DBMSTypes? _type;
        private static string _conn;

        public static DBMSTypes DBMSType
        {
            get => _type ?? (DBMSTypes)ConfigHelper.GetValue("DBProduct", 0);
            set => _type = value;
        }

        public static bool IsPg => DBMSType == DBMSTypes.PostgreSQL || DBMSType == DBMSTypes.OpenGauss || DBMSType == DBMSTypes.KingbaseES;

        /// <summary>Built from the settings in the form ES_SesLogDAL.TestConnect writes it, until set.</summary>
        public static string QZConnStr
        {
            get
            {
                if (_conn != null) return _conn;
                string server = ConfigHelper.GetValue("DBServer"), uid = ConfigHelper.GetValue("DBUser");
                string pwd = EncryptHelper.DecryptMessage(ConfigHelper.GetValue("DBUserPwd"));
                return DBMSType == DBMSTypes.PostgreSQL
                    ? $"Driver={ConfigHelper.GetValue("DBDriver")};Servername={server};Database=esmasterdb;Username={uid};Password={pwd}"
                    : $"server={server};database=ESSystem;uid={uid};pwd={pwd}";
            }
            set => _conn = value;
        }
    }

    public static class DBWrapper
    {
        /// <summary>An open connection to db (a schema of the main database).</summary>
        public static DbConnection Open(string dbName)
        {
            if (!DBFactory.IsPg) throw new NotSupportedException($"DBMS {DBFactory.DBMSType} has no provider in this build.");
            var kv = DBFactory.QZConnStr.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToLower(), p => p[1].Trim());
            string V(params string[] keys) => keys.Select(k => kv.TryGetValue(k, out string v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            var b = new NpgsqlConnectionStringBuilder
            {
                // Servername may carry the port ("127.0.0.1:5432").
                Host = V("servername", "server", "host") ?? "127.0.0.1",
                Database = V("database") ?? "esmasterdb",
                Username = V("username", "uid", "user id"),
                Password = V("password", "pwd"),
            };
            if (!string.IsNullOrEmpty(dbName)) b.SearchPath = dbName.ToLower() + ",public";
            var c = new NpgsqlConnection(b.ConnectionString);
            c.Open();
            return c;
        }

        /// <summary>025's SQL in the configured DBMS's dialect: the SQL Server forms it uses without a
        /// branch of its own (nolock hints, ISNULL, GETDATE, bit literals, @@IDENTITY).</summary>
        public static string Dialect(string sql)
        {
            if (!DBFactory.IsPg) return sql;
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "coalesce(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "now()", RegexOptions.IgnoreCase);
            // The bit literals of the MySQL/OscarSQL branches (OscarSQL shares PostgreSQL's number): flags are ints here.
            sql = Regex.Replace(sql, @"case when (@\w+) then b'1' else b'0' end", "$1", RegexOptions.IgnoreCase);
            // NotNull (a column of ES_DataField) is a reserved word here: the column is quoted.
            sql = Regex.Replace(sql, @"(?<![@\w""])NotNull\b", "\"notnull\"", RegexOptions.IgnoreCase);
            // The installer makes the names in lower case (openGauss folds quoted names too): a quoted
            // name such as "Interval" is the column interval.
            sql = Regex.Replace(sql, "'[^']*'|\"[^\"]*\"", m => m.Value[0] == '"' ? m.Value.ToLowerInvariant() : m.Value);
            return Regex.Replace(sql, @"select\s+@@IDENTITY", "select lastval()", RegexOptions.IgnoreCase);
        }

        /// <summary>The parameters the SQL names, from the properties of param; bool and enum values go
        /// as numbers (the BI tables keep flags in int columns).</summary>
        public static object Params(string sql, object param)
        {
            if (param == null || param is DynamicParameters) return param;
            var dp = new DynamicParameters();
            foreach (var p in param.GetType().GetProperties())
            {
                if (p.GetIndexParameters().Length > 0 || !Regex.IsMatch(sql, "@" + p.Name + @"\b", RegexOptions.IgnoreCase)) continue;
                object v = p.GetValue(param);
                if (v is bool b) v = b ? 1 : 0;
                else if (v is Enum) v = Convert.ToInt32(v);
                dp.Add(p.Name, v);
            }
            return dp;
        }

        private static T Run<T>(string dbName, Func<DbConnection, T> f)
        {
            using var c = Open(dbName);
            return f(c);
        }

        public static T GetModel<T>(string sql, string dbName, object param = null) =>
            Run(dbName, c => { sql = Dialect(sql); return c.QueryFirstOrDefault<T>(sql, Params(sql, param)); });

        public static List<T> GetList<T>(string sql, string dbName, object param = null) =>
            Run(dbName, c => { sql = Dialect(sql); return c.Query<T>(sql, Params(sql, param)).AsList(); });

        /// <summary>Runs an insert; with a trailing "select @@IDENTITY" it gives the new id, else the rows written.</summary>
        public static int AddModel(string sql, string dbName, object model) =>
            Run(dbName, c =>
            {
                sql = Dialect(sql);
                if (!Regex.IsMatch(sql, @"select\s+lastval\(\)", RegexOptions.IgnoreCase)) return c.Execute(sql, Params(sql, model));
                return Convert.ToInt32(c.ExecuteScalar(sql, Params(sql, model)) ?? 0);
            });

        public static int UpdateModel(string sql, string dbName, object model) => Execute(sql, dbName, model);
        public static int DeleteModel(string sql, string dbName, object param) => Execute(sql, dbName, param);

        public static int Execute(string sql, string dbName, object param = null) =>
            Run(dbName, c => { sql = Dialect(sql); return c.Execute(sql, Params(sql, param)); });

        public static T ExecuteScalar<T>(string sql, string dbName, object param = null, IDbTransaction transaction = null,
            int? commandTimeout = null, CommandType? commandType = null) =>
            Run(dbName, c => { sql = Dialect(sql); return c.ExecuteScalar<T>(sql, Params(sql, param), transaction, commandTimeout, commandType); });

        /// <summary>The rows of a query as a table named tableName.</summary>
        public static DataTable ExecuteReader(string sql, string dbName, string tableName, object param = null) =>
            Run(dbName, c =>
            {
                sql = Dialect(sql);
                var dt = new DataTable(tableName);
                using var rd = c.ExecuteReader(sql, Params(sql, param));
                dt.Load(rd);
                return dt;
            });

        /// <summary>Rows mapped onto two objects split at splitOn, joined by map.</summary>
        public static IEnumerable<TReturn> Query<TFirst, TSecond, TReturn>(string sql, string dbName, Func<TFirst, TSecond, TReturn> map,
            object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id") =>
            Run(dbName, c => { sql = Dialect(sql); return c.Query(sql, map, Params(sql, param), transaction, true, splitOn).AsList(); });

        public static List<T> AsList<T>(this IEnumerable<T> source) => SqlMapper.AsList(source);
    }
}
