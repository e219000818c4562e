using CLDBCommon;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;
using Spire.Xls;
using Spire.Xls.Base.Drawing;
using Spire.Xls.Converter;

namespace EsWeb.Utility.ESWebCore
{
    class XlOperator
    {

    }

}
