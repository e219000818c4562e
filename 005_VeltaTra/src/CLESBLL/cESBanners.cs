/*
 * Defines a banner and its list. A banner holds display settings, a base object whose ObjId
 * becomes the banner's id, and its own list of banner items. After a save, AfterSave_ copies that
 * ObjId into the banner's ids and into every item, so items added to the banner later can find it.
 */
using CLDBCommon;

namespace CLESBLL
{
    /// <summary>
    /// ESBanner:Banner实体类
    /// </summary>
    public class cESBanner : BOItem
    {
        #region system
        
        public cBO BaseObj = new cBO();

        public bool BuiltIn = false;

        public int MapId = 0;
        public int BuiltInId = 0;
        public string BannerName = "";
        public string BannerNo = "";

        public int BannerId = 0;
        /// <summary>
        /// BannerId_0 stays 0 until AfterSave_ sets it equal to BannerId.
        /// </summary>
        public int BannerId_0 = 0;

        public int OrdNo = 0;

        public cESBannerItems Items = new cESBannerItems();

        public CESEnum_StartType StartPoint = CESEnum_StartType.stToMap;
        #endregion


        #region ftree model

        /// <summary>
        /// True-左侧树区显示树;false-不显示
        /// </summary>
        public bool ShowLeftTree = false;
        public bool AutoExpand = false;
        /// <summary>
        /// 隐藏文件夹
        /// </summary>
        public bool HideFolder = false;
        #endregion

        #region dynamic model
        public bool IsDynamic = false;
        public int StdId = 0;
        public CESEnum_DynamicLayout Layout = CESEnum_DynamicLayout.TableFldAsLabel;
        #endregion

        /// <summary>
        /// Order matters: BannerId is taken from BaseObj first, and only then copied to BannerId_0
        /// and to every item.
        /// </summary>
        internal override void AfterSave_()
        {
            this.BannerId = this.BaseObj.ObjId;
            this.BannerId_0 = this.BannerId;

            //将BaseObj.ObjId 回写到每个cESBannerItem的BannerId，不然，在一个banner内继续又添加新的banner item时，会找不到BannerId.
            foreach ( cESBannerItem item in this.Items )
            {
                // Example: after a save with BaseObj.ObjId 42, each item gets BannerId 42 and
                // BannerId_0 42.
                item.BannerId = this.BannerId;
                item.BannerId_0 = this.BannerId;
            }
        }

    }
    public class cESBanners : BOList<cESBanner>
    {
         
    }
}
