using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Fennorix
{
    public static class Helpers
    {
        /// <summary>
        /// "#RRGGBB" for a colour, for example #1E88E5.
        /// </summary>
        public static string HexConverter(Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
        }

        /// <summary>
        /// "aNNa o'neil" becomes "Anna O'neil"; null stays null.
        /// </summary>
        public static string TitleCaseString(string s)
        {
            return s == null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        public static bool IsNullOrEmpty<T>(IEnumerable<T> e)
        {
            return e == null || !e.Any();
        }
    }
}
