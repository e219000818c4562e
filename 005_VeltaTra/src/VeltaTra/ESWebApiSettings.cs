using CLDBCommon;
using VeltaTra.Controllers.Case;
using ESSharedSettings;
using ESSharedSettings.WebApi;
using SpireHelper;

namespace VeltaTra;

public class ESWebApiSettings: BOList<ESWebApiSetting>
{
}
