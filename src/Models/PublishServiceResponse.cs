/*
 * Carries a publish result; JobId and OperationId together identify the operation to poll for
 * status.
 */
using System;

namespace IxteMex.Optimizely.Search.Models
{
    public class PublishServiceResponse
    {
        public Guid JobId { get; set; }
        public Guid OperationId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
