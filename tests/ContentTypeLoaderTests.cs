/*
 * One item loaded in all supported and published languages by a loader that
 * ContentTypeLoaderBuilder.Add<T> makes, from an IContentLoader test double.
 */
using System;
using System.Globalization;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using IxteMex.Optimizely.Search.Extensions;
using IxteMex.Optimizely.Search.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives a loader built by ContentTypeLoaderBuilder through a stub IContentLoader. The stub
    /// returns a new instance per language, with a Title naming that language and an Empty property
    /// that has no value. The tests check which languages get loaded, the order and names of the
    /// output keys, and the AfterContentLoad hook. They also cover identity-only output and the
    /// null result when no language qualifies.
    /// </summary>
    public class ContentTypeLoaderTests
    {
        public class Page : ContentData
        {
        }

        private class LanguageContentLoader : IContentLoader
        {
            public T Get<T>(Guid contentGuid, LoaderOptions settings) where T : IContentData
            {
                var content = Activator.CreateInstance<T>();
                // Single throws unless exactly one LanguageLoaderOption is passed, so each call
                // from the loader under test must name one language.
                var language = settings.OfType<LanguageLoaderOption>().Single().Language.Name;
                content.Property.Add(new PropertyData { Name = "Title", Type = PropertyDataType.String, Value = "Title " + language });
                content.Property.Add(new PropertyData { Name = "Empty", Type = PropertyDataType.String });
                return content;
            }
        }

        private static readonly CultureInfo[] Supported = { new CultureInfo("en"), new CultureInfo("sv"), new CultureInfo("de") };

        /// <summary>
        /// Of the published en, sv and fi, only en and sv are also in Supported, so the loader
        /// should fetch just those two. Deleted is set to true so its copy into the output can be
        /// checked.
        /// </summary>
        private static readonly ContentSummary Summary = new ContentSummary
        {
            IdGuid = Guid.NewGuid(), ContentTypeName = "Page", Deleted = true, PublishedLanguages = "en|sv|fi"
        };

        private static IxteMex.Optimizely.Search.Interfaces.IContentTypeLoader Build(Action<ContentTypeLoaderOptions<Page>> configure)
        {
            // Registers one loader for Page; Single then fails if Build returns any other number
            // of loaders.
            var builder = new ContentTypeLoaderBuilder();
            builder.Add(configure);
            return builder.Build().Single();
        }

        [Fact]
        public void LoadsPublishedSupportedLanguagesWithIdentity()
        {
            string[] seen = null;
            var output = Build(o => o.AfterContentLoad = (items, result) => { seen = items.Keys.ToArray(); result["Extra"] = 1; })
                .LoadContent(Summary, new LanguageContentLoader(), Supported);

            Assert.Equal(new[] { "en", "sv" }, seen);
            // No Empty_en or Empty_sv key is expected, so properties without a value are left out.
            // The Extra key added by the hook comes after the per-language Title keys.
            Assert.Equal(new[] { "IdGuid", "ContentTypeName", "Deleted", "Title_en", "Title_sv", "Extra" }, output.Keys);
            Assert.Equal("Title sv", output["Title_sv"]);
            Assert.Equal(true, output["Deleted"]);
        }

        [Fact]
        public void IdentityOnlyWithoutPropertiesAndNullWithoutLanguages()
        {
            var identityOnly = Build(o => o.OutputIncludeProperties = false).LoadContent(Summary, new LanguageContentLoader(), Supported);
            Assert.Equal(new[] { "IdGuid", "ContentTypeName", "Deleted" }, identityOnly.Keys);

            var finnishOnly = new ContentSummary { IdGuid = Guid.NewGuid(), PublishedLanguages = "fi" };
            // A null configure delegate is accepted. Here fi is published but not supported, which
            // leaves no language to load, so the result is null.
            Assert.Null(Build(null).LoadContent(finnishOnly, new LanguageContentLoader(), Supported));
        }
    }
}
