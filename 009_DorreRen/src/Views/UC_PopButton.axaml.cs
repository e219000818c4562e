/*
 * Wraps a control with a Text property and two click handlers that re-raise each click as its own
 * bubbling routed event, so enclosing views can handle the pop-up and clear actions on this
 * control without reaching its inner elements.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorreRen.Views;

public partial class UC_PopButton : UserControl
{
	public UC_PopButton()
	{
		InitializeComponent();

		Loaded += (s, e) =>
		{
			
		};
	}

	#region Property
	public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<UC_PopButton, string>(nameof(TextProperty));
	public string Text
	{
		get => GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	#endregion

	#region Event
	/// <summary>
	/// Both events bubble, so any ancestor can subscribe to them and receive clicks from every
	/// instance inside it.
	/// </summary>
	public static readonly RoutedEvent<RoutedEventArgs> PopUpButtonClickEvent = RoutedEvent.Register<UC_PopButton, RoutedEventArgs>(nameof(PopUpButtonClickEvent), RoutingStrategies.Bubble);
	public static readonly RoutedEvent<RoutedEventArgs> PopClearButtonClickEvent = RoutedEvent.Register<UC_PopButton, RoutedEventArgs>(nameof(PopClearButtonClickEvent), RoutingStrategies.Bubble);


	/// <summary>
	/// Raises a new event args object instead of passing e on, so listeners get this control's
	/// event type rather than the inner click.
	/// </summary>
	private void OnPopUpButtonClick(object sender, RoutedEventArgs e)
	{
		RaiseEvent(new RoutedEventArgs(PopUpButtonClickEvent));
	}
	private void OnPopClearButtonClick(object sender, RoutedEventArgs e)
	{
		RaiseEvent(new RoutedEventArgs(PopClearButtonClickEvent));
	}
	#endregion
}
