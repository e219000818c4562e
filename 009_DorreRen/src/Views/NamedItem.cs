/*
 * Holds one settable name string, for use as a simple named entry.
 */
namespace DorreRen.Views
{
    public class NamedItem
    {
        public string Name { get; set; }
    }


}
