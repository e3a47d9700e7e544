/*
 * Sends data to the external ingestion API and reads back the status of the resulting operations.
 * The constructor configures the injected HttpClient once, setting the ledger base address and the
 * subscription and key headers from the options. PublishAsync posts a job payload and returns the
 * operation id, which GetPublishOperationStatusAsync then uses to poll.
 */
using IxteMex.Optimizely.Search.Extensions;
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using IxteMex.Optimizely.Search.Models.External;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxteMex.Optimizely.Search.Services
{
    public class PublishService : IPublishService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Options are read only once here, so later option changes do not reach an existing
        /// instance.
        /// </summary>
        public PublishService(HttpClient httpClient, IOptionsMonitor<ModuleOptions> optionsMonitor)
        {
            _httpClient = httpClient;

            var options = optionsMonitor.CurrentValue;

            _httpClient.BaseAddress = new Uri($"{options.IngestionApiUrl}/publish/v1/ledger/{options.LedgerId}/");
            _httpClient.DefaultRequestHeaders.Add(Constants.RequestHeaderSubscriptionId, options.SubscriptionId.ToString());
            _httpClient.DefaultRequestHeaders.Add(Constants.RequestHeaderApiKey, options.ServerApiKey.ToString());
            _httpClient.DefaultRequestHeaders.Add("User-Agent", Constants.BasicEventProviderName);
        }

        public async Task<PublishServiceResponse> PublishAsync(Guid jobId, object data)
        {
            var result = new PublishServiceResponse();

            // Returns null before any request when there is nothing to send or no job id.
            if (data == null || jobId == Guid.Empty) return null;

            result.JobId = jobId;

            // The envelope leaves Paging and Errors null, so the serialized body carries only the
            // Data member.
            var content = new ApiResponseObject(data);

            using (var request = new HttpRequestMessage(HttpMethod.Post, $"job/{jobId}"))
            {

                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(content));

                using (var response = await _httpClient.SendAsync(request))
                {
                    // The body is read whatever the status code; Success reflects only the HTTP
                    // status.
                    var publishApiResponse = await response.Content.ReadJsonAsync<PublishApiResponse>();
                    result.OperationId = publishApiResponse.Id;
                    result.Message = publishApiResponse.Message;
                    result.Success = response.IsSuccessStatusCode;

                    return result;
                }

            }

        }

        public async Task<PublishDocumentUpdateResponse> GetPublishOperationStatusAsync(Guid jobId, Guid operationId)
        {
            if (jobId == Guid.Empty || operationId == Guid.Empty) return null;

            using (var request = new HttpRequestMessage(HttpMethod.Get, $"job/{jobId}/{operationId}"))
            {
                using (var response = await _httpClient.SendAsync(request))
                {
                    // A failed status gives null rather than a parsed body.
                    if (!response.IsSuccessStatusCode) return null;

                    return await response.Content.ReadJsonAsync<PublishDocumentUpdateResponse>();
                }
            }
        }

        /// <summary>
        /// Polls with the job and operation ids kept from a PublishAsync result.
        /// </summary>
        public async Task<PublishDocumentUpdateResponse> GetPublishOperationStatusAsync(PublishServiceResponse publishServiceResponse)
        {
            return await GetPublishOperationStatusAsync(publishServiceResponse.JobId, publishServiceResponse.OperationId);
        }
    }

}
