using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace VELVELIA.Mobile;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Colors : ResourceDictionary
{
	public Colors()
	{
        // Loads the keys from Colors.xaml; without this call the dictionary stays empty.
        InitializeComponent();
    }
}
