/*
 * Carries two web-API log settings, a day count and a save-response flag; AfterSave_ does nothing.
 */
using CLDBCommon;
using SpireHelper;

namespace VeltaTra;

public class ESWebApiLogSetting: BOItem
{
    public int KeepTimeDays { get; set; }

    public bool SaveResponse { get; set; }

    internal override void AfterSave_()
    {
    }
}
