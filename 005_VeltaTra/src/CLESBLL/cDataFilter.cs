using CLDBCommon;


namespace CLESBLL
{
	public class CESType_DataFilter
	{
        /// <summary>DataType of a filter saved as one of the user's own filters (the web's "recent" flag, isRenct); TaskFilter
        /// is one listed under its template. TvType of a filter on a query (the web saves isQry ? 3 : 0).</summary>
        public const int DataType_TaskFilter = 0;
        public const int DataType_FilterObj = 1;
        public const int TV_FilterObj_Query = 3;

        /// <summary>
        /// Keeps the saved copies of the key and the name in step with the current values;
        /// SetDataFilter calls this only when the save succeeded.
        /// </summary>
        internal void AfterSave_()
        {
            this.DfId_ = this.DfId;
            this.FilterName_ = this.FilterName;
        }
		#region system
              /// <summary>
              /// DfId 0 means not yet stored; SetDataFilter then draws a new id from the system id
              /// sequence.
              /// </summary>
              public int DfId = 0;
              internal int DfId_ = 0;

        /// <summary>
        /// Trr,Banner,SubSys,Cluster
        /// </summary>
              public string RtId = "";
              public int UserId = 0;
              public int TvType =0;
              public string DataFilter = "";

              public string FilterName = "";
              internal string FilterName_ = "";


              public string FilterDesc = "";
              public int DataType = 0;
              public int TId = 0;
              public string ItmType = "";
		#endregion  member
	}

    public class ESDataFilters : BOList<CESType_DataFilter> 
    {

        /// <summary>
        /// Keyed by FilterName, the table's alternate key, so each name should occur once per list.
        /// </summary>
        public void Add(CESType_DataFilter item)
        {
            this.Add(item.FilterName, item, 0);
        }



    }



}
