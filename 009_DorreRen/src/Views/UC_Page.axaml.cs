/*
 * A paging bar whose state lives in a PageViewModel that it creates as its own DataContext. Button
 * clicks and edits to the page-number box move that model's page, then raise the bubbling
 * PageIndexChangedEvent so a parent can reload data for PageNum. ShowPageInfo lets the parent pass
 * record and page counts in.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using DorreRen.ViewModels;

namespace DorreRen.Views;

public partial class UC_Page : UserControl
{
    public UC_Page()
    {
        InitializeComponent();
        // Every member casts DataContext to PageViewModel, so assigning another type makes them
        // throw.
        this.DataContext = new PageViewModel();
        Loaded += (s, e) =>
        {
        };
    }

    public static readonly RoutedEvent<RoutedEventArgs> PageIndexChangedEvent = RoutedEvent.Register<UC_Page, RoutedEventArgs>("PageIndexChangedEvent", RoutingStrategies.Bubble);

    public int PageNum { get { return ((PageViewModel)this.DataContext).PageNum; } }
    public void ShowPageInfo(int recordNum, int pageNum)
    {
        ((PageViewModel)this.DataContext).ShowPageInfo(recordNum, pageNum);
    }

    public bool Visible
    {
        set
        {
            this.IsVisible = value;
        }
    }
    private void OnPageIndexChanged(object? sender, RoutedEventArgs e)
    {
        TextBox cb = (TextBox)sender;
        // The event is raised only when SetPageNum accepts the text. The box is then rewritten
        // with the model's page number.
        if (((PageViewModel)this.DataContext).SetPageNum(cb.Text) == true)
        {
            cb.Text = ((PageViewModel)this.DataContext).PageNum.ToString();
            this.RaiseEvent(new RoutedEventArgs(PageIndexChangedEvent));
        }
    }
    /// <summary>
    /// The navigation handlers raise the event unconditionally, even when the page stays the same.
    /// </summary>
    private void FirstClick(object? sender, RoutedEventArgs e)
    {
        ((PageViewModel)this.DataContext).PageData(PageOpt.PageFirst);
        this.RaiseEvent(new RoutedEventArgs(PageIndexChangedEvent));

    }
    private void PrevClick(object? sender, RoutedEventArgs e)
    {
        ((PageViewModel)this.DataContext).PageData(PageOpt.PagePrev);
        this.RaiseEvent(new RoutedEventArgs(PageIndexChangedEvent));

    }
    private void NextClick(object? sender, RoutedEventArgs e)
    {
        ((PageViewModel)this.DataContext).PageData(PageOpt.PageNext);
        this.RaiseEvent(new RoutedEventArgs(PageIndexChangedEvent));

    }
    private void LastClick(object? sender, RoutedEventArgs e)
    {
        ((PageViewModel)this.DataContext).PageData(PageOpt.PageLast);
        this.RaiseEvent(new RoutedEventArgs(PageIndexChangedEvent));

    }
    private void OnTextKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter from a TextBox source is handled. Other keys pass through untouched.
        if (e.Key == Key.Enter && e.Source is TextBox)
        {
            ((TextBox)sender).IsEnabled = false;
            ((TextBox)sender).IsEnabled = true;
        }
    }
}
