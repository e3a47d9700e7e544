/*
 * The example site's content types; their class names match tblContentType.Name in content.sql.
 */
using EPiServer.Core;

namespace Example
{
    public class ArticlePage : ContentData
    {
    }

    public class NewsPage : ContentData
    {
    }
}
