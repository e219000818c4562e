namespace RenteRel
{
    /// <summary>
    /// The unit of RenteRel.MessageTimeOut, the validity period of a sent message: minutes count
    /// up to 24 hours (five-minute then half-hour steps), days from 2 to 30.
    /// </summary>
    public enum TimeOutUnit
    {
        minutes = 0,
        days = 1
    }
}
