/*
 * Looks up localized strings in the "ESCal3.res" resources of this assembly through one shared
 * ResourceManager, and substitutes a default text when the name is empty or no text is found.
 */
using System.Globalization;
using System.Resources;
using Microsoft.VisualBasic.CompilerServices;

namespace ESCal3;

public class ResourceExternal
{
    internal enum CESEnum_ResImage
    {
        CHECKEDLOCK,
        UNCHECKEDLOCK
    }

    private static ResourceManager m_oRm = new ResourceManager(typeof(ResourceExternal).Namespace + ".res",
        typeof(ResourceExternal).Assembly);
    
    internal static string LoadResString(string name)
    {
        string result = LoadResString(name, "");
        return result;
    }
    
    internal static string LoadResString(string name, string defaultText)
    {
        string result;
        if (Operators.CompareString(name, "", false) == 0)
        {
            result = defaultText;
        }
        else
        {
            result = m_oRm.GetString(name, CultureInfo.CurrentCulture);
            // GetString gives null for a missing key, and the Visual Basic string comparison
            // treats null as empty, so missing and empty entries both fall back to defaultText.
            if (Operators.CompareString(result, "", false) == 0)
            {
                result = defaultText;
            }
        }

        return result;
    }
    
    internal static string LoadResString(int id, string defaultText = "")
    {
        // Numeric ids become keys prefixed with R, so id 12 looks up "R12".
        return LoadResString("R" + Conversions.ToString(id), defaultText);
    }
}
