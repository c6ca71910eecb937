/*
 * Writes a DataTable into an Oracle table in batches. It can insert, merge on the primary key,
 * update on chosen key columns, or delete by key tuples. Each public method goes through RunAsync,
 * which checks the connection and transaction types and, when the caller gives no transaction,
 * runs every batch in one transaction of its own. The Internal methods build plain SQL text from
 * literals made by ColValue, so no parameters are bound. Insert and merge first read the
 * destination's columns through GetColumnNamesAsync, while update and delete check the given
 * columns against the DataTable only.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;
using Oracle.ManagedDataAccess.Client;
using RALDAZA.Core;

namespace RALDAZA.DBM.Bulk
{
    /// <summary>
    /// Oracle bulk provider: INSERT … SELECT … FROM DUAL UNION ALL … for insert, MERGE on the
    /// primary key for merge, MERGE on the key columns for update, and a tuple IN list for delete. Oracle takes no ';' at the end
    /// of a statement.
    /// </summary>
    internal class OracleBulkProvider : BulkProviderBase
    {
        #region Internal Helper

        /// <summary>
        /// Wraps a name in double quotes and doubles any quote inside it, e.g. ab"c gives "ab""c",
        /// and a null name gives "". A quoted Oracle identifier is case-sensitive, so tableName and
        /// caller-given key or update columns must be spelled as the data dictionary stores them.
        /// </summary>
        private static string QuoteIdentifier(string name)
            => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// The rows, batchSize at a time, each batch as "SELECT v1 AS "c1",… FROM DUAL UNION ALL …",
        /// the source of an INSERT or a MERGE.
        /// </summary>
        private static IEnumerable<string> SelectFromDualBatches(OracleConnection connection, DataTable table, List<string> columns, int batchSize)
        {
            // The rows are listed once so that each batch can Skip and Take by index, e.g. 2500
            // rows with batchSize 1000 give batches of 1000, 1000 and 500; an empty table yields
            // no batch, so no statement runs.
            var rows = table.Rows.Cast<DataRow>().ToList();
            // Every value is aliased by its quoted column name, so the MERGE's s."col" references
            // resolve; for INSERT … SELECT the values line up with the column list by position,
            // both taken from the same columns list.
            for (int i = 0; i < rows.Count; i += batchSize)
                yield return string.Join(" UNION ALL ", rows.Skip(i).Take(batchSize).Select(row =>
                    "SELECT " + string.Join(",", columns.Select(c => ColValue(table.Columns[c]!.DataType, row[c], connection) + " AS " + QuoteIdentifier(c))) + " FROM DUAL"));
        }

        /// <summary>
        /// MERGEs the rows, batchSize at a time, into the table (alias t) from their SELECT … FROM
        /// DUAL source (alias s), matched on the key columns.
        /// </summary>
        private static async Task MergeBatchesAsync(OracleConnection connection, DataTable table, string tableName, List<string> columns, List<string> keyColumns, string whenClauses, int batchSize, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            // The ON clause, e.g. keys Id and Code give t."Id" = s."Id" AND t."Code" = s."Code".
            var on = string.Join(" AND ", keyColumns.Select(c => $"t.{QuoteIdentifier(c)} = s.{QuoteIdentifier(c)}"));
            // One MERGE per batch, all on the same transaction, so an exception in a later batch
            // reaches the Internal method's catch and, in a provider-owned transaction, the
            // rollback in RunAsync.
            foreach (var source in SelectFromDualBatches(connection, table, columns, batchSize))
                await ExecuteAsync(connection, $"MERGE INTO {QuoteIdentifier(tableName)} t USING ({source}) s ON ({on}){whenClauses}", transaction, cancellationToken);
        }

        private static async Task ExecuteAsync(OracleConnection connection, string sql, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            // Runs one text statement on the given transaction; an Oracle error is thrown from
            // here and turned into an error result by the calling Internal method.
            await using var cmd = new OracleCommand(sql, connection);
            cmd.Transaction = transaction;
            cmd.CommandType = CommandType.Text;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Without a caller transaction all batches run in one of their own, committed together or
        /// rolled back on an error; a caller's transaction is left to the caller.
        /// </summary>
        private static async Task<ErrorOr<Success>> RunAsync(string operation, IDbConnection connection, IDbTransaction? transaction,
            Func<OracleConnection, OracleTransaction, Task<ErrorOr<Success>>> action, CancellationToken cancellationToken)
        {
            // Any connection other than an OracleConnection returns a failure without touching the
            // database.
            if (connection is not OracleConnection oraConn)
                return Error.Failure($"{operation} Failure", "Connection type is not supported");

            // With no caller transaction the connection is opened through TryOpenAsync first,
            // since a transaction can only begin on an open connection.
            if (transaction == null)
            {
                await oraConn.TryOpenAsync(cancellationToken);
                // await using disposes the provider's own transaction when this block ends, after
                // its commit or rollback.
                await using var oraTrans = (OracleTransaction)await oraConn.BeginTransactionAsync(cancellationToken);
                var result = await action(oraConn, oraTrans);
                // The Internal methods catch their exceptions and return them as errors, so this
                // check is the only sign that a batch failed; rolling back undoes every batch
                // already run, leaving the table as it was.
                if (result.IsError)
                {
                    await oraTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }
                // Commits only after all batches succeeded, so a half-written table is never
                // committed.
                await oraTrans.CommitAsync(cancellationToken);
                return Result.Success;
            }

            // A transaction of another provider's type is refused; a caller's OracleTransaction is
            // passed on and is neither committed nor rolled back here, even on error.
            if (transaction is not OracleTransaction callerTrans)
                return Error.Failure($"{operation} Failure", "Transaction and Connection type mismatched");

            return await action(oraConn, callerTrans);
        }

        /// <summary>
        /// A null updateColumns marks the delete check and skips the update-column rules, while an
        /// empty list is an error. Names match DataTable columns without regard to case, but are
        /// later used as given in the quoted SQL identifiers.
        /// </summary>
        private static ErrorOr<Success> ValidateColumns(string operation, DataTable table, List<string> keyColumns, List<string>? updateColumns)
        {
            if (keyColumns == null || keyColumns.Count == 0)
                return Error.Validation($"{operation} Validation", "Key columns must be provided.");
            if (updateColumns != null && updateColumns.Count == 0)
                return Error.Validation($"{operation} Validation", "Update columns must be provided.");

            var tableColumnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            if (!keyColumns.All(k => tableColumnNames.Contains(k, StringComparer.OrdinalIgnoreCase)))
                return Error.Validation($"{operation} Validation", "Some provided key columns do not exist in DataTable.");
            if (updateColumns != null && !updateColumns.All(c => tableColumnNames.Contains(c, StringComparer.OrdinalIgnoreCase)))
                return Error.Validation($"{operation} Validation", "Some provided update columns do not exist in DataTable.");

            return Result.Success;
        }

        #endregion

        #region Internal Bulk Methods

        /// <summary>
        /// Writes only the columns that both the DataTable and the table have; a DataTable column
        /// the table lacks fails in GetColumnNamesAsync before any SQL runs.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkInsertAsync(OracleConnection connection, DataTable table, string tableName, int batchSize, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            try
            {
                var columns = await GetColumnNamesAsync(connection, table, tableName);
                if (columns.IsError)
                    return columns.Errors;

                // INSERT ALL names at most 999 target columns in all, so a batch of any size and
                // width goes in as one SELECT … FROM DUAL UNION ALL … instead.
                var into = $"INSERT INTO {QuoteIdentifier(tableName)}({string.Join(",", columns.Value.ConvertAll(c => QuoteIdentifier(c)))}) ";
                // E.g. 3 rows with batchSize 2 run two INSERT statements: the first with two
                // SELECTs joined by UNION ALL, the second with one.
                foreach (var source in SelectFromDualBatches(connection, table, columns.Value, batchSize))
                    await ExecuteAsync(connection, into + source, transaction, cancellationToken);

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkInsertAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// The primary key is read first, so a table without one, or whose key column the DataTable
        /// lacks, stops with a validation error before any SQL runs.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkMergeAsync(OracleConnection connection, DataTable table, string tableName, int batchSize, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            try
            {
                var keyColumns = await GetColumnNamesAsync(connection, table, tableName, true);
                if (keyColumns.IsError)
                    return keyColumns.Errors;

                var columns = await GetColumnNamesAsync(connection, table, tableName);
                if (columns.IsError)
                    return columns.Errors;

                // E.g. columns Id, Name and Age with key Id leave Name and Age for the SET list.
                var nonKeyCols = columns.Value.Where(c => !keyColumns.Value.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                // Oracle cannot update a column named in the ON clause, so a table of key columns
                // only gets no WHEN MATCHED branch.
                var whenMatched = nonKeyCols.Count == 0 ? "" :
                    " WHEN MATCHED THEN UPDATE SET " + string.Join(",", nonKeyCols.Select(c => $"t.{QuoteIdentifier(c)} = s.{QuoteIdentifier(c)}"));
                // A row that is not yet in the table is inserted with every shared column, the key
                // included.
                var whenNotMatched = $" WHEN NOT MATCHED THEN INSERT ({string.Join(",", columns.Value.Select(c => QuoteIdentifier(c)))}) VALUES ({string.Join(",", columns.Value.Select(c => "s." + QuoteIdentifier(c)))})";
                // The WHEN branches are appended after the ON clause that MergeBatchesAsync builds
                // from the key columns.
                await MergeBatchesAsync(connection, table, tableName, columns.Value, keyColumns.Value, whenMatched + whenNotMatched, batchSize, transaction, cancellationToken);

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkMergeAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        /// <summary>
        /// Deletes each table row whose key tuple equals some DataTable row's key values; a
        /// DataTable row that matches nothing is ignored.
        /// </summary>
        private static async Task<ErrorOr<Success>> InternalBulkDeleteAsync(OracleConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            try
            {
                var valid = ValidateColumns("BulkDeleteAsync", table, keyColumns, null);
                if (valid.IsError)
                    return valid.Errors;

                // Each row's key values as one tuple, e.g. (1,'A'). A DBNull key becomes NULL,
                // which no IN comparison matches, so such a row deletes nothing.
                var allRows = table.Rows.Cast<DataRow>()
                    .Select(row => "(" + string.Join(",", keyColumns.Select(col => ColValue(table.Columns[col]!.DataType, row[col], connection))) + ")")
                    .ToList();
                var quotedKeys = keyColumns.ConvertAll(c => QuoteIdentifier(c));

                // E.g. keys Id and Code with a batch of two rows give WHERE ("Id","Code") IN
                // ((1,'A'),(2,'B')).
                for (int i = 0; i < allRows.Count; i += batchSize)
                {
                    var batch = allRows.Skip(i).Take(batchSize);
                    await ExecuteAsync(connection,
                        $"DELETE FROM {QuoteIdentifier(tableName)} WHERE ({string.Join(",", quotedKeys)}) IN ({string.Join(",", batch)})",
                        transaction, cancellationToken);
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkDeleteAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        private static async Task<ErrorOr<Success>> InternalBulkUpdateAsync(OracleConnection connection, DataTable table, string tableName, List<string> keyColumns, List<string> updateColumns, int batchSize, OracleTransaction transaction, CancellationToken cancellationToken)
        {
            try
            {
                // A null updateColumns becomes an empty list, which ValidateColumns refuses, so
                // Except and Concat below never get null.
                var valid = ValidateColumns("BulkUpdateAsync", table, keyColumns, updateColumns ?? new List<string>());
                if (valid.IsError)
                    return valid.Errors;

                // Rows whose keys match nothing are skipped; nothing is inserted. A key column in
                // the update list is left out of SET, since Oracle cannot update an ON column.
                var sets = string.Join(",", updateColumns.Except(keyColumns).Select(c => $"t.{QuoteIdentifier(c)} = s.{QuoteIdentifier(c)}"));
                // The MERGE source holds the key and update columns once each, e.g. key Id with
                // updates Name and Id gives Id, Name.
                await MergeBatchesAsync(connection, table, tableName, keyColumns.Concat(updateColumns).Distinct().ToList(), keyColumns, " WHEN MATCHED THEN UPDATE SET " + sets, batchSize, transaction, cancellationToken);

                return Result.Success;
            }
            catch (Exception ex)
            {
                return ex.ToError($"BulkUpdateAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        #endregion

        #region Public SCRUD Methods

        /// <summary>
        /// Each public method only forwards to RunAsync with an operation name that prefixes its
        /// error codes; the lambda gets the connection and the transaction that RunAsync chose.
        /// </summary>
        public override Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
            => RunAsync("BulkInsertAsync", connection, transaction, (cnn, trans) => InternalBulkInsertAsync(cnn, table, tableName, batchSize, trans, cancellationToken), cancellationToken);

        public override Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
            => RunAsync("BulkMergeAsync", connection, transaction, (cnn, trans) => InternalBulkMergeAsync(cnn, table, tableName, batchSize, trans, cancellationToken), cancellationToken);

        public override Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
            => RunAsync("BulkDeleteAsync", connection, transaction, (cnn, trans) => InternalBulkDeleteAsync(cnn, table, tableName, keyColumns, batchSize, trans, cancellationToken), cancellationToken);

        public override Task<ErrorOr<Success>> BulkUpdateAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, List<string> updateColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
            => RunAsync("BulkUpdateAsync", connection, transaction, (cnn, trans) => InternalBulkUpdateAsync(cnn, table, tableName, keyColumns, updateColumns, batchSize, trans, cancellationToken), cancellationToken);

        #endregion
    }
}
