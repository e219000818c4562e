using System;
using System.IO;
using System.Linq;
using CLDBCommon;
using DataModel;
using Npgsql;
using Xunit;

/// <summary>024's document store against PostgreSQL (DBMS openGauss, the application database a
/// schema), with the file server's stand-in on a local folder.</summary>
[Collection("NFS")]
public class DataModelTests
{
    /// <summary>A fresh database holding ESApp1 made from the installer's scripts, and a session on
    /// it whose accessor (keyed by the session id) names that database.</summary>
    static CESTypeConnState Session(string database)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        dir = Path.Combine(dir, "011_DorreRen", "src", "DBScripts", "openGauss");
        TestDb.Fresh(database);
        // ESSystem's tables first, as the installer makes them before an application (its views read some).
        foreach (var (schema, files) in new[] { ("essystem", new[] { "ES_SysTables" }), ("esapp1", new[] { "ES_AppTables", "ES_v_AppViews", "ES_p_GetNewId", "data_App" }) })
        {
            using var c = new NpgsqlConnection(TestDb.ConnString(database) + ";Search Path=" + schema);
            c.Open();
            new NpgsqlCommand("create schema " + schema, c).ExecuteNonQuery();
            foreach (string f in files)
                foreach (string s in File.ReadAllText(Path.Combine(dir, f + ".sql")).Split("\n;\n"))
                    if (s.Split('\n').Any(l => l.Trim() != "" && !l.TrimStart().StartsWith("--")))
                        new NpgsqlCommand(s, c).ExecuteNonQuery();
        }
        var st = new CESTypeConnState { server = "127.0.0.1", port = 7777, db = "ESApp1", isLocal = 1, assigned = 1,
            dbmsType = DBMSTypes.esDsOpenGauss, dbDriverType = EnumDriverType.esODBC, proxy = new ProxyInfo() };
        st.loginInfo.sesId = database;
        st.loginInfo.userId = 7;
        st.loginInfo.userName = "Ann";
        var ds = new ESDataSource("", DBMSTypes.esDsOpenGauss, "127.0.0.1", TestDb.Port, "ESApp1", "postgres", "", false);
        ds.m_sMainDataBase = database;
        new cDBAccessorCreator().CreateAccessor("127.0.0.1", 7777, null, "ESApp1", "", DBMSTypes.esDsOpenGauss,
            EnumDriverType.esODBC, true, false, database, ds.enlist());
        return st;
    }

    [Fact]
    public void ADocumentIsAddedCheckedOutAndCheckedInAsItsNextRevision()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "dm-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(tmp, "nfs"));
        var st = Session("es_dm_doc");
        TestDb.Scalar("es_dm_doc", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (1,'Specs','127.0.0.1',8888,'/dm/specs',1,0)");
        string local = Path.Combine(tmp, "in", "spec.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        File.WriteAllText(local, "first");

        var docs = new ESDmDocRepo(st);
        var x = new ESDmDoc { RepositoryId = 1, FolderId = 1, DocName = "Spec", FilenameUser = "spec.txt" };
        Assert.True(docs.Add(x, local), docs.ErrDescription);
        x = docs.GetOne(x.DocId);
        Assert.True(docs.CheckOut(x, Path.Combine(tmp, "work")), docs.ErrDescription);
        Assert.Equal("first", File.ReadAllText(x.LocalPath));
        File.WriteAllText(x.LocalPath, "second");
        x = docs.GetOne(x.DocId, true);
        Assert.True(docs.CheckIn(x, x.LocalPath, false, "edited"), docs.ErrDescription);

        x = docs.GetOne(x.DocId);
        Assert.Equal((2, (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_NORMAL), (x.Revision, x.State));
        string repo = Path.Combine(tmp, "nfs", "dm", "specs");
        Assert.Equal("second", File.ReadAllText(repo + x.RelativePhyPath.Replace('\\', '/')));
        Assert.Equal("first", File.ReadAllText(Directory.GetFiles(Path.Combine(repo, "history"), "*", SearchOption.AllDirectories).Single()));
        Assert.Equal(1L, TestDb.Scalar("es_dm_doc", $"select count(*) from esapp1.ES_DMDOC_HISTORY where DOC_ID={x.DocId} and REVISION=1"));
        Directory.Delete(tmp, true);
    }

    /// <summary>A part checked in from a folder holding its file and a numbered version of it (nut.prt and nut.prt.2, which the folder lists version first) sends the highest version.</summary>
    [Fact]
    public void APartIsCheckedInFromItsHighestVersion()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "dm-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(tmp, "nfs"));
        var st = Session("es_dm_part");
        TestDb.Scalar("es_dm_part", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (1,'Parts','127.0.0.1',8888,'/dm/parts',1,0)");
        string local = Path.Combine(tmp, "in", "nut.prt");
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        File.WriteAllText(local, "first");

        var docs = new ESDmDocRepo(st);
        var x = new ESDmDoc { RepositoryId = 1, FolderId = 1, DocName = "Nut", FilenameUser = "nut.prt", CaxDocType = (int)CESEnum_CaxDocType.CT_UG_PART };
        Assert.True(docs.Add(x, local), docs.ErrDescription);
        x = docs.GetOne(x.DocId);
        Assert.True(docs.CheckOut(x, Path.Combine(tmp, "work")), docs.ErrDescription);
        File.WriteAllText(x.LocalPath + ".2", "second");
        x = docs.GetOne(x.DocId, true);
        Assert.True(docs.CheckIn(x, x.LocalPath, false, "edited"), docs.ErrDescription);

        x = docs.GetOne(x.DocId);
        Assert.Equal("second", File.ReadAllText(Path.Combine(tmp, "nfs", "dm", "parts") + x.RelativePhyPath.Replace('\\', '/')));
        Directory.Delete(tmp, true);
    }

    /// <summary>A document added with a form link matched by revision links that revision (1).</summary>
    [Fact]
    public void AFormLinkByRevisionRecordsTheDocumentsRevision()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "dm-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(tmp, "nfs"));
        var st = Session("es_dm_rc");
        TestDb.Scalar("es_dm_rc", "insert into esapp1.ES_DMREPOSITORY(REPOSITORY_ID,NAME,SERVER,PORT,PHYPATH,FOLDER_ID,SetFileReadOnly) values (1,'Specs','127.0.0.1',8888,'/dm/specs',1,0)");
        string local = Path.Combine(tmp, "spec.txt");
        Directory.CreateDirectory(tmp);
        File.WriteAllText(local, "first");

        var docs = new ESDmDocRepo(st);
        var x = new ESDmDoc { RepositoryId = 1, FolderId = 1, DocName = "Spec", FilenameUser = "spec.txt" };
        Assert.True(docs.Add(x, local, rcId: "R1", rtId: "T1", docMatch: CesEnum_DocMatch.DocMatch_RcIdRev), docs.ErrDescription);
        Assert.Equal(1, docs.GetOne(x.DocId).Revision);
        Assert.Equal(1, TestDb.Scalar("es_dm_rc", $"select REVISION from esapp1.ES_DMDOC_RC where DOC_ID={x.DocId} and RC_ID='R1'"));
        Directory.Delete(tmp, true);
    }

    /// <summary>A stored layout of thirteen rows, one of them an obsolete key, still gives every default column.</summary>
    [Fact]
    public void AColumnLayoutWithAnObsoleteKeyGivesEveryColumn()
    {
        var cols = new ESDmColSettingRepo(Session("es_dm_cols"));
        var layout = new ESDmColSettings { new ESDmColSetting("OLD_COL", 7, 0, 1, 0) };
        layout.AddRange(cols.GetAll(7).Skip(1));
        Assert.True(cols.Save(7, layout), cols.ErrDescription);
        Assert.Contains("DOC_NAME", cols.GetAll(7).Select(c => c.ColKey));
    }
}
