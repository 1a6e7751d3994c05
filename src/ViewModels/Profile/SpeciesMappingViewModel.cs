/*
 * Backs a species-selection screen. The constructor starts a load that fetches the species master
 * list and the hatchery details from AuthService, rebuilds SpeciesOptions and ticks the species
 * already mapped. Refresh runs the same load again. Save sends the ticked ids back through
 * UpdateSpeciesAsync and reports the outcome in an alert. The inherited IsBusy flag is set during
 * both operations, and Save does nothing while it is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using System.Collections.ObjectModel;

namespace VELVELIA.Mobile.ViewModels.Profile;

public partial class SpeciesMappingViewModel : BaseProfileViewModel
{
    private readonly AuthService _authService;
    public ObservableCollection<SelectableSpeciesItem> SpeciesOptions { get; } = new();

    public SpeciesMappingViewModel(AuthService authService)
    {
        _authService = authService;
        // The constructor returns before the options are filled, and the list fills in once the
        // load finishes.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
        => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;

            var masters = await _authService.GetSpeciesMastersAsync();
            var details = await _authService.GetHatcheryFullDetailsAsync();

            // The old list is cleared only after both fetches return, so it stays on screen while
            // the data is fetched.
            SpeciesOptions.Clear();

            if (masters != null)
            {
                foreach (var m in masters)
                {
                    SpeciesOptions.Add(new SelectableSpeciesItem
                    {
                        SpeciesId = m.SpeciesId,
                        SpeciesName = m.SpeciesName,
                        IsSelected = false
                    });
                }
            }

            // Pre-select from SpeciesIds (numbers)
            var ids = details?.SpeciesIds;
            // Ids take precedence, and the names list is then ignored. For example, ids [2]
            // selects only species 2 even if Species lists other names.
            if (ids != null && ids.Count > 0)
            {
                foreach (var item in SpeciesOptions)
                    item.IsSelected = ids.Contains(item.SpeciesId);

                return;
            }

            // Fall back to the names list if SpeciesIds isn't present
            var names = details?.Species;
            if (names != null && names.Count > 0)
            {
                // Blank names are dropped and the rest are compared case-insensitively, so
                // "Tilapia" matches a master named "tilapia".
                var set = names.Where(n => !string.IsNullOrWhiteSpace(n))
                               .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var item in SpeciesOptions)
                    item.IsSelected = set.Contains(item.SpeciesName);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops a save from starting while a load or another save is in progress.
        if (IsBusy) return;

        if (!IsOnline)
        {
            await Application.Current!.MainPage!.DisplayAlert("Offline", "You are offline. Updates are disabled.", "OK");
            return;
        }

        try
        {
            IsBusy = true;

            var selected = SpeciesOptions.Where(x => x.IsSelected).Select(x => x.SpeciesId).ToList();
            // When nothing is ticked, no request is sent, and the finally block still clears
            // IsBusy.
            if (selected.Count == 0)
            {
                await Application.Current!.MainPage!.DisplayAlert("Error", "Please select at least one species.", "OK");
                return;
            }

            var dto = new SpeciesDto { SpeciesIds = selected };
            // A false result signals failure here. An exception leaves the command after IsBusy is
            // cleared.
            var ok = await _authService.UpdateSpeciesAsync(dto);

            if (!ok)
            {
                await Application.Current!.MainPage!.DisplayAlert("Error", "Failed to save species mapping", "OK");
                return;
            }

            await Application.Current!.MainPage!.DisplayAlert("Success", "Species mapping saved", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
