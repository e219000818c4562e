/*
 * Web-facing models: a field post type that adds an integer Id to ESRtField, a link model that
 * converts itself into ESRtFldLink, and a template-properties model that adds five boolean
 * switches to cTmpProp.
 */
using EsWeb.Utility;
using ESBasic;
using ESBasic.Loggers;

namespace EsWeb.Models
{
    #region PostESRtField 用于 add/Mod ESRtField

    /// <summary>
    /// 用于 add/Mod ESRtField
    /// </summary>
    public class PostESRtField:ESRtField
    {

        /// <summary>
        /// Carried next to the inherited ESRtField members; the class adds nothing else.
        /// </summary>
        public int Id;

    }

    #endregion

    #region LinkItemModel

    public class LinkItemModel
    {
        public string LinkRtId { get; set; }
        public string LinkRtName { get; set; }
        public string LinkToUrl { get; set; }
        public string LinkToUrlDesc { get; set; }
        public string LinkPara { get; set; }

        public CESEnum_linkOpenType LinkEditMode { get; set; }

        public bool LinkIgnoreFill { get; set; }

        public bool CheckAuth { get; set; }
        public string OpCond { get; set; }
        public bool CloseOriCase { get; set; }
        public bool SaveOriCase { get; set; }

        /// <summary>
        /// Builds a new ESRtFldLink by copying all eleven properties one to one; nothing is
        /// validated or defaulted, so null strings pass through as null.
        /// </summary>
        public ESRtFldLink ToESRtFldLink()
        {
            return new ESRtFldLink
            {
                LinkRtId = this.LinkRtId,
                LinkRtName = this.LinkRtName,
                LinkToUrl = this.LinkToUrl,
                LinkToUrlDesc = this.LinkToUrlDesc,
                LinkPara = this.LinkPara,
                LinkEditMode = this.LinkEditMode,
                LinkIgnoreFill = this.LinkIgnoreFill,
                CheckAuth = this.CheckAuth,
                OpCond = this.OpCond,
                CloseOriCase = this.CloseOriCase,
                SaveOriCase = this.SaveOriCase                 
            };
        }
    }

    #endregion

    #region TmpPropModel: cTmpProp
    /// <summary>
    /// Adds five boolean flags on top of cTmpProp; no logic here ties them to the inherited
    /// members.
    /// </summary>
    public class TmpPropModel:cTmpProp
    {
        public bool WebFillableEnable { get; set; }
        public bool CanDownloadEnable { get; set; }
        public bool WebFormCenterEnable { get; set; }
        public bool MbEnableChecked { get; set; }
        public bool MbEnable { get; set; }
    }
    #endregion
}
