/*
 * Pushes single content items to the external publish service when the CMS event system sends a
 * message whose parameter is a content GUID. For each message it resolves the content summary from
 * the data store, then picks the type loader and the job id configured for that type under the
 * EventProvider options. It builds the content dictionary, publishes it and logs the outcome.
 * Messages whose parameter is not a GUID, or whose summary, loader or job id is missing, are
 * dropped without logging. Exceptions are logged and not rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using EPiServer;
using EPiServer.Events;
using EPiServer.Events.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxteMex.Optimizely.Search.EventProviders
{
    public class BasicEventProvider : EventProvider
    {
        private readonly IContentLoader _contentLoader;
        private readonly ICmsContentDataStore _cmsContentDataStore;
        private readonly IOptionsMonitor<ModuleOptions> _optionsMonitor;
        private readonly IPublishService _publishService;
        private readonly ILogger _logger;

        public BasicEventProvider(IContentLoader contentLoader, IOptionsMonitor<ModuleOptions> optionsMonitor,
            ICmsContentDataStore cmsContentDataStore, IPublishService publishService, ILogger<BasicEventProvider> logger)
        {
            Name = Constants.BasicEventProviderName;

            _contentLoader = contentLoader;
            _cmsContentDataStore = cmsContentDataStore;
            _optionsMonitor = optionsMonitor;
            _publishService = publishService;
            _logger = logger;
        }

        public override async Task SendMessageAsync(EventMessage message,
            CancellationToken cancellationToken)
        {
            try
            {
                // The parameter goes through ToString, so both a Guid value and its string form
                // parse. Null or any other value skips all work.
                if (Guid.TryParse(message.Parameter?.ToString(), out var contentGuid))
                {
                    var options = _optionsMonitor.CurrentValue;

                    var contentSummary = await _cmsContentDataStore.QueryContentByIdAsync(contentGuid);

                    if (contentSummary == null)
                        return;

                    var contentTypeLoader = options.GetContentTypeLoader(contentSummary.ContentTypeName);

                    // A job id of Guid.Empty counts as disabled. A type is published only if it
                    // has a loader and also an entry in the EventProvider map with a non-empty id.
                    if (contentTypeLoader == null || !options.EventProvider.ContainsKey(contentSummary.ContentTypeName) ||
                        options.EventProvider[contentSummary.ContentTypeName] == Guid.Empty)
                        return;

                    // Uses the same loader and the same supported-culture list as the content
                    // API's paging action.
                    var content = contentTypeLoader.LoadContent(contentSummary, _contentLoader,
                        options.Language.DistinctSupportedCultures());

                    var response =
                        await _publishService.PublishAsync(options.EventProvider[contentSummary.ContentTypeName],
                            content);

                    // Success and failure share one message template. Only the log level and the
                    // status word differ, and the OperationId is logged in both cases.
                    if (response.Success)
                    {
                        _logger.LogInformation(
                            "Submission of {contentGuid} for update, operation {operationId} was a {status}",
                            contentGuid, response.OperationId, "success");
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Submission of {contentGuid} for update, operation {operationId} was a {status}",
                            contentGuid, response.OperationId, "fail");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred during processing of content update");
            }
        }

        public override void SendMessage(EventMessage message)
        {
            // Blocks the calling thread until the async path completes. No cancellation can be
            // requested through this entry point.
            SendMessageAsync(message, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
