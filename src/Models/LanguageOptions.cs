/*
 * Holds the primary and optional languages and merges them into one distinct list of codes or
 * cultures.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxteMex.Optimizely.Search.Models
{
    public class LanguageOptions
    {
        /// <summary>
        /// Content that has not been explicitly translated is shown in this language.
        /// </summary>
        public string Primary { get; set; }
        /// <summary>
        /// A list of optional languages to check for translations.
        /// </summary>
        public string[] Supported { get; set; }

        public LanguageOptions()
        {
            Primary = Constants.LanguageDefaultPrimaryLanguageCode;
        }

        /// <summary>
        /// Primary comes first, then Supported when set, with repeats removed; for example, Primary
        /// en with Supported [sv, en] yields en and sv once each.
        /// </summary>
        public IEnumerable<string> DistinctSupported()
        {
            var fullList = new List<string> { Primary };
            if (Supported != null) fullList.AddRange(Supported);
            return fullList.Distinct();
        }

        /// <summary>
        /// Each CultureInfo is created only when the sequence is enumerated, and again on every
        /// enumeration.
        /// </summary>
        public IEnumerable<CultureInfo> DistinctSupportedCultures() => DistinctSupported().Select(langCode => new CultureInfo(langCode));

    }
}
