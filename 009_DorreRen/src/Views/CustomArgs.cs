/*
 * Routed-event argument types that let handlers read, from the event args, where inside a view an
 * event happened. Each class passes the routed event to the RoutedEventArgs base and stores its
 * extra values in get-only properties that are set once in the constructor and never change
 * afterwards.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorreRen.Views
{
   
    public class PopUpButtonClickEventArgs : RoutedEventArgs
    {
        public int r { get; }
        public int c { get; }
        /// <summary>
        /// The routed event given here becomes the args' RoutedEvent, so it must be the event
        /// actually being raised with these args.
        /// </summary>
        public PopUpButtonClickEventArgs(RoutedEvent routedEvent,int r,int c)
            : base(routedEvent)
        {
            this.r = r;
            this.c = c;
        }
    }

    public class PopClearButtonClickEventArgs : RoutedEventArgs
    {
        public int r { get; }
        public int c { get; }
        public PopClearButtonClickEventArgs(RoutedEvent routedEvent, int r, int c)
            : base(routedEvent)
        {
            this.r = r;
            this.c = c;
        }
    }


    public class CheckedChangeEventArgs : RoutedEventArgs
    {
        public int r { get; }
        public int c { get; }
        public CheckedChangeEventArgs(RoutedEvent routedEvent, int r, int c)
            : base(routedEvent)
        {
            this.r = r;
            this.c = c;
        }
    }

    /// <summary>
    /// Unlike the other index-based args, this one carries a checked state and only a c value, with
    /// no r.
    /// </summary>
    public class HeaderCheckedChangeEventArgs : RoutedEventArgs
    {
        public bool isChecked { get; }
        public int c { get; }
        public HeaderCheckedChangeEventArgs(RoutedEvent routedEvent, bool isChecked, int c)
            : base(routedEvent)
        {
            this.isChecked = isChecked;
            this.c = c;
        }
    }


    /// <summary>
    /// Holds the DataGridRow and DataGridColumn objects themselves rather than integer indexes, so
    /// handlers get the row and column directly.
    /// </summary>
    public class CellEditEndedEventArgs : RoutedEventArgs
    {
        public DataGridColumn Column { get; }
        public DataGridRow Row { get; }

        public CellEditEndedEventArgs(RoutedEvent routedEvent, DataGridRow row, DataGridColumn column)
            : base(routedEvent)
        {
            Row = row;
            Column = column;
        }
    }


    public class DataGridCellClickEventArgs : RoutedEventArgs
    {
        public int r { get; }
        public int c { get; }
        public DataGridCellClickEventArgs(RoutedEvent routedEvent, int r, int c)
            : base(routedEvent)
        {
            this.r = r;
            this.c = c;
        }
    }
}
