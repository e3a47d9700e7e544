/*
 * Registration, the content API and the event provider through the example host's own Program,
 * with the SQL Server replacement (seeded with the CMS schema and the example's content) and the
 * ingestion API replacement started on free ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using IngestionApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the example host's Program in-process through WebApplicationFactory, pointing it by
    /// in-memory configuration at two servers. One is a SQL Server replacement seeded with the CMS
    /// schema, the example content and one broken article; the other is a running ingestion API
    /// replacement. xUnit creates a new instance for each test, so each test gets its own pair of
    /// servers, started in the constructor and stopped in Dispose. The tests cover the access-token
    /// check, the content listing, and the paged export with per-item errors. They also cover the
    /// publish event reaching the ingestion API and the startup validation of configuration.
    /// </summary>
    public class ExampleHostTests : IDisposable
    {
        // An article whose Number property does not parse, so it fails to load.
        private const string BrokenArticle = @"
INSERT INTO tblContent VALUES (6, '3f2504e0-4f89-41d3-9a0c-0305e82c3306', 1, 0);
INSERT INTO tblContentLanguage VALUES (6, 1, 4);
INSERT INTO tblContentProperty VALUES (6, 1, 'Views', 1, 'many');";

        private readonly TdsServer _sqlServer;
        private readonly WebApplication _ingestionApi;

        public ExampleHostTests()
        {
            _sqlServer = new TdsServer(0, File.ReadAllText("../../../../stubs/SqlServer/cms-schema.sql"),
                File.ReadAllText("../../../../example/content.sql"), BrokenArticle);
            _sqlServer.Start();
            // Port 0 lets the ingestion API bind a free port. Host reads the real address back
            // from the server's address feature after StartAsync.
            _ingestionApi = IngestionApi.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--contentRoot", "../../../../stubs/IngestionApi" });
            _ingestionApi.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            _ingestionApi.StopAsync().GetAwaiter().GetResult();
            _sqlServer.Dispose();
        }

        private WebApplicationFactory<Program> Host(params (string Key, string Value)[] overrides)
        {
            // The content API path carries a doubled slash and a trailing slash, while the
            // requests below use /api/content/. They therefore only succeed if the host normalizes
            // the configured path.
            var settings = new Dictionary<string, string>
            {
                ["ConnectionStrings:EPiServerDB"] = $"Data Source=127.0.0.1,{_sqlServer.Port};User ID=test;Password=test;Encrypt=False",
                ["IxteMex:IngestionApiUrl"] = _ingestionApi.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First(),
                ["IxteMex:ContentApiPath"] = "/api//content/"
            };
            // Overrides are applied after the defaults, so a test can replace any default that has
            // the same key.
            foreach (var (key, value) in overrides) settings[key] = value;

            return new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
                b.ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings)));
        }

        private static async Task<(HttpStatusCode, JsonElement)> Get(HttpClient client, string url, string token = "example-access-token")
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A null token leaves the header out entirely, which the tests use to check the
            // unauthorized response.
            if (token != null) request.Headers.Add("X-IxteMex-Access-Token", token);
            var response = await client.SendAsync(request);
            // The body is always parsed as JSON, so every status the tests check, including 401
            // and 400, must come back with a JSON body. Otherwise JsonDocument.Parse throws.
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        [Fact]
        public async Task ListsTypesAndLanguagesBehindTheAccessToken()
        {
            using (var host = Host())
            {
                var client = host.CreateClient();

                var (status, body) = await Get(client, "/api/content/types");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(new[] { "ArticlePage", "NewsPage" }, body.GetProperty("data").GetProperty("types").EnumerateArray().Select(t => t.GetString()));
                Assert.Equal(new[] { "en", "sv" }, body.GetProperty("data").GetProperty("languages").EnumerateArray().Select(t => t.GetString()));

                Assert.Equal(HttpStatusCode.Unauthorized, (await Get(client, "/api/content/types", null)).Item1);
                Assert.Equal(HttpStatusCode.Unauthorized, (await Get(client, "/api/content/NewsPage", "wrong")).Item1);
            }
        }

        [Fact]
        public async Task ExportsPagesByTokenWithItemErrors()
        {
            using (var host = Host())
            {
                var client = host.CreateClient();

                var (status, first) = await Get(client, "/api/content/ArticlePage?limit=2");
                Assert.Equal(HttpStatusCode.OK, status);
                var items = first.GetProperty("data").EnumerateArray().ToList();
                Assert.Equal("Getting started", items[0].GetProperty("Title_en").GetString());
                Assert.Equal("Kom igång", items[0].GetProperty("Title_sv").GetString());
                // The first item has titles in both languages, while the second has no sv title,
                // so a language that lacks a published version contributes no keys.
                Assert.False(items[1].TryGetProperty("Title_sv", out _));

                var (_, second) = await Get(client, first.GetProperty("paging").GetProperty("next").GetString());
                Assert.Equal("Retired article", second.GetProperty("data")[0].GetProperty("Title_en").GetString());
                // The broken article fails to load, so the second page holds one item in data. The
                // failure is reported under errors by its GUID instead of failing the whole
                // response.
                Assert.Equal(1, second.GetProperty("data").GetArrayLength());
                Assert.Equal("3f2504e0-4f89-41d3-9a0c-0305e82c3306", second.GetProperty("errors")[0].GetProperty("contentGuid").GetString());
                Assert.True(second.GetProperty("paging").TryGetProperty("previous", out _));
                Assert.False(second.GetProperty("paging").TryGetProperty("next", out _));

                var (_, news) = await Get(client, "/api/content/NewsPage");
                Assert.Equal(new[] { "en", "sv" }, news.GetProperty("data")[0].GetProperty("Languages").EnumerateArray().Select(l => l.GetString()));

                Assert.Equal(HttpStatusCode.BadRequest, (await Get(client, "/api/content/UnknownPage")).Item1);
                // A token that is valid base64 but not a usable paging token is rejected with 400
                // rather than treated as the first page.
                Assert.Equal(HttpStatusCode.BadRequest, (await Get(client, "/api/content/ArticlePage?token=bm90LWEtdG9rZW4=")).Item1);
            }
        }

        [Fact]
        public async Task PublishEventSendsMappedContentToTheIngestionApi()
        {
            // The ingestion API keeps received documents in this singleton dictionary, which is
            // read directly to see what the host sent.
            var documents = _ingestionApi.Services.GetRequiredService<ConcurrentDictionary<Guid, PublishedDocument>>();

            using (var host = Host())
            {
                var client = host.CreateClient();

                Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/cms/content/3f2504e0-4f89-41d3-9a0c-0305e82c3301/published", null)).StatusCode);
                var document = Assert.Single(documents.Values);
                // Neither the job id nor the ledger id is set in Host, so these expected values
                // come from the example's own configuration.
                Assert.Equal(Guid.Parse("c3d4e5f6-a7b8-4c9d-8e0f-1a2b3c4d5e6f"), document.JobId);
                Assert.Equal(Guid.Parse("9b2d7c1e-5f3a-4e8b-a6d4-2c1b0a9f8e7d"), document.LedgerId);
                Assert.Contains("Getting started", document.Body);

                await client.PostAsync("/cms/content/00000000-0000-0000-0000-0000000000ff/published", null);
                await client.PostAsync("/cms/content/7c9e6679-7425-40de-944b-e07fc1f90ae1/published", null);
                // Neither of the two further GUIDs adds a document, so the dictionary still holds
                // only the one from the first event.
                Assert.Single(documents.Values);
            }
        }

        [Fact]
        public void StartupRejectsMissingLedgerIdAndUnknownLanguage()
        {
            using (var host = Host(("IxteMex:LedgerId", Guid.Empty.ToString())))
            {
                // CreateClient starts the host, so a configuration validation failure surfaces
                // here as InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => host.CreateClient());
            }

            using (var host = Host(("IxteMex:Language:Supported:0", "not a culture")))
            {
                Assert.Throws<InvalidOperationException>(() => host.CreateClient());
            }
        }
    }
}
