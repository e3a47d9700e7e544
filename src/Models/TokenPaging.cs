/*
 * Serialized paging block with next and previous links and their raw cursors; null members are
 * left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace IxteMex.Optimizely.Search.Models
{
    public class TokenPaging
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Next { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Previous { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TokenPagingCursor Cursors { get; set; }

        /// <summary>
        /// Cursors is created up front so Construct can set After and Before without a null check.
        /// </summary>
        public TokenPaging()
        {
            Cursors = new TokenPagingCursor();
        }
    }

    public class TokenPagingCursor
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string After { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Before { get; set; }
    }
}
