/*
 * Holds one message or event record as settable properties: CreateTime and AgentID are integers,
 * every other field is a string, and the class has no logic of its own.
 */
using System.Data.Common;
using System.Web;
using System.Xml.Serialization;
using ESBasic;


namespace EsWeb.Models
{
    public class DingMessage
    {
        public string FromUserName { get; set; }
        public string ToUserName { get; set; }
        public int CreateTime { get; set; }
        public string MsgType { get; set; }
        public int AgentID { get; set; }
        public string Content { get; set; }
        public string MsgId { get; set; }
        public string Event { get; set; }
        public string EventKey { get; set; }
        public string Key { get; set; }
        public string Url { get; set; }

    }
}
