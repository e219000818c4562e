/*
 * Turns a dashboard's components and their jump links into XML strings. While doing so, it copies
 * the image files those components point at from the application's ESBI folder into an export
 * folder. ESBIComponents.ToXml writes one Component element per item and embeds each nested list
 * (jumps, linkages, analysis filter, drills, fields and table) by having that list produce its own
 * XML and parsing it back into the same XmlDocument; ESBIComponentJumps.ToXml is one of those
 * nested producers. Ids and id-list fields are written twice, under a plain name and a "_0" name,
 * both taken from the plain property, so neither serializer reads any *_0 property. Booleans are
 * written as "1" or "0".
 */
using System;
using System.IO;
using System.Xml;
using ESBase;

namespace ESORMBase.ESBi.MyOpera
{/*组件跳转*/
	/// <summary>
	/// 0.对象名称：ESBIComponentJumps<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIComponentJumps : BOList<ESBIComponentJump>
	{
		/// <summary>
		/// Builds a ComponentJumps element that is never added to the document, with one
		/// ComponentJump child per item in list order; OuterXml still renders it, and an empty list
		/// yields an element with no children.
		/// </summary>
		public string ToXml()
		{
			XmlDocument xd = new XmlDocument();
			XmlElement xx = xd.CreateElement("ComponentJumps");
			XmlElement xe = null;
			ESBIComponentJump cj = null;
			// Each id goes out twice: CId = 7 gives CId="7" and CId_0="7", and the item's own
			// CId_0 and other _0 properties are not consulted.
			for (int i = 0; i < this.Count; i++)
			{
				cj = this.Item(i);
				xe = xd.CreateElement("ComponentJump");
				xe.SetAttribute("CId", cj.CId.ToString());
				xe.SetAttribute("CId_0", cj.CId.ToString());
				xe.SetAttribute("DesBoardId", cj.DesBoardId.ToString());
				xe.SetAttribute("DesBoardId_0", cj.DesBoardId.ToString());
				xe.SetAttribute("DesCId", cj.DesCId.ToString());
				xe.SetAttribute("DesCId_0", cj.DesCId.ToString());
				xe.SetAttribute("FilterCId", cj.FilterCId.ToString());
				xe.SetAttribute("FilterCId_0", cj.FilterCId.ToString());
				xx.AppendChild(xe);
			}
			return xx.OuterXml;
		}
	}

	//组件跳转
	/// <summary>
	/// 0.对象名称：ESBIComponentJump<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIComponentJump
	{
		/// <summary>
		/// 当前组件Id
		/// </summary>
		public int CId
		{
			get;
			set;
		}
		/// <summary>
		/// 当前组件Id_0
		/// </summary>
		public int CId_0
		{
			get;
			set;
		}

		/// <summary>
		/// 跳转后面板Id
		/// </summary>
		public int DesBoardId
		{
			get;
			set;
		}
		/// <summary>
		/// 跳转后面板Id_0
		/// </summary>
		public int DesBoardId_0
		{
			get;
			set;
		}

		/// <summary>
		/// 关联筛选器Id
		/// </summary>
		public int DesCId
		{
			get;
			set;
		}
		/// <summary>
		/// 关联筛选器Id_0
		/// </summary>
		public int DesCId_0
		{
			get;
			set;
		}

		/// <summary>
		/// 应用筛选器Id
		/// </summary>
		public int FilterCId
		{
			get;
			set;
		}
		/// <summary>
		/// 应用筛选器Id_0
		/// </summary>
		public int FilterCId_0
		{
			get;
			set;
		}
	}


