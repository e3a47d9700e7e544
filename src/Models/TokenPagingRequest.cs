/*
 * Input to Construct; when SetSize, the current page's row count, equals Limit, a next link is
 * produced.
 */
namespace IxteMex.Optimizely.Search.Models
{
    public class TokenPagingRequest
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int SetSize { get; set; }
        public string BaseLinkUrl { get; set; }
    }
}
