/*
 * Fixed names and defaults that the module shares: request header names, external service base
 * addresses, database connection and language defaults, the content API path, the event provider
 * name and the configuration section.
 */
namespace IxteMex.Optimizely.Search
{
    public static class Constants
    {
        public const string RequestHeaderAccessToken = "X-IxteMex-Access-Token";
        public const string RequestHeaderSubscriptionId = "SubscriptionId";
        public const string RequestHeaderApiKey = "ApiKey";

        public const string UrlApiIngestion = "https://ingestion.ixtemex.example";
        public const string UrlApiSearch = "https://api.ixtemex.example";

        public const string DefaultDatabaseConnectionStringName = "EPiServerDB";
        public const string LanguageDefaultPrimaryLanguageCode = "en";

        public const string DefaultContentApiPath = "api/content";

        public const string BasicEventProviderName = "IxteMexBasicEventProvider";
        /// <summary>
        /// Name of the configuration section that ModuleOptions is bound to when the content
        /// services are registered.
        /// </summary>
        public const string RootConfigurationNodeName = "IxteMex";
    }
}
