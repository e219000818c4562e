namespace CLDBCommon;

/// <summary>
/// Starts at 1; 0 is not a valid data type.
/// </summary>
public enum ESDataTypes {
  esTypeString = 1,
  esTypeInt,
  esTypeDecimal,
  esTypeDate,
  esTypeBlob
}
