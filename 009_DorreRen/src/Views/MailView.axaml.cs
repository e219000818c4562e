/*
 * Loads the window's markup, then binds a new MailViewModel, given this window, as data context.
 */
using Avalonia.Controls;
using DorreRen.Models;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class MailView : Window
    {
        public MailView()
        {
            InitializeComponent();
            this.DataContext = new MailViewModel(this);
        }
    }
}
