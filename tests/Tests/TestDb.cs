using System;
using Npgsql;

// The tests share process-wide state (server.ini, ES_NFS_ROOT, the program's statics): one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The PostgreSQL server that build/pg-start.sh starts (127.0.0.1:$ES_PG_PORT, user postgres).</summary>
public static class TestDb
{
    public static int Port => int.Parse(Environment.GetEnvironmentVariable("ES_PG_PORT") ?? "55432");

    public static string ConnString(string db = "postgres") =>
        $"Host=127.0.0.1;Port={Port};Username=postgres;Password=postgres;Database={db};Pooling=false";

    /// <summary>Drops and creates a database of this name; returns the name.</summary>
    public static string Fresh(string db)
    {
        using var c = new NpgsqlConnection(ConnString());
        c.Open();
        using (var d = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", c)) d.ExecuteNonQuery();
        using (var n = new NpgsqlCommand($"CREATE DATABASE \"{db}\"", c)) n.ExecuteNonQuery();
        return db;
    }

    public static object Scalar(string db, string sql)
    {
        using var c = new NpgsqlConnection(ConnString(db));
        c.Open();
        using var q = new NpgsqlCommand(sql, c);
        return q.ExecuteScalar();
    }
}
