using ZENMEFEN.Domino;
using ZENMEFEN.GeneralClass;
using ZENMEFEN.DBImp;
using ZENMEFEN.BpmDB;
using ZENMEFEN.Data;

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
