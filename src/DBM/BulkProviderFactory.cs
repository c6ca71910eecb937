/*
 * Picks a bulk provider from the runtime type of the connection. MySQL, PostgreSQL and Oracle
 * connections each get a new provider instance, and any other type raises NotSupportedException.
 */
using System.Data;
using RALDAZA.DBM.Bulk;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace RALDAZA.DBM
{
    internal static class BulkProviderFactory
    {
        internal static IBulkProvider GetProvider(IDbConnection connection)
        {
            return connection switch
            {
                MySqlConnection => new MySqlBulkProvider(),
                NpgsqlConnection => new PostgreSqlBulkProvider(),
                OracleConnection => new OracleBulkProvider(),
                _ => throw new NotSupportedException($"Bulk provider for {connection.GetType().Name} is not supported")
            };
        }
    }
}
