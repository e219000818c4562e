using ESORMBase.ESBi.MyOpera;
using Xunit;

/// <summary>BI dashboards in the application (005 ESBIDashBoardRepo): a board as the BI web app saves it
/// (ES_BO and ES_BIDashBoard, 025's DAL) read back the way the web API's export reads it.</summary>
public class BiDashBoardTests
{
    [Fact]
    public void ASavedBoardIsReadBackWithTheBoardsItJumpsTo()
    {
        var st = AreaDb.St("es_bi_board");
        foreach (var (id, name) in new[] { (11, "Sales"), (12, "Sales detail") })
            TestDb.Scalar("es_bi_board", $"insert into esapp1.ES_BO (ObjId, ObjName, ObjType, ClassId, OpType, ObjNo, CreUId, CreUName) values ({id}, '{name}', 8, 0, 0, '{name}', 1, 'Admin');"
                + $"insert into esapp1.ES_BIDashBoard (ObjId, BoardName, ClassId, Status, OnlinePublish, OnlineRefreshSpan, CreateUser, CreateUserId, ThemeId) values ({id}, '{name}', 0, 1, 1, 30, 'Admin', 1, 1)");
        TestDb.Scalar("es_bi_board", "insert into esapp1.ES_BIComponent (CId, TableId, ObjId, Title) values (5, 0, 11, 'By region');"
            + "insert into esapp1.ES_BIComponentJump (CId, FilterCId, DesCId, DesBoardId) values (5, 0, 0, 12)");

        var repo = new ESBIDashBoardRepo();
        repo.Connect(st);
        ESBIDashBoard board = repo.GetOne(11);
        Assert.True(board != null, repo.ErrDescription);
        Assert.Equal(("Sales", true, 30), (board.BoardName, board.OnlinePublish, board.OnlineRefreshSpan));
        string ids = "", names = "";
        Assert.True(repo.GetDependDashBoard(11, ref ids, ref names), repo.ErrDescription);
        Assert.Equal(("12", "Sales detail"), (ids, names));
        Assert.Equal(2, repo.GetAll().Count);
    }

    /// <summary>A table's summary logic (table 21 summed from table 22 into 23) exported to XML keeps its own TableId.</summary>
    [Fact]
    public void ATableLogicIsExportedWithItsOwnTableId()
    {
        var logics = new VeltaTra.ESBITableLogics();
        logics.Add("1", new VeltaTra.ESBITableLogic { LogicId = 1, TableId = 21, SrcTableId = 22, DesTableId = 23, FldList = new VeltaTra.ESBITableLogicFlds() }, 1);
        var logic = System.Xml.Linq.XElement.Parse(logics.ToXml()).Element("BITableLogic");
        Assert.Equal(("21", "21", "22"), ((string)logic.Attribute("TableId"), (string)logic.Attribute("TableId_0"), (string)logic.Attribute("SrcTableId")));
    }
}
