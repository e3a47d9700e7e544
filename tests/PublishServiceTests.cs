/*
 * PublishService as AddIxteMexEventProvider registers it, against the ingestion API
 * replacement started on a free port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxteMex.Optimizely.Search.Extensions;
using IxteMex.Optimizely.Search.Interfaces;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Builds IPublishService through the same registration calls a host uses. It reads from
    /// in-memory configuration naming the ingestion endpoint, subscription, ledger and server API
    /// key. The service runs against the ingestion API replacement, started for the test on a free
    /// port. The test publishes a document and polls its operation status both from the publish
    /// result and from the job and operation ids. It also checks the null results and the failure
    /// result.
    /// </summary>
    public class PublishServiceTests
    {
        private static IPublishService Create(string url, string apiKey)
        {
            var settings = new Dictionary<string, string>
            {
                ["IxteMex:IngestionApiUrl"] = url,
                ["IxteMex:SubscriptionId"] = "6a1c9a8e-31f4-4c5e-9d0b-1f2e3d4c5b6a",
                ["IxteMex:LedgerId"] = "9b2d7c1e-5f3a-4e8b-a6d4-2c1b0a9f8e7d",
                ["IxteMex:ServerApiKey"] = apiKey
            };
            var services = new ServiceCollection();
            // The settings reach the services only through this registered IConfiguration.
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            services.AddLogging();
            services.AddIxteMexContentServices();
            services.AddIxteMexEventProvider();
            return services.BuildServiceProvider().GetRequiredService<IPublishService>();
        }

        [Fact]
        public async Task PublishesAndPollsTheOperation()
        {
            // Port 0 binds a free port, and the real address is read back from the server's
            // address feature once the app has started.
            var app = IngestionApi.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--contentRoot", "../../../../stubs/IngestionApi" });
            await app.StartAsync();
            try
            {
                var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
                var service = Create(url, "0f8fad5b-d9cb-469f-a165-70867728950e");
                var jobId = Guid.NewGuid();

                var published = await service.PublishAsync(jobId, new { Title = "x" });
                Assert.True(published.Success);
                Assert.NotEqual(Guid.Empty, published.OperationId);
                Assert.True((await service.GetPublishOperationStatusAsync(published)).DocumentUpdateResult.Success);
                // Status can be queried from the whole publish result or from the job id and
                // operation id. The replacement already reports Completed on the first query, so
                // no retry is made.
                Assert.Equal("Completed", (await service.GetPublishOperationStatusAsync(jobId, published.OperationId)).Status);

                // A null document or an empty job id yields a null result instead of a failed one.
                Assert.Null(await service.PublishAsync(jobId, null));
                Assert.Null(await service.PublishAsync(Guid.Empty, new { Title = "x" }));
                // A service built with a different random API key gets a result whose Success is
                // false, rather than an exception.
                Assert.False((await Create(url, Guid.NewGuid().ToString()).PublishAsync(jobId, new { Title = "x" })).Success);
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion fails.
                await app.StopAsync();
            }
        }
    }
}
