/*
 * Plain internal data holder with no methods; every field is set directly by callers, and only
 * stdName (empty) and baseType (string) start with non-default values.
 */
using CLDBCommon;
namespace VeltaTra
{
    internal class CESType_FldInitOnNewCase
    {
        internal int rttId;
        internal int rtfId;
        internal CESEnum_StdType stdType;
        internal string stdName = "";
        internal CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeString;
        internal int builtInId;
        internal int stdValRefresh;
        internal int headMark;
        internal int style;
        internal int l;
        internal int d;
    }
}
