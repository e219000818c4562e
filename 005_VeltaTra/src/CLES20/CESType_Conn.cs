namespace CLDBCommon {
  /// <summary>Values of CESTypeConnState.assigned (0: not initialised), written from its caller.</summary>
  public static class CESTypeAssigned {
    public const short enNo = 0;
  }
}
