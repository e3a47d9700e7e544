/*
 * Offset and limit read from a token; both stay 0 when Success is false.
 */
namespace IxteMex.Optimizely.Search.Models
{
    public class TokenParseResult
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public bool Success { get; set; }
    }
}
