/*
 * A keyed list of ESWebApiSetting items that adds nothing to the BOList base.
 */
using CLDBCommon;
using SpireHelper;

namespace VeltaTra;

public class ESWebApiSettings: BOList<ESWebApiSetting>
{
}
