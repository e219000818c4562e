using System.IO;
using System.Xml.Serialization;

namespace EsWeb.Models
{
    /// <summary>
    /// The WebSocket push server's settings in ws.config beside the program: wss (Ssl) with a PFX
    /// certificate (Cert, base64 in the file), its name and password.
    /// </summary>
    [XmlRoot("WebSocketSetting")]
    public class WebSocketSetting
    {
        public bool Ssl { get; set; }
        public string Name { get; set; } = "";
        public string Pw { get; set; } = "";
        public byte[] Cert { get; set; }

        /// <summary>A missing file gives the plain ws:// setting.</summary>
        public static WebSocketSetting FromXmlFile(string path)
        {
            if (!File.Exists(path))
            {
                return new WebSocketSetting();
            }
            using (var fs = File.OpenRead(path))
            {
                return (WebSocketSetting)new XmlSerializer(typeof(WebSocketSetting)).Deserialize(fs);
            }
        }

        public void ToXmlFile(string path)
        {
            using (var fs = File.Create(path))
            {
                new XmlSerializer(typeof(WebSocketSetting)).Serialize(fs, this);
            }
        }
    }
}
