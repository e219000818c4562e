/*
 * Base observable model whose generated WinTitle property notifies bindings on change, plus a
 * plain holder for an object-typed key and value set at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class BaseModel : ObservableObject
    {
        public BaseModel() { }
        [ObservableProperty]
        string _WinTitle = "";
    }

    public class ComboBoxKeyValue
    {
        public ComboBoxKeyValue(object key, object value)
        {
            this.key = key;
            this.value = value;
        }

        public object key { get; set; }
        public object value {get;set; }
    }
}
