/*
 * Turns one content summary into a dictionary using the CMS content loader and the supported
 * cultures. The API controller reports a null return as an error.
 */
using System.Collections.Generic;
using System.Globalization;
using IxteMex.Optimizely.Search.Models;
using EPiServer;

namespace IxteMex.Optimizely.Search.Interfaces
{
    public interface IContentTypeLoader
    {
        public string TypeName { get; }

        Dictionary<string, object> LoadContent(ContentSummary contentSummary, IContentLoader contentLoader,
            IEnumerable<CultureInfo> supportedLanguages);
    }
}
