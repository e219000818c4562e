/*
 * A plain data shape for one web-API request log row, with the same columns that
 * ESWebApiRequestLogRepo declares and inserts.
 */
using CLDBCommon;
using SpireHelper;

namespace VeltaTra;


public class ESWebApiRequestLog
{
    public string Hint { get; set; }
    public int ErrCode { get; set; }
    public string ErrMsg { get; set; }
    public string ActionName { get; set; }
    public DateTime RequestTime { get; set; }
    public string AppKey { get; set; }
    public string FromIp { get; set; }
}
