
namespace ZENMEFEN.ESCore
{
    /// <summary>
    /// 自动任务类
    /// </summary>
    /// <remarks></remarks>
    public class ESAutoTasks: BOList<ESAutoTask>
    { 
    }
}
