using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsWeb.Models
{
    // Request and reply classes that the controllers bind and return, written from their callers.

    public class NameValueParam<TName, TValue>
    {
        public TName Name { get; set; }
        public TValue Value { get; set; }
    }

    /// <summary>A node of a menu or tree (folders "F", templates "T" and the like).</summary>
    public class MenuItem
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public string DataAllowEmpty { get; set; }
        public string Icon { get; set; }
        public string Badge { get; set; }
        public string RtId { get; set; }
        public int ClassId { get; set; }
        public int InsIdx { get; set; }
        public List<MenuItem> Children { get; set; } = new List<MenuItem>();
    }

    public class SignatureModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public string path { get; set; }
    }

    /// <summary>The result of an external (single sign-on) call, kept a few minutes for the page that shows it.</summary>
    public class ExternalModel
    {
        public int code { get; set; }
        public string msg { get; set; }
        public object obj { get; set; }
        public object ps { get; set; }
    }

    /// <summary>
    /// The application's web settings (ESHome.WebSetting, JSON): login page, portal home, layout and ads.
    /// The parts that only the front end reads keep what it sends (JsonExtensionData).
    /// </summary>
    public class WebSetting
    {
        public LoginSetting Login { get; set; }
        public HomeLayout Home { get; set; }
        public WebSettingLayout Layout { get; set; } = new WebSettingLayout();
        public List<Ad> Ads { get; set; }
    }

    /// <summary>A CSS rule of the login page or the frame: a selector and its properties as JSON.</summary>
    public class WebSettingStyle
    {
        public string Selecter { get; set; }
        public string Content { get; set; }
        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }

    public class LoginSetting
    {
        public string Title { get; set; }
        public List<WebSettingStyle> Styles { get; set; }
        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }

    public class WebSettingLayout
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string MenuPosition { get; set; }
        public string TodoPosition { get; set; }
        public List<WebSettingStyle> Styles { get; set; }
        public DateTime LastUpdTime { get; set; }
    }

    /// <summary>The portal home layout: stored and returned as the designer of the front end makes it.</summary>
    public class HomeLayout
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Items { get; set; }
    }

    /// <summary>An advertisement of the login page or the portal; View 1 = shown.</summary>
    public class Ad
    {
        public string Img { get; set; }
        public int View { get; set; }
        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }
}
