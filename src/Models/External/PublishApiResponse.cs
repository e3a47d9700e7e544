/*
 * Body of a publish reply; Id becomes the OperationId used for status polling.
 */
using System;

namespace IxteMex.Optimizely.Search.Models.External
{
    public class PublishApiResponse
    {
        public Guid Id { get; set; }
        public string Message { get; set; }
    }
}
