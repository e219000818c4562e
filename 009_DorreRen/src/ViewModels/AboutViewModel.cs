using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;

namespace DorreRen.ViewModels;

/// <summary>
/// View model of frm_About: the loading animation shows until the window has filled its details
/// (IsLoaded); the links open the home page and the help pages; OK closes the window.
/// </summary>
public partial class AboutViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _IsLoaded;

    public Uri LoadingGif => GifSource;

    [RelayCommand]
    private void OpenUrl()
    {
        PubHelper.ShowHomePage();
    }

    [RelayCommand]
    private void Ok()
    {
        SendWinMessageOk();
    }

    [RelayCommand]
    private void Support()
    {
        PubHelper.ShowHelp();
    }
}
