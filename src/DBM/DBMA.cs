using RALDAZA.Core;
using RALDAZA.DBM.Bulk;
using Dapper;
using ErrorOr;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Dapper.SqlMapper;
using NpgsqlException = Npgsql.NpgsqlException;

namespace RALDAZA.DBM
{
    public sealed class DBMA : IDisposable
    {
        #region Bulk
        #region Insert
        #region private
        /// <summary>
        /// Shared path for every bulk insert overload. When the caller passes no transaction, the
        /// whole insert runs in one transaction opened here, so a failure in any batch leaves none
        /// of the rows behind.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalBulkInsertAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 100,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The provider is chosen from the concrete connection type before the connection
                // is opened, so an unsupported connection type fails here without opening
                // anything.
                var provider = BulkProviderFactory.GetProvider(connection);
                // Opens the connection unless it is already Open. A connection the caller already
                // opened stays open and is not closed here.
                await connection.TryOpenAsync(cancellationToken);
                if (transaction is null)
                {
                    // The using block disposes the transaction on every exit. If neither Commit
                    // nor Rollback ran, for example because the provider threw, disposal ends it
                    // uncommitted.
                    using var ownTrans = connection.BeginTransaction();
                    var res = await provider.BulkInsertAsync(connection, table, tableName, batchSize, ownTrans, cancellationToken);
                    if (res.IsError)
                    {
                        // A provider error arrives as an ErrorOr value, not as an exception. That
                        // is why it needs its own explicit rollback before the error is passed up.
                        ownTrans.Rollback();
                        return res;
                    }
                    ownTrans.Commit();
                    return res;
                }
                // A caller-supplied transaction is never committed or rolled back here. The caller
                // decides its outcome, even when this insert returns an error.
                return await provider.BulkInsertAsync(connection, table, tableName, batchSize, transaction, cancellationToken);
            }
        
