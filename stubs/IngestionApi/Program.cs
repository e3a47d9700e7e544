/*
 * Ingestion API replacement: a minimal ASP.NET Core app that accepts published documents for a
 * ledger and job, keeps each under a new operation id and answers status queries for them. The
 * accepted SubscriptionId and ApiKey come from the Ingestion settings; names are PascalCase.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IngestionApi
{
    /// <summary>
    /// Accepts a POST whose headers match the Ingestion SubscriptionId and ApiKey settings and
    /// whose body is a JSON object with a non-null Data member, keeps that body in memory under a
    /// new operation id, and answers a GET for that id with a fixed Completed status when its
    /// ledger and job match.
    /// </summary>
    public record PublishedDocument(Guid LedgerId, Guid JobId, string Body);

    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            builder.Services.AddSingleton(new ConcurrentDictionary<Guid, PublishedDocument>());

            var app = builder.Build();
            var settings = app.Configuration.GetSection("Ingestion");
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("IngestionApi");
            var documents = app.Services.GetRequiredService<ConcurrentDictionary<Guid, PublishedDocument>>();

            app.MapPost("/publish/v1/ledger/{ledgerId:guid}/job/{jobId:guid}", async (Guid ledgerId, Guid jobId, HttpRequest request) =>
            {
                if (request.Headers["SubscriptionId"] != settings["SubscriptionId"] || request.Headers["ApiKey"] != settings["ApiKey"])
                {
                    return Results.Json(new { Message = "Invalid SubscriptionId or ApiKey" }, statusCode: StatusCodes.Status401Unauthorized);
                }

                var body = await new StreamReader(request.Body).ReadToEndAsync();

                if (!HasData(body))
                {
                    return Results.Json(new { Message = "No Data provided" }, statusCode: StatusCodes.Status400BadRequest);
                }

                var operationId = Guid.NewGuid();
                documents[operationId] = new PublishedDocument(ledgerId, jobId, body);
                logger.LogInformation("Ledger {ledgerId}, job {jobId}, operation {operationId}: {body}", ledgerId, jobId, operationId, body);

                return Results.Json(new { Id = operationId, Message = "Document accepted" });
            });

            app.MapGet("/publish/v1/ledger/{ledgerId:guid}/job/{jobId:guid}/{operationId:guid}", (Guid ledgerId, Guid jobId, Guid operationId) =>
            {
                if (!documents.TryGetValue(operationId, out var document) || document.LedgerId != ledgerId || document.JobId != jobId)
                {
                    return Results.NotFound();
                }

                return Results.Json(new
                {
                    DocumentUpdateResult = new { Message = "Document updated", Success = true, Errors = Array.Empty<string>() },
                    Status = "Completed"
                });
            });

            return app;
        }

        private static bool HasData(string body)
        {
            try
            {
                using (var json = JsonDocument.Parse(body))
                {
                    return json.RootElement.ValueKind == JsonValueKind.Object &&
                        json.RootElement.TryGetProperty("Data", out var data) && data.ValueKind != JsonValueKind.Null;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
