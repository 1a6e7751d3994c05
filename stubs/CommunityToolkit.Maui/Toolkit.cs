// Stand-in for the CommunityToolkit.Maui package, which no registry here serves.
// It holds only the members the app calls: Popup with CloseAsync, ShowPopupAsync,
// IsStringNotNullOrEmptyConverter and AppThemeColor, under the toolkit's XAML namespace.
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui")]

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A view shown over the page as a modal page until CloseAsync is called.</summary>
    public class Popup : ContentView
    {
        internal TaskCompletionSource<object?>? Result;
        internal ContentPage? Host;

        public async Task CloseAsync(object? result = null)
        {
            var host = Host;
            Host = null;
            if (host != null && host.Navigation.ModalStack.Contains(host))
                await host.Navigation.PopModalAsync();
            Result?.TrySetResult(result);
        }
    }

    public static class PopupExtensions
    {
        public static async Task<object?> ShowPopupAsync(this Page page, Popup popup)
        {
            popup.Result = new TaskCompletionSource<object?>();
            popup.Host = new ContentPage { Content = popup };
            await page.Navigation.PushModalAsync(popup.Host);
            return await popup.Result.Task;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class IsStringNotNullOrEmptyConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !string.IsNullOrEmpty(value as string);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

namespace CommunityToolkit.Maui
{
    /// <summary>A colour with a light and a dark value; it converts to the one of the app's theme.</summary>
    public class AppThemeColor
    {
        public Color? Light { get; set; }
        public Color? Dark { get; set; }

        public static implicit operator Color?(AppThemeColor themeColor)
            => Application.Current?.RequestedTheme == AppTheme.Dark ? themeColor.Dark : themeColor.Light;
    }
}
