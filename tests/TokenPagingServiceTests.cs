/*
 * Paging tokens built and read by TokenPagingService.
 */
using System;
using System.Text;
using IxteMex.Optimizely.Search.Models;
using IxteMex.Optimizely.Search.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks TokenPagingService without any host. Construct turns an offset, limit and set size
    /// into cursor tokens and links, and ParseToken reads such a token back into an offset and
    /// limit or reports failure.
    /// </summary>
    public class TokenPagingServiceTests
    {
        private readonly TokenPagingService _service = new TokenPagingService();

        /// <summary>
        /// A token is the base64 of the ASCII text offset:limit, so expected values are built the
        /// same way.
        /// </summary>
        private static string Token(string text) => Convert.ToBase64String(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void ConstructGivesNextAndClampedPreviousLinks()
        {
            // With offset 10 and limit 20, the next cursor is 10 + 20 = 30. The previous cursor
            // would be 10 - 20 = -10, which is clamped to 0. Each link appends ?token= to
            // BaseLinkUrl.
            var paging = _service.Construct(new TokenPagingRequest { Offset = 10, Limit = 20, SetSize = 20, BaseLinkUrl = "http://host/api/content/A" });

            Assert.Equal(Token("30:20"), paging.Cursors.After);
            Assert.Equal(Token("0:20"), paging.Cursors.Before);
            Assert.Equal("http://host/api/content/A?token=" + Token("30:20"), paging.Next);
            Assert.Equal("http://host/api/content/A?token=" + Token("0:20"), paging.Previous);
            // A first page whose set of 5 is smaller than the limit of 20 has neither a next nor a
            // previous page, so Construct returns null.
            Assert.Null(_service.Construct(new TokenPagingRequest { Offset = 0, Limit = 20, SetSize = 5 }));
        }

        [Fact]
        public void ParseTokenReadsValidTokensAndRejectsBadOnes()
        {
            var parsed = _service.ParseToken(Token("40:20"));
            Assert.True(parsed.Success);
            Assert.Equal(40, parsed.Offset);
            Assert.Equal(20, parsed.Limit);

            // Each bad token is rejected in turn: a non-numeric offset, an offset beyond the int
            // range, a token without a limit, and text that is not base64. Each failure reports a
            // limit of 0.
            foreach (var bad in new[] { Token("abc:20"), Token("99999999999:20"), Token("40"), "not base64!" })
            {
                var result = _service.ParseToken(bad);
                Assert.False(result.Success);
                Assert.Equal(0, result.Limit);
            }
        }
    }
}
