using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

// Outside VELVELIA.Mobile itself, where the class would hide Microsoft.Maui.Graphics.Colors from the pages.
namespace VELVELIA.Mobile.Resources.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Colors : ResourceDictionary
{
	public Colors()
	{
        // Loads the keys from Colors.xaml; without this call the dictionary stays empty.
        InitializeComponent();
    }
}
