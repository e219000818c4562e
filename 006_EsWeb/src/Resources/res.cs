using System.Resources;

namespace EsWeb.Resources
{
    /// <summary>
    /// The program's string resources (Resources.res.ResourceManager). The strings themselves are not in
    /// this commit: res.resx is empty, so GetString returns null and the callers' fallback texts show.
    /// </summary>
    public class res
    {
        static ResourceManager _rm;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (_rm == null)
                {
                    _rm = new ResourceManager("EsWeb.Resources.res", typeof(res).Assembly);
                }
                return _rm;
            }
        }
    }
}
