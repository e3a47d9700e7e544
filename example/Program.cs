/*
 * Example host: a minimal ASP.NET Core site doing the CMS's part for the library. It registers the
 * content loader stand-in and the CMS database connection string, adds the content services with
 * two content types, the event provider and the content API, and raises the CMS's content event.
 */
using System;
using System.Linq;
using System.Threading;
using EPiServer;
using EPiServer.Data;
using EPiServer.Events;
using EPiServer.Events.Providers;
using Example;
using IxteMex.Optimizely.Search;
using IxteMex.Optimizely.Search.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IContentLoader, SqlContentLoader>();
builder.Services.AddOptions<DataAccessOptions>().Configure<IConfiguration>((options, configuration) =>
    options.ConnectionStrings.Add(new ConnectionStringOptions
    {
        Name = Constants.DefaultDatabaseConnectionStringName,
        ConnectionString = configuration.GetConnectionString(Constants.DefaultDatabaseConnectionStringName)
    }));

builder.Services.AddIxteMexContentServices(o => o.UseContentTypeLoaders(b =>
{
    b.Add(new ContentTypeLoader<ArticlePage>());
    b.Add<NewsPage>(news => news.AfterContentLoad = (items, output) => output["Languages"] = items.Keys.ToArray());
}));
builder.Services.AddIxteMexEventProvider();
builder.Services.AddControllers().AddIxteMexContentApiControllers();

var app = builder.Build();

app.MapIxteMexContentApiEndpoints();

// The CMS's content event: an editor published the item, so every event provider hears of it.
app.MapPost("/cms/content/{contentGuid:guid}/published", async (Guid contentGuid, HttpContext context) =>
{
    foreach (var eventProvider in context.RequestServices.GetServices<EventProvider>())
    {
        await eventProvider.SendMessageAsync(new EventMessage { Parameter = contentGuid }, CancellationToken.None);
    }

    return Results.Accepted();
});

app.Run();

public partial class Program
{
}
