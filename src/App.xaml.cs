/*
 * Opens the app's window on a LoginPage resolved from the service container, so the page arrives
 * with its registered dependencies.
 */
using Microsoft.Extensions.DependencyInjection;
using VELVELIA.Mobile.Pages;

namespace VELVELIA.Mobile;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(_services.GetRequiredService<LoginPage>());
}
