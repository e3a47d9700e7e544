using System;
using System.Collections.Generic;
using System.Reflection;
using IxteMex.Optimizely.Search.EventProviders;
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using IxteMex.Optimizely.Search.Services;
using EPiServer.Events;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace IxteMex.Optimizely.Search.Extensions
{
    public static class StartupExtensions
    {
        /// <summary>
        ///     Configures services calls for the content services module
        /// </summary>
        /// <param name="services">Containing IServiceCollection to configure</param>
        /// <returns>The same service collection</returns>
        public static IServiceCollection AddIxteMexContentServices(this IServiceCollection services) =>
            AddIxteMexContentServices(services, _ => { });

        /// <summary>
        ///     Configures services calls for the content services module
        /// </summary>
        /// <param name="services">Containing IServiceCollection to configure</param>
        /// <param name="configureOptions">Configuration of ModuleOptions</param>
        /// <returns>The same service collection</returns>
        public static IServiceCollection AddIxteMexContentServices(this IServiceCollection services,
            Action<ModuleOptions> configureOptions)
        {
            services.TryAddSingleton<ICmsContentDataStore, CmsContentDataStore>();
            services.TryAddSingleton<ITokenPagingService, TokenPagingService>();

            services.TryAddSingleton<IPostConfigureOptions<ModuleOptions>, ModulePostConfigureOptions>();
            services.AddOptions<ModuleOptions>().BindConfiguration(Constants.RootConfigurationNodeName).Configure(configureOptions);

            return services;
        }

        /// <summary>
        ///     Configures services calls for the event provider component
        /// </summary>
        /// <param name="services">Containing IServiceCollection to configure</param>
        /// <returns>The same service collection</returns>
        public static IServiceCollection AddIxteMexEventProvider(this IServiceCollection services)
        {
            services.AddEventProvider<BasicEventProvider>();

            services.TryAddSingleton<IPublishService, PublishService>();
            services.AddHttpClient<IPublishService, PublishService>();

            return services;
        }

        /// <summary>
        /// Configures MVC route handling for the content API controllers
        /// </summary>
        /// <param name="mvcBuilder">Containing IMvcBuilder to configure</param>
        /// <returns>The same controller builder</returns>
        public static IMvcBuilder AddIxteMexContentApiControllers(this IMvcBuilder mvcBuilder)
        {
            mvcBuilder.AddApplicationPart(Assembly.GetExecutingAssembly());

            return mvcBuilder;
        }

        /// <summary>
        /// Registers content API endpoints
        /// </summary>
        /// <param name="endpoints">Containing IEndpointRouteBuilder to configure</param>
        public static IEndpointRouteBuilder MapIxteMexContentApiEndpoints(this IEndpointRouteBuilder endpoints)
        {
            var moduleOptions = endpoints.ServiceProvider.GetRequiredService<IOptions<ModuleOptions>>();
            var opt = moduleOptions.Value;

            endpoints.MapControllerRoute("ContentApiAllowedTypes", $"/{opt.ContentApiPath}/types",
                new
                {
                    controller = "ContentApi",
                    action = "GetAllowedTypes"
                });

            endpoints.MapControllerRoute("ContentApiTypeNameQuery", $"/{opt.ContentApiPath}/{{typeName}}",
                new
                {
                    controller = "ContentApi",
                    action = "GetContentByTypeName"
                });

            return endpoints;
        }

        /// <summary>
        /// Register multiple content type loaders for indexing
        /// </summary>
        /// <param name="options">Module options</param>
        /// <param name="configureBuilder">Option configuration</param>
        /// <returns>Configured IContentTypeLoader List</returns>
        public static List<IContentTypeLoader> UseContentTypeLoaders(this ModuleOptions options, Action<ContentTypeLoaderBuilder> configureBuilder)
        {
            var builder = new ContentTypeLoaderBuilder();
            configureBuilder.Invoke(builder);

            options.ContentTypeLoaders.AddRange(builder.Build());

            return options.ContentTypeLoaders;
        }
    }
}
