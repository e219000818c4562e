/// <summary>
/// Plain data holder pairing a string PiId with integer UserId and PId values.
/// </summary>
public class WfSelfAclUser
{
    public string PiId { get; set; }
    public int UserId { get; set; }
    public int PId { get; set; }
}
