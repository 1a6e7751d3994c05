using System.Threading.Tasks;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Layouts;

namespace VELVELIA.Mobile.Pages.Photos;

public partial class PhotographPage : ContentPage
{
    public PhotographPage(PhotoService photoService)
    {
        InitializeComponent();
        BindingContext = new PhotographViewModel(photoService);
    }

    /// <summary>
    /// Permissions are requested on every appearance.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RequestStoragePermissionsAsync();
    }

    /// <summary>
    /// Android 13 (API 33) and later grant photo access through the photos permission; older
    /// versions use storage read and write. Results are ignored, so denial is not handled here.
    /// </summary>
    private static async Task RequestStoragePermissionsAsync()
    {
        await Permissions.RequestAsync<Permissions.Camera>();

        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            await Permissions.RequestAsync<Permissions.Photos>();
            return;
        }

        await Permissions.RequestAsync<Permissions.StorageRead>();
        await Permissions.RequestAsync<Permissions.StorageWrite>();
    }
}
