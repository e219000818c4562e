// Written from its caller (ESAutoTaskRepo): names of this library's resource strings. The texts
// come from the resource table; a missing one shows ResourceExternal's fallback.
public static class ESResName
{
    public static string AppSync => ResourceExternal.LoadResString("AppSync");
}
