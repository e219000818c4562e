/*
 * Pairs an untyped key with an untyped value, both settable after construction, as one combo box
 * entry.
 */
namespace DorreRen.Models
{

    /// <summary>
    /// ComboBox使用的KeyValue
    /// </summary>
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
