/*
 * Stand-in for the CMS's content loader (not available here). IContentLoader loads one content
 * item in the language that the loader options name. SqlContentLoader reads that item's properties
 * for that language from the database named "EPiServerDB" in DataAccessOptions and turns each stored
 * value into a PropertyData by its PropertyDataType.
 */
using System;
using System.Globalization;
using System.Linq;
using Dapper;
using EPiServer.Core;
using EPiServer.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(Guid contentGuid, LoaderOptions settings) where T : IContentData;
    }

    public class SqlContentLoader : IContentLoader
    {
        private const string ConnectionStringName = "EPiServerDB";

        // One row per property of the item in that language; a language version without
        // properties gives a single row with a null Name, and no language version gives no rows.
        private const string PropertiesSql = "SELECT p.[Name], p.[Type], p.[Value] FROM tblContent c " +
            "INNER JOIN tblContentLanguage cl ON cl.fkContentID = c.pkID " +
            "INNER JOIN tblLanguageBranch lb ON lb.pkID = cl.fkLanguageBranchID " +
            "LEFT JOIN tblContentProperty p ON p.fkContentID = c.pkID AND p.fkLanguageBranchID = lb.pkID " +
            "WHERE c.ContentGUID = @ContentGuid AND lb.LanguageID = @LanguageID";

        private readonly IOptionsMonitor<DataAccessOptions> _dataAccessOptionsMonitor;

        public SqlContentLoader(IOptionsMonitor<DataAccessOptions> dataAccessOptionsMonitor)
        {
            _dataAccessOptionsMonitor = dataAccessOptionsMonitor;
        }

        public T Get<T>(Guid contentGuid, LoaderOptions settings) where T : IContentData
        {
            var language = settings.OfType<LanguageLoaderOption>().Single().Language;
            var connectionString = _dataAccessOptionsMonitor.CurrentValue.ConnectionStrings
                .Single(cs => cs.Name == ConnectionStringName).ConnectionString;

            using (var connection = new SqlConnection(connectionString))
            {
                var rows = connection.Query<(string Name, int Type, string Value)>(PropertiesSql,
                    new { ContentGuid = contentGuid, LanguageID = language.Name }).ToList();

                if (rows.Count == 0)
                {
                    throw new InvalidOperationException($"Content {contentGuid} has no version in language '{language.Name}'");
                }

                var content = Activator.CreateInstance<T>();

                foreach (var row in rows.Where(r => r.Name != null))
                {
                    var type = (PropertyDataType)row.Type;
                    content.Property.Add(new PropertyData { Name = row.Name, Type = type, Value = ToValue(type, row.Value) });
                }

                return content;
            }
        }

        private static object ToValue(PropertyDataType type, string value)
        {
            if (value == null) return null;

            switch (type)
            {
                case PropertyDataType.Boolean:
                    return value == "1" || (value != "0" && bool.Parse(value));
                case PropertyDataType.Number:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case PropertyDataType.FloatNumber:
                    return double.Parse(value, CultureInfo.InvariantCulture);
                case PropertyDataType.Date:
                    return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                default:
                    return value;
            }
        }
    }
}
