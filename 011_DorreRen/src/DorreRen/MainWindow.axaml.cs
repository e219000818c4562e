/*
 * Builds the main window and, through the second constructor, attaches a view model that handles
 * window opening and closing, while restricting the port box to digits and at most five
 * characters.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Views;

namespace DorreRen;

public partial class MainWindow : frm_Base
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so PortBox exists before the handler
    /// below is attached.
    /// </summary>
    public MainWindow(string targetPath, string version) : this()
    {
        var vm = new MainWindowViewModel(targetPath,version, this);
        DataContext = vm;
        Closing += vm.Window_Closing;
        Opened += Window_Opened;
        // Tunnel routing lets this handler see typed text before the box inserts it, so setting
        // Handled blocks the input.
        PortBox.AddHandler(
            InputElement.TextInputEvent,
            OnPortTextInput,
            RoutingStrategies.Tunnel);
    }

    protected override void DoOperate(WinMessage winMessage)
    {

    }

    private void Window_Opened(object? sender, System.EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.OnWindowOpened();
        }
    }
    
    private void OnPortTextInput(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
            return;

        if (!e.Text.All(char.IsDigit))
        {
            e.Handled = true;
            return;
        }

        // The check uses the current text, so once five characters are present every further digit
        // is rejected.
        if (PortBox.Text?.Length >= 5)
        {
            e.Handled = true;
            return;
        }
    }
}
