using System;

namespace CLDBCommon {
  // CESTypeConnApplyInfo, CESTypeConnRet and CESTypeSessionInfo are in CESType_Models.cs.

  /// <summary>Values of CESTypeConnState.assigned (0: not initialised).</summary>
  public static class CESTypeAssigned {
    public const short enNo = 0;
  }
}
