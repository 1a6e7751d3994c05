/*
 * Drives an energy-source form: it fills one collection with selectable master energy sources and
 * another with the sources already recorded for the hatchery, both fetched through AuthService.
 * Choosing a master item copies its name into EnergyType. AddAsync sends EnergyType, the parsed
 * pump count and the generator flag as one EnergyDto, then reloads both lists on success. Loading
 * and adding share IsBusy, so an add is ignored while a load runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.ViewModels.Profile;

public partial class EnergyViewModel : BaseProfileViewModel
{
    private readonly AuthService _authService;

    public ObservableCollection<EnergySourceMasterItem> EnergySourceMasters { get; } = [];

    public ObservableCollection<EnergyDto> EnteredEnergySources { get; } = [];

    [ObservableProperty]
    private string energyType;

    [ObservableProperty]
    private string pumpCountText;

    [ObservableProperty]
    private bool generatorAvailable;

    [ObservableProperty]
    private EnergySourceMasterItem? selectedEnergySourceMaster;

    public EnergyViewModel(AuthService authService)
    {
        _authService = authService;
        // Not awaited, so the view model is returned with empty collections that fill in once both
        // requests finish.
        _ = LoadAsync();
    }

    // Partial method triggered when SelectedEnergySourceMaster changes
    partial void OnSelectedEnergySourceMasterChanged(EnergySourceMasterItem? value)
    {
        // A null selection leaves EnergyType as it was rather than clearing it.
        if (value != null)
        {
            EnergyType = value.EnergySourceName;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            
            // Load master data from API
            var masters = await _authService.GetEnergySourceMastersAsync();
            
            // Clearing before adding keeps a reload from duplicating items, and a null result
            // leaves the list empty.
            EnergySourceMasters.Clear();
            if (masters != null)
            {
                foreach (var m in masters)
                {
                    EnergySourceMasters.Add(m);
                }
            }

            // Load the energy sources already entered for the hatchery
            var details = await _authService.GetHatcheryFullDetailsAsync();
            EnteredEnergySources.Clear();
            if (details?.EnergySources != null)
            {
                foreach (var e in details.EnergySources)
                {
                    EnteredEnergySources.Add(e);
                }
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Blank, null, non-numeric or out-of-range text gives null; for example "3" gives 3 and
    /// "three" gives null.
    /// </summary>
    private static int? TryInt(string value) =>
        int.TryParse(value, out var parsed) ? parsed : null;

    [RelayCommand]
    private async Task AddAsync()
    {
        if (IsBusy) return;
        if (!IsOnline)
        {
            await Application.Current!.MainPage!.DisplayAlert("Offline", "You are offline. Updates are disabled.", "OK");
            return;
        }
        // Only the selection is checked, not EnergyType, which the selection fills.
        if (SelectedEnergySourceMaster == null)
        {
            await Application.Current!.MainPage!.DisplayAlert("Error", "Please select an energy source", "OK");
            return;
        }
        try
        {
            IsBusy = true;

            // Upload energy configuration to backend
            var dto = new EnergyDto
            {
                EnergyType = EnergyType, // User-entered or selected from master
                PumpCount = TryInt(PumpCountText),
                GeneratorAvailable = GeneratorAvailable
            };

            var apiSaved = await _authService.UpdateEnergyAsync(dto);
            if (!apiSaved)
            {
                await Application.Current!.MainPage!.DisplayAlert("Error", "Failed to save energy source", "OK");
                return;
            }

            // LoadAsync resets IsBusy in its own finally, so the flag is already false while the
            // success alert shows.
            await LoadAsync();

            await Application.Current!.MainPage!.DisplayAlert("Success", "Energy source saved", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
