/*
 * Holds the module settings bound through the options pattern, with defaults for the connection
 * string name, API addresses and content API path. It also holds the registered content type
 * loaders, looked up by type name. ModulePostConfigureOptions runs after binding; it throws
 * InvalidOperationException when required values are missing and normalizes ContentApiPath in
 * place.
 */
using IxteMex.Optimizely.Search.Interfaces;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxteMex.Optimizely.Search.Models
{
    public class ModuleOptions
    {
        /// <summary>
        /// Only code inside the assembly can reach it, and it is assigned once, in the constructor.
        /// </summary>
        internal List<IContentTypeLoader> ContentTypeLoaders { get; private set; }
        public string AccessToken { get; set; }
        public string DatabaseConnectionStringName { get; set; }
        public Guid ClientApiKey { get; set; }
        public Guid ServerApiKey { get; set; }
        public Guid TelemetryKey { get; set; }
        public Guid SubscriptionId { get; set; }
        public Guid LedgerId { get; set; }
        public string IngestionApiUrl { get; set; }
        public string SearchApiUrl { get; set; }
        public Dictionary<string, Guid> EventProvider { get; set; }
        public LanguageOptions Language { get; set; }
        public string ContentApiPath { get; set; }

        public ModuleOptions()
        {
            ContentTypeLoaders = new List<IContentTypeLoader>();
            EventProvider = new Dictionary<string, Guid>();
            Language = new LanguageOptions();
            
            DatabaseConnectionStringName = Constants.DefaultDatabaseConnectionStringName;
            IngestionApiUrl = "https://ingestion.searchvendor.example";
            SearchApiUrl = "https://api.searchvendor.example";
            ContentApiPath = Constants.DefaultContentApiPath;
        }

        /// <summary>
        /// SingleOrDefault gives null for an unknown name and throws if two loaders share it.
        /// TypeName is the short type name, so same-named types from different namespaces collide.
        /// </summary>
        public IContentTypeLoader GetContentTypeLoader(string typeName) => ContentTypeLoaders.SingleOrDefault(t => t.TypeName == typeName);

        public IEnumerable<string> ListConfiguredContentTypeLoaderNames() => ContentTypeLoaders.Select(ct => ct.TypeName);
    }

    public class ModulePostConfigureOptions : IPostConfigureOptions<ModuleOptions>
    {
        public void PostConfigure(string name, ModuleOptions options)
        {
            // CmsContentDataStore picks its connection string by this name.
            if (string.IsNullOrEmpty(options.DatabaseConnectionStringName))
            {
                throw new InvalidOperationException("DatabaseConnectionStringName must be provided in ModuleOptions");
            }

            try
            {
                _ = options.Language.DistinctSupportedCultures().ToList();
            }
            catch (CultureNotFoundException ex)
            {
                throw new InvalidOperationException("Unknown language code provided in ModuleOptions.LanguageOptions", ex);
            }


            // When EventProvider has any entry, the values PublishService puts into its base
            // address and headers must be set, and the ingestion URL must parse as absolute.
            if (options.EventProvider.Keys.Count > 0)
            {
                if (options.SubscriptionId == Guid.Empty)
                {
                    throw new InvalidOperationException("SubscriptionId must be provided in ModuleOptions");
                }

                if (options.LedgerId == Guid.Empty)
                {
                    throw new InvalidOperationException("LedgerId must be provided in ModuleOptions");
                }

                if (options.ServerApiKey == Guid.Empty)
                {
                    throw new InvalidOperationException("ServerApiKey must be provided in ModuleOptions when EventProvider values are specified");
                }

                try
                {
                    // Only checks that the URL parses; the Uri instance is discarded.
                    _ = new Uri(options.IngestionApiUrl, UriKind.Absolute);
                }
                catch (UriFormatException ex)
                {
                    throw new InvalidOperationException("Incorrect value '" + options.IngestionApiUrl + "' provided for IngestionApiDomain", ex);
                }

            }

            // Strip leading and trailing slashes from ContentApiPath
            if (!string.IsNullOrEmpty(options.ContentApiPath))
            {
                // Empty segments are dropped, so '/api/content/' becomes 'api/content' and 'a//b'
                // becomes 'a/b'.
                var contentApiSegments = options.ContentApiPath.Split('/').Where(p => !string.IsNullOrEmpty(p));
                options.ContentApiPath = string.Join('/', contentApiSegments);
            }
            else
            {
                throw new InvalidOperationException("Unknown ContentApiPath provided in ModuleOptions");
            }
        }
    }
}
