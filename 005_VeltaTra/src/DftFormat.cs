using System;
using System.Globalization;

/// <summary>
/// The one number and date format that stored texts are written and read in, whatever the machine's
/// culture (session texts, graphic XML, JSON dates).
/// </summary>
public class DftFormat : IFormatProvider
{
    public static readonly CultureInfo DftCulture = CultureInfo.InvariantCulture;

    public object GetFormat(Type formatType)
    {
        return DftCulture.GetFormat(formatType);
    }
}
