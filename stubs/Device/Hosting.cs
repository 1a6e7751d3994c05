// Stand-in for the phone: the platform side of MAUI. Handlers without platform views for the
// application, the window, pages and navigation pages, and the MauiContext's services: the app's
// own container plus the host's handlers and its DisplayAlert delegate.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;

namespace VELVELIA.Device;

/// <summary>Handler of the application and the window: gives a new window content a handler, ends on Terminate.</summary>
internal sealed class HostHandler(Action quit) : ElementHandler<IElement, object>(
    new PropertyMapper<IElement, HostHandler>
    {
        [nameof(IWindow.Content)] = (h, v) => (v as IWindow)?.Content?.ToHandler(h.MauiContext!),
    },
    new CommandMapper<IElement, HostHandler>
    {
        ["Terminate"] = (h, v, a) => h.Quit(),
    })
{
    void Quit() => quit();
    protected override object CreatePlatformElement() => new();
}

/// <summary>Handler of a page: no platform view; it lets the page know it is on screen.</summary>
internal sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageHandler>())
{
    protected override object CreatePlatformView() => new();
}

/// <summary>Handler of a navigation page: each requested stack is shown at once.</summary>
internal sealed class StackHandler() : ViewHandler<IStackNavigationView, object>(
    new PropertyMapper<IStackNavigationView, StackHandler>(),
    new CommandMapper<IStackNavigationView, StackHandler>
    {
        [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) =>
        {
            var request = (NavigationRequest)a!;
            foreach (var page in request.NavigationStack) page.ToHandler(h.MauiContext!);
            v.NavigationFinished(request.NavigationStack);
        },
    })
{
    protected override object CreatePlatformView() => new();
}

internal sealed class HandlerFactory(Action quit) : IMauiHandlersFactory
{
    public Type? GetHandlerType(Type type) =>
        typeof(NavigationPage).IsAssignableFrom(type) ? typeof(StackHandler)
        : typeof(Page).IsAssignableFrom(type) ? typeof(PageHandler)
        : typeof(IApplication).IsAssignableFrom(type) || typeof(IWindow).IsAssignableFrom(type) ? typeof(HostHandler)
        : null;

    public IElementHandler? GetHandler(Type type) => GetHandlerType(type) switch
    {
        { } t when t == typeof(StackHandler) => new StackHandler(),
        { } t when t == typeof(PageHandler) => new PageHandler(),
        { } t when t == typeof(HostHandler) => new HostHandler(quit),
        _ => null,
    };

    public IElementHandler? GetHandler<T>() where T : IElement => GetHandler(typeof(T));
    public IMauiHandlersCollection GetCollection() => throw new NotSupportedException("The phone stand-in has a fixed set of handlers.");
    public object? GetService(Type serviceType) => GetHandler(serviceType);
}

/// <summary>The MauiContext's services: the app's container, the host's handlers and alert delegate.</summary>
internal sealed class HostServices(IServiceProvider app, IMauiHandlersFactory handlers, Func<Page, AlertArguments, Task<bool>> alert)
    : IServiceProvider, IKeyedServiceProvider
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public object? GetService(Type serviceType) => serviceType == typeof(IMauiHandlersFactory) ? handlers : app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey as string == AlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) ? alert
        : ((IKeyedServiceProvider)app).GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? ((IKeyedServiceProvider)app).GetRequiredKeyedService(serviceType, serviceKey);
}
