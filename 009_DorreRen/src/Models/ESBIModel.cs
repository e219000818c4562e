/*
 * Holds one bindable Port text value, which starts as an empty string.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class ESBIModel:BaseModel
    {
        [ObservableProperty]
        private string _Port="";
    }
}
