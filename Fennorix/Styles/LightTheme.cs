/*
 * Both themes go through Theme.Apply. It writes the eleven colour strings into static App fields
 * and sets a new ResourceDictionary of Color values on the given element, under fixed keys. The
 * key names match the App.Theme_ field names without their prefix.
 */
using Xamarin.Forms;

namespace Fennorix.Styles
{
    /// <summary>
    /// Light colours: sets the App.Theme_* strings and carries them as colour resources.
    /// </summary>
    public class LightTheme : ContentView
    {
        public LightTheme()
        {
            // Arguments are positional, in this order: background, text, alt text, heading,
            // checked-in, entry, alt background, placeholder, switch, graph, tag. Swapping two of
            // them swaps those colours without any error.
            Theme.Apply(this, "#FFFFFF", "#212121", "#757575", "#1E88E5", "#43A047", "#FFFFFF", "#F5F5F5", "#9E9E9E", "#1E88E5", "#1E88E5", "#E3F2FD");
        }
    }

    /// <summary>
    /// Apply changes global App state, so whichever theme was constructed last sets the App.Theme_
    /// values.
    /// </summary>
    static class Theme
    {
        public static void Apply(VisualElement theme, string background, string text, string altText, string heading, string checkedIn,
            string entry, string altBackground, string placeholder, string switchColor, string graph, string tag)
        {
            App.Theme_BackgroundColor = background;
            App.Theme_TextColor = text;
            App.Theme_AltTextColor = altText;
            App.Theme_HeadingColor = heading;
            App.Theme_CheckedInColor = checkedIn;
            App.Theme_EntryColor = entry;
            App.Theme_AltBackgroundColor = altBackground;
            App.Theme_PlaceholderColor = placeholder;
            App.Theme_SwitchColor = switchColor;
            App.Theme_GraphColor = graph;
            App.Theme_TagColor = tag;

            // This assignment replaces the element's resources instead of merging into them.
            // Color.FromHex parses the same "#RRGGBB" strings that were stored on App.
            theme.Resources = new ResourceDictionary
            {
                { "BackgroundColor", Color.FromHex(background) },
                { "TextColor", Color.FromHex(text) },
                { "AltTextColor", Color.FromHex(altText) },
                { "HeadingColor", Color.FromHex(heading) },
                { "CheckedInColor", Color.FromHex(checkedIn) },
                { "EntryColor", Color.FromHex(entry) },
                { "AltBackgroundColor", Color.FromHex(altBackground) },
                { "PlaceholderColor", Color.FromHex(placeholder) },
                { "SwitchColor", Color.FromHex(switchColor) },
                { "GraphColor", Color.FromHex(graph) },
                { "TagColor", Color.FromHex(tag) }
            };
        }
    }
}
