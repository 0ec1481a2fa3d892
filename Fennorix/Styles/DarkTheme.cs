using Xamarin.Forms;

namespace Fennorix.Styles
{
    /// <summary>
    /// Dark colours for NightMode: sets the App.Theme_* strings and carries them as colour
    /// resources.
    /// </summary>
    public class DarkTheme : ContentView
    {
        public DarkTheme()
        {
            Theme.Apply(this, "#121212", "#FFFFFF", "#BDBDBD", "#64B5F6", "#66BB6A", "#212121", "#1E1E1E", "#757575", "#64B5F6", "#64B5F6", "#0D47A1");
        }
    }
}
