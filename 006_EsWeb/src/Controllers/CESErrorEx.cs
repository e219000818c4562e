/*
 * Extends the base error with a Hint string; SetErrorWithHint records code, message, source and
 * type through SetError, then stores the hint.
 */
using ESBasic;
using ESBasic.Loggers;

using System.Web;


namespace EsWeb.Controllers
{
    public class CESErrorEx:CESError
    {
        public string Hint { get; set; }

        public void SetErrorWithHint(int errCode, string errMsg, string hint, string source = "", CESEnum_ErrType errType = CESEnum_ErrType.Mis)
        {
            base.SetError(errCode, errMsg, source, errType);
            this.Hint = hint;
        }

    }
}
