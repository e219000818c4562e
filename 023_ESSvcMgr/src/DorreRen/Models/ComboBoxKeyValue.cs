/*
 * Pairs an arbitrary key object with a value object, both settable after construction.
 */
namespace DorreRen.Models
{
    public class ComboBoxKeyValue
    {
        public object key { get; set; }
        public object value { get; set; }

        public ComboBoxKeyValue(object key, object value)
        {
            this.key = key;
            this.value = value;
        }

    }
}
