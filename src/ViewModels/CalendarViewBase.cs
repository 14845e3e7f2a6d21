/*
 * Base for calendar views: CurrentDate starts at the moment of construction, and subclasses define
 * stepping to neighbouring dates and reloading their content.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;

namespace PrineRio.ViewModels
{

    public abstract partial class CalendarViewBase : ViewModelBase
    {
        [ObservableProperty]
        public DateTime _currentDate;

        public CalendarViewBase()
        {
            _currentDate = DateTime.Now;
        }

        public abstract DateTime Previous();
        public abstract DateTime Next();

        public abstract Task UpdateCalendar();
    }
}
