// The permit a user takes
// before working on a template's cases and gives back afterwards. Its code is not in the sources
// (only these obfuscated entry names are); like the native licence library it stands beside, this
// stand-in grants nothing: qa_rdc hands out no permit and qa_mktp accepts none.

/// <summary>
/// 表单使用许可
/// </summary>
public static class modFile
{
    /// <summary>Takes a permit for rtId; 0 when none is granted.</summary>
    public static int qa_rdc(ref CESTypeConnState st, string db, string rtId, int userId)
    {
        return 0;
    }

    /// <summary>Whether permit id is valid.</summary>
    public static bool qa_mktp(string db, int id)
    {
        return false;
    }

    /// <summary>Gives permit id back.</summary>
    public static void qa_tamp(ref CESTypeConnState st, string db, int id, string rcId, string rtId)
    {
    }
}
