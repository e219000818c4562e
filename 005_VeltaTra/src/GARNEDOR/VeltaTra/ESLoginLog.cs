using System;

// One row of ES_LoginLog and the filter of its pages.
namespace GARNEDOR.VeltaTra {
  /// <summary> 登陆日志 </summary>
  public class ESLoginLog {
    public string LogId = "";
    public int UserId;
    public string UserLogin = "";
    public string Computer = "";
    public string Ip = "";
    public CESEnum_LoginType LoginType;
    public int State;
    public string ErrMsg = "";
  }

  /// <summary> 登陆日志过滤条件 </summary>
  public class CESType_FilterLoginLog {
    public DateTime startDate = new DateTime(1900, 1, 1);
    public DateTime endDate = new DateTime(1900, 1, 1);
    public string userIds = "";
    public string deptIds = "";
    public string likeStr = "";
  }
}
