/*
 * CmsContentDataStore as AddIxteMexContentServices registers it, against the SQL Server
 * replacement seeded with the CMS schema and a short script.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Data;
using IxteMex.Optimizely.Search.Extensions;
using IxteMex.Optimizely.Search.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server replacement on a free port with the CMS schema and Seed, then
    /// registers the content services with only a DataAccessOptions connection string named
    /// EPiServerDB. It then resolves ICmsContentDataStore from the container. The single test runs
    /// paged queries by content type name and lookups by GUID, in both synchronous and asynchronous
    /// forms. It checks ids, languages, the deleted flag, and a null result for unknown GUIDs.
    /// </summary>
    public class CmsContentDataStoreTests
    {
        /// <summary>
        /// Content 3 is inserted before 1 and 2, and it is the only row whose last tblContent
        /// column is 1. Content 1 has three language rows: two end in 4, and the de row ends in 2.
        /// </summary>
        private const string Seed = @"
INSERT INTO tblContentType VALUES (1, 'ArticlePage', 'Page'), (2, 'NewsPage', 'Page');
INSERT INTO tblLanguageBranch VALUES (1, 'en'), (2, 'sv'), (3, 'de');
INSERT INTO tblContent VALUES (3, '00000000-0000-0000-0000-00000000000c', 1, 1), (1, '00000000-0000-0000-0000-00000000000a', 1, 0),
  (2, '00000000-0000-0000-0000-00000000000b', 1, 0), (4, '00000000-0000-0000-0000-00000000000d', 2, 0);
INSERT INTO tblContentLanguage VALUES (1, 1, 4), (1, 2, 4), (1, 3, 2), (2, 1, 4), (3, 2, 4), (4, 1, 4);";

        [Fact]
        public async Task QueriesPagesByTypeAndItemsByGuid()
        {
            using (var server = new TdsServer(0, File.ReadAllText("../../../../stubs/SqlServer/cms-schema.sql"), Seed))
            {
                server.Start();
                var services = new ServiceCollection();
                // An empty configuration is registered so the container has an IConfiguration. The
                // connection string reaches the store only through DataAccessOptions.
                services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
                services.Configure<DataAccessOptions>(o => o.ConnectionStrings.Add(new ConnectionStringOptions
                {
                    Name = "EPiServerDB",
                    ConnectionString = $"Data Source=127.0.0.1,{server.Port};User ID=test;Password=test;Encrypt=False"
                }));
                services.AddIxteMexContentServices();
                var store = services.BuildServiceProvider().GetRequiredService<ICmsContentDataStore>();

                // Offset 1 and count 2 over the ArticlePage rows 1, 2 and 3 give 2 and 3 only if
                // results are ordered by id. Insertion order would give 1 and 2.
                var page = (await store.QueryContentTypeAsync("ArticlePage", 1, 2)).ToList();
                Assert.Equal(new[] { 2, 3 }, page.Select(s => s.IdInt));
                Assert.Equal("sv", page[1].PublishedLanguages);
                Assert.True(page[1].Deleted);

                var first = store.QueryContentType("ArticlePage", 0, 1).Single();
                // Only the en and sv rows of content 1 are expected, so the de row, whose last
                // column is 2 rather than 4, is left out.
                Assert.Equal(new[] { "en", "sv" }, first.LanguageCodes);
                Assert.Equal("ArticlePage", first.ContentTypeName);

                // The uppercase hex digit still matches the lowercase seeded GUID because Guid
                // parsing ignores case.
                var byGuid = store.QueryContentById(new Guid("00000000-0000-0000-0000-00000000000D"));
                Assert.Equal("NewsPage", byGuid.ContentTypeName);
                Assert.Equal(4, (await store.QueryContentByIdAsync(byGuid.IdGuid)).IdInt);
                Assert.Null(await store.QueryContentByIdAsync(Guid.NewGuid()));
                Assert.Null(store.QueryContentById(Guid.NewGuid()));
            }
        }
    }
}
