
/*
 * Exposes NewCase20, which checks the header credentials, switches WsCore to db, and forwards
 * rtName, file and type to WsCore.NewCase. An invalid header yields the WsCore config-error string
 * instead.
 */
namespace EsWeb.WebService
{
    public class DataUpload26 : IDataUpload26
    {
        /// <summary>
        /// 通过调用该方法新建档案
        /// </summary>
        /// <param name="db">数据库唯一标识</param>
        /// <param name="rtName">档案类名称</param>
        /// <param name="file">文件</param>
        /// <param name="type">excel类型</param>
        /// <returns></returns>
        public string NewCase20(string db, string rtName, string file, ExcelType type)
        {
            if (!this.header.IsValid())
            {
                return m_oWsCore.MakeConfigErrStr();
            }

            m_oWsCore.InitConn(db);
            return m_oWsCore.NewCase(rtName, file, type);
        }

        /// <summary>
        /// Public here, unlike in the query service; ServiceOperationTuner finds it by name either
        /// way.
        /// </summary>
        public header header = new header();
        private WsCore m_oWsCore = new WsCore();
    }
}
