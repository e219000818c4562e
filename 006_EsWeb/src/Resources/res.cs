using System.Resources;

namespace EsWeb.Resources
{
    /// <summary>
    /// The program's string resources (Resources.res.ResourceManager). The strings themselves are not in
    /// this commit: res.resx is empty, so GetString gives a missing string as the Core's reader
    /// (ResourceExternal.LoadResString) does, "Undefined Resource Rnnnnn", and Util.GetString the callers'
    /// fallback texts.
    /// </summary>
    public class res
    {
        class Rm : ResourceManager
        {
            public Rm() : base("EsWeb.Resources.res", typeof(res).Assembly) { }

            public override string GetString(string name, System.Globalization.CultureInfo culture)
            {
                return base.GetString(name, culture) ?? "Undefined Resource " + name;
            }
        }

        static ResourceManager _rm;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (_rm == null)
                {
                    _rm = new Rm();
                }
                return _rm;
            }
        }
    }
}
