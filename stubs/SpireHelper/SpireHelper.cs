// Stand-in for SpireHelper, the product's helper over the commercial Spire libraries (not served
// here), written from its callers: they only hand it the Spire licence key stored in ES_SysInfo.
namespace SpireHelper
{
    public static class SpireHelper
    {
        /// <summary>The key last handed over; nothing here checks it.</summary>
        public static string Key { get; private set; } = "";

        public static void BindSpireKey(string key)
        {
            Key = key ?? "";
        }
    }
}
