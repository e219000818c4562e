using System.Drawing;
using System.Linq;
using System.Text;
using ESBasePrint;
using Xunit;

public class PrintTests
{
    // One sheet: a bordered red title over A1:B1 and a table by row (fields 11 and 12) from row 2.
    static ESCasePrint Printer(int records, string props = "")
    {
        var rc = new StringBuilder("<d><t i=\"1\">");
        for (int n = 1; n <= records; n++)
            rc.Append($"<r n=\"{n}\"><f i=\"11\" v=\"Item {n}\"/><f i=\"12\" v=\"{n}\"/></r>");
        int r2 = records + 1;
        var p = new ESCasePrint
        {
            TpXml = $"<tp><ts><t i=\"1\" s=\"2\" sh=\"1\" r1=\"2\" c1=\"1\" r2=\"{r2}\" c2=\"2\">"
                + $"<f i=\"11\" r1=\"2\" c1=\"1\" r2=\"{r2}\" c2=\"1\"/><f i=\"12\" r1=\"2\" c1=\"2\" r2=\"{r2}\" c2=\"2\"/></t></ts>"
                + $"<WebContent><bk><sh i=\"1\" n=\"S1\" rn=\"{r2}\" cn=\"2\"><att><standard height=\"15\" width=\"80\" fontname=\"DejaVu Sans\"/></att></sh></bk>"
                + "<css><fonts><font id=\"1\" size=\"12pt\" style=\"bold\"/></fonts><borders><border id=\"1\" style=\"1\" weight=\"2\"/></borders>"
                + "<xl id=\"xl2\" border=\"1 1 1 1 0 0\" fontid=\"1\" align=\"center,center,,\" flds=\"11,12\"/><xl id=\"xl3\" border=\"1 1 1 1 0 0\" fontid=\"1\" color=\"#ff0000\"/></css>"
                + "<cs><cssh i=\"1\"><c r1=\"1\" c1=\"1\" c2=\"2\" xl=\"xl3\"><val v=\"Title\"/></c></cssh></cs></WebContent></tp>",
            RcXml = rc.Append("</t></d>").ToString(),
            PropXml = "<RTSheetProp><RT RtId=\"1\"><Sheet sh=\"1\"><Prop PropType=\"0\" PropName=\"Zoom\" PropValue1=\"100\"/>"
                + "<Prop PropType=\"0\" PropName=\"Margin\" PropValue1=\"10|10|10|10\"/><Prop PropType=\"0\" PropName=\"PaperWidth\" PropValue1=\"2100\"/>"
                + "<Prop PropType=\"0\" PropName=\"PaperHeight\" PropValue1=\"2970\"/>" + props + "</Sheet></RT></RTSheetProp>",
            ShapeXml = "<ShapeAttribute/>",
            Options = "1,0|1",
        };
        p.ConnectLocal("_ESPrintTest" + records);
        Assert.True(p.KickOff());
        return p;
    }

    static int Dark(Bitmap page, int x1, int y1, int x2, int y2) => Enumerable.Range(x1, x2 - x1).Sum(x => Enumerable.Range(y1, y2 - y1)
        .Count(y => page.GetPixel(x, y).GetBrightness() < 0.5f));

    [Fact]
    public void FormIsDrawnOnAPage()
    {
        var pages = Printer(3).PrintPage();
        var page = Assert.Single(pages);
        Assert.Equal(792, page.Width);
        // Left margin 10 mm = 28.3 pt = 38 px; the title row and three record rows of 15 pt end
        // near 118 px, and the two 80 pt columns near 251 px.
        Assert.True(Dark(page, 30, 30, 260, 125) > 200);
        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), page.GetPixel(230, 48).ToArgb());
        Assert.Equal(0, Dark(page, 300, 200, 700, 1000));
    }

    [Fact]
    public void LongTableBreaksOntoASecondPageUnderTheRepeatedHeader()
    {
        var pages = Printer(80, "<Prop PropType=\"0\" PropName=\"PageHeader\" PropValue1=\"1\" r1=\"1\" r2=\"1\"/>").PrintPage();
        Assert.Equal(2, pages.Count);
        // The red title row (row 1, 38 to 58 px) heads both pages.
        Assert.All(pages, p => Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), p.GetPixel(230, 48).ToArgb()));
    }
    // 55 records under a page footer at row 46: the body fits on page 1, the report footer after it
    // (rows 47 to 56) does not, and its rest goes on a second page.
    [Fact]
    public void ReportFooterThatDoesNotFitGoesOnAfterTheBody()
    {
        Assert.Equal(2, Printer(55, "<Prop PropType=\"0\" PropName=\"PageFooter\" PropValue1=\"1\" r1=\"46\" r2=\"46\"/>").PrintPage().Count);
    }
    // A 40 pt text watermark at the bottom-left position (4), angle 0: it sits wholly on the page,
    // its lower edge above the bottom (1122 px), not centred on it.
    [Fact]
    public void BottomLeftWatermarkStaysOnThePage()
    {
        var page = Assert.Single(Printer(1, "<WaterMarking word=\"WM\" type=\"0\" fontName=\"DejaVu Sans\" fontSize=\"40\" fontColor=\"0\" angle=\"0\" position=\"4\" opacity=\"255\"/>").PrintPage());
        Assert.True(Dark(page, 0, 1040, 200, 1100) > 100);
        Assert.Equal(0, Dark(page, 0, 1105, 792, 1122));
    }
    // A table by column whose field merges equal values across its columns (style 3): records 1 and 2
    // both "A" become one cell, so column 2 (from 145 px) shows no second "A" nor the border between.
    [Fact]
    public void EqualValuesOfAFieldByColumnAreMergedAcross()
    {
        var p = new ESCasePrint
        {
            TpXml = "<tp><ts><t i=\"1\" s=\"3\" sh=\"1\" r1=\"1\" c1=\"1\" r2=\"1\" c2=\"2\"><f i=\"11\" r1=\"1\" c1=\"1\" r2=\"1\" c2=\"2\" merge=\"1\"/></t></ts>"
                + "<WebContent><bk><sh i=\"1\" n=\"S1\" rn=\"1\" cn=\"2\"><att><standard height=\"15\" width=\"80\" fontname=\"DejaVu Sans\"/></att></sh></bk>"
                + "<css><fonts><font id=\"1\" size=\"12pt\"/></fonts><borders><border id=\"1\" style=\"1\" weight=\"2\"/></borders>"
                + "<xl id=\"xl2\" border=\"1 1 1 1 0 0\" fontid=\"1\" flds=\"11\"/></css><cs/></WebContent></tp>",
            RcXml = "<d><t i=\"1\"><r n=\"1\"><f i=\"11\" v=\"A\"/></r><r n=\"2\"><f i=\"11\" v=\"A\"/></r></t></d>",
            PropXml = "<RTSheetProp><RT RtId=\"1\"><Sheet sh=\"1\"><Prop PropType=\"0\" PropName=\"Margin\" PropValue1=\"10|10|10|10\"/></Sheet></RT></RTSheetProp>",
            ShapeXml = "<ShapeAttribute/>",
            Options = "1,0|1",
        };
        p.ConnectLocal("_ESPrintMerge");
        Assert.True(p.KickOff());
        var page = Assert.Single(p.PrintPage());
        Assert.True(Dark(page, 40, 40, 140, 56) > 0);
        Assert.Equal(0, Dark(page, 142, 41, 240, 56));
    }
}
