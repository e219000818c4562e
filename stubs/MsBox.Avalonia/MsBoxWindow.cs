// Stand-in for MsBox.Avalonia's box window (see MsBox.cs): title, icon mark, message and one
// button per ButtonDefinition; the clicked button's name is kept as the result.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.ViewModels;

namespace MsBox.Avalonia.Views
{
    public class MsBoxWindow : Window
    {
        private static readonly Dictionary<Enums.Icon, (string, Color)> s_marks = new()
        {
            { Enums.Icon.Info, ("i", Colors.SteelBlue) },
            { Enums.Icon.Error, ("×", Colors.Firebrick) },
            { Enums.Icon.Question, ("?", Colors.SteelBlue) },
            { Enums.Icon.Success, ("✓", Colors.SeaGreen) },
        };

        public MsBoxWindow(MsBoxCustomViewModel vm)
        {
            var p = vm.Params;
            Title = p.ContentTitle ?? "";
            if (p.WindowIcon != null) Icon = p.WindowIcon;
            if (p.FontFamily != null) FontFamily = p.FontFamily;
            WindowStartupLocation = p.WindowStartupLocation;
            MaxWidth = p.MaxWidth;
            MaxHeight = p.MaxHeight;
            MinWidth = 280;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;

            var body = new DockPanel { Margin = new global::Avalonia.Thickness(16) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new global::Avalonia.Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            body.Children.Add(buttons);
            if (s_marks.TryGetValue(p.Icon, out var mark))
            {
                var tb = new TextBlock { Text = mark.Item1, FontSize = 28, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(mark.Item2), Margin = new global::Avalonia.Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(tb, Dock.Left);
                body.Children.Add(tb);
            }
            body.Children.Add(new ScrollViewer { Content = new TextBlock { Text = p.ContentMessage ?? "", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center } });

            foreach (var def in p.ButtonDefinitions ?? Enumerable.Empty<Models.ButtonDefinition>())
            {
                var b = new Button { Content = def.Name, IsDefault = def.IsDefault, IsCancel = def.IsCancel, MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
                string name = def.Name;
                b.Click += (_, _) => { vm.ButtonResult = name; Close(); };
                buttons.Children.Add(b);
            }
            Content = body;
        }
    }
}
