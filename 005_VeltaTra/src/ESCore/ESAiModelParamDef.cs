using ESBasic;

using CLDBCommon;
namespace ESCore
{
    //定义一个BO类，一般会放到NameSpace中，这里为了方便，直接放在这里。

    /// <summary>
    /// ESAiModelParam的数据对象
    /// </summary>
    public class ESAiModelParam : BOItem
    {
        #region 属性定义

		/// <summary>
		/// The id as it is now; _id below holds the id as it was loaded.
		/// </summary>
		public	string id	 {get;set;}		// ID
		internal string _id	 {get;set;}		// ID
		public	string builtin_id	 {get;set;}		// 内置ID
		public	string name	 {get;set;}		// 模型名称
		public	string model_name	 {get;set;}		// 模型ModelName
		public	string base_url	 {get;set;}		// Base Url
		public	string api_key	 {get;set;}		// API Key
		public	string api_id	 {get;set;}		// API主键
		public	bool is_default {get;set;}  // 是否默认

		#endregion

        public ESAiModelParam()
        {
        }
        
        #region 重载定义

        internal override void AfterSave_()
        {
            
        }

        #endregion


    }

    /// <summary>
    /// ESAiModelParams 的摘要说明
    /// </summary>
    public partial class ESAiModelParams : BOList<ESAiModelParam>
    {
        public ESAiModelParams()
        {
        }
    }
}
