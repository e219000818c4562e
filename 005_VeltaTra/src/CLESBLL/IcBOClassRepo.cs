// The interfaces a class
// repository offers. Nothing calls a member through them, so they name none.
namespace CLESBLL
{
    /// <summary>
    /// 分类对象的数据仓库
    /// </summary>
    public interface IcBOClassRepo { }

    /// <summary>
    /// 带错误信息的对象
    /// </summary>
    public interface IErrInfo { }
}
