/*
 * Resolves a field of a configured web API to its API field id and base type. The lookup uses the
 * API id, a table name and a field name, and checks four places in a fixed order: request tables,
 * then request headers, then query parameters, then path parameters.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Web;
using System.Web.Services.Description;
using System.Xml.Serialization;

namespace ESCore
{
    public class ESWebApis : BOList<ESWebApi>
    {
        #region Internal
        /// <summary>
        /// Hands the field's base type back through baseType and returns its ApiFId from the first
        /// match found.
        /// </summary>
        internal int GetWebApiFld(int id, string tabName, string fldName, ref CESEnum_BaseType baseType)
        {
            // Scanning does not stop at the first API with a matching id, so later entries sharing
            // that id are also searched.
            foreach (ESWebApi webApi in this) //依API編號逐一搜尋
                if (webApi.Id == id)
                {
                    // Request tables come first, so a name that also exists in headers, query or
                    // path parameters resolves to the request table's field.
                    foreach (ESWebApiTab xRTab in webApi.RequestTabs) //依Post/GET主檔名稱查找
                        if (xRTab.TabName == tabName)
                        {
                            foreach (ESWebApiFld xFld in xRTab.Flds) //依Post/GET對應欄位名稱查找
                                if (xFld.FldName == fldName)
                                {
                                    baseType = xFld.BaseType;
                                    return xFld.ApiFId;
                                }
                        }
                    // Each of these sections may be null, so it is checked before its TabName is
                    // compared.
                    if (webApi.RequestHeaders != null && webApi.RequestHeaders.TabName == tabName)//依請求headers標頭API主檔名稱查找
                        foreach (ESWebApiFld reqH in webApi.RequestHeaders.Flds)
                            if (reqH.FldName == fldName)
                            {
                                baseType = reqH.BaseType;
                                return reqH.ApiFId;
                            }
                    if (webApi.RequestQueryParams != null && webApi.RequestQueryParams.TabName == tabName)//依請求Uri字串中Query參數API主檔名稱查找
                        foreach (ESWebApiFld reqQ in webApi.RequestQueryParams.Flds)
                            if (reqQ.FldName == fldName)
                            {
                                baseType = reqQ.BaseType;
                                return reqQ.ApiFId;
                            }
                    if (webApi.PathParams != null && webApi.PathParams.TabName == tabName)//依請求Uri字串中PATH參數名稱查找
                        foreach (ESWebApiFld path in webApi.PathParams.Flds)
                            if (path.FldName == fldName)
                            {
                                baseType = path.BaseType;
                                return path.ApiFId;
                            }
                }
            // A result of 0 means no match, and baseType keeps whatever value the caller passed
            // in.
            return 0;
        }
        #endregion Internal

    }

}
