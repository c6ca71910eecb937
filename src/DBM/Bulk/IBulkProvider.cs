/*
 * Declares the contract for bulk writes that take rows from a DataTable and apply them to a named
 * database table in batches. Every operation returns ErrorOr<Success>, accepts an optional
 * transaction and defaults to batches of 1000 rows. Delete and update also take the column lists
 * that drive their WHERE and SET clauses.
 */
using ErrorOr;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace RALDAZA.DBM.Bulk
{
    internal interface IBulkProvider
    {
        Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Merge takes no key list, so an implementation has to find its match keys some other way.
        /// </summary>
        Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
        
        // 🗑️ Delete using key columns
        Task<ErrorOr<Success>> BulkDeleteAsync(
        IDbConnection connection,
        DataTable table,
        string tableName,
        List<string> keyColumns,
        int batchSize = 1000,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default);

        // 🔄 Update using key columns (WHERE) and update columns (SET)
        Task<ErrorOr<Success>> BulkUpdateAsync(
        IDbConnection connection,
        DataTable table,
        string tableName,
        List<string> keyColumns,
        List<string> updateColumns,
        int batchSize = 1000,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default);

    }
}
