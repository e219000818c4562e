/// <summary>
/// Plain data holder with two string keys and an integer Prompt.
/// </summary>
public class _BORela
{
    public string Pk;
    public string Fk;
    public int Prompt;
}
