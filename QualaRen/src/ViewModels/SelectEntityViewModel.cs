/*
 * Loads the units of the user's organisations and lists their names for picking. On accept, it
 * maps the picked name back to its unit and saves the choice. The unit is then handed to the
 * singleton APIService endpoint and MainPageViewModel, the hub joins the unit's group, and the app
 * returns to the main page. LoadUnits must run first, because AcceptEntity matches names against
 * the list it fills.
 */
using System.Collections.ObjectModel;
using ActDataModels.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Resources.Languages;
using QualaRen.Services;

namespace QualaRen.ViewModels
{
    /// <summary>
    /// Picks the unit (entity) this device belongs to; the choice is kept in the "DefaultUnit" and
    /// "DefaultUnitID" preferences that App.AddFlyoutMenusDetails reads.
    /// </summary>
    public partial class SelectEntityViewModel : BaseViewModel
    {
        private readonly APIService apiService;
        private readonly MainPageViewModel mainPageViewModel;
        private readonly HubService hubService;
        /// <summary>
        /// Full units kept beside the name list, because the picker binds names only. With
        /// duplicate names, the first match wins.
        /// </summary>
        private List<Entity> entities = new();

        /// <summary>
        /// Either the stored unit name or the localized prompt when none was stored.
        /// </summary>
        [ObservableProperty]
        private string currentEntity;

        [ObservableProperty]
        private ObservableCollection<string> unitList = new();

        [ObservableProperty]
        private string selectedUnit;

        public SelectEntityViewModel(APIService apiService, MainPageViewModel mainPageViewModel, HubService hubService)
        {
            this.apiService = apiService;
            this.mainPageViewModel = mainPageViewModel;
            this.hubService = hubService;
        }

        /// <summary>
        /// Loads the units of the user's organisations.
        /// </summary>
        public async Task LoadUnits()
        {
            IsBusy = true;
            try
            {
                CurrentEntity = Preferences.Get("DefaultUnit", Strings.SelectUnit);
                // A null result becomes an empty list, so the picker is emptied instead of
                // throwing.
                entities = await apiService.EntityEndpoint.GetEntities() ?? new();
                UnitList = new ObservableCollection<string>(entities.Select(e => e.Name));
                // Preselects the stored unit; SelectedUnit is null when that name is not among the
                // loaded units.
                SelectedUnit = UnitList.FirstOrDefault(n => n == Preferences.Get("DefaultUnit", ""));
            }
            catch (Exception ex)
            {
                // On failure, entities and UnitList keep whatever they held before the call.
                await App.LogException(ex, Strings.Error, Strings.CheckConnectionAndTryAgain, "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        async Task AcceptEntity()
        {
            // Nothing picked, or a name no longer in the list, leaves everything unchanged and
            // stays on the page.
            Entity entity = entities.FirstOrDefault(e => e.Name == SelectedUnit);
            if (entity == null)
                return;
            Preferences.Set("DefaultUnit", entity.Name);
            Preferences.Set("DefaultUnitID", entity.Id);
            apiService.EntityEndpoint.MyEntity = entity;
            mainPageViewModel.MyEntity = entity;
            CurrentEntity = entity.Name;
            // The hub joins the unit's group, so the unit's new missions arrive live.
            await hubService.RegisterToGroup();
            // The absolute route resets navigation to the main page; Cancel goes to the same place
            // without saving anything.
            await Shell.Current.GoToAsync("//MainPage/MainPage");
        }

        [RelayCommand]
        async Task Cancel()
        {
            await Shell.Current.GoToAsync("//MainPage/MainPage");
        }
    }
}
