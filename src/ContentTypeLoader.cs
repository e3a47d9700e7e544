/*
 * Wraps one content type T for the export, exposing its short type name for lookup and holding
 * per-type options. For one content summary, it passes the configured cultures and the summary's
 * published language codes to FilterTo, then loads one item per resulting culture through the CMS
 * content loader, using the options' UseLoaderOptions callback.
 */
using IxteMex.Optimizely.Search.Extensions;
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using EPiServer;
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxteMex.Optimizely.Search
{
    public class ContentTypeLoader<T> : IContentTypeLoader where T : IContent
    {
        private readonly Type _type;

        public string TypeName => _type.Name;

        public ContentTypeLoaderOptions<T> Options { get; set; }

        public ContentTypeLoader()
        {
            _type = typeof(T);
            Options = new ContentTypeLoaderOptions<T>();
        }

        /// <summary>
        /// Null when no language version was loaded; otherwise the summary's identity and, when
        /// OutputIncludeProperties is set, each non-null property of each language suffixed with
        /// that language's name (Title_en, Title_sv), then passed to AfterContentLoad.
        /// </summary>
        public Dictionary<string, object> LoadContent(ContentSummary contentSummary, IContentLoader contentLoader, IEnumerable<CultureInfo> supportedLanguages)
        {
            var items = LoadContentAllLangs(contentSummary, contentLoader, supportedLanguages);

            if (items.Count == 0) return null;

            var output = new Dictionary<string, object>
            {
                { "IdGuid", contentSummary.IdGuid },
                { "ContentTypeName", contentSummary.ContentTypeName },
                { "Deleted", contentSummary.Deleted }
            };

            if (Options.OutputIncludeProperties)
            {
                foreach (var item in items)
                {
                    foreach (var property in item.Value.Property)
                    {
                        var pair = property.ToBasicKeyValuePair("_" + item.Key);

                        if (pair.HasValue) output[pair.Value.Key] = pair.Value.Value;
                    }
                }
            }

            Options.AfterContentLoad(items, output);

            return output;
        }

        private Dictionary<string, T> LoadContentAllLangs(ContentSummary contentSummary, IContentLoader contentLoader, IEnumerable<CultureInfo> supportedLangs)
        {

            var result = new Dictionary<string, T>();

            var publishedLanguages = supportedLangs.FilterTo(contentSummary.LanguageCodes);

            foreach (var lang in publishedLanguages)
            {
                var item = contentLoader.Get<T>(contentSummary.IdGuid, Options.UseLoaderOptions(lang));
                // Keyed by CultureInfo.Name; Dictionary.Add throws if two cultures yield the same
                // name.
                result.Add(lang.Name, item);
            }

            return result;
            
        }

    }

}
