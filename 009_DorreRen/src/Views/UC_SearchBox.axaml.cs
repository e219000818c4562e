/*
 * Code-behind for a search box control that creates its own SearchBoxViewModel and forwards text
 * edits, pointer presses on its clear, up and down parts, and the public Reset call to it. A grid
 * given through the Grid styled property is copied into the view model's grd field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using DorreRen.ViewModels;

namespace DorreRen.Views;

public partial class UC_SearchBox : UserControl
{
	public UC_SearchBox()
	{
		InitializeComponent();

		// Every handler below casts DataContext back to SearchBoxViewModel, so if DataContext is
		// replaced with another type, those casts throw.
		DataContext = new SearchBoxViewModel();

		Loaded += (s, e) =>
		{
			
		};
	}

	public static readonly StyledProperty<UC_DataGrid> GridProperty = AvaloniaProperty.Register<UC_SearchBox, UC_DataGrid>(nameof(GridProperty));
	public UC_DataGrid Grid
	{
		get => GetValue(GridProperty);
		// OnPropertyChanged below also copies the grid to the view model, so it is passed on when
		// the property is set by binding or by a style too.
		set 
		{ 
			SetValue(GridProperty, value);

            ((SearchBoxViewModel)DataContext!).grd = value;
        }
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == GridProperty)
			((SearchBoxViewModel)DataContext!).grd = (UC_DataGrid)change.NewValue;
	}

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ((SearchBoxViewModel)DataContext!).OnTextChanged();
    }

    private void ClearClick(object sender, PointerPressedEventArgs e)
    {
        ((SearchBoxViewModel)DataContext!).Clear();
    }

    private void UpClick(object sender, PointerPressedEventArgs e)
    {
        ((SearchBoxViewModel)DataContext!).Up();
    }

    private void DownClick(object sender, PointerPressedEventArgs e)
    {
        ((SearchBoxViewModel)DataContext!).Down();
    }
    /// <summary>
    /// Lets outside code clear the search the same way the clear handler does.
    /// </summary>
    public void Reset()
    {
        ((SearchBoxViewModel)DataContext!).Clear();
    }
}
