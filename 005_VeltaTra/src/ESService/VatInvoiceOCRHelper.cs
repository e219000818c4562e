/*
 * Reads a VAT invoice image or PDF page through a cloud OCR API and returns the result as an
 * OCRInfo. ReadVatInvoiceOCR gets the file as Base64 from the base class, sends it through
 * VatInvoiceOCRPost (which builds the JSON payload and calls ApiPost), then parses the JSON reply:
 * header name/value pairs go into Infos and line items become VatInvoiceItem objects. Failures at
 * any step are reported in OCRInfo.Error instead of being thrown. VatDetialTrans maps line-item
 * property names to resource strings.
 */
using ESService;
using System;
using System.Linq;
using CLDBCommon;

namespace ESService
{
    public class VatInvoiceOCRHelper : ESTencentApiBase
    {
        public VatInvoiceOCRHelper(string secretId, string secretKey) : base(secretId, secretKey) { }

        public OCRInfo ReadVatInvoiceOCR(string imgPath, bool isPdf = false, int pdfPageNumber = 1)
        {
            OCRInfo oInfo = new OCRInfo();
            try
            {
                string base64 = ImageToBase64(imgPath);
                // A Base64 result containing the text "ImageToBase64" is treated as an error
                // message and copied into Error as is.
                if (base64.Contains("ImageToBase64"))
                {
                    oInfo.Error = base64;
                    return oInfo;
                }

                string json = "";
                // The region is fixed here and reaches VatInvoiceOCRPost through its ap parameter.
                string region = "ap-beijing";

                json = VatInvoiceOCRPost(region, base64, isPdf, pdfPageNumber);

                // Any reply containing "ErrorDesc" anywhere is returned raw as the error, before
                // any JSON parsing.
                if (json.Contains("ErrorDesc"))
                {
                    oInfo.Error = json;
                    return oInfo;
                }

                //Response 解析
                //获取VatInvoiceInfos、Items 赋值到 VatInvoiceInfos、Items

                var info = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                // The useful data sits under the top-level "Response" object. A missing Response
                // makes ToString throw, and the catch below turns that into Error.
                var oResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(info["Response"].ToString());

                //错误判断
                if (oResponse["Error"] != null)
                {
                    // Service-side failures come back as Response.Error with a Message field; only
                    // that message is kept.
                    var oError = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(oResponse["Error"].ToString());
                    oInfo.Error = "TencentOCR Error:" + oError["Message"].ToString();
                    return oInfo;
                }


                // With no VatInvoiceInfos the method returns with empty collections and no error.
                // When it is present, Items must be present too, or ToString on null throws and is
                // caught below.
                if (oResponse["VatInvoiceInfos"] != null)
                {
                    var VatInvoiceInfos = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(oResponse["VatInvoiceInfos"].ToString());
                    var Items = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(oResponse["Items"].ToString());

                    oInfo.RequestId = oResponse["RequestId"].ToString();

                    for (int i = 0; i < VatInvoiceInfos.Count(); i++)
                    {
                        // Entries with any of these ten labels (remarks, the goods-line columns
                        // and the QR code) are skipped; all other name/value pairs are added in
                        // reply order.
                        if (VatInvoiceInfos[i]["Name"].ToString() == "备注" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "货物或应税劳务、服务名称" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "金额" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "税率" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "税额" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "规格型号" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "单价" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "单位" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "数量" ||
                            VatInvoiceInfos[i]["Name"].ToString() == "二维码"
                            )
                            continue;

                        oInfo.Infos.Add(VatInvoiceInfos[i]["Name"].ToString(), VatInvoiceInfos[i]["Value"].ToString());
                    }

                    for (int j = 0; j < Items.Count(); j++)
                    {
                        // Each item is deserialized by matching its JSON property names to
                        // VatInvoiceItem members.
                        oInfo.Items.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<VatInvoiceItem>(Items[j].ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                // Anything thrown above ends here, so Infos and Items may already hold part of the
                // data when Error is set.
                oInfo.Error = "ReadVatInvoiceOCR Error:" + e.Message;
            }
            return oInfo;
        }

        public string VatInvoiceOCRPost(string ap, string imgBase64, bool isPdf, int pdfPageNumber)
        {
            string service = "ocr";
            string endpoint = "ocr.tencentcloudapi.com";
            string action = "VatInvoiceOCR";
            string region = ap;
            // Built by concatenation; the Base64 alphabet has no quotes or backslashes, so the
            // image needs no escaping. Example: isPdf true, page 2 gives
            // {"ImageBase64":"…","IsPdf":true,"PdfPageNumber":2}.
            string payload = "{\"ImageBase64\":\"" + imgBase64 + "\",\"IsPdf\":"+ isPdf.ToString().ToLower() 
                +",\"PdfPageNumber\":"+ pdfPageNumber.ToString() +"}";
            
            string json = ApiPost(endpoint, service, region, action, payload);
            return json;
        }

        /// <summary>
        /// Returns the localized caption for a line-item property name; any name not listed returns
        /// an empty string.
        /// </summary>
        public static string VatDetialTrans(string content)
        {
            string value = "";
            switch (content)
            {
                case "LineNo":
                    {
                        value = ResourceExternal.LoadResString(86500); 
                        break;
                    }
                case "Name":
                    {
                        value = ResourceExternal.LoadResString(86501);
                        break;
                    }
                case "Spec":
                    {
                        value = ResourceExternal.LoadResString(86502); 
                        break;
                    }
                case "Unit":
                    {
                        value = ResourceExternal.LoadResString(86503); 
                        break;
                    }
                case "Quantity":
                    {
                        value = ResourceExternal.LoadResString(86504);
                        break;
                    }
                case "UnitPrice":
                    {
                        value = ResourceExternal.LoadResString(86505);
                        break;
                    }
                case "AmountWithoutTax":
                    {
                        value = ResourceExternal.LoadResString(86506);
                        break;
                    }
                case "TaxRate":
                    {
                        value = ResourceExternal.LoadResString(86507);
                        break;
                    }
                case "TaxAmount":
                    {
                        value = ResourceExternal.LoadResString(86508);
                        break;
                    }
            }
            return value;
        }
    }
}
