/*
 * Code-behind for the calendar list view; it only loads its XAML.
 */
using Avalonia.Controls;

namespace PrineRio.Views
{
    public partial class CalendarListView : UserControl
    {
        public CalendarListView()
        {
            InitializeComponent();
        }
    }
}
