/// <summary>
/// A plain result holder whose IsSuccess is true only when Kind is Success. It starts as Unknown,
/// with empty texts, no flags set and FailedObjectCount at -1.
/// </summary>
public sealed class DmCheckResult
{
    public DmResultKind Kind { get; set; } = DmResultKind.Unknown;

    public string Message { get; set; } = string.Empty;

    public int FailedObjectCount { get; set; } = -1;

    public bool HasSuccessBanner { get; set; }

    public bool HasWarningBanner { get; set; }

    public bool HasNoWarningPhrase { get; set; }

    public string MatchedText { get; set; } = string.Empty;

    public bool IsSuccess => Kind == DmResultKind.Success;
}
