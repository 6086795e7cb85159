/*
 * Shared base for the view models: an observable busy flag whose inverse is re-notified on each
 * change, plus a page title.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualaRen.ViewModels
{
    public partial class BaseViewModel : ObservableObject
    {

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        bool isBusy;

        [ObservableProperty]
        string title;

        public bool IsNotBusy => !IsBusy;

        public BaseViewModel()
        {

        }
    }
}
