using System.Collections.Generic;
using System.Linq;

namespace Fennorix.Services
{
    public static class TranslatableServices
    {
        /// <summary>
        /// Overwrites each key of tr, in place, with its translation when that is not blank.
        /// </summary>
        public static void Translate(this object page, IDictionary<string, string> tr, IDictionary<string, string> translations)
        {
            if (translations == null)
                return;

            foreach (var key in tr.Keys.ToList())
            {
                if (translations.TryGetValue(key, out var translation) && !string.IsNullOrWhiteSpace(translation))
                    tr[key] = translation;
            }
        }
    }
}
