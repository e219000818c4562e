extern alias EsWeb;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;
using EsWeb::EsWeb.Models;
using EsWeb::EsWeb.Utility.ESWebCore;
using Xunit;

/// <summary>
/// The web form engine as the form routes call it (RequestCal: a changed cell queues the formulas that
/// read it, CalFormulas works them out; the save writes the form's cells into the case's local store as
/// WsCore.NewCase does), on a form of one sheet: A1 and B1 filled, C1 = A1*B1 in a two-decimal format.
/// </summary>
public class FormFillTests
{
    private static List<List<List<cell>>> OneRow()
    {
        return new List<List<List<cell>>> { new List<List<cell>> { new List<cell>
        {
            new cell { fid = "11" }, new cell { fid = "12" }, new cell { fid = "13" },
        } } };
    }

    private static WebBookRepo Book(string db, List<List<List<cell>>> cells)
    {
        var book = new WebBookRepo(new CESTypeConnState { db = db });
        book.m_oXlBookData = new XlBookData { cells = cells, sheets = new List<sheet> { new sheet { zero = 1 } } };
        var sts = new XmlDocument();
        sts.LoadXml("<sts><st id='1' nf='0.00' nfl='0.00' t='1' d='2' flds='13'/></sts>");
        ESFormat fmt = new ESFormat(sts.DocumentElement), ifFmt = new ESFormat((XmlElement)null);
        XmlElement tp = null;
        book.m_hAllFormula = new ESWebAllFormula();
        book.moCalculator = new ESCalculator(ref tp, ref book.m_oXlBookData.cells, ref fmt, ref ifFmt, book.m_oXlBookData.sheets, null, book.m_hAllFormula, false);
        ESWebFormula f = book.moCalculator.InsertFormula("=A1*B1", 1, 1, 3);
        book.m_hAllFormula.Add(f.id, f);
        return book;
    }

    [Fact]
    public void AFilledCellIsCalculatedIntoItsFormulaCell()
    {
        var cells = OneRow();
        WebBookRepo book = Book("formfill_calc", cells);
        cells[0][0][0].v = "2";
        cells[0][0][1].v = "3.5";
        book.moCalculator.getNeedCalCellsByParam(1, 1, 1, book.m_hAllFormula, ref book.m_hFormulaCells);
        Assert.True(book.NeedCalFormulas);
        book.CalFormulas();
        Assert.Equal("7", cells[0][0][2].v);
        Assert.Equal("7.00", cells[0][0][2].txt);
        Assert.Equal("7", book.mhResult["0-1-3"]["v"]);
        Assert.False(book.NeedCalFormulas);
    }

    [Fact]
    public void AValueOutsideItsValidationIsRefused()
    {
        var cells = OneRow();
        WebBookRepo book = Book("formfill_dv", cells);
        var dv = new ESWebDv { sh = 1, r = 1, c = 1, t = 1, op = 1, em = "1 to 10",
            fm1 = new ESWebFormula { txt = "1" }, fm2 = new ESWebFormula { txt = "10" } };
        var result = new Dictionary<string, Dictionary<string, object>>();
        book.moCalculator.calDataValidation(dv, ref result, "11");
        Assert.False((bool)result["0-1-1"]["dv"]);
        Assert.Equal("1 to 10", result["0-1-1"]["em"]);
        book.moCalculator.calDataValidation(dv, ref result, "7");
        Assert.True((bool)result["0-1-1"]["dv"]);
    }

    [Fact]
    public void TheFilledFormIsSavedToTheCaseStoreAndReadBack()
    {
        var cells = OneRow();
        WebBookRepo book = Book("formfill_save", cells);
        cells[0][0][0].v = "2";
        cells[0][0][1].v = "3.5";
        book.moCalculator.getNeedCalCellsByParam(1, 1, 2, book.m_hAllFormula, ref book.m_hFormulaCells);
        book.CalFormulas();

        IDBAccessor dba = DBHelper.CreateDba2Local("formfill_save_store");
        foreach (string sql in new[] {
            "create table T1 (kk varchar(50), F11 numeric, F12 numeric, F13 numeric)",
            "insert into T1 (kk) values ('k1')",
            "create table es_v_rtfs (rtid varchar(20), rtfid int, basetype int)" })
        {
            string s = sql;
            dba.ExecSql(ref s, new cESParams());
        }
        var tab = new XlTable { TabId = 1, Style = CESEnum_TabStyle.simple, SheetId = 1 };
        int i = 0;
        foreach (int id in new[] { 11, 12, 13 })
        {
            var f = new XlField { fldId = id, LocalName = "F" + id, BaseType = CESEnum_BaseType.esBaseTypeNum, sheetId = 1, Parent = tab };
            f.Rng.SetRng(1, ++i, 1, i, 1);
            tab.AddFld(f);
        }
        var tabs = new XlTables();
        tabs.Add(tab);
        var save = new XlCaseBook { m_oXlBookData = book.m_oXlBookData, thisBook = new CaseBookInfo { kk = "k1", RtId = "1" }, m_oTabs = tabs, m_oDba = dba };
        Assert.True(save.xl_2_localDb(null, "", false), save.ErrDescription);

        using IESRecordset rs = dba.ExecQuery("select F11, F12, F13 from T1 where kk = 'k1'", new cESParams());
        Assert.False(rs.eof);
        Assert.Equal(2, System.Convert.ToDouble(rs.get_fieldsText("F11", "")));
        Assert.Equal(3.5, System.Convert.ToDouble(rs.get_fieldsText("F12", ""), System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(7, System.Convert.ToDouble(rs.get_fieldsText("F13", ""), System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>A list column's custom format of two sections (MbFormList, class 5): zero takes the first section, a
    /// negative the second, as in Excel.</summary>
    [Fact]
    public void ZeroTakesTheFirstOfTwoCustomFormatSections()
    {
        var style = new System.Collections.Hashtable();
        string msg = "";
        var cs = new EsWeb::EsWeb.CellCustomStyle();
        Assert.Equal("0.00", cs.TransForm("0", "0.00;-0.00", ref style, ref msg));
        Assert.Equal("-1.50", cs.TransForm("-1.5", "0.00;-0.00", ref style, ref msg));
    }

    /// <summary>A [DBnum] format writes 100000 and 1000000 in Chinese numerals with their 万.</summary>
    [Fact]
    public void DBnumKeepsTheTenThousandUnit()
    {
        var style = new System.Collections.Hashtable();
        string msg = "";
        var cs = new EsWeb::EsWeb.CellCustomStyle();
        Assert.Equal("一十万", cs.TransForm("100000", "[DBnum1]0", ref style, ref msg));
        Assert.Equal("壹佰万", cs.TransForm("1000000", "[DBnum2]0", ref style, ref msg));
    }

    /// <summary>A list column's custom number format: a lone section keeps a negative's minus, a negative under [DBnum]
    /// is written once with 负 whatever minus its section shows, and the matched section's own [DBnum] tag applies.</summary>
    [Theory]
    [InlineData("-5", "0", "-5")]
    [InlineData("-5", "[DBnum1]0;[DBnum1]-0", "负五")]
    [InlineData("5", "[DBnum1]0;-0;0", "五")]
    public void ACustomFormatShowsTheSignAndTheNumeralsOfItsSection(string value, string format, string shown)
    {
        var style = new System.Collections.Hashtable();
        string msg = "";
        Assert.Equal(shown, new EsWeb::EsWeb.CellCustomStyle().TransForm(value, format, ref style, ref msg));
    }
}
