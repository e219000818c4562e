using CLDBCommon;
using VeltaTra.Controllers.Case;
using VeltaTra.Controllers.WebApi.Model;
using ESSharedSettings;
using ESSharedSettings.WebApi;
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
