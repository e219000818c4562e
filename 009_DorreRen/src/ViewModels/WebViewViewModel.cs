/*
 * Holds HTML text for a web view; Init sets it through the generated Html property, which raises
 * change notification.
 */
using DorreRen.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorreRen.ViewModels;

public partial class WebViewViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _Html;

    public WebViewViewModel()
    {
        
    }
    public void Init(string html)
    {
        Html = html;
    }
    
}
