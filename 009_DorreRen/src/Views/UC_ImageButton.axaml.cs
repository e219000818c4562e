/*
 * Image button user control that shows the image held in its Source property and raises its own
 * bubbling ButtonClickEvent when its click handler runs.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace DorreRen.Views
{
    public partial class UC_ImageButton : UserControl
    {
        public static readonly StyledProperty<IImage> SourceProperty =
            AvaloniaProperty.Register<UC_ImageButton, IImage>(nameof(SourceProperty));
        /// <summary>
        /// Bubble routing means handlers on ancestor elements also receive the click, starting from
        /// this control and moving upward.
        /// </summary>
        public static readonly RoutedEvent<RoutedEventArgs> ButtonClickEvent =
            RoutedEvent.Register<UC_ImageButton,
            RoutedEventArgs>(nameof(ButtonClickEvent), RoutingStrategies.Bubble);

        public UC_ImageButton()
        {
            this.InitializeComponent();
            // Source is copied into btnImg only in this Loaded handler, so nothing here updates
            // the image when Source changes after loading.
            Loaded += (s, e) =>
            {
                btnImg.Source = Source;
            };
        }
        public IImage Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        /// <summary>
        /// Raises a fresh RoutedEventArgs for ButtonClickEvent from this control, so the incoming
        /// sender and e are not passed on.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ButtonClickEvent));
        }
    }
}
