/*
 * Publishes data to an external job identified by a GUID and checks an operation's status, either
 * by job and operation ids or from an earlier publish response.
 */
using System;
using System.Threading.Tasks;
using IxteMex.Optimizely.Search.Models;
using IxteMex.Optimizely.Search.Models.External;

namespace IxteMex.Optimizely.Search.Interfaces
{
    public interface IPublishService
    {
        Task<PublishServiceResponse> PublishAsync(Guid jobId, object data);
        Task<PublishDocumentUpdateResponse> GetPublishOperationStatusAsync(Guid jobId, Guid operationId);
        Task<PublishDocumentUpdateResponse> GetPublishOperationStatusAsync(PublishServiceResponse publishServiceResponse);
    }
}
