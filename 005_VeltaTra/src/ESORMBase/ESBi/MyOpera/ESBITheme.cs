/*
 * Holds the colours, styles and image paths of a dashboard theme and exports them. ToXml writes
 * every field except ThemeId_0 as an attribute of a Theme element that is never added to the
 * document. It then copies the three image files the theme names (BGPic, ComponentBGPic,
 * PreviewPic) from the application's ESBI folder to the same relative path under the export
 * folder. The copy applies the same checks as ESBIComponents.ToXml.
 */
using System;
using System.IO;
using System.Xml;
using ESBase;

namespace ESORMBase.ESBi.MyOpera
{
	/// <summary>
	/// 0.对象名称：ESBITheme<br></br>
	/// 1.功能说明：BIDataProvider<br></br>
	/// </summary>
	public class ESBITheme
	{
		/// <summary>
		// 背景图片
		/// </summary>
		public string BGPic
		{
			get;
			set;
		}
		/// <summary>
		//是否内置
		/// </summary>
		public bool BuiltIn
		{
			get;
			set;
		}
		/// <summary>
		// 组件背景
		/// </summary>
		public string ComponentBGPic
		{
			get;
			set;
		}
		/// <summary>
		// 组件样式
		/// </summary>
		public string ComponentContentStyle
		{
			get;
			set;
		}
		/// <summary>
		// 组件标题样式
		/// </summary>
		public string ComponentTitleStyle
		{
			get;
			set;
		}
		/// <summary>
		// 是否默认
		/// </summary>
		public int IsDefault
		{
			get;
			set;
		}
		/// <summary>
		// 左侧导航样式
		/// </summary>
		public string LeftNavStyle
		{
			get;
			set;
		}
		/// <summary>
		// 面板样式
		/// </summary>
		public string PanelStyle
		{
			get;
			set;
		}
		/// <summary>
		// 预览图
		/// </summary>
		public string PreviewPic
		{
			get;
			set;
		}
		/// <summary>
		// 内置样式
		/// </summary>
		public string Styles
		{
			get;
			set;
		}
		public int ThemeId
		{
			get;
			set;
		}
		/// <summary>
		/// Not written by ToXml, which emits only ThemeId.
		/// </summary>
		public int ThemeId_0
		{
			get;
			set;
		}
		/// <summary>
		// 风格名称
		/// </summary>
		public string ThemeName
		{
			get;
			set;
		}
		/// <summary>
		// 上部样式
		/// </summary>
		public string TopStyle
		{
			get;
			set;
		}
		/// <summary>
		// 工作区样式
		/// </summary>
		public string WorkZoneStyle
		{
			get;
			set;
		}

        /// <summary>
        /// True unless some '/'- or '\'-separated segment trims to ".."; "bg/ ../x.png" is rejected
        /// and "bg/x.png" passes, and paths that fail are not copied.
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
        /// Returns the Theme element's XML and copies images as a side effect; the attributes are
        /// set first, but an exception from a copy propagates before any XML is returned.
        /// </summary>
        public string ToXml(string savePath)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement xx;
            xx = xd.CreateElement("Theme");
            xx.SetAttribute("BGPic", this.BGPic);
            // BuiltIn is written as "1" or "0", while IsDefault is an int and is written as its
            // number.
            xx.SetAttribute("BuiltIn", this.BuiltIn ? "1" : "0");
            xx.SetAttribute("ComponentBGPic", this.ComponentBGPic);
            xx.SetAttribute("ComponentContentStyle", this.ComponentContentStyle);
            xx.SetAttribute("ComponentTitleStyle", this.ComponentTitleStyle);
            xx.SetAttribute("IsDefault", this.IsDefault.ToString());
            xx.SetAttribute("LeftNavStyle", this.LeftNavStyle);
            xx.SetAttribute("PanelStyle", this.PanelStyle);
            xx.SetAttribute("PreviewPic", this.PreviewPic);
            xx.SetAttribute("Styles", this.Styles);
            xx.SetAttribute("ThemeId", this.ThemeId.ToString());
            xx.SetAttribute("ThemeName", this.ThemeName);
            xx.SetAttribute("TopStyle", this.TopStyle);
            xx.SetAttribute("WorkZoneStyle", this.WorkZoneStyle);

            // Removes one trailing separator so that a relative path starting with a separator
            // joins without doubling it.
            if (savePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                savePath = savePath.Substring(0, savePath.Length - 1);
            }

            string spath = Pubfunc.FileSpec(Pubfunc.GetESAppPath(), "ESBI");
            string pathOri, pathTo;
            string spurepath = "";
            // Each image is copied only when its path is non-empty, has no ".." segment and exists
            // under the ESBI root; otherwise it is skipped silently.
            if (!string.IsNullOrEmpty(this.BGPic) && StaysUnderBase(this.BGPic))
            {
                pathOri = spath + this.BGPic.Replace('/', Path.DirectorySeparatorChar);
                if (File.Exists(pathOri))
                {
                    pathTo = savePath + this.BGPic.Replace('/', Path.DirectorySeparatorChar);
                    // spurepath, filled by GetPureFileName from the target path, is created as a
                    // directory before copying if no file has that name.
                    Pubfunc.GetPureFileName(pathTo, ref spurepath);
                    if (!File.Exists(spurepath))
                    {
                        Directory.CreateDirectory(spurepath);
                    }
                    // Overwrites an existing target file.
                    File.Copy(pathOri, pathTo, true);
                }
            }
            if (!string.IsNullOrEmpty(this.ComponentBGPic) && StaysUnderBase(this.ComponentBGPic))
            {
                pathOri = spath + this.ComponentBGPic.Replace('/', Path.DirectorySeparatorChar);
                if (File.Exists(pathOri))
                {
                    pathTo = savePath + this.ComponentBGPic.Replace('/', Path.DirectorySeparatorChar);
                    Pubfunc.GetPureFileName(pathTo, ref spurepath);
                    if (!File.Exists(spurepath))
                    {
                        Directory.CreateDirectory(spurepath);
                    }
                    File.Copy(pathOri, pathTo, true);
                }
            }
            // PreviewPic goes through the same steps; spurepath is shared by the three copies and
            // refilled each time.
            if (!string.IsNullOrEmpty(this.PreviewPic) && StaysUnderBase(this.PreviewPic))
            {
                pathOri = spath + this.PreviewPic.Replace('/', Path.DirectorySeparatorChar);
                if (File.Exists(pathOri))
                {
                    pathTo = savePath + this.PreviewPic.Replace('/', Path.DirectorySeparatorChar);
                    Pubfunc.GetPureFileName(pathTo, ref spurepath);
                    if (!File.Exists(spurepath))
                    {
                        Directory.CreateDirectory(spurepath);
                    }
                    File.Copy(pathOri, pathTo, true);
                }
            }

            // The returned attributes are the same whether or not any image was copied.
            return xx.OuterXml;
        }
    }
}
