/*
 * Status reply for a publish operation, read as JSON from the ingestion API.
 */
using System.Collections.Generic;

namespace IxteMex.Optimizely.Search.Models.External
{
    public class PublishDocumentUpdateResponse
    {
        public DocumentUpdateResult DocumentUpdateResult { get; set; }
        public string Status { get; set; }
    }

    public class DocumentUpdateResult
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Stays an empty list rather than null when the reply has no Errors member.
        /// </summary>
        public IEnumerable<string> Errors { get; set; } = new List<string>();
    }
}
