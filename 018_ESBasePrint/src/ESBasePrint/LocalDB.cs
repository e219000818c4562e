using CLDBCommon;
using ESBasePrint20;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace ESBasePrint
{
    /// <summary>
    /// Loads the template (tp), data (rc), print property and shape XML into the local work tables
    /// that PrinterBook lays out and clsPrinter draws: _prop, _sheet, _t, _f, _cell, _rowheight,
    /// _colwidth, style, font, border, waterMarking and _shape, plus the empty layout tables _row,
    /// _col, __row, __cell, __shape and cell_all. Positions are 1-based sheet rows and columns,
    /// sizes are points.
    /// </summary>
    internal class LocalDB
    {
        private ESPrinterMain m_oMain;
        private IDBAccessor m_oDba;
        private cESParams m_oParams = new cESParams();
        /// <summary>Comma list of the field ids that get no cells.</summary>
        internal string FldsNotPrint { get; set; } = "";

        private static readonly string[] m_arrTabs = {
            "_prop(sh int, propType int, propName text, propValue1 text, propValue2 text, displayValue text, r1 int, c1 int, r2 int, c2 int)",
            "_sheet(sh int primary key, r2 int, c2 int, stdHeight real, stdWidth real, zero int default 1)",
            "_t(id int primary key, style int, sh int, r1 int, c1 int, r2 int, c2 int)",
            "_f(id int primary key, tId int, sh int, r1 int, c1 int, r2 int, c2 int, hm int default 0, merge int default 0, mergeDependFld int default 0, styleId int)",
            "_cell(id integer primary key autoincrement, sh int, r1 int, c1 int, r2 int, c2 int, v text, txt text, fId int, merged int default 0, styleId int, printExp text, borders text, bgColor int, unique(sh, r1, c1))",
            "_rowheight(sh int, r1 int, r2 int, height real)",
            "_colwidth(sh int, c1 int, c2 int, width real)",
            "style(id int primary key, alignment int, lineAlignment int, orientation int, borders text, autoWrap int, bgColor int, txtColor int, fontId int, indent int, shrinkToFit int)",
            "font(fontId int primary key, name text, size int, bold int, italic int, strikeout int, underline int)",
            "border(borderId int primary key, color int, style int, width int, compoundarray text)",
            "waterMarking(sheetId int, content text, type int, fontName text, fontSize int, fontColor int, angle int, position int, image text, opacity int, imgWidth int, imgHeight int)",
            "_shape(sheet int, topleftcellrow int, topleftcellcol int, bottomrightcellrow int, top real, left real, width real, height real, zorder int, src text)",
            "_row(r numeric, sh int, height real, section int default 0, _height real, _p int)",
            "_col(c int, sh int, width real, left real)",
            "__row(id integer primary key autoincrement, p int, r numeric, sh int, height real, rInPage int, top real)",
            "__cell(id integer primary key autoincrement, p int, sh int, r numeric, c int, rInPage int, v text, txt text, fId int, merged int, styleId int, printExp text, top real, left real, height real, width real, isCopy int default 0, heightAll real, unique(p, sh, r, c))",
            "__shape(id integer primary key autoincrement, page int, top real, left real, width real, height real, zorder int, src text)",
            "cell_all(p int, sh int, r numeric, c int, top real, left real, height real, width real, txt text, styleId int)"
        };

        internal LocalDB(ESPrinterMain main)
        {
            m_oMain = main;
        }

        internal void Connect(IDBAccessor dba)
        {
            m_oDba = dba;
        }

        /// <summary>
        /// Drops and creates every work table, so a second print on the same local store starts
        /// empty.
        /// </summary>
        internal void CreateTab()
        {
            string sSQL;
            foreach (string tab in m_arrTabs)
            {
                sSQL = "drop table if exists " + tab.Substring(0, tab.IndexOf('('));
                m_oDba.ExecSql(ref sSQL);
                sSQL = "create table " + tab;
                m_oDba.ExecSql(ref sSQL);
            }
        }

        private void Exec(string sql, params object[] values)
        {
            m_oParams.Clear();
            for (int i = 0; i < values.Length; i++)
            {
                object o = values[i];
                if (o is int) m_oParams.SetInt(i, "", (int)o);
                else if (o is double) m_oParams.SetDouble(i, "", (double)o);
                else m_oParams.SetText(i, "", (string)o, false, o == null);
            }
            m_oDba.ExecSql(ref sql, m_oParams);
        }

        private static int Int(XmlElement e, string name, int dft = 0)
        {
            int v;
            return int.TryParse(e.GetAttribute(name), out v) ? v : dft;
        }

        private static double Dbl(string s, double dft = 0)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : dft;
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// "#rrggbb" (or "#rrggbb[...]" for a pattern fill) as the 0x00BBGGRR value that
        /// ESPrinterMain.RGB reads; 0 when there is no colour.
        /// </summary>
        private static int HtmlColor(string s)
        {
            if (string.IsNullOrEmpty(s) || s[0] != '#' || s.Length < 7) return 0;
            Color c = ColorTranslator.FromHtml(s.Substring(0, 7));
            return c.R + (c.G << 8) + (c.B << 16);
        }

        #region print properties
        /// <summary>
        /// RT/Sheet[@sh]/Prop rows, one _prop row each. Margin "l|t|r|b" in millimetres also gives
        /// MarginL, MarginT, MarginR and MarginB in points; the field lists of Overprint and of a
        /// specific NotPrint_rngType give PrintFlds and FldsNotPrint. A header or footer text
        /// (PropType 1) keeps its printed form in displayValue.
        /// </summary>
        internal void Load_PrintProp(XmlElement propRoot)
        {
            string[] names = ESPrinterMain.gaPropName;
            foreach (XmlElement sheet in propRoot.SelectNodes("RT/Sheet"))
            {
                int sh = Int(sheet, "sh");
                foreach (XmlElement p in sheet.SelectNodes("Prop"))
                {
                    int type = Int(p, "PropType");
                    string name = p.GetAttribute("PropName");
                    string v1 = p.GetAttribute("PropValue1"), v2 = p.GetAttribute("PropValue2");
                    string disp = p.GetAttribute("DisplayValue");
                    if (type == 1)
                    {
                        int code;
                        disp = int.TryParse(v1, out code) ? ESPrinterMain.ExpTrans(code, disp) : ESPrinterMain.ExpTrans(0, v1);
                    }
                    AddProp(sh, type, name, v1, v2, disp, Int(p, "r1"), Int(p, "c1"), Int(p, "r2"), Int(p, "c2"));
                    if (name == names[2])
                    {
                        string[] m = v1.Split('|');
                        for (int i = 0; i < 4; i++)
                            AddProp(sh, 0, names[10 + i], (Dbl(i < m.Length ? m[i] : "") * 72 / 25.4).ToString(CultureInfo.InvariantCulture), "", "", 0, 0, 0, 0);
                    }
                    else if (name == names[18] && v1 == "1")
                        AddProp(sh, 0, names[19], v2, "", "", 0, 0, 0, 0);
                    else if (name == names[20] && v1 == "0")
                        AddProp(sh, 0, names[21], v2, "", "", 0, 0, 0, 0);
                }
            }
        }

        private void AddProp(int sh, int type, string name, string v1, string v2, string disp, int r1, int c1, int r2, int c2)
        {
            Exec("insert into _prop(sh,propType,propName,propValue1,propValue2,displayValue,r1,c1,r2,c2)values(?,?,?,?,?,?,?,?,?,?)",
                sh, type, name, v1, v2, disp, r1, c1, r2, c2);
        }

        /// <summary>RT/Sheet/WaterMarking, as ESWaterMarking.ToXml writes it.</summary>
        internal void Load_WaterMarking(XmlElement propRoot)
        {
            foreach (XmlElement w in propRoot.SelectNodes("RT/Sheet/WaterMarking"))
            {
                Exec("insert into waterMarking(sheetId,content,type,fontName,fontSize,fontColor,angle,position,image,opacity,imgWidth,imgHeight)values(?,?,?,?,?,?,?,?,?,?,?,?)",
                    Int((XmlElement)w.ParentNode, "sh"), w.GetAttribute("word"), Int(w, "type"), w.GetAttribute("fontName"),
                    (int)Dbl(w.GetAttribute("fontSize")), Int(w, "fontColor"), Int(w, "angle"), Int(w, "position"),
                    w.GetAttribute("image"), Int(w, "opacity", 255), Int(w, "imgWidth"), Int(w, "imgHeight"));
            }
        }
        #endregion

        #region sheets, tables and fields
        /// <summary>bk/sh[@i]: used size (rn, cn), standard row height and column width, zero display.</summary>
        internal void Load_Sheet(XmlElement bkNode)
        {
            foreach (XmlElement sh in bkNode.SelectNodes("sh"))
            {
                XmlElement std = (XmlElement)sh.SelectSingleNode("att/standard");
                Exec("insert into _sheet(sh,r2,c2,stdHeight,stdWidth,zero)values(?,?,?,?,?,?)", Int(sh, "i"), Int(sh, "rn"), Int(sh, "cn"),
                    std == null ? 0.0 : Dbl(std.GetAttribute("height")), std == null ? 0.0 : Dbl(std.GetAttribute("width")),
                    std == null ? 1 : Int(std, "zero", 1));
            }
        }

        internal void Load_t(XmlElement tsNode)
        {
            foreach (XmlElement t in tsNode.SelectNodes("t"))
                Exec("insert into _t(id,style,sh,r1,c1,r2,c2)values(?,?,?,?,?,?,?)", Int(t, "i"), Int(t, "s"), Int(t, "sh"),
                    Int(t, "r1"), Int(t, "c1"), Int(t, "r2"), Int(t, "c2"));
        }

        /// <summary>ts/t/f; a field without its own sheet takes its table's.</summary>
        internal void Load_f(XmlElement tsNode)
        {
            foreach (XmlElement f in tsNode.SelectNodes("t/f"))
            {
                XmlElement t = (XmlElement)f.ParentNode;
                Exec("insert into _f(id,tId,sh,r1,c1,r2,c2,hm,merge,mergeDependFld)values(?,?,?,?,?,?,?,?,?,?)", Int(f, "i"), Int(t, "i"),
                    Int(f, "sh", Int(t, "sh")), Int(f, "r1"), Int(f, "c1"), Int(f, "r2"), Int(f, "c2"), Int(f, "hm"), Int(f, "merge"), Int(f, "mergeDependFld"));
            }
        }

        /// <summary>On a sheet printed over a pre-printed form (Overprint 1) only the fields of PrintFlds print.</summary>
        internal void Load_delFldsNotInOverprintFlds()
        {
            string[] names = ESPrinterMain.gaPropName;
            foreach (KeyValuePair<int, Dictionary<string, string>> item in m_oMain.ghSheets)
            {
                string flag, flds;
                if (!item.Value.TryGetValue(names[18], out flag) || flag != "1") continue;
                item.Value.TryGetValue(names[19], out flds);
                Exec("delete from _f where sh = ? and ',' || ? || ',' not like '%,' || id || ',%'", item.Key, flds ?? "");
            }
        }

        /// <summary>bk/sh/att/rows/rowheight/row and cols/colwidth/col: rows and columns of their own size.</summary>
        internal void Load_specialSize(XmlElement bkNode)
        {
            foreach (XmlElement sh in bkNode.SelectNodes("sh"))
            {
                int i = Int(sh, "i");
                foreach (XmlElement r in sh.SelectNodes("att/rows/rowheight/row"))
                    Exec("insert into _rowheight(sh,r1,r2,height)values(?,?,?,?)", i, Int(r, "r1"), Int(r, "r2"), Dbl(((XmlElement)r.ParentNode).GetAttribute("height")));
                foreach (XmlElement c in sh.SelectNodes("att/cols/colwidth/col"))
                    Exec("insert into _colwidth(sh,c1,c2,width)values(?,?,?,?)", i, Int(c, "c1"), Int(c, "c2"), Dbl(((XmlElement)c.ParentNode).GetAttribute("width")));
            }
        }
        #endregion

        #region styles
        /// <summary>css/borders/border[@id, @style (sheet line style), @weight, @color].</summary>
        internal void Load_Border(XmlElement borders)
        {
            foreach (XmlElement b in borders.SelectNodes("border"))
            {
                int style = 0;
                string compound = "";
                ESPrinterMain.LineStyleMapping(b.GetAttribute("style"), ref style, ref compound);
                Exec("insert into border(borderId,color,style,width,compoundarray)values(?,?,?,?,?)", Int(b, "id"), HtmlColor(b.GetAttribute("color")),
                    style, (int)ESPrinterMain.Trans_BorderWeight((XlBorderWeight)Int(b, "weight", 2)), NullIfEmpty(compound));
            }
        }

        /// <summary>css/fonts/font[@id, @name, @size "11pt", @style "bold italic underline"].</summary>
        internal void Load_Font(XmlElement fonts)
        {
            foreach (XmlElement f in fonts.SelectNodes("font"))
            {
                string style = " " + f.GetAttribute("style") + " ";
                Exec("insert into font(fontId,name,size,bold,italic,strikeout,underline)values(?,?,?,?,?,?,?)", Int(f, "id"), f.GetAttribute("name"),
                    (int)Dbl(f.GetAttribute("size").Replace("pt", ""), ESPrinterMain.cstFontSize), style.Contains(" bold ") ? 1 : 0,
                    style.Contains(" italic ") ? 1 : 0, style.Contains(" strikeout ") ? 1 : 0, style.Contains(" underline ") ? 1 : 0);
            }
        }

        /// <summary>
        /// css/xl[@id "xlN"]: alignment "h,v,wrap,rotation", border ids "top bottom left right ...",
        /// fill colour, font (whose colour is the text colour), wrap, indent and shrink. Fields
        /// listed in @flds take the style as theirs.
        /// </summary>
        internal void Load_Style(XmlElement cssNode)
        {
            foreach (XmlElement x in cssNode.SelectNodes("xl"))
            {
                int id = int.Parse(x.GetAttribute("id").Substring(2));
                StringAlignment align = StringAlignment.Near, lineAlign = StringAlignment.Center;
                int orientation = 0;
                ESPrinterMain.AlignmentMapping(x.GetAttribute("align"), ref align, ref lineAlign, ref orientation);
                string[] b = x.GetAttribute("border").Split(' ');
                string borders = b.Length >= 4 ? string.Join(" ", b, 0, 4) : null;
                int fontId = Int(x, "fontid");
                XmlElement font = (XmlElement)cssNode.SelectSingleNode("fonts/font[@id='" + fontId + "']");
                Exec("insert into style(id,alignment,lineAlignment,orientation,borders,autoWrap,bgColor,txtColor,fontId,indent,shrinkToFit)values(?,?,?,?,?,?,?,?,?,?,?)",
                    id, (int)align, (int)lineAlign, orientation, borders, Int(x, "aw"), HtmlColor(x.GetAttribute("color")),
                    font == null ? 0 : HtmlColor(font.GetAttribute("color")), fontId, Int(x, "indent"), Int(x, "shrinkToFit"));
                foreach (string fld in x.GetAttribute("flds").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    Exec("update _f set styleId = ? where id = ?", id, int.Parse(fld));
            }
        }
        #endregion

        #region cells
        /// <summary>
        /// One cell per field place: a single field (table style simple) is one cell over its
        /// range; a table by row gets a cell in each row of the field, a table by column one in each
        /// column; in a cross table the row heads (hm 1) run down, the column heads (hm 2) across
        /// and the data (hm 0) fill the range. Fields in FldsNotPrint get none.
        /// </summary>
        internal void Load_CellInTs()
        {
            List<int[]> flds = new List<int[]>();
            using (IESRecordset rds = m_oDba.ExecQuery("select f.id,f.sh,f.r1,f.c1,f.r2,f.c2,f.hm,t.style,f.styleId from _f f,_t t where f.tId = t.id order by f.id"))
            {
                while (!rds.eof)
                {
                    if (!Pubfunc.f_itemExists(rds.get_fieldsText(0), FldsNotPrint))
                        flds.Add(new int[] { rds.get_fieldsInt(0), rds.get_fieldsInt(1), rds.get_fieldsInt(2), rds.get_fieldsInt(3), rds.get_fieldsInt(4),
                            rds.get_fieldsInt(5), rds.get_fieldsInt(6), rds.get_fieldsInt(7), rds.get_fieldsInt(8) });
                    rds.MoveNext();
                }
            }
            foreach (int[] f in flds)
            {
                int id = f[0], sh = f[1], r1 = f[2], c1 = f[3], r2 = f[4], c2 = f[5], hm = f[6], style = f[7], styleId = f[8];
                bool eachRow = style == (int)CESEnum_TabStyle.byRow || (style == (int)CESEnum_TabStyle.cross && hm != 2);
                bool eachCol = style == (int)CESEnum_TabStyle.byCol || (style == (int)CESEnum_TabStyle.cross && hm != 1);
                for (int r = r1; r <= r2; r++)
                {
                    for (int c = c1; c <= c2; c++)
                    {
                        int cr2 = eachRow ? r : r2, cc2 = eachCol ? c : c2;
                        Exec("insert or ignore into _cell(sh,r1,c1,r2,c2,fId,merged,styleId)values(?,?,?,?,?,?,?,?)", sh, r, c, cr2, cc2, id,
                            (cr2 > r || cc2 > c) ? 1 : 0, styleId);
                        if (!eachCol) break;
                    }
                    if (!eachRow) break;
                }
            }
        }

        /// <summary>
        /// The data d/t[@i]/r/f[@i, @v, @txt] into the field cells: record n of a table by row to
        /// the field's n-th row, by column to its n-th column; a cross record's x is its sheet row
        /// and y its sheet column. The shown text is txt, else v.
        /// </summary>
        internal void Load_SetCellValInTs(XmlElement dNode)
        {
            if (dNode.Name != "d" && dNode.SelectSingleNode("d") != null)
                dNode = (XmlElement)dNode.SelectSingleNode("d");
            Dictionary<int, int[]> flds = new Dictionary<int, int[]>();
            using (IESRecordset rds = m_oDba.ExecQuery("select f.id,f.r1,f.c1,f.hm,t.style from _f f,_t t where f.tId = t.id"))
            {
                while (!rds.eof)
                {
                    flds[rds.get_fieldsInt(0)] = new int[] { rds.get_fieldsInt(1), rds.get_fieldsInt(2), rds.get_fieldsInt(3), rds.get_fieldsInt(4) };
                    rds.MoveNext();
                }
            }
            foreach (XmlElement t in dNode.SelectNodes("t"))
            {
                int n = 0;
                foreach (XmlElement rec in t.SelectNodes("r"))
                {
                    n = Int(rec, "n", n + 1);
                    foreach (XmlElement v in rec.SelectNodes("f"))
                    {
                        int[] f;
                        if (!flds.TryGetValue(Int(v, "i"), out f)) continue;
                        int r = f[0], c = f[1];
                        if (f[3] == (int)CESEnum_TabStyle.byRow) r += n - 1;
                        else if (f[3] == (int)CESEnum_TabStyle.byCol) c += n - 1;
                        else if (f[3] == (int)CESEnum_TabStyle.cross)
                        {
                            if (f[2] != 2) r = Int(rec, "x", r);
                            if (f[2] != 1) c = Int(rec, "y", c);
                        }
                        string val = v.GetAttribute("v"), txt = v.GetAttribute("txt");
                        Exec("update _cell set v = ?, txt = ? where fId = ? and r1 = ? and c1 = ?", NullIfEmpty(val),
                            NullIfEmpty(string.IsNullOrEmpty(txt) ? val : txt), Int(v, "i"), r, c);
                    }
                }
            }
        }

        /// <summary>
        /// cs/cssh[@i]/c: the sheet's own cells (texts, merged areas, borders) with their style; a
        /// cell inside a field only lends the field cell its own style.
        /// </summary>
        internal void Load_CellInCs(XmlElement csNode)
        {
            foreach (XmlElement c in csNode.SelectNodes("cssh/c"))
            {
                int sh = Int((XmlElement)c.ParentNode, "i"), r1 = Int(c, "r1"), c1 = Int(c, "c1");
                int r2 = Int(c, "r2", r1), c2 = Int(c, "c2", c1);
                string xl = c.GetAttribute("xl");
                object styleId = xl.Length > 2 ? (object)int.Parse(xl.Substring(2)) : null;
                if (Int(c, "inf") > 0)
                {
                    if (styleId != null)
                        Exec("update _cell set styleId = ? where sh = ? and r1 = ? and c1 = ?", styleId, sh, r1, c1);
                    continue;
                }
                XmlElement val = (XmlElement)c.SelectSingleNode("val");
                string v = c.HasAttribute("v") ? c.GetAttribute("v") : val == null ? "" : val.GetAttribute("v");
                string txt = c.HasAttribute("txt") ? c.GetAttribute("txt") : val == null ? "" : val.InnerText;
                Exec("insert or ignore into _cell(sh,r1,c1,r2,c2,v,txt,merged,styleId)values(?,?,?,?,?,?,?,?,?)", sh, r1, c1, r2, c2, NullIfEmpty(v),
                    NullIfEmpty(string.IsNullOrEmpty(txt) ? v : txt), (r2 > r1 || c2 > c1) ? 1 : 0, styleId);
            }
        }

        /// <summary>ShapeAttribute/shape: pictures anchored at a cell, offsets in points.</summary>
        internal void LoadShapeData(XmlElement shapeRoot)
        {
            if (shapeRoot == null) return;
            foreach (XmlElement s in shapeRoot.SelectNodes("shape"))
                Exec("insert into _shape(sheet,topleftcellrow,topleftcellcol,bottomrightcellrow,top,left,width,height,zorder,src)values(?,?,?,?,?,?,?,?,?,?)",
                    Int(s, "Sheet"), Int(s, "TopLeftCellRow"), Int(s, "TopLeftCellCol"), Int(s, "BottomRightCellRow"), Dbl(s.GetAttribute("Top")),
                    Dbl(s.GetAttribute("Left")), Dbl(s.GetAttribute("Width")), Dbl(s.GetAttribute("Height")), Int(s, "Zorder"), s.GetAttribute("src"));
        }
        #endregion
    }
}
