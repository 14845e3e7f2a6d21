/*
 * Exposes a fixed welcome string for a view to bind to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrineRio.Services;

namespace PrineRio.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        public string Greeting => "Welcome to Avalonia!";
    }
}
