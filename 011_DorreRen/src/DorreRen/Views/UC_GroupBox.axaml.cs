/*
 * A user control exposing a GroupName styled property; once loaded, it replaces GroupName with the
 * resource string whose key is its Tag text, when a Tag is set.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Controls;

namespace DorreRen.Views
{
    public partial class UC_GroupBox : UserControl
    {
        public string GroupName
        {
            get => GetValue(GroupNameProperty);
            set => SetValue(GroupNameProperty, value);
        }


        public UC_GroupBox()
        {
            InitializeComponent();
            this.Loaded += (s, e) =>
            {
                // With no Tag, GroupName keeps any value bound or set directly.
                if(s != null && ((UC_GroupBox)s).Tag != null)
                {
                    ((UC_GroupBox)s).GroupName = ResourceControl.LoadResString(((UC_GroupBox)s).Tag.ToString()!);
                }
            };
        }


        /// <summary>
        /// Registered with a null default, no inheritance and one-way binding by default.
        /// </summary>
        public static readonly StyledProperty<string> GroupNameProperty =
            AvaloniaProperty.Register<UC_GroupBox, string>(nameof(GroupName), null, false, Avalonia.Data.BindingMode.OneWay);
    }
}
