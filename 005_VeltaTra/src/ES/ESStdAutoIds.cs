
namespace ES
{
	/// <summary>
	/// 标识编码规则集合管理 因数据较少，所以不做IDs的了
	/// </summary>
	public class ESStdAutoIds : BOList<ESStdAutoId>
	{
		/// <summary>
		/// 
		/// </summary>
		public ESStdAutoIds() { }

	}
}
