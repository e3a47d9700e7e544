/*
 * Stand-in for the CMS's data access settings (not available here): the named connection strings
 * that the content data store and the content loader open.
 */
using System.Collections.Generic;

namespace EPiServer.Data
{
    public class DataAccessOptions
    {
        public List<ConnectionStringOptions> ConnectionStrings { get; } = new List<ConnectionStringOptions>();
    }

    public class ConnectionStringOptions
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }
}
