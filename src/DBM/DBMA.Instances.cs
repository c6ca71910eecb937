/*
 * Extension methods that run stored procedures, bulk operations and raw SQL on one DBMA instance's
 * own connection and transaction. Every method follows the same sequence: it awaits
 * dbma.EnsureConnectionOpenAsync, passes the instance's _connection and _transaction with the
 * caller's arguments to the matching static DBMA.Internal method, and returns that ErrorOr result
 * unchanged. An exception from either step is caught and handed to ex.ToError with a label naming
 * the operation, plus the store name for procedure calls, so it does not propagate from here. The
 * entity overloads of the bulk methods first flatten their input with ToDataTable.
 */
using System.Data;
using RALDAZA.Core;
using ErrorOr;

namespace RALDAZA.DBM;

public static class DbmaInstances
{
    #region -- PROC / FUNC --
    public static async Task<ErrorOr<Success>> ExecStoreAsync(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // An exception from this step lands in the same catch as the store call, so a
            // connection problem is reported under this method's label together with the store
            // name.
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            // Passing dbma._transaction makes the call use whatever transaction the instance holds
            // at call time, and the ErrorOr value is returned without inspection.
            return await DBMA.InternalExecStoreAsync(dbma._connection, storeName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecStoreAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// The error label for this overload reads ExecStoreWithOutputAsync rather than the method
    /// name, which matters when searching logs. The other output overloads below use the same
    /// WithOutput form.
    /// </summary>
    public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecStoreAsync<TOut>(dbma._connection, storeName, outVarName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecStoreWithOutputAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// Same flow as ExecStoreAsync, but the successful value is the DataTable built by
    /// InternalExecStoreDataTableAsync.
    /// </summary>
    public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecStoreDataTableAsync(dbma._connection, storeName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecStoreDataTableAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// The result pairs the DataTable with a TOut value. outVarName and TOut are forwarded
    /// untouched, with no check here against what the procedure returns.
    /// </summary>
    public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecStoreDataTableAsync<TOut>(dbma._connection, storeName, outVarName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecStoreDataTableWithOutputAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// T is restricted to reference types here, while ExecRawListAsync below has no such
    /// constraint.
    /// </summary>
    public static async Task<ErrorOr<List<T>>> GetListAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalGetListAsync<T>(dbma._connection, storeName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.GetListAsync Failure: {storeName}"); }
    }

    public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalGetListAsync<TResult, TOut>(dbma._connection, storeName, outVarName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.GetListWithOutputAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// For a single-row read, what happens when no row or several rows come back is decided by
    /// InternalGetOneAsync, not here.
    /// </summary>
    public static async Task<ErrorOr<T>> GetOneAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalGetOneAsync<T>(dbma._connection, storeName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.GetOneAsync Failure: {storeName}"); }
    }

    public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalGetOneAsync<TResult, TOut>(dbma._connection, storeName, outVarName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.GetOneWithOutputAsync Failure: {storeName}"); }
    }

    /// <summary>
    /// T is unconstrained, so value types such as int can be requested, and the conversion of the
    /// scalar is left to InternalExecStoreScalarAsync.
    /// </summary>
    public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecStoreScalarAsync<T>(dbma._connection, storeName, parameters, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecStoreScalarAsync Failure: {storeName}"); }
    }
    #endregion

    #region -- BULK --
    /// <summary>
    /// batchSize defaults to 1000 and is forwarded without validation, so zero or negative values
    /// reach InternalBulkMergeAsync unchanged. The label has no table name, so the log does not
    /// show which destination failed.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync(this DBMA dbma, DataTable table, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalBulkMergeAsync(dbma._connection, table, destinationTableName, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkMergeAsync Failure"); }
    }

    /// <summary>
    /// Each entity overload shares the label of its DataTable overload, so log lines do not say
    /// which form was called.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            // The table is built after the connection step from the public instance properties of
            // the static type T. For IEnumerable<object> this gives a table with no columns, and a
            // null property value becomes DBNull.
            var dataTable = entities.ToDataTable();
            return await DBMA.InternalBulkMergeAsync(dbma._connection, dataTable, destinationTableName, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkMergeAsync Failure"); }
    }

    /// <summary>
    /// Insert follows the merge layout exactly, but calls InternalBulkInsertAsync.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync(this DBMA dbma, DataTable table, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalBulkInsertAsync(dbma._connection, table, destinationTableName, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkInsertAsync Failure"); }
    }

    public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            var dataTable = entities.ToDataTable();
            return await DBMA.InternalBulkInsertAsync(dbma._connection, dataTable, destinationTableName, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkInsertAsync Failure"); }
    }

    /// <summary>
    /// keyColumns is passed on without checks, so an empty list or names missing from table are
    /// left to InternalBulkDeleteAsync to handle.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync(this DBMA dbma, DataTable table, string destinationTableName, List<string> keyColumns, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);

            return await DBMA.InternalBulkDeleteAsync(dbma._connection, table, destinationTableName, keyColumns, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkDeleteAsync Failure"); }
    }

    public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, List<string> keyColumns, int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);

            // Column names come from the property names of T, so keyColumns has to use those
            // names. For an entity with a property Id, pass a list holding Id.
            var dataTable = entities.ToDataTable();
            return await DBMA.InternalBulkDeleteAsync(dbma._connection, dataTable, destinationTableName, keyColumns, batchSize, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.BulkDeleteAsync Failure"); }
    }
    #endregion

    #region -- PURE SQL SCRIPT --
    /// <summary>
    /// sql and param are forwarded unchanged. The raw SQL labels omit the statement, so a failure
    /// here is logged without the SQL text.
    /// </summary>
    public static async Task<ErrorOr<Success>> ExecRawAsync(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecRawAsync(dbma._connection, sql, param, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecRawAsync Failure"); }
    }

    public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecRawDataTableAsync(dbma._connection, sql, param, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecRawDataTableAsync Failure"); }
    }

    /// <summary>
    /// Unlike GetListAsync, T is unconstrained here, so the call compiles for value types such as
    /// int.
    /// </summary>
    public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecRawListAsync<T>(dbma._connection, sql, param, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecRawListAsync Failure"); }
    }

    /// <summary>
    /// T must be a reference type, as in GetOneAsync.
    /// </summary>
    public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecRawOneAsync<T>(dbma._connection, sql, param, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecRawOneAsync Failure"); }
    }

    /// <summary>
    /// Same flow as ExecStoreScalarAsync, with raw SQL in place of a store name.
    /// </summary>
    public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await dbma.EnsureConnectionOpenAsync(cancellationToken);
            return await DBMA.InternalExecRawScalarAsync<T>(dbma._connection, sql, param, dbma._transaction, cancellationToken);
        }
        catch (Exception ex) { return ex.ToError($"Instance.ExecRawScalarAsync Failure"); }
    }

    #endregion

}
