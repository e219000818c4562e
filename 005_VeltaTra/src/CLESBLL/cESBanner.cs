using CLDBCommon;

namespace CLESBLL
{
	/// <summary>
	/// ESBanner:Banner实体类
	/// </summary>
	public class cESBannerItem : BOItem
	{
        /// <summary>
        /// Nothing to write back here; the owning cESBanner sets BannerId on each item after its
        /// own save.
        /// </summary>
        internal override void AfterSave_()
        {

        }


		#region system

              internal int No = 0;
              internal int No_0 = 0;
                     
              public string ObjName = "";
              public int ObjId = 0;
                     
              /// <summary>
              /// BannerId_0 is kept alongside BannerId and both are set together by the owning
              /// banner after it is saved.
              /// </summary>
              internal int BannerId = 0;
              internal int BannerId_0 = 0;
                     
              public string ClassName = "";
              public string ClassFullName = "";
              public int ClassId = 0;        
                     
              public bool IsStart = false;

              public int FilterFldId = 0;
              public string FilterFldName = "";
		#endregion  member
	}
    public class cESBannerItems : BOList<cESBannerItem>
    {
         
    }
}
