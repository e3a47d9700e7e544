/*
 * Encodes offset and limit into an opaque paging token, parses tokens back, and builds the paging
 * links that the controller attaches to each page.
 */
using IxteMex.Optimizely.Search.Models;

namespace IxteMex.Optimizely.Search.Interfaces
{
    public interface ITokenPagingService
    {
        TokenPaging Construct(TokenPagingRequest tokenRequest);
        string SerializeValuesAsToken(int offset, int limit);
        TokenParseResult ParseToken(string token);
        string BuildTokenUrl(string baseLinkUrl, string token);
    }
}
