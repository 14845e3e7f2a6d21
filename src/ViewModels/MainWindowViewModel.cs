/*
 * Holds the main window's state: the chosen path or paths, flags for open files and demo mode, and
 * one child view model per content area (mail, calendar, contacts, tasks, notes). The constructor
 * builds every child view model from the same injected data service, so they all share one
 * instance. Only the mail view also gets the settings service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Services;
using System.Collections.ObjectModel;

namespace PrineRio.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        public string _pstFilePath;

        [ObservableProperty]
        public ObservableCollection<string> _pstFilePaths = new ObservableCollection<string>();

        /// <summary>
        /// Unlike the other fields this one has no leading underscore, and the toolkit still
        /// generates a property named IsFilesOpen.
        /// </summary>
        [ObservableProperty]
        private bool isFilesOpen;

        [ObservableProperty]
        private bool _isDemo;

        [ObservableProperty]
        public MailViewModel _mailView;

        [ObservableProperty]
        public CalendarViewModel _calendarView;

        [ObservableProperty]
        public ContactViewModel _contactView;

        [ObservableProperty]
        public TaskViewModel _taskView;

        [ObservableProperty]
        public NoteViewModel _noteView;

        private readonly IPSTDataService _pstDataService;

        private readonly ISettingsService _settingsService;

        public MainWindowViewModel(IPSTDataService pstDataService, ISettingsService settingsService)
        {
            _pstDataService = pstDataService;
            _settingsService = settingsService;
            MailView = new MailViewModel(pstDataService, settingsService);
            CalendarView = new CalendarViewModel(pstDataService);
            ContactView = new ContactViewModel(pstDataService);
            TaskView = new TaskViewModel(pstDataService);
            NoteView = new NoteViewModel(pstDataService);
        }
    }
}
