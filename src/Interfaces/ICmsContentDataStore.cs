/*
 * Read access to content summaries, either by type name with offset and limit paging or by content
 * GUID, each in async and sync form. The controller and the event provider call only the async
 * methods.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using IxteMex.Optimizely.Search.Models;

namespace IxteMex.Optimizely.Search.Interfaces
{
    public interface ICmsContentDataStore
    {
        Task<IEnumerable<ContentSummary>> QueryContentTypeAsync(string typeName, int offset, int limit);
        IEnumerable<ContentSummary> QueryContentType(string typeName, int offset, int limit);

        Task<ContentSummary> QueryContentByIdAsync(Guid contentGuid);
        ContentSummary QueryContentById(Guid contentGuid);
    }
}
