/// <summary>
/// A BOList of FW items that adds no members of its own.
/// </summary>
public class FWs : BOList<FW>
{

}
