/*
 * Reads content summaries straight from the CMS database with Dapper, either one page of items of
 * a named content type or a single item by its GUID, in async and blocking forms. Every query
 * opens a new SqlConnection from the connection string that the module options name. It maps rows
 * onto ContentSummary by column alias and disposes the connection before returning.
 */
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using Dapper;
using EPiServer.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxteMex.Optimizely.Search.Services
{
    public class CmsContentDataStore : ICmsContentDataStore
    {
        private readonly IOptionsMonitor<ModuleOptions> _contentProviderOptionsMonitor;
        private readonly IOptionsMonitor<DataAccessOptions> _dataAccessOptionsMonitor;

        public CmsContentDataStore(IOptionsMonitor<ModuleOptions> contentProviderOptionsMonitor, IOptionsMonitor<DataAccessOptions> dataAccessOptionsMonitor)
        {
            _contentProviderOptionsMonitor = contentProviderOptionsMonitor;
            _dataAccessOptionsMonitor = dataAccessOptionsMonitor;
        }

        #region Queries

        /// <summary>
        /// Each row carries ids, type data and the deleted flag. The correlated subquery joins the
        /// language codes of the item's tblContentLanguage rows with Status 4 into one string. For
        /// example, rows en and sv give '|en|sv', and STUFF drops the first character to leave
        /// 'en|sv', which ContentSummary.LanguageCodes later splits.
        /// </summary>
        private const string queryBaseSql = "SELECT c.ContentGUID AS [IdGuid], c.pkID AS [IdInt], ct.pkID AS [ContentTypeId], ct.[Name] AS [ContentTypeName], ct.Base AS [ContentTypeBase], c.[Deleted] AS [Deleted], (STUFF((SELECT('|' + RTRIM(lb.LanguageID)) FROM tblContentLanguage AS cl INNER JOIN tblLanguageBranch AS lb ON lb.pkID = cl.fkLanguageBranchID WHERE cl.fkContentID = c.pkID AND cl.[Status] = 4 FOR XML PATH('')), 1, 1, '')) AS [PublishedLanguages]FROM tblContent c INNER JOIN tblContentType ct ON ct.pkID = c.fkContentTypeID ";

        /// <summary>
        /// Ordering by pkID keeps OFFSET/FETCH pages stable between calls, so offset 40 with limit
        /// 20 returns rows 41 to 60 of that type.
        /// </summary>
        private const string queryContentTypeSql = queryBaseSql + "WHERE ct.[Name] = @ContentTypeName ORDER BY c.pkID OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY";

        private const string queryByIdSql = queryBaseSql + "WHERE c.ContentGUID = @ContentGuid";

        #endregion

        /// <summary>
        /// Reads the options on every call, so a changed connection string name applies to the next
        /// query. Single throws when no entry, or more than one entry, has that name. The
        /// connection is returned unopened.
        /// </summary>
        private SqlConnection GetSqlConnection()
        {
            var apiOptions = _contentProviderOptionsMonitor.CurrentValue;
            var connectionStringOption = _dataAccessOptionsMonitor.CurrentValue.ConnectionStrings.Single(cso => cso.Name == apiOptions.DatabaseConnectionStringName);

            return new SqlConnection(connectionStringOption.ConnectionString);
        }

        public async Task<IEnumerable<ContentSummary>> QueryContentTypeAsync(string typeName, int offset, int limit)
        {

            using (var connection = GetSqlConnection())
            {
                await connection.OpenAsync();

                // Dapper buffers rows by default, so the results are fully read before the using
                // block disposes the connection.
                var result = await connection.QueryAsync<ContentSummary>(queryContentTypeSql, new
                {
                    ContentTypeName = typeName,
                    Offset = offset,
                    Limit = limit
                });

                return result;
            }
        }

        public IEnumerable<ContentSummary> QueryContentType(string typeName, int offset, int limit)
        {

            using (var connection = GetSqlConnection())
            {
                connection.Open();

                var result = connection.Query<ContentSummary>(queryContentTypeSql, new
                {
                    ContentTypeName = typeName,
                    Offset = offset,
                    Limit = limit
                });

                return result;
            }

        }


        public async Task<ContentSummary> QueryContentByIdAsync(Guid contentGuid)
        {

            using (var connection = GetSqlConnection())
            {
                await connection.OpenAsync();

                try
                {
                    // QuerySingleAsync throws InvalidOperationException for zero or several rows,
                    // so a GUID with no match yields null instead of an exception.
                    var result = await connection.QuerySingleAsync<ContentSummary>(queryByIdSql, new
                    {
                        ContentGuid = contentGuid
                    });

                    return result;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }

            }

        }

        public ContentSummary QueryContentById(Guid contentGuid)
        {
            using (var connection = GetSqlConnection())
            {
                connection.Open();

                try
                {
                    var result = connection.QuerySingle<ContentSummary>(queryByIdSql, new
                    {
                        ContentGuid = contentGuid
                    });

                    return result;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

    }
}
