/*
 * Builds the app and fills its service container: one shared HttpClient, and the backend, photo,
 * local database and sync services as single instances, while view models and pages are made new
 * on each request, so each page resolved from it is a new instance over the same services.
 */
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Pages;
using VELVELIA.Mobile.Pages.Brooders;
using VELVELIA.Mobile.Pages.Photos;
using VELVELIA.Mobile.Pages.Production;
using VELVELIA.Mobile.Pages.Profile;
using VELVELIA.Mobile.Pages.Reports;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // The backend's address is a setting, so each install points at its own server.
        builder.Services.AddSingleton(_ => new HttpClient
        {
            BaseAddress = Uri.TryCreate(Preferences.Default.Get("ApiBaseUrl", string.Empty), UriKind.Absolute, out var apiBaseUrl) ? apiBaseUrl : null
        });
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<PhotoService>();
        builder.Services.AddSingleton<LocalDbContext>();
        builder.Services.AddSingleton<InitialSyncService>();
        builder.Services.AddSingleton<PushSyncService>();

        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<ChangePasswordViewModel>();
        builder.Services.AddTransient<BrooderManagementViewModel>();
        builder.Services.AddTransient<CurrentStockViewModel>();

        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<ChangePasswordPage>();
        builder.Services.AddTransient<ProfileUpdatePage>();
        builder.Services.AddTransient<BrooderManagementPage>();
        builder.Services.AddTransient<CurrentStockPage>();
        builder.Services.AddTransient<ProductionPage>();
        builder.Services.AddTransient<ProductionReportPage>();
        builder.Services.AddTransient<PhotographPage>();

        return builder.Build();
    }
}
