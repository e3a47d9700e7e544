/*
 * Builds and reads paging tokens for offset-based result pages. A token is the Base64 form of the
 * ASCII text 'offset:limit'. Construct derives the next and previous tokens and their links from
 * the current page, and ParseToken turns a token from a request back into an offset and limit.
 */
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using System;
using System.Text;

namespace IxteMex.Optimizely.Search.Services
{
    /// <summary>
    /// Implements Cursor Pagination inspired by FB's Graph API
    /// https://developers.facebook.com/docs/graph-api/using-graph-api#paging
    /// </summary>
    public class TokenPagingService : ITokenPagingService
    {
        public TokenPagingService()
        {
        }

        public TokenPaging Construct(TokenPagingRequest tokenRequest)
        {
            var result = new TokenPaging();

            // Check if the number of records is at least 1 PageSize before generating the 'next' token
            if (tokenRequest.SetSize == tokenRequest.Limit)
            {
                // For example, offset 40, limit 20 and 20 returned rows give an After cursor for
                // 60:20.
                result.Cursors.After = SerializeValuesAsToken(tokenRequest.Offset + tokenRequest.Limit, tokenRequest.Limit);
                result.Next = BuildTokenUrl(tokenRequest.BaseLinkUrl, result.Cursors.After);
            }

            if (tokenRequest.Offset > 0)
            {
                // Clamped at zero, so offset 10 with limit 20 points back to 0:20 rather than to a
                // negative offset.
                result.Cursors.Before = SerializeValuesAsToken(Math.Max(tokenRequest.Offset - tokenRequest.Limit, 0), tokenRequest.Limit);
                result.Previous = BuildTokenUrl(tokenRequest.BaseLinkUrl, result.Cursors.Before);
            }

            // If no tokens, return null.
            if (string.IsNullOrEmpty(result.Next) && string.IsNullOrEmpty(result.Previous))
            {
                return null;
            }

            return result;
        }

        public string BuildTokenUrl(string baseLinkUrl, string token) => baseLinkUrl + "?token=" + token;

        public string SerializeValuesAsToken(int offset, int limit) => Convert.ToBase64String(Encoding.ASCII.GetBytes($"{offset}:{limit}"));

        public TokenParseResult ParseToken(string token)
        {
            var result = new TokenParseResult();

            try
            {
                var pagingParams = Encoding.ASCII.GetString(Convert.FromBase64String(token));
                var paramValues = pagingParams.Split(':');

                // Anything other than exactly two parts leaves Success false, with Offset and
                // Limit at 0. Invalid Base64, non-numeric parts or numbers outside the int range
                // raise FormatException or OverflowException, which are caught with the same result.
                if (paramValues.Length == 2)
                {
                    var offset = int.Parse(paramValues[0]);
                    var limit = int.Parse(paramValues[1]);
                    result.Offset = offset;
                    result.Limit = limit;
                    result.Success = true;
                }

                return result;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return result;
            }

        }

    }
}
