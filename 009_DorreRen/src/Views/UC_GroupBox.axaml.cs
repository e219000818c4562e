/*
 * Group box user control whose GroupName text can be filled from a string resource looked up by
 * the control's Tag once the control has loaded.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;

namespace DorreRen.Views
{
    public partial class UC_GroupBox : UserControl
    {
        /// <summary>
        /// Styled property, so GroupName can be set, bound or styled from markup.
        /// </summary>
        public static readonly StyledProperty<string> GroupNameProperty = AvaloniaProperty.Register<UC_GroupBox, string>(nameof(GroupName));

        public string GroupName
        {
            get => GetValue(GroupNameProperty);
            set => SetValue(GroupNameProperty, value);
        }

        public UC_GroupBox()
        {
            this.InitializeComponent();
            // At Loaded, a non-null Tag is turned into a string and used as the key for
            // ResourceControl.LoadResString, overwriting any GroupName set earlier; a null Tag
            // leaves GroupName unchanged.
            this.Loaded += (s, e) =>
            {
                if (s != null)
                {
                    if (((UC_GroupBox)s).Tag != null)
                    {
                        ((UC_GroupBox)s).GroupName = ResourceControl.LoadResString(((UC_GroupBox)s).Tag.ToString());
                    }
                }

            };
        }
    }
}
