/*
 * Renders a range of report pages into bitmaps, reading cells, styles, fonts, borders, shapes and
 * watermarks from tables behind a database accessor. Options sets the copy count and the first and
 * last page, and ResetCurPage moves the page cursor to the first page. DrawPages then calls
 * MakePage once per page in the range, advancing the cursor each time. MakePage finds the current
 * page's sheet and paper size, draws cells, then shapes, then any watermark onto a new bitmap, and
 * appends it to PrintPage. Connect must run before drawing, because every lookup queries the
 * stored accessor.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using ESBasePrint20;
using ESBasePrint20.ESPrintObj;
using ESBasePrint20.ESUtils;
using System.Drawing;
using System.Drawing.Printing;

using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;

namespace ESBasePrint
{
	internal class clsPrinter
	{
		private ESPrinterMain m_oMain { get; set; }
		private IDBAccessor m_oDba { get; set; }
		/// <summary>
		/// Rendered page bitmaps in the order MakePage produced them; in this class entries are
		/// only ever appended.
		/// </summary>
		private List<Bitmap> m_PrintPage = new List<Bitmap>();
		internal List<Bitmap> PrintPage
		{
			get
			{
				return m_PrintPage;
			}
		}
		#region Book Command
		private string m_sOptions = "";
		/// <summary>
		/// Page layout keyed by page number; only the first layout recorded for a page number is
		/// kept.
		/// </summary>
		private Dictionary<int, ClassPage> m_arrPages = new Dictionary<int, ClassPage>();
		private tBook m_oThisBook = new tBook();
		private bool m_bCanMoveNext;
		internal bool CanMoveNext
		{
			get
			{
				return m_bCanMoveNext;
			}
			set
			{
				m_bCanMoveNext = value;
			}
		}
		private bool m_bCanMoveLast;
		internal bool CanMoveLast
		{
			get
			{
				return m_bCanMoveLast;
			}
			set
			{
				m_bCanMoveLast = value;
			}
		}
		internal int PageNum
		{
			set
			{
				m_oThisBook.PagesNum = value;
			}
		}
		internal int CurPage
		{
			get
			{
				return m_oThisBook.CurPage;
			}
		}
		/// <summary>
		/// Parses "copies,pages". A non-numeric copies field leaves Copies unchanged, a negative
		/// one is made positive, and zero becomes one. PageNum must already be set, since the range
		/// is checked against PagesNum.
		/// </summary>
		internal string Options
		{
			set
			{
				m_sOptions = value;
				string[] arrParam = value.Split(',');
				if (Pubfunc.isNumeric(arrParam[0]))
				{
					m_oThisBook.Copies = Math.Abs(int.Parse(arrParam[0]));
				}
				if (m_oThisBook.Copies == 0)
				{
					m_oThisBook.Copies = 1;
				}
				string sPageNum = arrParam[1];
				// A pages field of "0" selects the whole book, from 1 to PagesNum.
				if (sPageNum == "0")
				{
					m_oThisBook.PageStart = 1;
					m_oThisBook.PageEnd = m_oThisBook.PagesNum;
				}
				else
				{
					// Otherwise the field is "start-end", and an empty side reads as 1. With 5
					// pages, "3-9" gives 3 to 5, "7-2" resets start to 1 and keeps end 2, "-4"
					// gives 1 to 4, and "3-" gives 3 to 3.
					string sPageStart = sPageNum.Split('-')[0];
					string sPageEnd = sPageNum.Split('-')[1];
					m_oThisBook.PageStart = string.IsNullOrEmpty(sPageStart) ? 1 : int.Parse(sPageStart);
					m_oThisBook.PageEnd = string.IsNullOrEmpty(sPageEnd) ? 1 : int.Parse(sPageEnd);
					if (m_oThisBook.PageStart < 1 || m_oThisBook.PageStart > m_oThisBook.PagesNum)
					{
						m_oThisBook.PageStart = 1;
					}
					if (m_oThisBook.PageEnd < m_oThisBook.PageStart)
					{
						m_oThisBook.PageEnd = m_oThisBook.PageStart;
					}
					else if (m_oThisBook.PageEnd > m_oThisBook.PagesNum)
					{
						m_oThisBook.PageEnd = m_oThisBook.PagesNum;
					}
				}
			}
		}
		/// <summary>
		/// Output resolution in dots per inch; it sets the bitmap size and scales the drawing zoom,
		/// with 96 as the unscaled base.
		/// </summary>
		internal int Dpi = 96;
		#endregion

		internal clsPrinter(ESPrinterMain main)
		{
			m_oMain = main;
		}
		#region Connect

		internal void Connect(IDBAccessor dba)
		{
			m_oDba = dba;
		}

		internal bool DrawPages()
		{
			// The loop only counts pages; the page actually drawn comes from CurPage, so
			// ResetCurPage must run first to line the cursor up with PageStart. Afterwards CurPage
			// sits one past PageEnd.
			for (int page = m_oThisBook.PageStart; page <= m_oThisBook.PageEnd; page++)
			{
				MakePage();
				m_oThisBook.CurPage = m_oThisBook.CurPage + 1;
			}
			return true;
		}

		/// <summary>
		/// Builds the font for a font id, scaled by zoom. With no matching row it returns a regular
		/// face of the main font name at 10 × zoom. Otherwise bold, italic, strikeout and underline
		/// flags of 1 combine into the style, an empty name falls back to the main font name, and
		/// size 0 falls back to 10. Returns true on every path.
		/// </summary>
		internal bool GetFont(int id, out Font font, float zoom)
		{
			string fontName = "";
			int fontSize = 0;
			FontStyle fontStyle = FontStyle.Regular;
			using (IESRecordset rs = m_oDba.ExecQuery(" select * from font where fontId = " + id.ToString(), null))
			{
				if (rs.eof)
				{
					font = new Font(m_oMain.FontName, 10 * zoom);
				}
				else
				{
					if (rs.get_fieldsInt("bold") == 1)
					{
						fontStyle |= FontStyle.Bold;
					}
					if (rs.get_fieldsInt("italic") == 1)
					{
						fontStyle |= FontStyle.Italic;
					}
					if (rs.get_fieldsInt("strikeout") == 1)
					{
						fontStyle |= FontStyle.Strikeout;
					}
					if (rs.get_fieldsInt("underline") == 1)
					{
						fontStyle |= FontStyle.Underline;
					}
					if (!string.IsNullOrEmpty(rs.get_fieldsText("name")))
					{
						fontName = rs.get_fieldsText("name");
					}
					else
					{
						fontName = m_oMain.FontName;
					}
					if (rs.get_fieldsInt("size") == 0)
					{
						fontSize = 10;
					}
					else
					{
						fontSize = rs.get_fieldsInt("size");
					}
					// The scaled size is truncated to an integer, so size 11 at zoom 1.5 gives
					// 16.5 and then 16.
					fontSize = (int)(fontSize * zoom);
					font = new Font(fontName, fontSize, fontStyle);
				}
				return true;
			}
		}

		/// <summary>
		/// Reads a border line by id. With no row it gives an empty-coloured solid line of width 0,
		/// matching SetLineDefault. The stored style integer is cast straight to DashStyle.
		/// </summary>
		internal bool GetBorder(int id, out LineInfo border)
		{
			border = new LineInfo();

			using (IESRecordset rs = m_oDba.ExecQuery(string.Format("select * from border where borderId = '{0}'", id.ToString()), null))
			{
				if (rs.eof)
				{
					border.Color = Color.Empty;
					border.Style = DashStyle.Solid;
					border.Width = 0;
					return true;
				}
				border.Color = ESPrinterMain.RGB(rs.get_fieldsInt("color"));
				border.Style = (DashStyle)rs.get_fieldsInt("style");
				if (!string.IsNullOrEmpty(rs.get_fieldsText("compoundarray")))
				{
					// The compound array is taken from the first four space-separated numbers of
					// the stored text.
					string[] arr = rs.get_fieldsText("compoundarray").Split(' ');
					border.compoundarray = new float[] { float.Parse(arr[0]), float.Parse(arr[1]), float.Parse(arr[2]), float.Parse(arr[3]) };
				}
				border.Width = rs.get_fieldsInt("width");
				return true;
			}
		}
		#endregion

		/// <summary>
		/// Renders the page at CurPage in this order: layout, cells by ID, shapes by Zorder, then
		/// the sheet's watermark, so later layers paint over earlier ones.
		/// </summary>
		private void MakePage()
		{
			ClassPage page = GetSheetPaperSize();
			if (!m_arrPages.ContainsKey(m_oThisBook.CurPage))
			{
				m_arrPages.Add(m_oThisBook.CurPage, page);
			}
			// Paper sizes are in hundredths of an inch, so size × Dpi / 100 gives pixels; 827 ×
			// 1169 at Dpi 96 yields 793 × 1122.
			Bitmap pageBitmap = new Bitmap((int)((page.PhysWidth * Dpi / 100)), (int)((page.PhysHeight * Dpi / 100)));
			using (Graphics g = Graphics.FromImage(pageBitmap))
			{
				// The sheet Zoom is a percentage, rescaled for Dpi against a base of 96: Zoom
				// "100" at Dpi 192 gives 2.
				float zoom = (float.Parse(m_oMain.ghSheets[page.Sh]["Zoom"]) / 100 * 1 * this.Dpi / 96);
				g.Clear(Color.White);
				g.PageScale = zoom;
				g.PageUnit = GraphicsUnit.Point;
				// The last scale and unit assignments are the ones in effect: pixels scaled by
				// zoom × 96/72, so point coordinates land on device pixels. At Zoom 100 and Dpi 96
				// this scale is about 1.333.
				g.PageScale = zoom * 96 / 72;
				g.PageUnit = GraphicsUnit.Pixel;
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.CompositingQuality = CompositingQuality.HighQuality;
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				// Each cell row for this page becomes a CCell; rows that GetCell rejects are
				// skipped without drawing.
				using (IESRecordset rs = m_oDba.ExecQuery(string.Format("select * from __CELL WHERE p= '{0}' ORDER BY ID ", m_oThisBook.CurPage), null))
				{
					CCell cell;
					while (!rs.eof)
					{
						cell = new CCell();
						if (GetCell(rs, ref cell, zoom))
						{
							cell.Draw(g);
						}
						rs.MoveNext();
					}
				}
				// Shape pictures for the page are drawn in ascending Zorder, above every cell.
				using (IESRecordset rs = m_oDba.ExecQuery(string.Format("select * from __Shape where Page = '{0}' order by Zorder",m_oThisBook.CurPage), null))
				{
					while (!rs.eof)
					{
						CPicture pic = new CPicture();
						pic.Top = (float)rs.get_fieldsDouble("Top");
						pic.Left = (float)rs.get_fieldsDouble("Left");
						pic.Height = (float)rs.get_fieldsDouble("Height");
						pic.Width = (float)rs.get_fieldsDouble("Width");
						pic.src = rs.get_fieldsText("src");
						pic.Draw(g);
						rs.MoveNext();
					}
				}
				using (IESRecordset rs = m_oDba.ExecQuery(string.Format("select * from waterMarking where SheetId = '{0}' ", page.Sh), null))
				{
				// Only the current (first) watermark row of the sheet is read, and it is drawn
				// over both cells and shapes.
				if (rs.rowCount > 0)
				{
					WaterMarking waterMarkings = new WaterMarking();
					waterMarkings.Word = rs.get_fieldsText("content","");
					waterMarkings.Type = rs.get_fieldsInt("type",0);
					waterMarkings.FontName = rs.get_fieldsText("fontName","");
					waterMarkings.FontSize = rs.get_fieldsInt("fontSize",0)*zoom;
					waterMarkings.FontColor = Color.FromArgb(rs.get_fieldsInt("fontColor",0));
					waterMarkings.Angle = rs.get_fieldsInt("angle",0);
					waterMarkings.Position = rs.get_fieldsInt("position",0);
					var buff = rs.get_fieldsText("image","");
					if (!string.IsNullOrEmpty(buff))
					{
						// The image field holds Base64 text, which is decoded into the bitmap's
						// bytes.
						MemoryStream stream = new MemoryStream(Convert.FromBase64String(buff));
						waterMarkings.Image = new Bitmap(stream);
					}
					waterMarkings.Opacity = rs.get_fieldsInt("opacity");
					// Hundredths of an inch × 0.72 gives points, so a height of 1169 becomes 841.
					waterMarkings.Height = (int)(page.PhysHeight * 0.72);
					waterMarkings.Width = (int)(page.PhysWidth * 0.72);
					waterMarkings.ImgWidth = rs.get_fieldsInt("ImgWidth");
					waterMarkings.ImgHeight = rs.get_fieldsInt("ImgHeight");
					waterMarkings.Create(g);
				}
				}
			}
			m_PrintPage.Add(pageBitmap);
		}

		/// <summary>
		/// Fills cell from the current row. It returns false at end of records or when the style
		/// lists fewer than four border ids, and MakePage then skips the cell. GetStyle, GetFont
		/// and GetBorder as written here return true on every path.
		/// </summary>
		private bool GetCell(IESRecordset rs, ref CCell cell, float zoom)
		{
			if (rs.eof)
			{
				return false;
			}
			float dLeft = (float)(rs.get_fieldsDouble("left"));
			float dTop = (float)(rs.get_fieldsDouble("Top"));
			float dWidth = (float)rs.get_fieldsDouble("Width");
			float dHeight = (float)rs.get_fieldsDouble("Height");
			// CreateCell replaces the passed-in cell, so the caller's fresh CCell gives way to one
			// with default values.
			cell = CreateCell(dLeft, dTop, dWidth, dHeight);
			int nStyleID = rs.get_fieldsInt("styleID");
			Style style;
			if (!GetStyle(nStyleID, out style))
			{
				return false;
			}
			Font font;
			if (!GetFont(style.Font_ID, out font, zoom))
			{
				return false;
			}
			cell.CellFont = font;
			// Border ids are stored space-separated in the order top, bottom, left, right.
			string[] arrBorderIDs = style.Border_IDs.Split(' ');
			if (arrBorderIDs.Length < 4)
			{
				return false;
			}
			LineInfo borderLeft, borderRight, borderTop, borderBottom;
			if (!GetBorder(int.Parse(arrBorderIDs[0]), out borderTop)
				|| !GetBorder(int.Parse(arrBorderIDs[1]), out borderBottom)
				|| !GetBorder(int.Parse(arrBorderIDs[2]), out borderLeft)
				|| !GetBorder(int.Parse(arrBorderIDs[3]), out borderRight))
			{
				return false;
			}
			string strText;
			strText = rs.get_fieldsText("txt", "");
			cell.Text = strText;
			cell.BgColor = style.Bg_Color;
			cell.TextColor = style.Text_Color;
			cell.CellFont = font;
			cell.Border.Left = borderLeft;
			cell.Border.Top = borderTop;
			cell.Border.Right = borderRight;
			cell.Border.Bottom = borderBottom;
			cell.CellFormat = style.Alignment;
			cell.Orientation = style.Orientation;
			cell.AutoWrap = (style.Auto_Wrap == 1) ? true : false;
			cell.Indent = style.Indent;
			cell.ShrinkToFit = style.ShrinkToFit;
			// Rows flagged isCopy also carry their own size and heightAll, which are copied onto
			// the cell.
			if (rs.get_fieldsInt("isCopy") == 1)
			{
				cell.IsCopy = true;
				cell.Height = dHeight;
				cell.Width = dWidth;
				cell.HeightAll = (float)rs.get_fieldsDouble("heightAll");
			}
			else
			{
				cell.IsCopy = false;
			}
			return true;
		}

		/// <summary>
		/// Starts a cell at the given rectangle with no fill, black text and four invisible
		/// borders, before GetCell applies the style values.
		/// </summary>
		private CCell CreateCell(float left, float top, float width, float height)
		{
			PointF leftPont = new PointF(left, top);
			SizeF size = new SizeF(width, height);
			CCell tmpCell = new CCell();
			tmpCell.Rect = new RectangleF(leftPont, size);
			tmpCell.BgColor = Color.Empty;
			tmpCell.TextColor = Color.Black;
			BorderInfo tmpBorderInfo = new BorderInfo();
			SetLineDefault(ref tmpBorderInfo.Left);
			SetLineDefault(ref tmpBorderInfo.Top);
			SetLineDefault(ref tmpBorderInfo.Right);
			SetLineDefault(ref tmpBorderInfo.Bottom);
			tmpCell.Border = tmpBorderInfo;
			return tmpCell;
		}

		private void SetLineDefault(ref LineInfo line)
		{
			line.Color = Color.Empty;
			line.Style = DashStyle.Solid;
			line.Width = 0;
		}

		/// <summary>
		/// Loads a style row. With none it falls back to centred text at the top, no wrap, borders
		/// "0 0 0 0" and font 0. It returns true on both paths.
		/// </summary>
		private bool GetStyle(int id, out Style style)
		{

			style = new Style();

			using (IESRecordset rs = m_oDba.ExecQuery("Select * from style where id = " + id.ToString(), null))
			{
				if (rs.eof)
				{
					style.Alignment.Alignment = StringAlignment.Center;
					style.Alignment.LineAlignment = StringAlignment.Near;
					style.Orientation = 0;
					style.Auto_Wrap = 0;
					style.Border_IDs = "0 0 0 0";
					style.Bg_Color = Color.Empty;
					style.Text_Color = Color.Black;
					style.Font_ID = 0;
					style.ID = 0;
					style.Indent = 0;
					style.ShrinkToFit = false;

					return true;
				}
				else
				{
					style.Alignment.Alignment = (StringAlignment)rs.get_fieldsInt("alignment");
					style.Alignment.LineAlignment = (StringAlignment)rs.get_fieldsInt("lineAlignment");
					style.Orientation = rs.get_fieldsInt("Orientation");
					style.Border_IDs = rs.get_fieldsText("borders");
					style.Auto_Wrap = rs.get_fieldsInt("AutoWrap");
					// A stored background of 0 means no fill, and a text colour of 0 means black;
					// 0 is never passed through RGB.
					style.Bg_Color = rs.get_fieldsInt("BgColor") == 0 ? Color.Empty : ESPrinterMain.RGB(rs.get_fieldsInt("BgColor"));
					style.Text_Color = rs.get_fieldsInt("txtColor") == 0 ? Color.Black : ESPrinterMain.RGB(rs.get_fieldsInt("txtColor"));
					style.Font_ID = rs.get_fieldsInt("FontID");
					style.ID = rs.get_fieldsInt("ID");
					style.Indent = rs.get_fieldsInt("Indent");
					style.ShrinkToFit = rs.get_fieldsInt("ShrinkToFit") == 1 ? true : false;
					// An empty border list becomes "0 0 0 0", so GetCell still finds four ids.
					if (string.IsNullOrEmpty(style.Border_IDs))
					{
						style.Border_IDs = "0 0 0 0";
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Finds the sheet used by the current page in cell_all and throws ArgumentException when
		/// the page has no rows. Paper width and height come from that sheet and are swapped when
		/// it is landscape.
		/// </summary>
		private ClassPage GetSheetPaperSize()
		{
			ClassPage page = new ClassPage();
			string sql = "select distinct p,sh from cell_all where p = ? ";
			cESParams Params = new cESParams();
			Params.SetInt(0, "", this.m_oThisBook.CurPage, false, "=");
			using (IESRecordset rs = m_oDba.ExecQuery(sql, Params))
			{
				if (rs.eof)
				{
					throw new ArgumentException(ResourceExternal.Name(0x5852));
				}
				page.Sh = rs.get_fieldsInt("sh");
			}
			PaperSize size = m_oMain.GetPageSize(page.Sh);
			bool isLandscape = m_oMain.GetPaperLandscape(page.Sh);
			page.PhysHeight = isLandscape == true ? size.Width : size.Height;
			page.PhysWidth = isLandscape == true ? size.Height : size.Width;
			return page;
		}

		/// <summary>
		/// Moves the cursor to PageStart; it must follow Options and come before DrawPages.
		/// </summary>
		internal void ResetCurPage()
		{
			m_oThisBook.CurPage = m_oThisBook.PageStart;
		}
	}
}
