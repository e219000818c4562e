using System;
using System.IO;
using CLDBCommon;
using ESCore;
using ESDCore;
using VeltaTra;
using Xunit;

/// <summary>Case engine (005): a form template with one table, a case of it saved through cESM and read back.</summary>
public class CaseEngineTests
{
    /// <summary>A template "Orders" with a simple table (Item text, Qty number) as the designer adds it.</summary>
    static cTmp NewTmp(CESTypeConnState st, out ESRtTable rtt)
    {
        var tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st);
        var tmp = new cTmp { RtName = "Orders", RtNo = "O1" };
        string book = Path.Combine(Path.GetTempPath(), "orders.xlsx");
        using (var f = File.Create(book)) { var wb = new NPOI.XSSF.UserModel.XSSFWorkbook(); wb.CreateSheet("Orders"); wb.Write(f); }
        Assert.True(tmpRepo.Add(ref tmp, book), tmpRepo.ErrDescription);
        rtt = new ESRtTable { RtId = tmp.RtId, Name = "Orders", Style = CESEnum_TabStyle.simple };
        rtt.Fields.Add(new ESRtField { Name = "Item", RealName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50 });
        rtt.Fields.Add(new ESRtField { Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum });
        var rtRepo = new ESRtTableRepo();
        rtRepo.Connect(st);
        Assert.True(rtRepo.Add(ref rtt, true), rtRepo.ErrDescription);
        return tmp;
    }

    static CESTypeConnState St(string db)
    {
        var st = AreaDb.St(db);
        st.loginInfo.userId = 1;
        st.loginInfo.userName = "Admin";
        TestDb.Scalar(db, "insert into esapp1.ES_SesLog (SesId, UserId, UserLogin, UserName) values ('" + db + "', 1, 'Admin', 'Admin')");
        return st;
    }

    [Fact]
    public void ACaseSavedIsReadBack()
    {
        var st = St("es_case_save");
        cTmp tmp = NewTmp(st, out ESRtTable rtt);
        var esm = new cESM();
        esm.Connect(st, "", "case1");
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(esm.CaseNew(tmp.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), esm.ErrDescription);
        // The form's client writes what the user typed into the case's local table (T<table id>, F<field id>).
        IDBAccessor local = DBHelper.CreateDba2Local("case1");
        string sql = $"update T{rtt.Id} set F{rtt.Fields[0].Id} = 'Pen', F{rtt.Fields[1].Id} = 3 where kk = '{kk}'";
        local.ExecSql(ref sql);
        string s1 = "", s2 = "", s3 = "", s4 = "", s5 = "";
        Assert.True(esm.CaseSave(kk, tmp.RtId, rcId, ref s1, ref s2, ref s3, ref s4, ref s5, true), esm.ErrDescription);
        Assert.Equal("Pen", TestDb.Scalar("es_case_save", $"select item from esapp1.orders where excelserverrcid = '{rcId}'"));

        var opened = new cOpenResult();
        var esm2 = new cESM();
        esm2.Connect(st, "", "case2");
        Assert.True(esm2.CaseOpen(ref opened, rcId, true, noCheckAuth: true), esm2.ErrDescription);
        Assert.Equal(tmp.RtId, opened.rtId);
        sql = $"select F{rtt.Fields[1].Id} from T{rtt.Id} where kk = '{opened.kk}'";
        Assert.Equal(3, Convert.ToInt32(DBHelper.CreateDba2Local("case2").CommitQuery(sql, null, "").get_fields(0)));
    }
}
