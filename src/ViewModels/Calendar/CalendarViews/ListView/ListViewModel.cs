/*
 * Keeps a list of calendars and a displayed copy of it. UpdateCalendar copies every entry across
 * unfiltered and selects the first one. Changing FilterText rebuilds the displayed list from a
 * subject search instead. Both paths write into the same FilteredCalendars instance, so bound
 * views see the changes in place.
 */
using Avalonia.Controls.Shapes;
using PrineRio.Helpers;
using PrineRio.Models;
using PrineRio.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Aspose.Email.Storage.Pst;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrineRio.ViewModels
{
    public partial class ListViewModel : ViewModelBase
    {
        public ObservableCollection<CalendarInfo> FilteredCalendars { get; } = new ObservableCollection<CalendarInfo>();

        [ObservableProperty]
        private string _filterText;

        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Subjects match case-insensitively anywhere in the text, and matches are sorted by
            // subject before they replace the displayed list.
            var filteredItems = Calendars.
                Where(p => (p.Subject.Contains(FilterText, StringComparison.OrdinalIgnoreCase))).
                OrderBy(p => p.Subject).
                ToList();

            FilteredCalendars.Clear();
            foreach (var item in filteredItems)
            {
                FilteredCalendars.Add(item);
            }
        }
        [ObservableProperty]
        public CalendarInfo _selectedCalendar;

        public ObservableCollection<CalendarInfo> Calendars { get; set; } = new ObservableCollection<CalendarInfo>();

        /// <summary>
        /// Calendars is still empty here, so this leaves nothing displayed and no selection.
        /// </summary>
        public ListViewModel()
        {
            UpdateCalendar();
        }

        public void UpdateCalendar()
        {
            FilteredCalendars.Clear();
            SelectedCalendar = null;

            foreach (var calendar in Calendars)
            {
                FilteredCalendars.Add(calendar);
            }
            // Selection is reset before copying, so an empty list ends with SelectedCalendar null
            // rather than the previous item.
            if (FilteredCalendars.Count > 0)
            {
                SelectedCalendar = FilteredCalendars[0];
            }
            OnPropertyChanged(nameof(FilteredCalendars));
        }
    }
}
