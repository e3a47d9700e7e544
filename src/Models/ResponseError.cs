/*
 * Describes one error in the envelope; ContentGuid and HResult are omitted while Guid.Empty or 0,
 * so a message-only error serializes as just Message.
 */
using System;
using System.Text.Json.Serialization;

namespace IxteMex.Optimizely.Search.Models
{
    public class ResponseError
    {
        public string Message { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Guid ContentGuid { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int HResult { get; set; }
    }
}
