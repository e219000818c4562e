/*
 * IdCardInfo is the flat result of reading an ID card. IDCarOcrHelper.ReadIDCard base64-encodes
 * the image and sends an IDCardOCR request through the inherited ApiPost, with portrait cropping
 * and warnings enabled in the request config. It then parses the Response JSON and writes the
 * cropped portrait to disk. It turns warning codes into one message and copies the text fields.
 * Every failure along the way is caught and stored in IdCardInfo.Error instead of being thrown.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ESDebug.测试类目录
{
    /// <summary>
    /// Every property is a string. When reading fails partway, the photo fields may already be set
    /// while the text fields are still null, because the portrait is saved before the text is
    /// copied.
    /// </summary>
    public class IdCardInfo
    {
        /// <summary>  
        /// 姓名  
        /// </summary>  
        public string Name { get; set; }
        /// <summary>  
        /// 性别  
        /// </summary>  
        public string Sex { get; set; }
        /// <summary>  
        /// 民族  
        /// </summary>  
        public string Nation { get; set; }
        /// <summary>  
        /// 住址  
        /// </summary>  
        public string Address { get; set; }
        /// <summary>  
        /// 颁布机构  
        /// </summary>  
        public string Authority { get; set; }
        /// <summary>  
        /// 出生日期  
        /// </summary>  
        public string Birth { get; set; }
        /// <summary>  
        /// 存储照片Path  
        /// </summary>  
        public string PhotoPath { get; set; }
        /// <summary>  
        /// 存储照片Url  
        /// </summary>  
        public string PhotoUrl { get; set; }
        /// <summary>  
        /// 照片名称  
        /// </summary>  
        public string PhotoNo { get; set; }
        /// <summary>  
        /// 身份证号码  
        /// </summary>  
        public string IdNum { get; set; }
        /// <summary>  
        /// 身份证失效日期  
        /// </summary>  
        public string ValidDate { get; set; }
        /// <summary>  
        /// 警示信息  
        /// </summary>  
        public string WarnInfos { get; set; }
        /// <summary>  
        /// 错误信息，插件识别的错误信息  
        /// </summary>  
        public string Error { get; set; }


    }
    /// <summary>
    /// Reads the requested side of an ID card through Tencent OCR, saves the cropped portrait and turns
    /// warning codes into a message.
    /// </summary>
    public class IDCarOcrHelper : ESTencentApiBase
    {
        public IDCarOcrHelper(string secretId, string secretKey) : base(secretId, secretKey)
        {
        }

        /// <summary>
        /// photoPath must end with a directory separator, and UrlDomain must end with "/", because
        /// "chart" is appended directly to each. For example, photoPath "/srv/pics/" gives
        /// "/srv/pics/chart/&lt;n&gt;.jpg", and the URL becomes UrlDomain plus
        /// "chart/&lt;n&gt;.jpg". The region is fixed. An empty side means FRONT; any other value
        /// is upper-cased.
        /// </summary>
        public IdCardInfo ReadIDCard(string imgPath,string photoPath ,string FrontOrBack, string UrlDomain)
        {
            IdCardInfo result = new IdCardInfo();
            try
            {
                string imgb64 = ImageToBase64(imgPath);

                string post = IDCardPost("ap-beijing", imgb64, string.IsNullOrEmpty(FrontOrBack) ? "FRONT" : FrontOrBack.ToUpperInvariant());
                // On failure, ApiPost returns its trace text, which is not JSON, so parsing here
                // throws and the error ends up in result.Error. An error Response without
                // AdvancedInfo throws on the next line in the same way.
                string response = JsonConvert.DeserializeObject<JObject>(post)["Response"].ToString();
                var json = JsonConvert.DeserializeObject<JObject>(response);
                // Parsing the ToString form works whether AdvancedInfo arrives as a nested object
                // or as JSON text.
                var advInfo = JsonConvert.DeserializeObject<JObject>(json["AdvancedInfo"].ToString());
                // One random name is used for the file, the URL and PhotoNo, so all three refer to
                // the same picture.
                string filename = Pubfunc.RandomNo();
                string picName = filename + ".jpg";
                string picPath = photoPath + "chart" + System.IO.Path.DirectorySeparatorChar + picName;
                // The photo fields are set only when the portrait was saved. If saving fails they
                // stay null, and reading continues.
                if (ESTencentApiBase.Base64ToImage(advInfo["Portrait"].ToString(), picPath))
                {
                    result.PhotoUrl = UrlDomain + "chart/" + picName;
                    result.PhotoPath = picPath;
                    result.PhotoNo = filename;
                }

                // An empty JArray prints as "[]". Otherwise codes are checked in the order 9102,
                // 9103, 9106, and only the first one found is reported. For example, an array
                // holding 9103 and 9106 yields just the 9103 message. An array with none of these
                // codes gets its raw text appended after the prefix.
                string warnInfos = advInfo["WarnInfos"].ToString();
                string warnMsg = "";
                if (warnInfos != "[]")
                {
                    warnMsg = "身份证录入发现潜在隐患，报错如下：";
                    if (warnInfos.Contains("9102"))
                    {
                        warnMsg += "该证件为复印件";
                    }
                    else if (warnInfos.Contains("9103"))
                    {
                        warnMsg += "该证件为翻拍照片";
                    }
                    else if (warnInfos.Contains("9106"))
                    {
                        warnMsg += "该证件经过图片处理程序修改";
                    }
                    else
                    {
                        warnMsg += warnInfos;
                    }
                }

                // A missing key makes ToString throw on null, which moves the error into
                // result.Error after the portrait file has already been written.
                result.Name = json["Name"].ToString();
                result.Sex = json["Sex"].ToString();
                result.Nation = json["Nation"].ToString();
                result.Address = json["Address"].ToString();
                result.IdNum = json["IdNum"].ToString();
                result.ValidDate = json["ValidDate"].ToString();
                result.Birth = json["Birth"].ToString();
                result.Authority = json["Authority"].ToString();
                result.WarnInfos = warnMsg;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }


            return result;
        }
        /// <summary>
        /// "ap-beijing"
        /// </summary>
        public string IDCardPost(string ap, string imgBase64 )
        {
            // Defaults to the front side of the card.
            return IDCardPost(ap, imgBase64, "FRONT");
        }

        /// <summary>
        /// Config is serialized to a JSON string and embedded as a string value, not as a nested
        /// object. Its flags request the cropped portrait and the three warnings that ReadIDCard
        /// reads from AdvancedInfo. The payload is serialized once, so the hashed text and the sent
        /// body are identical.
        /// </summary>
        private string IDCardPost(string ap, string imgBase64, string cardSide)
        {
            string host = "ocr.tencentcloudapi.com";
            string service = "ocr";
            string action = "IDCardOCR";
            // 签名中使用的请求payload
            var data = new
            {
                CardSide = cardSide,
                Config = JsonConvert.SerializeObject(new
                {
                    CropPortrait = true,
                    CopyWarn = true,
                    ReshootWarn = true,
                    DetectPsWarn = true
                }),
                ImageBase64 = imgBase64
            };
            string payload = JsonConvert.SerializeObject(data);

            return ApiPost(host, service, ap, action, payload);
        }
    }
}
