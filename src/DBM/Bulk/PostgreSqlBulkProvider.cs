/*
 * Turns DataTable rows into literal PostgreSQL VALUES tuples and runs insert, upsert, delete or
 * update statements over them, one statement per batch. Each public method first checks that the
 * connection, and any supplied transaction, are Npgsql types. It then either runs its private
 * Internal worker inside the caller's transaction, or opens its own transaction, committing on
 * success and rolling back when the worker returns an error. The workers open the connection if
 * needed and build column lists and row text with the GetColumnNames and ColValue helpers. They
 * quote identifiers with QuoteIdentifier and turn exceptions into ErrorOr errors naming the table,
 * the batch size and whether a transaction was given.
 */
using RALDAZA.Core;
using ErrorOr;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace RALDAZA.DBM.Bulk
{
    /// <summary>
    /// PostgreSQL bulk insert/merge provider using VALUES tuples syntax.
    /// </summary>
    internal class PostgreSqlBulkProvider : BulkProviderBase
    {
        #region Internal Helper

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quote, so my"tab becomes
        /// "my""tab". A dotted name such as public.orders becomes the single identifier
        /// "public.orders", and a null name yields "".
        /// </summary>
        private static string QuoteIdentifier(string name)
            => "\"" + name?.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Inserts every row in batches on a transaction chosen by the caller. It commits nothing
        /// itself, so the caller decides whether the batches stand or are rolled back.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkInsertAsync(
            NpgsqlConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            NpgsqlTransaction transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);
                // Yields the column names and one prebuilt text tuple per row; an error from this
                // lookup is returned before any SQL is built.
                var cols = await GetColumnNamesAndValues(connection, table, tableName);
                if (cols.IsError)
                    return cols.Errors;

                var (columns, rowsData) = cols.Value;
                var quotedCols = columns.ConvertAll(c => QuoteIdentifier(c));

                // With 2500 rows and batchSize 1000, i takes 0, 1000 and 2000, giving statements
                // of 1000, 1000 and 500 rows. An empty table runs no statement and still returns
                // success.
                for (int i = 0; i < rowsData.Count; i += batchSize)
                {
                    var batchValues = rowsData.Skip(i).Take(batchSize);
                    // Row tuples are spliced in as text, so the order of quotedCols must match the
                    // order of the values inside each tuple.
                    var sql = $"INSERT INTO {QuoteIdentifier(tableName)}({string.Join(",", quotedCols)}) VALUES {string.Join(",", batchValues)};";

                    // Each batch is its own command but shares the transaction, so if a later
                    // batch fails, the earlier batches are undone only when that transaction is
                    // rolled back.
                    await using var cmd = new NpgsqlCommand(sql, connection, transaction);
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation, come back as an error value rather than
                // propagating, which is what lets the public wrapper roll back.
                return ex.ToError($"BulkInsertAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        #endregion

        #region Public SCRUD Methods

        /// <summary>
        /// Without a transaction, this method owns one for the whole call, so either all batches
        /// commit or the rollback discards them.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkInsertAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            if (connection is not NpgsqlConnection pgConn)
                return Error.Failure("BulkInsertAsync Failure", "Connection type is not supported");

            // Opening the connection and beginning the transaction sit outside the worker's try
            // block, so exceptions there reach the caller as exceptions, not as error values.
            if (transaction == null)
            {
                await pgConn.TryOpenAsync(cancellationToken);
                // await using disposes the transaction when the scope exits, after the commit or
                // rollback below.
                await using var pgTrans = await pgConn.BeginTransactionAsync(cancellationToken);
                var result = await InternalBulkInsertAsync(pgConn, table, tableName, batchSize, pgTrans, cancellationToken);
                if (result.IsError)
                {
                    await pgTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }
                await pgTrans.CommitAsync(cancellationToken);
                return Result.Success;
            }
            else
            {
                // A supplied transaction must be an NpgsqlTransaction. It is passed through and is
                // neither committed nor rolled back here, leaving that to its owner.
                if (transaction is not NpgsqlTransaction pgTrans)
                    return Error.Failure("BulkInsertAsync Failure", "Transaction and Connection type mismatched");

                return await InternalBulkInsertAsync(pgConn, table, tableName, batchSize, pgTrans, cancellationToken);
            }
        }

        #endregion
        /// <summary>
        /// Upserts rows with INSERT ... ON CONFLICT, taking the conflict target from the columns
        /// that GetColumnNamesAsync returns for the table when called with true.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkMergeAsync(
            NpgsqlConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            NpgsqlTransaction transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);
                var keyColumns = await GetColumnNamesAsync(connection, table, tableName, true);
                if (keyColumns.IsError)
                    return keyColumns.Errors;

                var cols = await GetColumnNamesAndValues(connection, table, tableName);
                if (cols.IsError)
                    return cols.Errors;

                var (columns, rowsData) = cols.Value;
                var quotedCols = columns.ConvertAll(c => QuoteIdentifier(c));
                var quotedKeys = keyColumns.Value.ConvertAll(k => QuoteIdentifier(k));
                // Non-key columns are matched case-insensitively against the keys, so Id and id
                // count as the same column and are left out of the SET list.
                var nonKeyCols = columns.Where(c => !keyColumns.Value.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();

                for (int i = 0; i < rowsData.Count; i += batchSize)
                {
                    var batchValues = rowsData.Skip(i).Take(batchSize);
                    // Example: columns id and name with key id produce INSERT INTO
                    // "t"("id","name") VALUES ... ON CONFLICT ("id") DO UPDATE SET
                    // "name"=EXCLUDED."name"; PostgreSQL requires the conflict columns to match a
                    // unique index or constraint.
                    var sbSql = new StringBuilder($"INSERT INTO {QuoteIdentifier(tableName)}({string.Join(",", quotedCols)}) VALUES {string.Join(",", batchValues)} ");
                    // EXCLUDED names the row whose insert conflicted, so each existing row takes
                    // the incoming non-key values.
                    var updateCols = nonKeyCols.Select(c => $"{QuoteIdentifier(c)}=EXCLUDED.{QuoteIdentifier(c)}");
                    // A table of key columns only has nothing to update: its existing rows stay.
                    sbSql.Append($"ON CONFLICT ({string.Join(",", quotedKeys)}) " + (nonKeyCols.Count == 0 ? "DO NOTHING;" : $"DO UPDATE SET {string.Join(",", updateCols)};"));

                    await using var cmd = new NpgsqlCommand(sbSql.ToString(), connection, transaction);
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkMergeAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Follows the same ownership rule as BulkInsertAsync: a transaction is created and
        /// committed here only when the caller gives none.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkMergeAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            if (connection is not NpgsqlConnection pgConn)
                return Error.Failure("BulkMergeAsync Failure", "Connection type is not supported");

            if (transaction == null)
            {
                await pgConn.TryOpenAsync(cancellationToken);
                await using var pgTrans = await pgConn.BeginTransactionAsync(cancellationToken);
                var result = await InternalBulkMergeAsync(pgConn, table, tableName, batchSize, pgTrans, cancellationToken);
                if (result.IsError)
                {
                    await pgTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }
                await pgTrans.CommitAsync(cancellationToken);
                return Result.Success;
            }
            else
            {
                if (transaction is not NpgsqlTransaction pgTrans)
                    return Error.Failure("BulkMergeAsync Failure", "Transaction and Connection type mismatched");

                return await InternalBulkMergeAsync(pgConn, table, tableName, batchSize, pgTrans, cancellationToken);
            }
        }
        /// <summary>
        /// Deletes rows whose key tuple matches a DataTable row, using a row-value IN list; only
        /// the key columns of each row are read.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkDeletePostgreSqlAsync(
            NpgsqlConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            NpgsqlTransaction transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // Validation runs after the connection is opened. A Validation error returned here
                // still makes the owning wrapper roll back its transaction.
                if (keyColumns == null || keyColumns.Count == 0)
                    return Error.Validation("BulkDeleteAsync Validation", "Primary key columns must be provided.");

                var colNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                // Key names are checked case-insensitively, so the key Id passes against a
                // DataTable column named id.
                if (!keyColumns.All(k => colNames.Contains(k, StringComparer.OrdinalIgnoreCase)))
                    return Error.Validation("BulkDeleteAsync Validation", "Some provided key columns do not exist in DataTable.");

                var allRows = new List<string>();

                foreach (DataRow row in table.Rows)
                {
                    // ColValue formats each value from its column's DataType and the connection,
                    // in keyColumns order, which matches the order of the quoted key list.
                    var rowValues = keyColumns.Select(col => ColValue(table.Columns[col].DataType, row[col], connection));
                    allRows.Add("(" + string.Join(",", rowValues) + ")");
                }

                var quotedKeys = keyColumns.ConvertAll(c => QuoteIdentifier(c));

                for (int i = 0; i < allRows.Count; i += batchSize)
                {
                    var batch = allRows.Skip(i).Take(batchSize);
                    // With keys a and b the text is DELETE FROM "t" WHERE ("a","b") IN
                    // ((..),(..)); a single key gives ("a") IN ((..),(..)), which is still valid
                    // SQL.
                    var sqlCmd = new StringBuilder(
                        $"DELETE FROM {QuoteIdentifier(tableName)} " +
                        $"WHERE ({string.Join(",", quotedKeys)}) IN ({string.Join(",", batch)});"
                    );

                    await using var cmd = new NpgsqlCommand(sqlCmd.ToString(), connection, transaction);
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkDeleteAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Rows missing from the database simply match nothing, and the delete still returns
        /// success.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkDeleteAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            if (connection is not NpgsqlConnection pgConn)
                return Error.Failure("BulkDeleteAsync Failure", "Connection type is not supported");

            if (transaction == null)
            {
                await pgConn.TryOpenAsync(cancellationToken);
                await using var pgTrans = await pgConn.BeginTransactionAsync(cancellationToken);
                var result = await InternalBulkDeletePostgreSqlAsync(pgConn, table, tableName, keyColumns, batchSize, pgTrans, cancellationToken);
                if (result.IsError)
                {
                    await pgTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }
                await pgTrans.CommitAsync(cancellationToken);
                return Result.Success;
            }
            else
            {
                if (transaction is not NpgsqlTransaction pgTrans)
                    return Error.Failure("BulkDeleteAsync Failure", "Transaction and Connection type mismatched");

                return await InternalBulkDeletePostgreSqlAsync(pgConn, table, tableName, keyColumns, batchSize, pgTrans, cancellationToken);
            }
        }
        /// <summary>
        /// Updates existing rows by joining the table to a VALUES list aliased v on the key columns
        /// and copying the update columns from v. Rows with no match are left untouched, and none
        /// are inserted.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkUpdateAsync(
            NpgsqlConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            NpgsqlTransaction transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                if (keyColumns == null || keyColumns.Count == 0)
                    return Error.Validation("BulkUpdateAsync Validation", "Key columns must be provided.");
                if (updateColumns == null || updateColumns.Count == 0)
                    return Error.Validation("BulkUpdateAsync Validation", "Update columns must be provided.");

                var tableColumnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                if (!keyColumns.All(k => tableColumnNames.Contains(k, StringComparer.OrdinalIgnoreCase)))
                    return Error.Validation("BulkUpdateAsync Validation", "Some provided key columns do not exist in DataTable.");
                if (!updateColumns.All(c => tableColumnNames.Contains(c, StringComparer.OrdinalIgnoreCase)))
                    return Error.Validation("BulkUpdateAsync Validation", "Some provided update columns do not exist in DataTable.");

                // Keys come first, and a name present in both lists appears once. With keys [id]
                // and updates [name, id], allColumns is [id, name], so tuples are (id, name) and v
                // has columns "id","name".
                var allColumns = keyColumns.Concat(updateColumns).Distinct().ToList();
                var allRows = new List<string>();

                foreach (DataRow row in table.Rows)
                {
                    var rowValues = allColumns.Select(col => ColValue(table.Columns[col].DataType, row[col], connection));
                    allRows.Add("(" + string.Join(",", rowValues) + ")");
                }

                var quotedValueColumns = allColumns.ConvertAll(c => QuoteIdentifier(c));

                for (int i = 0; i < allRows.Count; i += batchSize)
                {
                    var batchValues = allRows.Skip(i).Take(batchSize);

                    // Each key becomes t."k" = v."k", joined by AND, so a row matches only when
                    // every part of a composite key is equal.
                    string joinKeyCols = string.Join(" AND ", keyColumns.Select(c => $"t.{QuoteIdentifier(c)} = v.{QuoteIdentifier(c)}"));
                    string updateCols = string.Join(",", updateColumns.Select(c => $"{QuoteIdentifier(c)} = v.{QuoteIdentifier(c)}"));

                    // For the example above this yields UPDATE "t" AS t SET "name" = v."name","id"
                    // = v."id" FROM (VALUES ...) AS v("id","name") WHERE t."id" = v."id".
                    var sbSql = new StringBuilder(
                        $"UPDATE {QuoteIdentifier(tableName)} AS t SET {updateCols} " +
                        $"FROM (VALUES {string.Join(",", batchValues)}) AS v({string.Join(",", quotedValueColumns)}) " +
                        $"WHERE {joinKeyCols};"
                    );

                    await using var cmd = new NpgsqlCommand(sbSql.ToString(), connection, transaction);
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkUpdateAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Handles the transaction the same way as the other three operations; the column lists go
        /// to the worker unchanged and are checked there.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkUpdateAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            if (connection is not NpgsqlConnection pgConn)
                return Error.Failure("BulkUpdateAsync Failure", "Connection type is not supported");

            if (transaction == null)
            {
                await pgConn.TryOpenAsync(cancellationToken);
                await using var pgTrans = await pgConn.BeginTransactionAsync(cancellationToken);
                var result = await InternalBulkUpdateAsync(pgConn, table, tableName, keyColumns, updateColumns, batchSize, pgTrans, cancellationToken);
                if (result.IsError)
                {
                    await pgTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }
                await pgTrans.CommitAsync(cancellationToken);
                return Result.Success;
            }
            else
            {
                if (transaction is not NpgsqlTransaction pgTrans)
                    return Error.Failure("BulkUpdateAsync Failure", "Transaction and Connection type mismatched");

                return await InternalBulkUpdateAsync(pgConn, table, tableName, keyColumns, updateColumns, batchSize, pgTrans, cancellationToken);
            }
        }
    }
}
