/*
 * Holds bindable activation prompt text and the user-entered serial number, which starts empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace PrineRio.ViewModels
{
    internal partial class ActivateWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        string _activationMessage = "Activate purchased license";
        [ObservableProperty]
        string _serialNumber = "";
    }
}