	//看板组件
	/// <summary>
	/// 0.对象名称：ESBIComponents<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIComponents : BOList<ESBIComponent>
	{
		/// <summary>
		/// Returns false if any segment between '/' or '\' separators trims to "..", and true
		/// otherwise, so paths with such a segment are never copied: "img/../a.png" gives false and
		/// "img/a.png" gives true.
		/// </summary>
		private static bool StaysUnderBase(string relPath)
		{
			foreach (string part in relPath.Split('/', '\\'))
			{
				if (part.Trim() == "..")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the Components XML for every item and, as a side effect, copies each item's
		/// StaticButtonPic and StaticPic from the ESBI folder to the same relative path under
		/// savePath; an exception from the file operations propagates, and then no XML is returned.
		/// </summary>
		public string ToXml(string savePath)
		{
			// Source root for attachments; relative picture paths are appended to it directly,
			// with no separator inserted.
			string spath = Pubfunc.FileSpec(Pubfunc.GetESAppPath(), "ESBI");
			string pathOri, pathTo;
			string spurepath = "";
			// One XmlDocument owns every element built here and also receives each LoadXml below,
			// so parsed nodes can be appended to xx2 without ImportNode; because xx and xx2 are
			// never children of the document, LoadXml replacing its content leaves them intact.
			XmlDocument xd = new XmlDocument();
			XmlElement xx = xd.CreateElement("Components"); ;
			XmlElement xx2 = null;
			XmlElement xe = null;
			ESBIComponent bc = null;
			for (int i = 0; i < this.Count; i++)
			{
				bc = this.Item(i);
				xx2 = xd.CreateElement("Component");
				xx2.SetAttribute("BGColor", bc.BGColor);
				xx2.SetAttribute("ChartColor", bc.ChartColor);
				xx2.SetAttribute("ChartFontColor", bc.ChartFontColor);
				xx2.SetAttribute("ChartSize", bc.ChartSize);
				xx2.SetAttribute("ChartStyle", bc.ChartStyle.ToString());
				xx2.SetAttribute("ChartType", bc.ChartType.ToString());
				xx2.SetAttribute("CId", bc.CId.ToString());
				xx2.SetAttribute("CId_0", bc.CId.ToString());
				// Flags are written as "1" for true and "0" for false.
				xx2.SetAttribute("DTFullData", bc.DTFullData ? "1" : "0");
				xx2.SetAttribute("FillterMultiSelect", bc.FillterMultiSelect ? "1" : "0");
				xx2.SetAttribute("FilterCond", bc.FilterCond);
				xx2.SetAttribute("FilterTableFldIds", bc.FilterTableFldIds);
				xx2.SetAttribute("FilterTableFldIds_0", bc.FilterTableFldIds);
				xx2.SetAttribute("FilterOrderByFlds", bc.FilterOrderByFlds);
				xx2.SetAttribute("FilterOrderByFlds_0", bc.FilterOrderByFlds);
				xx2.SetAttribute("FilterTableId", bc.FilterTableId.ToString());
				xx2.SetAttribute("FilterTableId_0", bc.FilterTableId.ToString());
				xx2.SetAttribute("FilterType", bc.FilterType.ToString());
				xx2.SetAttribute("HintStyle", bc.HintStyle);
				xx2.SetAttribute("Interval", bc.Interval.ToString());
				xx2.SetAttribute("Margin", bc.Margin);
				xx2.SetAttribute("ParentCId", bc.ParentCId.ToString());
				xx2.SetAttribute("ParentCId_0", bc.ParentCId.ToString());
				xx2.SetAttribute("ShowTitle", bc.ShowTitle ? "1" : "0");
				xx2.SetAttribute("SQLTxt", bc.SQLTxt);
				xx2.SetAttribute("StaticButtonClick", bc.StaticButtonClick.ToString());
				xx2.SetAttribute("StaticButtonJumpParam", bc.StaticButtonJumpParam ? "1" : "0");
				xx2.SetAttribute("StaticButtonJumpUrl", bc.StaticButtonJumpUrl);
				xx2.SetAttribute("StaticButtonJumpWin", bc.StaticButtonJumpWin ? "1" : "0");
				xx2.SetAttribute("StaticButtonPic", bc.StaticButtonPic);
				xx2.SetAttribute("StaticButtonTheme", bc.StaticButtonTheme.ToString());
				xx2.SetAttribute("StaticButtonType", bc.StaticButtonType.ToString());
				xx2.SetAttribute("StaticPageURL", bc.StaticPageURL);
				xx2.SetAttribute("StaticPic", bc.StaticPic);
				xx2.SetAttribute("StaticPicJump", bc.StaticPicJump);
				xx2.SetAttribute("StaticTxt", bc.StaticTxt);
				xx2.SetAttribute("StaticType", bc.StaticType.ToString());
				xx2.SetAttribute("Styles", bc.Styles);
				xx2.SetAttribute("TableId", bc.TableId.ToString());
				xx2.SetAttribute("TableId_0", bc.TableId.ToString());
				xx2.SetAttribute("Title", bc.Title);
				xx2.SetAttribute("TitleHtml", bc.TitleHtml);
				xx2.SetAttribute("Type", bc.Type.ToString());
				xx2.SetAttribute("DefaultVal", bc.DefaultVal);
				//JumpList
				xd.LoadXml(bc.JumpList.ToXml());
				// Each nested list's XML is parsed into xd and its root element is moved under
				// this component; JumpList, LinkageList, AnalyseDrillList and AnalyseFldList are
				// dereferenced without a null check, so a null one throws NullReferenceException.
				xx2.AppendChild(xd.DocumentElement);
				//Linkage
				xd.LoadXml(bc.LinkageList.ToXml());
				xx2.AppendChild(xd.DocumentElement);
				//AnalyseFilter
				if (bc.AnalyseFilter != null)
				{
					// AnalyseFilter and Table are optional; when null their element is simply
					// absent, giving the child order jumps, linkages, [filter], drills, fields,
					// [table].
					xd.LoadXml(bc.AnalyseFilter.ToXml());
					xx2.AppendChild(xd.DocumentElement);
				}
				//AnalyseDrillList
				xd.LoadXml(bc.AnalyseDrillList.ToXml());
				xx2.AppendChild(xd.DocumentElement);
				//AnalyseFldList
				xd.LoadXml(bc.AnalyseFldList.ToXml());
				xx2.AppendChild(xd.DocumentElement);
				//Table
				if (bc.Table != null)
				{
					xd.LoadXml(bc.Table.ToXml());
					xx2.AppendChild(xd.DocumentElement);
				}

				// Drops one trailing directory separator so that appending a relative path that
				// begins with a separator does not double it, e.g. "D:\out\" becomes "D:\out";
				// this runs on every iteration but only changes savePath again if it ended with
				// several separators.
				if (savePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					savePath = savePath.Substring(0, savePath.Length - 1);
				}
				//附件复制
				if (!string.IsNullOrEmpty(bc.StaticButtonPic) && StaysUnderBase(bc.StaticButtonPic))
				{
					// '/' in the stored path becomes the platform separator before being appended
					// to the ESBI root; a source file that does not exist is skipped without
					// error.
					pathOri = spath + bc.StaticButtonPic.Replace('/', Path.DirectorySeparatorChar);
					if (File.Exists(pathOri))
					{
						pathTo = savePath + bc.StaticButtonPic.Replace('/', Path.DirectorySeparatorChar);
						// spurepath, filled by GetPureFileName from pathTo, is created as a
						// directory when no file of that name exists; CreateDirectory also creates
						// missing parents and does nothing if the directory is already there.
						Pubfunc.GetPureFileName(pathTo, ref spurepath);
						if (!File.Exists(spurepath))
						{
							Directory.CreateDirectory(spurepath);
						}
						// Overwrites any file already at the target.
						File.Copy(pathOri, pathTo, true);
					}
				}

				// StaticPic follows the same rules as StaticButtonPic: it is skipped when null,
				// empty, containing a ".." segment or missing at the source.
				if (!string.IsNullOrEmpty(bc.StaticPic) && StaysUnderBase(bc.StaticPic))
				{
					pathOri = spath + bc.StaticPic.Replace('/', Path.DirectorySeparatorChar);
					if (File.Exists(pathOri))
					{
						pathTo = savePath + bc.StaticPic.Replace('/', Path.DirectorySeparatorChar);
						Pubfunc.GetPureFileName(pathTo, ref spurepath);
						if (!File.Exists(spurepath))
						{
							Directory.CreateDirectory(spurepath);
						}
						File.Copy(pathOri, pathTo, true);
					}
				}

				// The component element is appended only after its attachments are copied, so
				// children keep list order.
				xx.AppendChild(xx2);
			}

			// An empty list gives an empty Components element and copies nothing.
			return xx.OuterXml;
		}
	}

	//看板组件
	/// <summary>
	/// 0.对象名称：ESBIComponent<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIComponent
	{
		/// <summary>
		/// 分析维度对象
		/// </summary>
		public ESBIAnalyseFlds AnalyseFldList
		{
			// Must be non-null when ESBIComponents.ToXml runs.
			get;
			set;
		}
		/// <summary>
		/// 分析下钻列表
		/// </summary>
		public ESBIAnalyseDrills AnalyseDrillList
		{
			get;
			set;
		}
		/// <summary>
		/// 分析Filter类
		/// </summary>
		public ESBIAnalyseFilter AnalyseFilter
		{
			// May be null; ToXml then writes no filter element.
			get;
			set;
		}
		/// <summary>
		/// 背景色
		/// </summary>
		public string BGColor
		{
			get;
			set;
		}
		/// <summary>
		/// 图表颜色
		/// </summary>
		public string ChartColor
		{
			get;
			set;
		}
		public string ChartFontColor
		{
			get;
			set;
		}
		/// <summary>
		/// 图表大小
		/// </summary>
		public string ChartSize
		{
			get;
			set;
		}
		/// <summary>
		/// 图表风格
		/// </summary>
		public int ChartStyle
		{
			get;
			set;
		}
		/// <summary>
		/// 图表类型
		/// </summary>
		public int ChartType
		{
			get;
			set;
		}
		/// <summary>
		/// 组件ID
		/// </summary>
		public int CId
		{
			get;
			set;
		}
		/// <summary>
		/// 组件ID
		/// </summary>
		public int CId_0
		{
			get;
			set;
		}
		/// <summary>
		/// DataTable全字段数据
		/// </summary>
		public bool DTFullData
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选器是否多选
		/// </summary>
		public bool FillterMultiSelect
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选器条件
		/// </summary>
		public string FilterCond
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选器第一个字段,后面追加逗号分查的其他字段
		/// </summary>
		public string FilterTableFldIds
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选器第一个字段,后面追加逗号分查的其他字段. 主要用于与FormDef组件交互.
		/// </summary>
		public string FilterTableFldIds_0
		{
			get;
			set;
		}
		/// <summary>
		/// 排序字段
		/// </summary>
		public string FilterOrderByFlds
		{
			get;
			set;
		}
		/// <summary>
		/// 排序字段. 主要用于与FormDef组件交互.
		/// </summary>
		public string FilterOrderByFlds_0
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选的数据来源表
		/// </summary>
		public int FilterTableId
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选的数据来源表. 主要用于与FormDef组件交互.
		/// </summary>
		public int FilterTableId_0
		{
			get;
			set;
		}
		/// <summary>
		/// 筛选器样式
		/// </summary>
		public int FilterType
		{
			get;
			set;
		}
		public string HintStyle
		{
			get;
			set;
		}
		/// <summary>
		/// 数据刷新间隔
		/// </summary>
		public int Interval
		{
			get;
			set;
		}
		/// <summary>
		/// 组件跳转列表
		/// </summary>
		public ESBIComponentJumps JumpList
		{
			// Must be non-null for ToXml; an empty list still writes an empty ComponentJumps
			// element.
			get;
			set;
		}
		public string Margin
		{
			get;
			set;
		}
		/// <summary>
		/// Object ID 不存储数据库
		/// </summary>
		public int ObjId
		{
			get;
			set;
		}


		/// <summary>
		/// 上级组件id
		/// </summary>
		public int ParentCId
		{
			get;
			set;
		}
		/// <summary>
		/// 上级组件id_0
		/// </summary>
		public int ParentCId_0
		{
			get;
			set;
		}
		/// <summary>
		/// 显示图表标题
		/// </summary>
		public bool ShowTitle
		{
			get;
			set;
		}
		/// <summary>
		/// 数据SQL语句
		/// </summary>
		public string SQLTxt
		{
			get;
			set;
		}
		/// <summary>
		/// 静态按钮点击事件
		/// 0跳转，1：表格下载，2：图表PNG图片下载，3：图表PDF下载
		/// </summary>
		public int StaticButtonClick
		{
			get;
			set;
		}
		/// <summary>
		/// 静态按钮是否传参
		/// </summary>
		public bool StaticButtonJumpParam
		{
			get;
			set;
		}
		/// <summary>
		/// 静态按钮跳转Url
		/// </summary>
		public string StaticButtonJumpUrl
		{
			get;
			set;
		}
		/// <summary>
		/// 静态按钮是否新开窗口
		/// </summary>
		public bool StaticButtonJumpWin
		{
			get;
			set;
		}
		/// <summary>
		/// Relative path of the button image under the ESBI folder; ToXml copies that file into the
		/// export folder.
		/// </summary>
		public string StaticButtonPic
		{
			get;
			set;
		}
		public int StaticButtonTheme
		{
			get;
			set;
		}
		/// <summary>
		/// 静态按钮样式
		/// </summary>
		public int StaticButtonType
		{
			get;
			set;
		}
		/// <summary>
		/// 静态页面URL
		/// </summary>
		public string StaticPageURL
		{
			get;
			set;
		}
		/// <summary>
		/// 静态图片Url
		/// </summary>
		public string StaticPic
		{
			get;
			set;
		}
		/// <summary>
		/// 静态图片跳转Url
		/// </summary>
		public string StaticPicJump
		{
			get;
			set;
		}
		public string StaticTxt
		{
			get;
			set;
		}
		/// <summary>
		/// 静态类型
		/// </summary>
		public int StaticType
		{
			get;
			set;
		}
		public string Styles
		{
			get;
			set;
		}
		/// <summary>
		/// 主表对象
		/// </summary>
		public ESBITable Table
		{
			// May be null; ToXml then omits the table element.
			get;
			set;
		}
		public int TableId
		{
			get;
			set;
		}
		/// <summary>
		/// ToXml writes the TableId_0 attribute from TableId, not from this property.
		/// </summary>
		public int TableId_0
		{
			get;
			set;
		}
		public string Title
		{
			get;
			set;
		}
		public string TitleHtml
		{
			get;
			set;
		}
		public int Type
		{
			get;
			set;
		}
		public string DefaultVal
		{
			get;
			set;
		}
		/// <summary>
		/// 组件间关联列表
		/// </summary>
		public ESBILinkages LinkageList
		{
			// Must be non-null for ToXml.
			get;
			set;
		}
	}
}
