/// <summary>Writes one document-management log entry for the session's user (ESDmLogRepo.SaveNewLog).</summary>
public static class DmLogHelper
{
    public static bool SaveNewLog(CESTypeConnState st, string funcName, string desc, int objectId, CESENUM_DMLOG_OBJTYPE objectType,
        CESENUM_DMLOG_OPTYPE opType, string opSpec, int repositoryId, string pathId = "", string content = "", int docRevision = 0)
    {
        ESDmLogRepo repo = new ESDmLogRepo(st);
        return repo.SaveNewLog(funcName, desc, objectId, objectType, opType, opSpec, repositoryId, pathId, content, docRevision);
    }
}

/// <summary>The resource ids of the repository texts that ResourceExternal.LoadResString reads.</summary>
public static class StringId
{
    public const string R1044 = "R1044", R1045 = "R1045", R1046 = "R1046", R1047 = "R1047", R1048 = "R1048", R1049 = "R1049",
        R1050 = "R1050", R1051 = "R1051", R1060 = "R1060", R1061 = "R1061", R1062 = "R1062", R1069 = "R1069", R1070 = "R1070";
}
