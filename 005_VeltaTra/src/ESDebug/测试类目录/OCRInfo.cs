/*
 * Holds one OCR result: request id, error text, named string values in Infos and an untyped Items
 * list.
 */
using System.Collections.Generic;

namespace ESDebug.测试类目录
{
    public class OCRInfo
    {
        public string RequestId { get; set; }
        public string Error { get; set; }
        public Dictionary<string, string> Infos = new Dictionary<string, string>();

        public List<object> Items = new List<object>();
    }
}
