/*
 * Routed event arguments that carry a string key along with the raised event.
 */
using Avalonia.Interactivity;

namespace DorreRen.Views;

public class ExpandedEventArgs : RoutedEventArgs
{
    public string key { get; }
    public ExpandedEventArgs(RoutedEvent routedEvent, string key)
        : base(routedEvent)
    {
        this.key = key;
    }
}
