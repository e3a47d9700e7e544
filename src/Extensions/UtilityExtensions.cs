/*
 * Small helpers for filtering cultures to configured codes, flattening a CMS property into a
 * name/value pair for indexing, and deserializing JSON HTTP content.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.Core;

namespace IxteMex.Optimizely.Search.Extensions
{
    public static class UtilityExtensions
    {
        /// <summary>
        /// Inner join on CultureInfo.Name using the default case-sensitive string equality. Order
        /// follows the culture sequence, and a duplicate code yields the matching culture twice.
        /// </summary>
        public static IEnumerable<CultureInfo> FilterTo(this IEnumerable<CultureInfo> cultureInfos,
            string[] languageCodes)
        {
            return cultureInfos.Join(languageCodes, culture => culture.Name, languageCode => languageCode,
                (culture, languageCode) => culture);
        }

        /// <summary>
        /// Returns null for null-valued properties and for types not listed. The suffix is appended
        /// to the key, so Title with suffix "_en" gives "Title_en". String types are stored as
        /// strings, and the other listed types keep their value as is.
        /// </summary>
        public static KeyValuePair<string, object>? ToBasicKeyValuePair(this PropertyData prop, string suffix = "")
        {
            if (prop.IsNull) return null;

            var fieldName = prop.Name + suffix;

            switch (prop.Type)
            {
                case PropertyDataType.Boolean:
                case PropertyDataType.Number:
                case PropertyDataType.FloatNumber:
                case PropertyDataType.Date:
                case (PropertyDataType)13:
                    return new KeyValuePair<string, object>(fieldName, prop.Value);
                case PropertyDataType.String:
                case PropertyDataType.LongString:
                    return new KeyValuePair<string, object>(fieldName, prop.Value.ToString());
                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the default JsonSerializer options, so property-name matching is case-sensitive.
        /// </summary>
        public static async Task<T> ReadJsonAsync<T>(this HttpContent content)
        {
            var contentStream = await content.ReadAsStreamAsync();

            return await JsonSerializer.DeserializeAsync<T>(contentStream);
        }
    }
}
