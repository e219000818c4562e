/*
 * Holds a single bindable Port string, which starts empty until something assigns it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class ESWebModel : BaseModel
    {
        [ObservableProperty]
        private string _Port = "";
    }
}
