/*
 * Per-content-type settings with defaults that callers can override through the builder's
 * configure callback.
 */
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxteMex.Optimizely.Search.Models
{
    public class ContentTypeLoaderOptions<T>
    {
        /// <summary>
        /// An optional method that is run at the very end of the content export. Multiple languages for content will be provided for multilingual content types.
        /// </summary>
        public Action<IReadOnlyDictionary<string, T>, Dictionary<string, object>> AfterContentLoad { get; set; }
        /// <summary>
        /// A value indicating whether all of the content type properties should be included in the output. Set to false only if you are including a content type just to remove / update existing entries added elsewhere.
        /// </summary>
        public bool OutputIncludeProperties { get; set; }
        /// <summary>
        /// A method to specify specialised LoaderOptions for this content type. By default true versions of each language are loaded.
        /// </summary>
        public Func<CultureInfo, LoaderOptions> UseLoaderOptions { get; set; }

        public ContentTypeLoaderOptions()
        {
            // The no-op default lets the hook be invoked without a null check.
            AfterContentLoad = (_, __) => { };
            OutputIncludeProperties = true;
            // The default asks for the given culture specifically. ContentTypeLoader calls this
            // once per language it loads, so each dictionary entry holds that language's version.
            UseLoaderOptions = (cultureInfo) =>
            {
                var loaderOptions = new LoaderOptions();
                loaderOptions.Add(LanguageLoaderOption.Specific(cultureInfo));
                return loaderOptions;
            };
        }

    }
}
