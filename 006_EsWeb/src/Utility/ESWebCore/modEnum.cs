/*
 * Declares an empty modEnum class with only a default constructor.
 */
using CLDBCommon;
using ESCore;
using ICSharpCode.SharpZipLib.Zip;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    public class modEnum
    {
        public modEnum() { }
    }
}
