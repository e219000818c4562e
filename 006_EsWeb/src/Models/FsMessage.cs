/*
 * Carries one message or event as settable properties, with integer CreateTime and AppID and
 * string fields otherwise; it holds data only and has no methods.
 */
namespace EsWeb.Models
{
    public class FsMessage
    {
        public string FromUserName { get; set; }
        public string ToUserName { get; set; }
        public int CreateTime { get; set; }
        public string MsgType { get; set; }
        public int AppID { get; set; }
        public string Content { get; set; }
        public string MsgId { get; set; }
        public string Event { get; set; }
        public string EventKey { get; set; }
        public string Key { get; set; }
        public string Url { get; set; }

    }
}
