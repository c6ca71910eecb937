/*
 * Builds and runs batched MySQL INSERT, upsert, DELETE and UPDATE statements from the rows of a
 * DataTable, with one SQL text per batch. Every public override checks that the connection is a
 * MySqlConnection. It then either wraps the work in a transaction it starts, commits and rolls
 * back itself, or runs the work inside a MySqlTransaction the caller passed in. The private
 * Internal methods do the real work: they gather column names and row literals, quote identifiers
 * with QuoteIdentifier, split the rows into slices of batchSize and execute one command per slice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;
using MySqlConnector;
using RALDAZA.Core;

namespace RALDAZA.DBM.Bulk
{
    /// <summary>
    /// MySQL-specific implementation of <see cref="BulkProviderBase"/>.
    /// Provides methods for performing bulk insert, update, delete, and merge operations
    /// using <c>MySqlConnection</c> and <c>MySqlTransaction</c>.
    /// </summary>
    internal class MySqlBulkProvider : BulkProviderBase
    {
        #region Internal Bulk Methods

        /// <summary>
        /// Wraps a name in backticks and doubles any backtick inside it, so order becomes `order`
        /// and a`b becomes `a``b`. A null name yields an empty quoted pair. It is used for the
        /// table name and every column name before they are spliced into SQL text.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + (name ?? string.Empty).Replace("`", "``") + "`";
        }

        /// <summary>
        /// Inserts all rows in slices, with up to batchSize rows in each INSERT. Runs on whatever
        /// transaction it is given and never commits or rolls back, which leaves that to the
        /// caller.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkInsertAsync(MySqlConnection connection, DataTable table, string tableName, int batchSize = 1000, MySqlTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // Column names and row value strings come from the base helper. Its errors are
                // passed straight back without running any statement.
                var getColumnsResult = await GetColumnNamesAndValues(connection, table, tableName);
                if (getColumnsResult.IsError)
                    return getColumnsResult.Errors;

                var (colNames, listData) = getColumnsResult.Value;

                // Quoting happens after the lookup so the helper sees the raw DataTable column
                // names.
                colNames = colNames.ConvertAll(c => QuoteIdentifier(c));

                // Slices start at 0, batchSize, 2*batchSize and so on. With 2500 rows and
                // batchSize 1000, three commands run with 1000, 1000 and 500 rows. An empty table
                // runs no command and still returns success.
                for (int i = 0; i < listData.Count; i += batchSize)
                {
                    var chunk = listData.Skip(i).Take(batchSize);
                    // Each entry of listData is written verbatim into the VALUES list, so each
                    // must already be a complete parenthesised row. No command parameters are
                    // used.
                    MySqlCommand cmd = new MySqlCommand($"INSERT INTO {QuoteIdentifier(tableName)}({string.Join(",", colNames)}) VALUES {string.Join(",", chunk)} ", connection);
                    await using (cmd)
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandType = CommandType.Text;
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Any exception from opening or executing, including cancellation, becomes an
                // error carrying the table name, the batch size and whether a transaction was
                // given. Batches already executed are not undone here.
                return ex.ToError($"BulkInsertAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Public entry for inserts. Both the connection and any given transaction must be
        /// MySqlConnector types; other types yield a Failure error rather than an exception.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            if (connection is MySqlConnection mySqlCnn)
            {
                // With no caller transaction, all batches run in one transaction owned here, so a
                // failure in a later batch also discards the earlier ones. Opening the connection
                // and beginning the transaction sit outside any try, so exceptions there reach the
                // caller as exceptions.
                if (transaction is null)
                {
                    await mySqlCnn.TryOpenAsync(cancellationToken);
                    // await using disposes the transaction on every return path, after the commit
                    // or rollback below.
                    await using var mySqlTrans = await mySqlCnn.BeginTransactionAsync(cancellationToken);
                    var result = await InternalBulkInsertAsync(mySqlCnn, table, tableName, batchSize, mySqlTrans, cancellationToken);
                    if (result.IsError)
                    {
                        await mySqlTrans.RollbackAsync(cancellationToken);
                        return result.Errors;
                    }
                    else
                    {
                        await mySqlTrans.CommitAsync(cancellationToken);
                        return Result.Success;
                    }
                }
                else
                {
                    // With a caller transaction, no commit or rollback happens here. On error,
                    // batches already sent stay pending in that transaction for the caller to
                    // resolve.
                    if (transaction is MySqlTransaction callerTrans)
                    {
                        return await InternalBulkInsertAsync(mySqlCnn, table, tableName, batchSize, callerTrans, cancellationToken);
                    }
                    else
                    {
                        return Error.Failure("BulkInsertAsync Failure", "Transaction and Connection type mismatched");
                    }
                }
            }
            else
            {
                return Error.Failure("BulkInsertAsync Failure", "Connection type is not supported");
            }
        }

        /// <summary>
        /// Uses the same batching as the insert path, but each statement ends with ON DUPLICATE KEY
        /// UPDATE. A row whose primary or unique key already exists is therefore overwritten
        /// instead of raising a duplicate-key error.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkMergeAsync(MySqlConnection connection, DataTable table, string tableName, int batchSize = 1000, MySqlTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                var getColumnsResult = await GetColumnNamesAndValues(connection, table, tableName);
                if (getColumnsResult.IsError)
                    return getColumnsResult.Errors;

                var (colNames, listData) = getColumnsResult.Value;

                colNames = colNames.ConvertAll(c => QuoteIdentifier(c));

                for (int i = 0; i < listData.Count; i += batchSize)
                {
                    var chunk = listData.Skip(i).Take(batchSize);

                    // The statement text starts exactly like the insert, and the upsert clause is
                    // appended after the VALUES list.
                    StringBuilder sb = new StringBuilder($"INSERT INTO {QuoteIdentifier(tableName)}({string.Join(",", colNames)}) VALUES {string.Join(",", chunk)} ");
                    // Every column, keys included, is assigned from the incoming row: for columns
                    // id and name the clause is `id`=VALUES(`id`),`name`=VALUES(`name`).
                    IEnumerable<string> updates = colNames.Select(c => $"{c}=VALUES({c})");
                    sb.Append("ON DUPLICATE KEY UPDATE " + string.Join(",", updates) + ";");
                    MySqlCommand cmd = new MySqlCommand(sb.ToString(), connection);
                    await using (cmd)
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandType = CommandType.Text;
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkMergeAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Public upsert entry. Connection, transaction and error handling match BulkInsertAsync.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            if (connection is MySqlConnection mySqlCnn)
            {
                if (transaction is null)
                {
                    await mySqlCnn.TryOpenAsync(cancellationToken);
                    await using var mySqlTrans = await mySqlCnn.BeginTransactionAsync(cancellationToken);
                    var result = await InternalBulkMergeAsync(mySqlCnn, table, tableName, batchSize, mySqlTrans, cancellationToken);
                    if (result.IsError)
                    {
                        await mySqlTrans.RollbackAsync(cancellationToken);
                        return result.Errors;
                    }
                    else
                    {
                        await mySqlTrans.CommitAsync(cancellationToken);
                        return Result.Success;
                    }
                }
                else
                {
                    if (transaction is MySqlTransaction callerTrans)
                    {
                        return await InternalBulkMergeAsync(mySqlCnn, table, tableName, batchSize, callerTrans, cancellationToken);
                    }
                    else
                    {
                        return Error.Failure("BulkMergeAsync Failure", "Transaction and Connection type mismatched");
                    }
                }
            }
            else
            {
                return Error.Failure("BulkMergeAsync Failure", "Connection type is not supported");
            }
        }

        /// <summary>
        /// Deletes rows by matching a tuple of key columns against a list of tuples built from the
        /// DataTable. Only the key columns of each row are read.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkDeleteMySqlAsync(MySqlConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000, MySqlTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // The key list is checked after the connection is opened. A null or empty list
                // returns a Validation error and sends no statement.
                if (keyColumns == null || keyColumns.Count == 0)
                {
                    return Error.Validation("BulkDeleteAsync Validation", "Primary key columns must be provided.");
                }

                var colNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                // Keys are matched by exact, case-sensitive string equality against the DataTable
                // column names. A single unknown key stops the whole call.
                var missing = keyColumns.Where(k => !colNames.Contains(k)).ToList();
                if (missing.Count > 0)
                {
                    return Error.Validation("BulkDeleteAsync Validation", "Some provided key columns do not exist in DataTable.");
                }

                var allRows = new List<string>();
                // Each row becomes one tuple of its key values in keyColumns order, each value
                // rendered by ColValue from the column's data type.
                foreach (DataRow row in table.Rows)
                {
                    var vals = keyColumns.Select(col => ColValue(table.Columns[col]!.DataType, row[col]!, connection));
                    allRows.Add("(" + string.Join(",", vals) + ")");
                }

                // Quoting comes only after the tuples are built, because row[col] and
                // table.Columns[col] need the raw names. ConvertAll returns a new list, so the
                // caller's list is left unchanged.
                keyColumns = keyColumns.ConvertAll(c => QuoteIdentifier(c));
                for (int i = 0; i < allRows.Count; i += batchSize)
                {
                    var chunk = allRows.Skip(i).Take(batchSize);

                    // Produces a row-constructor comparison shaped like DELETE FROM `t` WHERE
                    // (`id`,`region`) IN ((v1,v2),(v3,v4)). With a single key, the left side is a
                    // one-element tuple.
                    StringBuilder sb = new StringBuilder($"DELETE FROM {QuoteIdentifier(tableName)} WHERE ({string.Join(",", keyColumns)}) IN ({string.Join(",", chunk)})");

                    MySqlCommand cmd = new MySqlCommand(sb.ToString(), connection);
                    await using (cmd)
                    {
                        if (transaction != null)
                        {
                            cmd.Transaction = transaction;
                        }
                        cmd.CommandType = CommandType.Text;
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkDeleteAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Public delete entry. Transaction ownership and type checks follow the insert path, and
        /// keyColumns is passed through as given.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            if (connection is MySqlConnection mySqlCnn)
            {
                if (transaction is null)
                {
                    await mySqlCnn.TryOpenAsync(cancellationToken);
                    await using var mySqlTrans = await mySqlCnn.BeginTransactionAsync(cancellationToken);
                    var result = await InternalBulkDeleteMySqlAsync(mySqlCnn, table, tableName, keyColumns, batchSize, mySqlTrans, cancellationToken);
                    if (result.IsError)
                    {
                        await mySqlTrans.RollbackAsync(cancellationToken);
                        return result.Errors;
                    }
                    else
                    {
                        await mySqlTrans.CommitAsync(cancellationToken);
                        return Result.Success;
                    }
                }
                else
                {
                    if (transaction is MySqlTransaction callerTrans)
                    {
                        return await InternalBulkDeleteMySqlAsync(mySqlCnn, table, tableName, keyColumns, batchSize, callerTrans, cancellationToken);
                    }
                    else
                    {
                        return Error.Failure("BulkDeleteAsync Failure", "Transaction and Connection type mismatched");
                    }
                }
            }
            else
            {
                return Error.Failure("BulkDeleteAsync Failure", "Connection type is not supported");
            }
        }

        /// <summary>
        /// Updates existing rows by joining the target table to an inline derived table built with
        /// the VALUES ROW(...) constructor. Rows are matched on all key columns, and the update
        /// columns are copied over. Data rows with no key match drop out of the inner join, so
        /// nothing is inserted.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkUpdateAsync(MySqlConnection connection, DataTable table, string tableName, List<string> keyColumns, List<string> updateColumns, int batchSize = 1000, MySqlTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                if (keyColumns == null || keyColumns.Count == 0)
                {
                    return Error.Validation("BulkUpdateAsync Validation", "Key columns must be provided.");
                }
                if (updateColumns == null || updateColumns.Count == 0)
                {
                    return Error.Validation("BulkUpdateAsync Validation", "Update columns must be provided.");
                }

                // Both lists must name existing DataTable columns. Keys are checked first, and the
                // first failing check decides which Validation error comes back.
                var tableColumnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                var missingKeys = keyColumns.Where(k => !tableColumnNames.Contains(k)).ToList();
                if (missingKeys.Count > 0)
                {
                    return Error.Validation("BulkUpdateAsync Validation", "Some provided key columns do not exist in DataTable.");
                }

                var missingUpdates = updateColumns.Where(c => !tableColumnNames.Contains(c)).ToList();
                if (missingUpdates.Count > 0)
                {
                    return Error.Validation("BulkUpdateAsync Validation", "Some provided update columns do not exist in DataTable.");
                }

                // Each value row holds the key values first, then the update values. A column in
                // both lists appears once, so the derived table has no duplicate column name.
                var allValueColumns = keyColumns.Concat(updateColumns).Distinct().ToList();

                // Each value row lists its values in allValueColumns order, which must match the
                // column list given to the alias v below.
                var allRows = new List<string>();
                foreach (DataRow row in table.Rows)
                {
                    var vals = allValueColumns.Select(col => ColValue(table.Columns[col]!.DataType, row[col]!, connection));
                    allRows.Add("ROW(" + string.Join(",", vals) + ")");
                }

                // Each list is quoted separately: the value columns name the derived table's
                // columns, the keys build the ON clause, and the update columns build SET.
                var quotedValueColumns = allValueColumns.ConvertAll(c => QuoteIdentifier(c));
                var quotedKeyColumns = keyColumns.ConvertAll(c => QuoteIdentifier(c));
                var quotedUpdateColumns = updateColumns.ConvertAll(c => QuoteIdentifier(c));

                for (int i = 0; i < allRows.Count; i += batchSize)
                {
                    var chunk = allRows.Skip(i).Take(batchSize);

                    // For keys id and region this yields t.`id` = v.`id` AND t.`region` =
                    // v.`region`. The SET list uses the same form joined by commas.
                    var keyConds = string.Join(" AND ", quotedKeyColumns.Select(c => $"t.{c} = v.{c}"));
                    var sets = string.Join(",", quotedUpdateColumns.Select(c => $"t.{c} = v.{c}"));

                    // The full statement is shaped like UPDATE `orders` t JOIN (VALUES
                    // ROW(v1,v2),ROW(v3,v4)) AS v (`id`,`status`) ON t.`id` = v.`id` SET
                    // t.`status` = v.`status`. The aliases t and v are fixed, so all conditions
                    // refer to them rather than to the table name.
                    StringBuilder sb = new StringBuilder($"UPDATE {QuoteIdentifier(tableName)} t JOIN (VALUES {string.Join(",", chunk)}) AS v ({string.Join(",", quotedValueColumns)}) ON {keyConds} SET {sets};");

                    MySqlCommand cmd = new MySqlCommand(sb.ToString(), connection);
                    await using (cmd)
                    {
                        if (transaction != null)
                        {
                            cmd.Transaction = transaction;
                        }
                        cmd.CommandType = CommandType.Text;
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkUpdateAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Public update entry. Both column lists are validated inside the Internal method, so when
        /// the transaction is owned here, a Validation error rolls back a transaction that ran no
        /// statement.
        /// </summary>
        public override async Task<ErrorOr<Success>> BulkUpdateAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, List<string> updateColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            if (connection is MySqlConnection mySqlCnn)
            {
                if (transaction is null)
                {
                    await mySqlCnn.TryOpenAsync(cancellationToken);
                    await using var mySqlTrans = await mySqlCnn.BeginTransactionAsync(cancellationToken);
                    var result = await InternalBulkUpdateAsync(mySqlCnn, table, tableName, keyColumns, updateColumns, batchSize, mySqlTrans, cancellationToken);
                    if (result.IsError)
                    {
                        await mySqlTrans.RollbackAsync(cancellationToken);
                        return result.Errors;
                    }
                    else
                    {
                        await mySqlTrans.CommitAsync(cancellationToken);
                        return Result.Success;
                    }
                }
                else
                {
                    // A transaction of another provider type is refused before anything runs, even
                    // though the connection itself is a MySqlConnection.
                    if (transaction is MySqlTransaction callerTrans)
                    {
                        return await InternalBulkUpdateAsync(mySqlCnn, table, tableName, keyColumns, updateColumns, batchSize, callerTrans, cancellationToken);
                    }
                    else
                    {
                        return Error.Failure("BulkUpdateAsync Failure", "Transaction and Connection type mismatched");
                    }
                }
            }
            else
            {
                return Error.Failure("BulkUpdateAsync Failure", "Connection type is not supported");
            }
        }
        #endregion
    }
}
