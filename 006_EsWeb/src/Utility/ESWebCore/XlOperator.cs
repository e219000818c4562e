/*
 * Declares an empty internal XlOperator class in the ESWebCore namespace.
 */
using CLDBCommon;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;

namespace EsWeb.Utility.ESWebCore
{
    class XlOperator
    {

    }

}
