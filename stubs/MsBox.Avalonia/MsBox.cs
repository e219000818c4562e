// Stand-in for the MsBox.Avalonia library (message boxes), which NuGet does not serve here.
// Written from its callers (ErrorControl in 009/011/021, frm_Base, ViewModelBase): only the members
// they use. The box is a real Avalonia dialog (MsBoxWindow) that returns the clicked button's name.
using Avalonia.Controls;
using Avalonia.Media;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using MsBox.Avalonia.ViewModels;
using MsBox.Avalonia.Views;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo, OkCancel, OkAbort, YesNoCancel, YesNoAbort }

    public enum ButtonResult { Ok, Yes, No, Abort, Cancel, None }

    public enum Icon { None, Info, Error, Question, Success }
}

namespace MsBox.Avalonia.Models
{
    /// <summary>A button of a custom box: its caption, and whether Enter or Escape presses it.</summary>
    public class ButtonDefinition
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }
}

namespace MsBox.Avalonia.Dto
{
    public class MessageBoxCustomParams
    {
        public string ContentTitle { get; set; } = "";
        public string ContentMessage { get; set; } = "";
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; }
        public Icon Icon { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public WindowIcon WindowIcon { get; set; }
        public FontFamily FontFamily { get; set; }
    }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        /// <summary>Shows the box modal to owner; the result is the clicked button's name, or null when closed otherwise.</summary>
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia.ViewModels
{
    /// <summary>What the box shows, and the caption of the button that closed it.</summary>
    public class MsBoxCustomViewModel
    {
        public MsBoxCustomViewModel(MessageBoxCustomParams p) { Params = p; }
        public MessageBoxCustomParams Params { get; }
        public string ButtonResult { get; set; }
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams @params)
        {
            return new MsBoxCustom(new MsBoxCustomViewModel(@params));
        }

        private class MsBoxCustom : IMsBox<string>
        {
            private readonly MsBoxCustomViewModel m_oVm;
            public MsBoxCustom(MsBoxCustomViewModel vm) { m_oVm = vm; }

            public async Task<string> ShowWindowDialogAsync(Window owner)
            {
                var win = new MsBoxWindow(m_oVm);
                await win.ShowDialog(owner);
                return m_oVm.ButtonResult;
            }
        }
    }
}
