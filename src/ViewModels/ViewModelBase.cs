/*
 * Common base for view models, giving derived classes ObservableObject's property-change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrineRio.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }

}
