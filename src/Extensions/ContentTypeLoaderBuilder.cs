/*
 * Collects content type loaders. Add<T> makes a loader with default options and lets the caller
 * adjust them. Build hands back the same list, not a copy, so later Add calls still show up in it.
 */
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using EPiServer.Core;
using System;
using System.Collections.Generic;

namespace IxteMex.Optimizely.Search.Extensions
{
    public class ContentTypeLoaderBuilder
    {
        private readonly List<IContentTypeLoader> _contentTypeLoaders;

        public ContentTypeLoaderBuilder()
        {
            _contentTypeLoaders = new List<IContentTypeLoader>();
        }

        public void Add<T>(Action<ContentTypeLoaderOptions<T>> configureOptions = null) where T : IContent
        {
            var contentTypeLoader = new ContentTypeLoader<T>();

            // Fresh options replace those the loader's constructor made, so only the defaults plus
            // the callback's changes apply.
            var contentTypeLoaderOptions = new ContentTypeLoaderOptions<T>();
            configureOptions?.Invoke(contentTypeLoaderOptions);

            contentTypeLoader.Options = contentTypeLoaderOptions;

            _contentTypeLoaders.Add(contentTypeLoader);
        }

        /// <summary>
        /// Adds the given loader as is, with no check for an existing loader with the same
        /// TypeName.
        /// </summary>
        public void Add(IContentTypeLoader contentTypeLoader) => _contentTypeLoaders.Add(contentTypeLoader);
        
        public List<IContentTypeLoader> Build() => _contentTypeLoaders;
    }
}
