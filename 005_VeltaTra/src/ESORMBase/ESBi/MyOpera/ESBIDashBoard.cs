using System;
using System.Xml;
using ESBase;

namespace ESORMBase.ESBi.MyOpera
{
	/*看板*/
	/// <summary>
	/// 0.对象名称：ESBIDashBoards<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIDashBoards : BOList<ESBIDashBoard>
	{

	}

	/// <summary>
	/// 0.对象名称：ESBIDashBoard<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBIDashBoard : cBO
	{
		/// <summary>
		// 看板名称
		/// </summary>
		public string BoardName {get; set;}
		
		/// <summary>
		/// 创建时间
		/// </summary>
		public DateTime CreateTime {get; set;}

		/// <summary>
		/// 创建人
		/// </summary>
		public string CreateUser {get; set;}

		/// <summary>
		/// 创建人ID
		/// </summary>
		public int CreateUserId {get; set;}


		/// <summary>
		// 支持在线发布
		/// </summary>
		public bool OnlinePublish {get; set;}
		/// <summary>
		// 支持在线发布实时数据时间间隔
		/// </summary>
		public int OnlineRefreshSpan {get; set;}
		/// <summary>
		// 支持报表本开
		/// </summary>
		public bool ReportPublish {get; set;}
		/// <summary>
		// 支持在线分享发布
		/// </summary>
		public bool SharePublish {get; set;}
		/// <summary>
		// 分享发布URL
		/// </summary>
		public string SharePublishUrl {get; set;}
		/// <summary>
		// 发布状态
		/// </summary>
		public bool Status {get; set;}

		/// <summary>
		/// 风格ID
		/// </summary>
		public int ThemeId {get; set;}


		/// <summary>
		/// 风格主题类
		/// </summary>
		public ESBITheme BITheme
		{
			get;
			set;
		}
		/// <summary>
		/// 组件列表
		/// </summary>
		public ESBIComponents ComponentList
		{
			get;
			set;
		}
		/// <summary>
		/// 相关数据对象类
		/// </summary>
		public ESBITables DependTables
		{
			get;
			set;
		}

		/// <summary>
		/// Builds the dashboard export with a TmpProp root element. The savePath argument is passed
		/// down so the theme and the components can copy their images into the export folder as a
		/// side effect. BITheme, ComponentList and DependTables must all be non-null.
		/// </summary>
		public string ToXml(string savePath)
		{
			XmlDocument xd = new XmlDocument();
			XmlElement xx, xe;
			xx = xd.CreateElement("TmpProp");
			// SetAttribute does the XML escaping, so free text such as BoardName or
			// SharePublishUrl needs no encoding here.
			xx.SetAttribute("BoardName", this.BoardName);
			xx.SetAttribute("ClassFullName", this.ClassFullName);
			// Booleans are written as "1" or "0" rather than "True" or "False". The reader of this
			// XML depends on that form.
			xx.SetAttribute("OnlinePublish", this.OnlinePublish ? "1" : "0");
			xx.SetAttribute("OnlineRefreshSpan", this.OnlineRefreshSpan.ToString());
			xx.SetAttribute("ReportPublish", this.ReportPublish ? "1" : "0");
			xx.SetAttribute("SharePublish", this.SharePublish ? "1" : "0");
			xx.SetAttribute("SharePublishUrl", this.SharePublishUrl);
			xx.SetAttribute("Status", this.Status ? "1" : "0");
			xx.SetAttribute("ObjId", this.ObjId.ToString());
			// ObjId_0 always repeats ObjId. It does not read a separate property.
			xx.SetAttribute("ObjId_0", this.ObjId.ToString());

			//BITheme
			xd.LoadXml(this.BITheme.ToXml(savePath));
			xe = xd.DocumentElement;
			xx.AppendChild(xe);
			//components
			xd.LoadXml(ComponentList.ToXml(savePath));
			xe = xd.DocumentElement;
			xx.AppendChild(xe);
			//tables
			xd.LoadXml(DependTables.ToXml());
			// The tables element goes under xe, which at this point is the Components element, not
			// the TmpProp root.
			xe.AppendChild(xd.DocumentElement);
			return xx.OuterXml;
		}
	}
}
