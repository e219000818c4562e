/*
 * Takes report XML and print options, passes them through a PrinterBook and a clsPrinter that
 * share one ESPrinterMain, and renders the chosen pages into bitmaps. Callers set the XML and App
 * properties, then call ConnectLocal, KickOff and PrintPage in that order. KickOff gives both
 * helpers the same database accessor and lets the book work first. Only after that does it size
 * the printer's page range from the book's page count.
 */
using CLDBCommon;
using ESBasePrint20;
using ESBasePrint20.ESPrintObj;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ESBasePrint
{
	/// <summary>
	/// 取单页和电子表单
	/// </summary>
	public class ESCasePrint
	{
		private IDBAccessor m_oDba { get; set; }
		private PrinterBook m_oPrinterBook { get; set; }
		private clsPrinter m_oPrinter { get; set; }
		private ESPrinterMain m_oMain { get; set; }
		private string m_sOptions = "";

		public int App { get; set; }

		public int Dpi
		{
			get { return m_oPrinter.Dpi; }
			set { m_oPrinter.Dpi = value; }
		}
		/// <summary>
		/// 表头
		/// </summary>
		public string TpXml { get; set; }

		public string RcXml { get; set; }
		/// <summary>
		/// 表体
		/// </summary>
		public string PropXml { get; set; }

		public string OpStackXml { get; set; }

		public string ShapeXml { get; set; }

		public string Options
		{
			get
			{
				return m_sOptions;
			}
			set
			{
				// Only the text before the first '|' is kept, so "2,1-3|x" stores "2,1-3".
				string[] arrParam = value.Split('|');
				m_sOptions = arrParam[0];
			}
		}

		public ESCasePrint()
		{
			m_oMain = new ESPrinterMain();
			m_oPrinterBook = new PrinterBook(m_oMain);
			m_oPrinter = new clsPrinter(m_oMain);
		}
		public void ConnectLocal(string key = "_ESPrint")
		{
			m_oDba = DBHelper.CreateDba2Local(key);
		}
		public bool KickOff()
		{
			try
			{
				m_oPrinter.Connect(m_oDba);
				m_oPrinterBook.App = App;
				m_oPrinterBook.TpXml = TpXml;
				m_oPrinterBook.RcXml = RcXml;
				m_oPrinterBook.PropXml = PropXml;
				m_oPrinterBook.ShapeXml = ShapeXml;
				m_oPrinterBook.Options = m_sOptions;
				m_oPrinterBook.Connect(m_oDba);
				m_oPrinterBook.Work(App);
				// The page count must reach the printer before its Options, because the range
				// clamping there reads it.
				m_oPrinter.PageNum = m_oPrinterBook.PagesNum();
				m_oPrinter.Options = m_sOptions;
				m_oPrinter.ResetCurPage();
				return true;
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		/// <summary>
		/// Renders the current page range and returns the printer's own bitmap list, with one entry
		/// per rendered page.
		/// </summary>
		public List<Bitmap> PrintPage()
		{
			m_oPrinter.DrawPages();
			return m_oPrinter.PrintPage;
		}
	}
}