            catch (Exception ex)
            {
                // Any exception, including a cancelled token, comes back as an error value rather
                // than being thrown. The message records the table, the batch size and whether the
                // transaction belonged to the caller.
                return ex.ToError($"BulkInsertAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }


        #endregion private

        #region DataTable
        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="table">The DataTable to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The connection belongs to the caller and is not disposed here. The batch size
            // defaults to 1000 here, while the internal method defaults to 100.
            return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="table">The DataTable to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync(
            string connectionString,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {    
            // Builds a new connection from the tagged string. The using disposes it after the
            // insert, including when an error is returned.
            using var connection = GetDbConnection(connectionString);
            return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="table">The DataTable to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync(
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Uses the static default connection string. If it was never set, GetDbConnection
            // throws before the try block, so this overload throws instead of returning an error.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null,cancellationToken);
        }
        #endregion DataTable

        #region Entities

        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="entities">The entities to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(
            IDbConnection connection,
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The entities are turned into a DataTable before anything runs. Its columns must
            // match the target table's column names.
            var dataTable = entities.ToDataTable();
            return await InternalBulkInsertAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="entities">The entities to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(
            string connectionString,
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // Conversion happens after the connection object is created but before it is opened.
            var dataTable = entities.ToDataTable();
            return await InternalBulkInsertAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform high performance bulk insert of a DataTable into a specified table name
        /// <para>Column names must match database table column names. Data types must match or be convertible.</para>
        /// </summary>
        /// <param name="entities">The entities to insert</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Same as the DataTable overload with the static connection string, plus the
            // entity-to-table conversion.
            using var connection = GetDbConnection(_connectionString!);
            var dataTable = entities.ToDataTable();
            return await InternalBulkInsertAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        #endregion Entities
        #endregion Insert

        #region Merge/Upsert
        #region private
        /// <summary>
        /// Shared path for bulk merge. It has the same transaction rules as the insert path: its
        /// own transaction when none is given, and a rollback on an error result.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalBulkMergeAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 100,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The merge SQL itself comes from the provider chosen by the connection type.
                var provider = BulkProviderFactory.GetProvider(connection);
                await connection.TryOpenAsync(cancellationToken);
                if (transaction is null)
                {
                    // The transaction covers every batch, so a partial merge is never committed.
                    using var ownTrans = connection.BeginTransaction();
                    var res = await provider.BulkMergeAsync(connection, table, tableName, batchSize, ownTrans, cancellationToken);
                    if (res.IsError)
                    {
                        // Undoes the batches that were already merged before the error result came
                        // back.
                        ownTrans.Rollback();
                        return res;
                    }
                    ownTrans.Commit();
                    return res;
                }
                // The caller's transaction is left open for the caller to commit or roll back.
                return await provider.BulkMergeAsync(connection, table, tableName, batchSize, transaction, cancellationToken);
            }

            catch (Exception ex)
            {
                // Exceptions become error values that carry the table, the batch size and the
                // transaction ownership.
                return ex.ToError($"BulkMergeAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }


        #endregion private

        #region DataTable
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// <para>Requires primary key detection for MERGE INTO statement</para>
        /// </summary>
        /// <param name="table">The DataTable to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The caller owns the connection and it stays open afterwards if it was already open.
            return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// </summary>
        /// <param name="table">The DataTable to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync(
            string connectionString,
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // A short-lived connection is made from the tagged string and disposed after the
            // merge.
            using var connection = GetDbConnection(connectionString);
            return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// </summary>
        /// <param name="table">The DataTable to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync(
            DataTable table,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Needs the static connection string. An unset string throws instead of producing an
            // error value.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
        }
        #endregion DataTable

        #region Entities

        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// <para>Requires primary key detection for MERGE INTO statement</para>
        /// </summary>
        /// <param name="entities">The entities to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(
            IDbConnection connection,
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The entities become a DataTable before merging.
            var dataTable = entities.ToDataTable();
            return await InternalBulkMergeAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// <para>Requires primary key detection for MERGE INTO statement</para>
        /// </summary>
        /// <param name="entities">The entities to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(
            string connectionString,
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // The entities become a DataTable while the new connection is still closed.
            var dataTable = entities.ToDataTable();
            return await InternalBulkMergeAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// </summary>
        /// <param name="entities">The entities to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(
            IEnumerable<T> entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string, then entity conversion, then merge.
            var dataTable = entities.ToDataTable();
            return await InternalBulkMergeAsync(connection, dataTable, tableName, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform SQL Server MERGE/UPSERT bulk operation from DataTable into existing table
        /// </summary>
        /// <param name="entities">The DataTable to merge</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <returns>Empty string on success or an error</returns>
        public static string BulkMerge( DataTable entities,
            string tableName,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Synchronous wrapper. It blocks the calling thread until the async merge finishes.
            using var connection = GetDbConnection(_connectionString!);
            // GetAwaiter().GetResult() is used here rather than .Result, so any stray exception
            // would surface unwrapped instead of as an AggregateException. Errors normally come
            // back inside res.
            var res = Task.Run(() => InternalBulkMergeAsync(connection, entities, tableName, batchSize, null, cancellationToken)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                // Only the first error's description is returned. Any further errors are dropped.
                var err = res.Errors.First();
                return err.Description;
            }
            // An empty string is how success is signalled to callers of this sync API.
            return ("");
        }

        #endregion Entities
        #endregion Merge/Upsert

        #region Delete
        #region private
        /// <summary>
        /// Shared path for bulk delete. Rows are matched on keyColumns, and the transaction rules
        /// are the same as for insert and merge.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalBulkDeleteAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 100,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The delete SQL comes from the provider chosen by the connection type.
                var provider = BulkProviderFactory.GetProvider(connection);
                await connection.TryOpenAsync(cancellationToken);
                if (transaction is null)
                {
                    // All delete batches share this one transaction.
                    using var ownTrans = connection.BeginTransaction();
                    var res = await provider.BulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, ownTrans, cancellationToken);
                    if (res.IsError)
                    {
                        // An error result rolls back any batches that were already deleted.
                        ownTrans.Rollback();
                        return res;
                    }
                    ownTrans.Commit();
                    return res;
                }
                // With a caller transaction, nothing is committed or rolled back here.
                return await provider.BulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, transaction, cancellationToken);
            }

            catch (Exception ex)
            {
                // The key columns are not part of the error message. Only the table, the batch
                // size and the transaction ownership are recorded.
                return ex.ToError($"BulkDeleteAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }

        #endregion private

        #region DataTable

        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="table">The DataTable containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The caller owns the connection. The table must contain every column named in
            // keyColumns.
            return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="table">The DataTable containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync(
            string connectionString,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // A new connection is made from the tagged string and disposed afterwards.
            using var connection = GetDbConnection(connectionString);
            return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="table">The DataTable containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync(
            DataTable table,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Needs the static connection string to be set.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
        }
        #endregion DataTable

        #region Entities

        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="entities">The entities containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(
           IDbConnection connection,
           IEnumerable<T> entities,
           string tableName,
           List<string> keyColumns,
           int batchSize = 1000,
           CancellationToken cancellationToken = default)
        {
            // The entities become a DataTable, and its columns must include the key columns.
            var dataTable = entities.ToDataTable();
            return await InternalBulkDeleteAsync(connection, dataTable, tableName, keyColumns, batchSize, null, cancellationToken);
        }

        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="entities">The entities containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(
            string connectionString,
            IEnumerable<T> entities,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // Entity conversion, then delete on a new connection.
            var dataTable = entities.ToDataTable();
            return await InternalBulkDeleteAsync(connection, dataTable, tableName, keyColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk delete operation from DataTable using primary key matching
        /// <para>DataTable must contain primary key columns for matching</para>
        /// </summary>
        /// <param name="entities">The entities containing records to delete</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(
            IEnumerable<T> entities,
            string tableName,
            List<string> keyColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string, entity conversion, then delete.
            var dataTable = entities.ToDataTable();
            return await InternalBulkDeleteAsync(connection, dataTable, tableName, keyColumns, batchSize, null, cancellationToken);
        }
        #endregion Entities
        #endregion Delete

        #region Update
        #region private
        /// <summary>
        /// Shared path for bulk update. keyColumns pick the rows to match and updateColumns pick
        /// the columns to write. The transaction rules match the other bulk paths.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalBulkUpdateAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 100,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The update SQL comes from the provider chosen by the connection type.
                var provider = BulkProviderFactory.GetProvider(connection);
                await connection.TryOpenAsync(cancellationToken);
                if (transaction is null)
                {
                    // One transaction spans every update batch.
                    using var ownTrans = connection.BeginTransaction();
                    var res = await provider.BulkUpdateAsync(connection, table, tableName, keyColumns, updateColumns, batchSize, ownTrans, cancellationToken);
                    if (res.IsError)
                    {
                        // An error result rolls back the batches that were already updated.
                        ownTrans.Rollback();
                        return res;
                    }
                    ownTrans.Commit();
                    return res;
                }
                // With a caller transaction, the outcome is left to the caller.
                return await provider.BulkUpdateAsync(connection, table, tableName, keyColumns, updateColumns, batchSize, transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // Neither column list appears in the error message.
                return ex.ToError($"BulkUpdateAsync Failure: {ex.Message} @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
            }
        }


        #endregion private

        #region DataTable

        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="table">The DataTable containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync(
            IDbConnection connection,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // The caller owns the connection. The table must contain both the key columns and the
            // update columns.
            return await InternalBulkUpdateAsync(connection, table, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="table">The DataTable containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync(
            string connectionString,
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // A new connection is made from the tagged string and disposed afterwards.
            using var connection = GetDbConnection(connectionString);
            return await InternalBulkUpdateAsync(connection, table, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="table">The DataTable containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync(
            DataTable table,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            // Needs the static connection string to be set.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalBulkUpdateAsync(connection, table, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }
        #endregion DataTable

        #region Entities
        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="entities">The entities containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync<T>(
           IDbConnection connection,
           IEnumerable<T> entities,
           string tableName,
           List<string> keyColumns,
           List<string> updateColumns,
           int batchSize = 1000,
           CancellationToken cancellationToken = default)
        {
            // The entities become a DataTable before the update runs.
            var dataTable = entities.ToDataTable();
            return await InternalBulkUpdateAsync(connection, dataTable, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }

        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="entities">The entities containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync<T>(
            string connectionString,
            IEnumerable<T> entities,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // Entity conversion, then update on a new connection.
            var dataTable = entities.ToDataTable();
            return await InternalBulkUpdateAsync(connection, dataTable, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }
        /// <summary>
        /// Perform bulk update operation from DataTable using primary key matching and update specific columns
        /// <para>DataTable must contain primary key columns for matching and columns to be updated</para>
        /// </summary>
        /// <param name="entities">The entities containing updated data</param>
        /// <param name="tableName">Target table name (unquoted name; provider will quote appropriately)</param>
        /// <param name="keyColumns">List of primary key column names used for matching</param>
        /// <param name="updateColumns">List of column names to update (excludes primary keys)</param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>ErrorOr success or a domain error</returns>
        public static async Task<ErrorOr<Success>> BulkUpdateAsync<T>(
            IEnumerable<T> entities,
            string tableName,
            List<string> keyColumns,
            List<string> updateColumns,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string, entity conversion, then update.
            var dataTable = entities.ToDataTable();
            return await InternalBulkUpdateAsync(connection, dataTable, tableName, keyColumns, updateColumns, batchSize, null, cancellationToken);
        }
        #endregion Entities
        #endregion Update
        #endregion Bulk
        #region Constants and Setup
        /// <summary>
        /// Process-wide default used by every overload that takes no connection or connection
        /// string. It can carry the same database tag as any other connection string.
        /// </summary>
        public static string? _connectionString { get; set; }
        /// <summary>
        /// The static constructor runs once per type before first use. Registering the handlers
        /// here makes them apply to every Dapper call, including calls made before any DBMA
        /// instance is created.
        /// </summary>
        static DBMA()
        {
            SqlMapper.AddTypeHandler(new StringTypeHandler());
            SqlMapper.AddTypeHandler(new GuidTypeHandler());
        }
        #endregion
        #region constructor
        /// <summary>
        /// Only the parameterless constructor fills this in. It holds the database name reported by
        /// the connection object, which may not match the server's current database until the
        /// connection is opened.
        /// </summary>
        public string? DbName { get; set; }
        /// <summary>
        /// Holds the connection for the instance methods. Dispose sets it to null, and the Open and
        /// Ensure methods then rebuild it from the static string.
        /// </summary>
        public IDbConnection _connection { get; private set; }
        /// <summary>
        /// Holds the transaction started by Begin or BeginAsync. Commit, RollBack and Dispose set
        /// it back to null.
        /// </summary>
        public IDbTransaction? _transaction { get; private set; }
        /// <summary>
        /// Builds a connection from the static default string. That string must be set first, or
        /// GetDbConnection throws.
        /// </summary>
        public DBMA()
        {
            _connection = GetDbConnection(_connectionString!);
            DbName = _connection.Database;
        }

        /// <summary>
        /// The tag in connectionString picks the provider. The connection is created here but not
        /// opened.
        /// </summary>
        public DBMA(string connectionString)
        {
            _connection = GetDbConnection(connectionString);
        }

        /// <summary>
        /// The instance uses the given connection and disposes it in Dispose, so the caller should
        /// not also dispose it.
        /// </summary>
        public DBMA(IDbConnection connection)
        {
            _connection = connection;
        }

        #endregion constructor
        #region _connection GETTER
        /// <summary>
        /// Reads a provider tag from the start of the string, ignoring case, and removes it before
        /// building the connection. For example, "[MYSQL]Server=h;..." gives a MySqlConnection for
        /// "Server=h;...".
        /// </summary>
        public static IDbConnection GetDbConnection(string connectionString)
        {
            // An empty or whitespace string fails fast here, before any provider is chosen.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");

            // Only the exact tag text at position 0 is recognised. Leading spaces or other text
            // before the tag make the check fail.
            if (connectionString.StartsWith("[SQL]", StringComparison.OrdinalIgnoreCase))
            {
                return new SqlConnection(connectionString.Substring("[SQL]".Length));
            }
            if (connectionString.StartsWith("[MYSQL]", StringComparison.OrdinalIgnoreCase))
            {
                return new MySqlConnection(connectionString.Substring("[MYSQL]".Length));
            }
            if (connectionString.StartsWith("[POSTGRESQL]", StringComparison.OrdinalIgnoreCase))
            {
                return new NpgsqlConnection(connectionString.Substring("[POSTGRESQL]".Length));
            }
            if (connectionString.StartsWith("[ORACLE]", StringComparison.OrdinalIgnoreCase))
            {
                return new OracleConnection(connectionString.Substring("[ORACLE]".Length));
            }
            // A string with no recognised tag is handed unchanged to SqlConnection. This means SQL
            // Server is the default provider.
            return new SqlConnection(connectionString);
        }


        #endregion _connection

        #region Helpers

        /// <summary>
        /// Convert a POCO into a Prefixed DynamicParameters object.
        /// </summary>
        private const string _prefixVariable = "p";
        /// <summary>
        /// Turns each public property of obj into a parameter named prefix plus the property name.
        /// For example, new { Id = 5 } becomes p + Id = 5, so procedure parameters must be declared
        /// with that prefix.
        /// </summary>
        public static DynamicParameters ToPrefixedParameters(object? obj, string prefix = _prefixVariable)
        {
            var parameters = new DynamicParameters();
            // Null input gives an empty parameter set, so a procedure that takes no arguments can
            // be called with null.
            if (obj == null) return parameters;
            var type = obj.GetType();
            // Uses reflection on the runtime type rather than the declared type, so properties
            // defined only on a subclass are included as well.
            foreach (var prop in type.GetProperties())
            {
                // A second property that maps to a name already added would overwrite the earlier
                // value in DynamicParameters.
                parameters.Add(prefix + prop.Name, prop.GetValue(obj));
            }
            return parameters;
        }



        /// <summary>
        /// Ensures the underlying connection is open.
        /// </summary>
        public async Task EnsureConnectionOpenAsync(CancellationToken cancellationToken = default)
        {
            // After Dispose the connection is null. This branch rebuilds it from the static string
            // so the instance can be used again.
            if (_connection == null)
            {
                if (string.IsNullOrWhiteSpace(_connectionString))
                {
                    throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");
                }

                _connection = GetDbConnection(_connectionString);
            }

            // Opens the connection unless it is already Open, so calling this again does nothing.
            if (_connection.State != System.Data.ConnectionState.Open)
            {
                // Only a DbConnection has OpenAsync. Other IDbConnection implementations are
                // opened synchronously.
                if (_connection is System.Data.Common.DbConnection dbConn)
                {
                    await dbConn.OpenAsync(cancellationToken);
                }
                else
                {
                    _connection.Open();
                }
            }
        }

        /// <summary>
        /// Begins a transaction. 
        /// </summary>
        public async Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default)
        {

            // The async transaction API exists only on DbConnection. A plain IDbConnection is
            // rejected below.
            var conn = _connection as System.Data.Common.DbConnection;
            if (conn != null)
            {
                // The connection must be open before a transaction can begin, so it is opened here
                // when needed.
                if (conn.State != ConnectionState.Open)
                    await conn.OpenAsync(cancellationToken);

                var dbTrans = await conn.BeginTransactionAsync(isolation, cancellationToken);
                // Replaces any earlier transaction reference without ending it, so finish the
                // previous one before calling this again.
                _transaction = dbTrans;
            }
            else
            {
                throw new InvalidOperationException("Async operations require a DbConnection or an already-open IDbConnection");
            }
        }
        /// <summary>
        /// Begins a transaction. 
        /// </summary>
        public void Begin(IsolationLevel isolation = IsolationLevel.ReadCommitted)
        {
            // Unlike the Open methods, this does not rebuild a null connection from the static
            // string.
            if (_connection == null)
                throw new InvalidOperationException("Connection is null.");

            if (_connection.State != System.Data.ConnectionState.Open)
                _connection.Open();
            // Same replace-without-end rule as BeginAsync.
            _transaction = _connection.BeginTransaction(isolation);
        }
        /// <summary>
        /// Commits the active transaction and disposes it.
        /// </summary>
        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Acts only on a DbTransaction. Any other transaction type is left as it is and is not
            // cleared.
            if (_transaction is System.Data.Common.DbTransaction trans)
            {
                await trans.CommitAsync(cancellationToken);
                // Disposing straight after commit releases the provider's transaction resources.
                await trans.DisposeAsync();
                // Clearing the field lets a new transaction begin and makes a second commit call
                // do nothing.
                _transaction = null;
            }
        }
        /// <summary>
        /// Commits the active transaction and disposes it.
        /// </summary>
        public void Commit()
        {

            // Null-safe, so calling this without an active transaction does nothing.
            _transaction?.Commit();
            _transaction?.Dispose();
            _transaction = null;
        }
        /// <summary>
        /// Rolls back the active transaction and disposes it.
        /// </summary>
        public async Task RollBackAsync(CancellationToken cancellationToken = default)
        {
            // Same type restriction as CommitAsync: only a DbTransaction is rolled back.
            if (_transaction is System.Data.Common.DbTransaction trans)
            {
                await trans.RollbackAsync(cancellationToken);
                await trans.DisposeAsync();
                _transaction = null;
            }
        }
        /// <summary>
        /// Rolls back the active transaction and disposes it.
        /// </summary>
        public void RollBack()
        {

            // Null-safe like Commit. Calling it twice does nothing the second time.
            _transaction?.Rollback();
            _transaction?.Dispose();
            _transaction = null;
        }
        /// <summary>
        /// Opens the connection (async preferred).
        /// </summary>
        public Task OpenAsync(CancellationToken cancellationToken = default)
        {

            // A disposed instance whose connection was set to null is rebuilt from the static
            // string here.
            if (_connection == null)
            {
                if (string.IsNullOrWhiteSpace(_connectionString))
                    throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");

                _connection = GetDbConnection(_connectionString);
            }
            // Returning early avoids calling Open on a connection that is already open, which
            // providers reject.
            if (_connection.State == ConnectionState.Open) return Task.CompletedTask;
            // The provider's async open task is returned directly rather than awaited.
            if (_connection is DbConnection dbConn)
                return dbConn.OpenAsync(cancellationToken);

            _connection.Open();
            return Task.CompletedTask;
        }


        /// <summary>
        /// Opens the connection (sync).
        /// </summary>
        public void Open()
        {
            // Same null-rebuild rule as OpenAsync.
            if (_connection == null)
            {
                if (string.IsNullOrWhiteSpace(_connectionString))
                    throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");

                _connection = GetDbConnection(_connectionString);
            }

            // Open is skipped when the connection is already open, so this can be called
            // repeatedly.
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        /// <summary>
        /// Closes the connection (async preferred).
        /// </summary>
        public Task CloseAsync()
        {
            // Only a DbConnection can close asynchronously. Any other connection type is left open
            // by this method.
            if (_connection is DbConnection dbConn)
            {
                if (dbConn.State != ConnectionState.Closed)
                    return dbConn.CloseAsync();

                return Task.CompletedTask;
            }


            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the connection (sync).
        /// </summary>
        public void Close()
        {
            // Safe to call after Dispose, because a null connection is skipped.
            if (_connection != null && _connection.State != ConnectionState.Closed)
                _connection.Close();
        }


        /// <summary>
        /// The transaction is disposed first, so it ends before its connection is closed. The
        /// connection is then closed and disposed.
        /// </summary>
        public void Dispose()
        {
            _transaction?.Dispose();
            _transaction = null;
            if (_connection != null && _connection.State != ConnectionState.Closed)
                _connection.Close();

            _connection?.Dispose();
            // Setting the field to null lets the Open and Ensure methods detect a disposed
            // instance and rebuild it.
            _connection = null!;
        }
        #endregion Helpers

        #region EXEC_STORE
        #region private
        /// <summary>
        /// Runs a stored procedure and throws away any rows it returns. The parameters get the "p"
        /// prefix.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalExecStoreAsync(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The connection opens unless it is already Open, and it is not closed again here.
                await connection.TryOpenAsync(cancellationToken);
                await connection.ExecuteAsync(
                    storeName,
                    ToPrefixedParameters(parameters),
                    commandType: CommandType.StoredProcedure,
                    transaction: transaction);

                // Success means the call completed. The affected row count is not checked.
                return Result.Success;
            }
            catch (Exception ex)
            {
                // The procedure name is included so the failing call can be identified.
                return ex.ToError("ExecStoreAsync Failure:" + storeName);
            }
        }
        /// <summary>
        /// The output parameter is added under outVarName exactly as given, with no prefix. This
        /// differs from the other output paths, which prepend "p".
        /// </summary>
        internal static async Task<ErrorOr<TOut>> InternalExecStoreAsync<TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var dynParams = ToPrefixedParameters(parameters);
                // DbType.Object with a null value leaves the output type to the provider. The
                // value is converted to TOut only when it is read back.
                dynParams.Add(outVarName, null, DbType.Object, ParameterDirection.Output);
                await connection.TryOpenAsync(cancellationToken);
                await connection.ExecuteAsync(
                    storeName,
              dynParams,
                    transaction: transaction,
                    commandType: CommandType.StoredProcedure);

                // Dapper fills in output values after the command finishes. Get<TOut> throws if
                // the value cannot be cast, and the catch turns that into an error.
                return dynParams.Get<TOut>(outVarName);
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecStoreWithOutputAsync Failure:" + storeName);
            }
        }
        /// <summary>
        /// Loads the procedure's first result set into a new DataTable.
        /// </summary>
        internal static async Task<ErrorOr<DataTable>> InternalExecStoreDataTableAsync(
            IDbConnection connection,
            string storeName,
            object? param = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // The reader is disposed by the using once the table is loaded.
                using var reader = await connection.ExecuteReaderAsync(
                    storeName,
                    ToPrefixedParameters(param),
                    transaction: transaction,
                    commandType: CommandType.StoredProcedure);
                var dt = new DataTable();
                // Load reads the result set to the end, so the returned table does not depend on
                // the reader.
                dt.Load(reader);

                return dt;
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecStoreDataTableAsync Failure:" + storeName);
            }
        }
        /// <summary>
        /// Returns the result set together with one output parameter. Unlike the scalar-output
        /// path, the output name gets the "p" prefix.
        /// </summary>
        internal static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> InternalExecStoreDataTableAsync<TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var dynParams = ToPrefixedParameters(parameters);
                // The "p" prefix here matches what ToPrefixedParameters gives the input
                // parameters. For example, outVarName "Id" binds to pId.
                dynParams.Add(_prefixVariable + outVarName, null, DbType.Object, ParameterDirection.Output);
                await connection.TryOpenAsync(cancellationToken);

                using var reader = await connection.ExecuteReaderAsync(
                    storeName,
                    dynParams,
                    transaction: transaction,
                    commandType: CommandType.StoredProcedure);
                var dt = new DataTable();
                // The rows must be read first. Providers such as SqlClient fill output parameters
                // only after the result sets have been consumed, so reading the output before Load
                // would give null. Closing the reader reads any further result sets and frees the
                // connection for the caller's next command.
                dt.Load(reader);
                reader.Close();

                // Read after Close for the reason given above. A null output with a value-type TOut
                // may fail to convert and end up in the catch.
                var outValue = dynParams.Get<TOut>(_prefixVariable + outVarName);

                return new ResultWithOutput<DataTable, TOut>(dt, outValue);
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecStoreDataTableWithOutputAsync Failure:" + storeName);
            }
        }
        #endregion private

        #region ADO
        #region ASYNC
        #region simple
        /// <summary>
        /// Asynchronously executes a stored procedure without returning a result set.
        /// Used for INSERT / UPDATE / DELETE stored procedures that do not return data.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is <see cref="Success"/> if the execution succeeds,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<Success>> ExecStoreAsync(
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // Uses the static connection string. The connection is made per call and disposed on
            // return.
            return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously executes a stored procedure without returning a result set.
        /// Used for INSERT / UPDATE / DELETE stored procedures that do not return data.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is <see cref="Success"/> if the execution succeeds,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<Success>> ExecStoreAsync(
            string connectionString,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string and disposed on return.
            return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously executes a stored procedure without returning a result set.
        /// Used for INSERT / UPDATE / DELETE stored procedures that do not return data.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is <see cref="Success"/> if the execution succeeds,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<Success>> ExecStoreAsync(
              IDbConnection connection,
              string storeName,
              object? parameters = null,
              CancellationToken cancellationToken = default)
        {
            // The caller's connection is opened if it is Closed and left open afterwards.
            return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
        }

        #endregion simple

        #region with output object
        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter.
        /// Used for INSERT / UPDATE / DELETE stored procedures that return a single value such as a generated ID.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter returned by the stored procedure (e.g., int, long, Guid, decimal).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter, used exactly as given (no prefix is added).
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the output parameter value (such as a new ID),
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(
            string connectionString,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            // outVarName is passed on without a prefix. See the internal method.
            return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter.
        /// Used for INSERT / UPDATE / DELETE stored procedures that return a single value such as a generated ID.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter returned by the stored procedure (e.g., int, long, Guid, decimal).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter, used exactly as given (no prefix is added).
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the output parameter value (such as a new ID),
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(
          string storeName,
          string outVarName,
          object? parameters = null,
          CancellationToken cancellationToken = default)

        {
            // Static connection string. The output name is used exactly as given.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter.
        /// Used for INSERT / UPDATE / DELETE stored procedures that return a single value such as a generated ID.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter returned by the stored procedure (e.g., int, long, Guid, decimal).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter, used exactly as given (no prefix is added).
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the output parameter value (such as a new ID),
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(
                IDbConnection connection,
                string storeName,
                string outVarName,
                object? parameters = null,
                CancellationToken cancellationToken = default)
        {
            // The caller owns the connection. The output name is used without a prefix.
            return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        #endregion with output object

        #region returns datatable
        /// <summary>
        /// Asynchronously executes a stored procedure and returns its result set as a DataTable.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the loaded DataTable,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Static connection string. Result set goes into a DataTable.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns its result set as a DataTable.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the loaded DataTable,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(
            string connectionString,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // A new connection is made from the tagged string for the DataTable call.
            using var connection = GetDbConnection(connectionString);
            return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns its result set as a DataTable.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/> where T is the loaded DataTable,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Caller-owned connection, left open afterwards.
            return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter and returns its result set as a DataTable.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the DataTable
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(
            string connectionString,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // The output name gets the "p" prefix inside the internal method.
            return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter and returns its result set as a DataTable.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the DataTable
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string. The output name gets the "p" prefix.
            return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure with an output parameter and returns its result set as a DataTable.
        /// </summary>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the asynchronous operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the DataTable
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Caller-owned connection. The output name gets the "p" prefix.
            return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        #endregion returns datatable
        #endregion ASYNC

        #region SYNC
        #region simple
        /// <summary>
        /// Synchronously executes a stored procedure and returns a single scalar value as a string.
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="v">
        /// Output parameter that receives the scalar value returned by the stored procedure; an empty string if the operation fails.
        /// </param>
        /// <returns>
        /// Returns an empty string if the execution succeeds, or an error description if the operation fails.
        /// </returns>
        public static string ExecStore(string storeName, out string v)
        {
            // v is set to empty first, so it holds a defined value when the method returns an
            // error.
            v = "";
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // Runs the procedure with no parameters and reads the first column of the first row.
            // With no rows, v gets the default for string.
            var res = Task.Run(() => InternalExecStoreScalarAsync<string>(connection, storeName)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            // Assigned only on success. On an error v stays empty.
            v = res.Value;
            return ("");
        }

        /// <summary>
        /// Synchronously executes a stored procedure and returns a single scalar value as a string.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the parameters object to pass to the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="v">
        /// Output parameter that receives the scalar value returned by the stored procedure; an empty string if the operation fails.
        /// </param>
        /// <returns>
        /// Returns an empty string if the execution succeeds, or an error description if the operation fails.
        /// </returns>
        public static string ExecStore<T>(string storeName, T parameters, out string v) where T : class
        {
            // The out value is set before the call, so it is defined on every return path.
            v = "";
            // The local async helper keeps the connection's using scope inside the awaited work.
            // The outer method then blocks on it.
            var res = Task.Run(() => ExecScalarAsync(storeName, parameters)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            v = res.Value;
            return ("");
            async Task<ErrorOr<string>> ExecScalarAsync(string storeName, T parameters)
            {
                using IDbConnection connection = GetDbConnection(_connectionString!);
                // The parameters are prefixed with "p" inside the scalar call.
                return await InternalExecStoreScalarAsync<string>(connection, storeName, parameters);
            }
        }

        /// <summary>
        /// Synchronously executes a stored procedure without returning a result set.
        /// Used for INSERT / UPDATE / DELETE stored procedures that do not return data.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the parameters object to pass to the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <returns>
        /// Returns an empty string if the execution succeeds, or an error description if the operation fails.
        /// </returns>
        public static string ExecStore<T>(
            string storeName,
            T parameters) where T : class
        {
            // Calls the internal DataTable overload and throws the rows away. The procedure still
            // runs and its result set is still read.
            return ExecStore(storeName, out var dt, parameters);
        }
        #endregion simple
        #region get output returns datatable
        /// <summary>
        /// Synchronously executes a stored procedure and returns a DataTable.
        /// <para>Used for dynamic query results or non-generic data sets.</para>
        /// </summary>
        /// <typeparam name="T">
        /// The type of the parameters object to pass to the stored procedure.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="dt">
        /// Output DataTable containing the result set returned by the stored procedure.
        /// </param>
        /// <returns>
        /// Returns an empty string if the execution succeeds, or an error description if the operation fails.
        /// </returns>
        public static string ExecStore<T>(string storeName, T parameters, out DataTable dt) where T : class
        {
            // Forwards to the internal overload. The out DataTable is empty when an error is
            // returned.
            return ExecStore(storeName, out dt, parameters);

        }
        /// <summary>
        /// Synchronously executes a stored procedure and returns a DataTable.
        /// <para>Used for dynamic query results or non-generic data sets.</para>
        /// </summary>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="dt">
        /// Output DataTable containing the result set returned by the stored procedure.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <returns>
        /// Returns an empty string if the execution succeeds, or an error description if the operation fails.
        /// </returns>
        internal static string ExecStore(
            string storeName,
            out DataTable dt,
            object? parameters = null)
        {
            // dt starts as an empty table, so callers never get null even on failure.
            dt = new DataTable();
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // Blocks the calling thread until the async call finishes. The internal method's
            // default arguments mean no transaction and no cancellation.
            var res = Task.Run(() => InternalExecStoreDataTableAsync(connection, storeName, parameters)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            // Replaced with the loaded table only on success.
            dt = res.Value;
            return ("");

        }
        #endregion get output returns datatable
        #endregion SYNC
        #endregion ADO
        #endregion EXEC_STORE
        #region DAPPER
        #region SCALAR
        #region private
        /// <summary>
        /// Returns the first column of the first row, converted to T by Dapper.
        /// </summary>
        internal static async Task<ErrorOr<T>> InternalExecStoreScalarAsync<T>(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // The parameters get the "p" prefix, and the command runs as a stored procedure.
                var result = await connection.ExecuteScalarAsync<T>(
                storeName,
                ToPrefixedParameters(parameters),
                commandType: CommandType.StoredProcedure,
                transaction: transaction);

                // With no rows, or a database null, the result is default(T). That is null for
                // reference types and 0 for int, so a real zero cannot be told apart from an empty
                // result.
                return result ?? default!;
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecStoreScalarAsync Failure:" + storeName);
            }


        }
        #endregion private
        #region ASYNC
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a single scalar value (e.g., string, int, GUID, etc.)
        /// instead of a full result set.
        /// </summary>
        /// <typeparam name="T">
        /// The expected scalar return type (e.g., string, int, long, Guid, DateTime).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="param">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the async operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the scalar value returned by the stored procedure,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(
            string storeName,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            // Static connection string, disposed after the scalar is read.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a single scalar value (e.g., string, int, GUID, etc.)
        /// instead of a full result set.
        /// </summary>
        /// <typeparam name="T">
        /// The expected scalar return type (e.g., string, int, long, Guid, DateTime).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="param">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the async operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the scalar value returned by the stored procedure,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(
            string connectionString,
            string storeName,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            // A new connection is made from the tagged string for the scalar.
            using var connection = GetDbConnection(connectionString);
            return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a single scalar value (e.g., string, int, GUID, etc.)
        /// instead of a full result set.
        /// </summary>
        /// <typeparam name="T">
        /// The expected scalar return type (e.g., string, int, long, Guid, DateTime).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="param">
        /// Parameters to pass to the stored procedure.
        /// All parameters are automatically prefixed using the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the async operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the scalar value returned by the stored procedure,
        /// or an error description if the operation fails.
        /// </returns>
        public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(
          IDbConnection connection,
          string storeName,
          object? param = null,
          CancellationToken cancellationToken = default)
        {
            // The caller owns the connection and it stays open afterwards.
            return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
        }
        #endregion ASYNC
        #endregion SCALAR

        #region LIST

        #region private
        /// <summary>
        /// Maps every row of the first result set onto T, matching column names to property names.
        /// </summary>
        internal static async Task<ErrorOr<List<T>>> InternalGetListAsync<T>(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // Dapper buffers by default, so all rows are read before this returns. The
                // connection can then be disposed safely afterwards.
                var result = await connection.QueryAsync<T>(
                   storeName,
                   ToPrefixedParameters(parameters),
                   transaction: transaction,
                   commandType: CommandType.StoredProcedure);


                // Copies the rows into a List. With no rows the list is empty, not null.
                return result.ToList();
            }
            catch (Exception ex)
            {
                return ex.ToError("GetListAsync Failure:" + storeName);
            }

        }
        /// <summary>
        /// Returns a list and one output parameter. The output name gets the "p" prefix.
        /// </summary>
        internal static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> InternalGetListAsync<TResult, TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var dynParams = ToPrefixedParameters(parameters);
                // For example, outVarName "Total" binds to the procedure parameter pTotal.
                dynParams.Add(_prefixVariable + outVarName, null, DbType.Object, ParameterDirection.Output);
                await connection.TryOpenAsync(cancellationToken);

                // The buffered query reads every row before the output is read below.
                var result = await connection.QueryAsync<TResult>(
                   storeName,
                   dynParams,
                   transaction: transaction,
                   commandType: CommandType.StoredProcedure);

                // Read after the buffered query, so the rows have been consumed and the provider
                // has filled in the output.
                var outValue = dynParams.Get<TOut>(_prefixVariable + outVarName);

                return new ResultWithOutput<List<TResult>, TOut>(result.ToList(), outValue);

            }
            catch (Exception ex)
            {
                return ex.ToError("GetListWithOutputAsync Failure:" + storeName);
            }

        }


        #endregion private

        #region ASYNC
        #region Without out parameters
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a list of <typeparamref name="T"/> objects 
        /// mapped from the returned result set using <b>Dapper</b>.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must align with property names in the class.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token triggered if the operation should be halted.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is <see cref="List{TResult}"/> representing the mapped results 
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<List<T>>> GetListAsync<T>(
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Static connection string, disposed after the list is built.
            using var connection = GetDbConnection(_connectionString!);
            return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a list of <typeparamref name="T"/> objects 
        /// mapped from the returned result set using <b>Dapper</b>.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must align with property names in the class.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token triggered if the operation should be halted.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is <see cref="List{TResult}"/> representing the mapped results 
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<List<T>>> GetListAsync<T>(
            string connectionString,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // A new connection is made from the tagged string for the list.
            using var connection = GetDbConnection(connectionString);
            return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and returns a list of <typeparamref name="T"/> objects 
        /// mapped from the returned result set using <b>Dapper</b>.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must align with property names in the class.
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token triggered if the operation should be halted.
        /// </param>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is <see cref="List{TResult}"/> representing the mapped results 
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<List<T>>> GetListAsync<T>(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default) where T : class
        {
            // Only this overload restricts T to a class. The others also accept value types such
            // as int for single-column lists.
            return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
        }
        #endregion Without out parameters
        #region With output object

        /// <summary>
        /// Asynchronously executes a stored procedure expecting a single result set and an output parameter.
        /// The result set is mapped into a collection of <typeparamref name="TResult"/> using Dapper,
        /// and the output value is returned separately via <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must match property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter specified within the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped result set
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(_connectionString!);
            // The output name gets the "p" prefix inside the internal method.
            return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure expecting a single result set and an output parameter.
        /// The result set is mapped into a collection of <typeparamref name="TResult"/> using Dapper,
        /// and the output value is returned separately via <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must match property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter specified within the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped result set
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(
            string connectionString,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            using var connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string. The output name gets the "p"
            // prefix.
            return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure expecting a single result set and an output parameter.
        /// The result set is mapped into a collection of <typeparamref name="TResult"/> using Dapper,
        /// and the output value is returned separately via <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type representing each row returned by the stored procedure. 
        /// Column names must match property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter specified within the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the prefix (e.g. "Id", "Total", "Count").
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped result set
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Caller-owned connection, left open afterwards.
            return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        #endregion with output object
        #endregion ASYNC

        #region SYNC
        #region without output object
        /// <summary>
        /// Synchronously executes a stored procedure expecting a single result set, mapping it
        /// into a collection of <typeparamref name="TL"/> using Dapper ORM.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the parameters object to pass to the stored procedure.
        /// </typeparam>
        /// <typeparam name="TL">
        /// The POCO type representing each row returned by the stored procedure 
        /// (e.g., <c>Customer</c>, <c>SalesOrderHeader</c>, etc.)
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="list">
        /// Output list that receives the mapped rows.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns an empty string if successful, or an error description if the execution fails.
        /// </returns>
        public static string GetList<T,TL>(string storeName, T parameters,out List<TL> list)
            where T : class
            where TL : class
        {
            // list is assigned null here and is only replaced on success. Check the returned
            // string before using the list.
            list = null!;
            using var con = GetDbConnection(_connectionString!);
            // Blocks the calling thread until the query finishes. No transaction and no
            // cancellation.
            var res = Task.Run(() => InternalGetListAsync<TL>(con, storeName, parameters)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            // On success the list is never null, though it can be empty.
            list = res.Value;
            return ("");
        }

        /// <summary>
        /// Runs the procedure and reads every row, then returns an empty string, or the error's
        /// description when it fails. The list is thrown away.
        /// </summary>
        internal static string GetList<T>(string storeName, object? param = null, CancellationToken cancellationToken = default)
           where T : class
        {
            using var con = GetDbConnection(_connectionString!);
            // Blocks the calling thread while the query runs on the thread pool.
            var list = Task.Run(() => InternalGetListAsync<T>(con, storeName, param)).Result;
            return list.IsError ? list.FirstError.Description : "";
        }

        #endregion without output object
        #endregion SYNC
        #endregion LIST

        #region ONE
        #region private
        /// <summary>
        /// Maps only the first row of the result. Any further rows are ignored.
        /// </summary>
        internal static async Task<ErrorOr<T>> InternalGetOneAsync<T>(
            IDbConnection connection,
            string storeName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // With no rows Dapper returns null. The null-forgiving operator only silences the
                // compiler, so callers may get a null value.
                return (await connection.QueryFirstOrDefaultAsync<T>(
                storeName,
                ToPrefixedParameters(parameters),
                transaction: transaction,
                commandType: CommandType.StoredProcedure) )!;
            }
            catch (Exception ex)
            {
                return ex.ToError("GetOneAsync Failure:" + storeName);
            }

        }
        /// <summary>
        /// Returns the first row and one output parameter. The output name gets the "p" prefix.
        /// </summary>
        internal static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> InternalGetOneAsync<TResult, TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default) where TResult : class
        {
            try
            {
                var dynParams = ToPrefixedParameters(parameters);
                // For example, outVarName "Count" binds to pCount.
                dynParams.Add(_prefixVariable + outVarName, null, DbType.Object, ParameterDirection.Output);
                await connection.TryOpenAsync(cancellationToken);

                // Reads only the first row. The output is read after this call completes.
                var result = await connection.QueryFirstOrDefaultAsync<TResult>(
                storeName,
                dynParams,
                transaction: transaction,
                commandType: CommandType.StoredProcedure);

                // Dapper fills in output values after the command finishes. A cast failure becomes
                // an error through the catch.
                var outValue = dynParams.Get<TOut>(_prefixVariable + outVarName);

                // result may be null when there are no rows, while the output value is still
                // returned.
                return new ResultWithOutput<TResult, TOut>(result!, outValue);

            }
            catch (Exception ex)
            {
                // Uses the same message prefix as the plain GetOne path, so the two paths log the
                // same way.
                return ex.ToError("GetOneAsync Failure:" + storeName);
            }

        }
        #endregion private

        #region ASYNC

        #region Without out parameters
        /// <summary>
        /// Asynchronously executes a stored procedure and maps the first returned row
        /// into a single <typeparamref name="T"/> using Dapper ORM.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing the row returned by the stored procedure 
        /// (e.g., <c>Customer</c>, <c>SalesOrderHeader</c>, etc.)
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the mapped record (null if no row is found)
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<T>> GetOneAsync<T>(
            string connectionString,
            string storeName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
            where T : class

        {
            using var connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string and disposed after the first row is
            // read.
            return await InternalGetOneAsync<T>(connection, storeName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and maps the first returned row
        /// into a single <typeparamref name="T"/> using Dapper ORM.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing the row returned by the stored procedure 
        /// (e.g., <c>Customer</c>, <c>SalesOrderHeader</c>, etc.)
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="param">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the mapped record (null if no row is found)
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<T>> GetOneAsync<T>(
            string storeName,
            object? param = null,
            CancellationToken cancellationToken = default)
            where T : class

        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string for the single-row read.
            return await InternalGetOneAsync<T>(connection, storeName, param, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure and maps the first returned row
        /// into a single <typeparamref name="T"/> using Dapper ORM.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing the row returned by the stored procedure 
        /// (e.g., <c>Customer</c>, <c>SalesOrderHeader</c>, etc.)
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="param">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ErrorOr{T}"/>, where T is the mapped record (null if no row is found)
        /// or an error description if the execution fails.
        /// </returns>
        public static async Task<ErrorOr<T>> GetOneAsync<T>(
            IDbConnection connection,
            string storeName,
            object? param = null,
            CancellationToken cancellationToken = default) where T : class
        {
            // Caller-owned connection, left open afterwards.
            return await InternalGetOneAsync<T>(connection, storeName, param, null, cancellationToken);
        }
        #endregion Without out parameters
        #region with output object

        /// <summary>
        /// Asynchronously executes a stored procedure that returns a single record along with an output parameter.
        /// The result record is mapped into a strongly typed object using Dapper, and the output parameter value
        /// is returned separately through <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type that represents a single row returned by the stored procedure. 
        /// Column names must match the property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the database prefix (e.g., "Id", "Count", "UserCount").  
        /// DBMA prepends the "p" parameter prefix.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped record
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
            where TResult : class
        {
            using var connection = GetDbConnection(_connectionString!);
            // Static connection string. The output name gets the "p" prefix.
            return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure that returns a single record along with an output parameter.
        /// The result record is mapped into a strongly typed object using Dapper, and the output parameter value
        /// is returned separately through <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type that represents a single row returned by the stored procedure. 
        /// Column names must match the property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the database prefix (e.g., "Id", "Count", "UserCount").  
        /// DBMA prepends the "p" parameter prefix.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped record
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(
            string connectionString,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
            where TResult : class
        {
            using var connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string. The output name gets the "p"
            // prefix.
            return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }
        /// <summary>
        /// Asynchronously executes a stored procedure that returns a single record along with an output parameter.
        /// The result record is mapped into a strongly typed object using Dapper, and the output parameter value
        /// is returned separately through <see cref="ResultWithOutput{TResult, TOut}"/>.
        /// </summary>
        /// <typeparam name="TResult">
        /// The POCO type that represents a single row returned by the stored procedure. 
        /// Column names must match the property names of the class.
        /// </typeparam>
        /// <typeparam name="TOut">
        /// The type of the output parameter declared inside the stored procedure (e.g., int, long, string).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="outVarName">
        /// The name of the output parameter without the database prefix (e.g., "Id", "Count", "UserCount").  
        /// DBMA prepends the "p" parameter prefix.
        /// </param>
        /// <param name="parameters">
        /// Parameters to pass to the stored procedure. All parameters are automatically prefixed using 
        /// the DBMA parameter prefix standard.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancellation token used to cancel the operation if needed.
        /// </param>
        /// <returns>
        /// Returns <see cref="ResultWithOutput{TResult, TOut}"/> containing the mapped record
        /// and the output parameter value.
        /// </returns>
        public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(
            IDbConnection connection,
            string storeName,
            string outVarName,
            object? parameters = null,
            CancellationToken cancellationToken = default)
            where TResult : class
        {
            // Caller-owned connection, left open afterwards.
            return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
        }

        #endregion with output object
        #endregion ASYNC

        #region SYNC

        #region without output object
        /// <summary>
        /// Synchronously executes a stored procedure expecting a single record result set and maps it
        /// into a strongly typed object using Dapper. Returns default if no rows are found.
        /// </summary>
        /// <typeparam name="T">
        /// The POCO type representing one row returned from the stored procedure
        /// (e.g., Customer, SalesOrderHeader, WeatherForecast).
        /// </typeparam>
        /// <param name="storeName">
        /// The name of the stored procedure to execute.
        /// </param>
        /// <param name="oneItem">
        /// Output variable that receives the mapped object of type T.
        /// If no record is found, the value will be null/default.
        /// </param>
        /// <inheritdoc cref="DBMA._connectionString"/>
        /// <returns>
        /// Returns an empty string if successful, or an error description if the execution fails.
        /// </returns>
        public static string GetOne<T>(
    string storeName,
    out T? oneItem)
    where T : class
        {
            // The out value is set to null first, so it is defined when an error is returned.
            oneItem = default;

            using var con = GetDbConnection(_connectionString!);
            // No parameters are passed, and the call blocks until the first row is read.
            var res = Task.Run(() => InternalGetOneAsync<T>(con, storeName)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            // May still be null on success when the procedure returns no rows.
            oneItem = res.Value;

            return ("");
        }

        /// <summary>
        /// Like GetOne&lt;T&gt;, but with input parameters. T is the parameter type and TL is the
        /// row type.
        /// </summary>
        public static string GetOne<T, TL>(string storeName, T parameters, out TL? oneItem)
            where T : class
            where TL : class
        {
            // Set to null first, for the same reason as the overload above.
            oneItem = default;

            using var con = GetDbConnection(_connectionString!);
            // The parameters get the "p" prefix inside InternalGetOneAsync.
            var res = Task.Run(() => InternalGetOneAsync<TL>(con, storeName, parameters)).GetAwaiter().GetResult();
            if (res.IsError)
            {
                var err = res.FirstError;
                return err.Description;
            }
            // May be null on success when there are no rows.
            oneItem = res.Value;

            return ("");
        }

        #endregion without output object
        #endregion SYNC

        #endregion ONE
        #endregion DAPPER

        #region RAW_SQL

        #region private
        /// <summary>
        /// Raw SQL runs as CommandType.Text. Unlike the stored procedure paths, param names are not
        /// prefixed.
        /// </summary>
        internal static async Task<ErrorOr<Success>> InternalExecRawAsync(
              IDbConnection connection,
              string sql,
              object? param = null,
              IDbTransaction? transaction = null,
              CancellationToken cancellationToken = default)
        {
            try
            {
                // Opens the connection unless it is already Open, like the other paths.
                await connection.TryOpenAsync(cancellationToken);

                await connection.ExecuteAsync(
                    sql,
                    param,
                    transaction: transaction);
                // The affected row count is not checked, so an update that matches no rows still
                // counts as success.
                return Result.Success;
            }
            catch (Exception ex)
            {
                // The full SQL text goes into the error message.
                return ex.ToError("ExecRawAsync Failure: " + sql);
            }
        }
        /// <summary>
        /// Loads the first result set of a raw query into a DataTable. Param names are used as
        /// written.
        /// </summary>
        internal static async Task<ErrorOr<DataTable>> InternalExecRawDataTableAsync(
            IDbConnection connection,
            string sql,
            object? param = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // The using disposes the reader once Load has read it.
                using var reader = await connection.ExecuteReaderAsync(
                    sql,
                    param,
                    transaction: transaction);
                var dt = new DataTable();
                dt.Load(reader);

                return dt;
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecRawDataTableAsync Failure: " + sql);
            }
        }
        /// <summary>
        /// Maps the raw query rows onto T without prefixing the parameters.
        /// </summary>
        internal static async Task<ErrorOr<List<T>>> InternalExecRawListAsync<T>(
              IDbConnection connection,
              string sql,
              object? param = null,
              IDbTransaction? transaction = null,
              CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // Dapper's default buffering reads all rows before the connection goes out of
                // scope.
                var rows = await connection.QueryAsync<T>(
                    sql,
                    param,
                    transaction: transaction);

                // With no rows the list is empty, not null.
                return rows.ToList();
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecRawListAsync Failure: " + sql);
            }
        }
        /// <summary>
        /// Returns the first row of a raw query. Any further rows are ignored.
        /// </summary>
        internal static async Task<ErrorOr<T>> InternalExecRawOneAsync<T>(
            IDbConnection connection,
            string sql,
            object? param = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                // The third positional argument of QueryFirstOrDefaultAsync is the transaction.
                // With no rows the result is null despite the operator.
                return (await connection.QueryFirstOrDefaultAsync<T>(
                sql,
                param,
                transaction))!;
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecRawOneAsync Failure: " + sql);
            }
        }
        /// <summary>
        /// Returns the first column of the first row of a raw query, converted to T.
        /// </summary>
        internal static async Task<ErrorOr<T>> InternalExecRawScalarAsync<T>(
            IDbConnection connection,
            string sql,
            object? param = null,
            IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await connection.TryOpenAsync(cancellationToken);

                var result = await connection.ExecuteScalarAsync<T>(
                    sql,
                    param,
                    transaction: transaction);

                // With no rows or a database null this gives default(T), so 0 and an empty result
                // look the same for numeric T.
                return result ?? default!;
            }
            catch (Exception ex)
            {
                return ex.ToError("ExecRawScalarAsync Failure: " + sql);
            }
        }
        #endregion private

        #region ASYNC
        public static async Task<ErrorOr<Success>> ExecRawAsync(
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // The connection is disposed when this method returns.
            return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<Success>> ExecRawAsync(
            string connectionString,
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string and disposed afterwards.
            return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<Success>> ExecRawAsync(
          IDbConnection connection,
          string sql,
          object? param = null,
          CancellationToken cancellationToken = default)
        {
            // The caller's connection is opened if it is Closed and left open afterwards.
            return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
        }

        #region DataTable

        public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // Static connection string. The connection is disposed after the table is loaded.
            return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(
          string connectionString,
          string sql,
          object? param = null,
          CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string for the DataTable query.
            return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(
            IDbConnection connection,
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            // Caller-owned connection.
            return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
        }

        #endregion DataTable

        #region LIST
        public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            // Static connection string. The list is fully buffered before the connection is
            // disposed.
            return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(
            string connectionString,
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            // A new connection is made from the tagged string for the list query.
            return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
        }
        public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(
           IDbConnection connection,
           string sql,
           object? param = null,
           CancellationToken cancellationToken = default)
        {
            // Caller-owned connection, left open afterwards.
            return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
        }

        #endregion LIST

        #region ONE

        /// <summary>
        /// The declared result is T? because no rows give null. Callers should check for it even on
        /// success.
        /// </summary>
        public static async Task<ErrorOr<T?>> ExecRawOneAsync<T>(
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default) where T : class
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
        }
        /// <summary>
        /// Declared as ErrorOr&lt;T&gt;, but it can still hold null when there are no rows.
        /// </summary>
        public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(
            string connectionString,
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default) where T : class
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
        }
        /// <summary>
        /// Caller-owned connection. A null result means no rows.
        /// </summary>
        public static async Task<ErrorOr<T?>> ExecRawOneAsync<T>(
           IDbConnection connection,
           string sql,
           object? param = null,
           CancellationToken cancellationToken = default) where T : class
        {
            return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
        }
        #endregion ONE

        #region SCALAR

        /// <summary>
        /// Static connection string. A database null or no rows gives default(T).
        /// </summary>
        public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(_connectionString!);
            return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
        }
        /// <summary>
        /// A new connection is made from the tagged string for the scalar.
        /// </summary>
        public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(
            string connectionString,
            string sql,
            object? param = null,
            CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = GetDbConnection(connectionString);
            return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
        }
        /// <summary>
        /// Caller-owned connection, left open afterwards.
        /// </summary>
        public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(
         IDbConnection connection,
         string sql,
         object? param = null,
         CancellationToken cancellationToken = default)
        {
            return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
        }
        #endregion SCALAR
        #endregion ASYNC

        #endregion RAW_SQL
    }
}
