/*
 * Observable base model whose generated WinTitle property notifies bound views when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class BaseModel : ObservableObject
{
    [ObservableProperty]
    private string _WinTitle = "";
}
