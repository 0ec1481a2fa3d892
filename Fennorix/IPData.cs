using System.Collections.Generic;

namespace Fennorix
{
    /// <summary>
    /// The IP-location service's answer: {"languages":[{"name": …}]}.
    /// </summary>
    public class IPData
    {
        public List<Language> Languages { get; set; }

        public class Language
        {
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// One translated string of the locale API.
    /// </summary>
    public class Localization
    {
        public string Key { get; set; }
        public string Translation { get; set; }
    }
}
