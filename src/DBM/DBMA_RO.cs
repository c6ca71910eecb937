/*
 * Runs read-only stored procedure and raw SQL queries on a separate read-only connection string
 * when one is set, and falls back to DBMA's master connection string when that attempt fails.
 * Every public method wraps one DBMA.Internal call in a lambda. That lambda creates its own
 * connection from the string it receives, passes no transaction and disposes the connection
 * afterwards, and the method then hands it to ExecuteWithFallbackAsync. That helper either calls
 * the lambda once with the master string, or calls it first with the read-only string and then
 * again with the master string after an error result or exception, logging why.
 */
using RALDAZA.Core;
using System.Data;
using ErrorOr;

namespace RALDAZA.DBM
{
    /// <summary>
    /// Bộ thực thi ủy quyền tối giản cho luồng truy vấn kết quả tĩnh ReadOnly.
    /// Cho phép đọc trực tiếp, tĩnh và có fallback tự động về Master DB nếu Replica gặp sự cố.
    /// </summary>
    public static class DBMA_RO
    {
        /// <summary>
        /// Static setting shared by every caller and read on every call. Leaving it empty, or
        /// making it exactly equal to DBMA._connectionString, sends every query straight to the
        /// master with no fallback.
        /// </summary>
        public static string? ConnectionString { get; set; }

        #region -- SYNCHRONOUS AND FALLBACK ERROR HANDLER --
        /// <summary>
        /// dbAction may run twice with different connection strings, so it must not carry state
        /// between calls. For example, if the replica returns an error, dbAction runs on the
        /// replica, the error is logged, and the caller gets the result of a second run on the
        /// master.
        /// </summary>
        private static async Task<ErrorOr<TResult>> ExecuteWithFallbackAsync<TResult>(
            Func<string, Task<ErrorOr<TResult>>> dbAction,
            string operationName)
        {
            // Both strings are read once into locals, so the comparison and the calls below use
            // the same values even if the settings change during the call.
            var roConnString = ConnectionString;
            var masterConnString = DBMA._connectionString;

            // 1. Nếu cấu hình ReadOnly trống hoặc trùng hoàn toàn với DBMA, thực thi tĩnh thẳng vào luồng Master
            if (Common.IsEmpty(roConnString) || roConnString == masterConnString)
            {
                // This direct path has no try/catch, so exceptions reach the caller. The
                // comparison is an exact string match, so a string that differs only in spacing or
                // key order counts as separate and takes the fallback path.
                return await dbAction(masterConnString);
            }

            // 2. Thử thực thi trên luồng Replica/ReadOnly
            try
            {
                // Any exception here, including a cancellation through the token, is caught below
                // and leads to the master retry with the same token.
                var result = await dbAction(roConnString);

                // Nếu Replica trả kết quả không lỗi, trả kết quả về
                if (!result.IsError)
                {
                    return result;
                }

                // Only the first error of the result is logged. The replica result itself is
                // dropped and replaced by the master result.
                Log.WriteErrorLog(
                    $"[DBMA_RO] Thao tác '{operationName}' trên ReadOnly DB thất bại ({result.FirstError.Code} -- {result.FirstError.Description}). " +
                    $"Đang tự động chuyển về Master DB.");
            }
            catch (Exception ex)
            {
                // After either logged failure, control falls through to one final master call,
                // whose error result or exception goes to the caller unchanged.
                Log.WriteErrorLog(
                    $"[DBMA_RO] Ngoại lệ khi kết nối ReadOnly DB ở thao tác '{operationName}'. " +
                    $"Đang tự động chuyển về Master DB.", ex);
            }

            // 3. Thực thi lại trên luồng Master
            return await dbAction(masterConnString);
        }
        #endregion

        /// <summary>
        /// The label built below names the element type and the store, and it appears only in the
        /// fallback log lines.
        /// </summary>
        public static Task<ErrorOr<List<T>>> GetListAsync<T>(string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    // A new connection per attempt keeps the replica and master runs apart, and
                    // passing null as the transaction keeps these reads outside any DBMA instance
                    // transaction.
                    var conn = DBMA.GetDbConnection(connStr);
                    // The finally also runs when the call throws, so a failed replica connection
                    // is released before the master retry starts.
                    try
                    {
                        return await DBMA.InternalGetListAsync<T>(conn, storeName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose(); // Đóng kết nối sau mỗi lần thực thi
                    }
                },
                $"GetListAsync<{typeof(T).Name}>:{storeName}");
        }


        /// <summary>
        /// Same flow as the list overload above, with outVarName forwarded unchanged and both type
        /// names in the label.
        /// </summary>
        public static Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalGetListAsync<TResult, TOut>(conn, storeName, outVarName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose(); // Đóng kết nối sau mỗi lần thực thi
                    }
                },
                $"GetListAsync<{typeof(TResult).Name},{typeof(TOut).Name}>:{storeName}");
        }


        /// <summary>
        /// Any error result from the replica, whatever its cause, triggers the master retry,
        /// because ExecuteWithFallbackAsync checks only IsError.
        /// </summary>
        public static Task<ErrorOr<T>> GetOneAsync<T>(string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalGetOneAsync<T>(conn, storeName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose(); // Đóng kết nối sau mỗi lần thực thi
                    }
                },
                $"GetOneAsync<{typeof(T).Name}>:{storeName}");
        }

        public static Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalGetOneAsync<TResult, TOut>(conn, storeName, outVarName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose(); // Đóng kết nối sau mỗi lần thực thi
                    }
                },
                $"GetOneAsync<{typeof(TResult).Name},{typeof(TOut).Name}>:{storeName}");
        }

        /// <summary>
        /// Scalar reads follow the same replica-then-master path. T is unconstrained here, so value
        /// types are allowed.
        /// </summary>
        public static Task<ErrorOr<T>> ExecStoreScalarAsync<T>(string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalExecStoreScalarAsync<T>(conn, storeName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose();
                    }
                },
                $"ExecStoreScalarAsync<{typeof(T).Name}>:{storeName}");
        }

        /// <summary>
        /// The returned DataTable comes from a single attempt, and nothing from a failed replica
        /// run is combined with the master result.
        /// </summary>
        public static Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalExecStoreDataTableAsync(conn, storeName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose();
                    }
                },
                $"ExecStoreDataTableAsync:{storeName}");
        }

        public static Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try
                    {
                        return await DBMA.InternalExecStoreDataTableAsync<TOut>(conn, storeName, outVarName, parameters, null, cancellationToken);
                    }
                    finally
                    {
                        conn?.Dispose();
                    }
                },
                $"ExecStoreDataTableAsync<{typeof(TOut).Name}>:{storeName}");
        }

        /// <summary>
        /// The same sql and param are sent to both attempts, and the label carries only the type
        /// name, not the SQL text.
        /// </summary>
        public static Task<ErrorOr<List<T>>> ExecRawListAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try { return await DBMA.InternalExecRawListAsync<T>(conn, sql, param, null, cancellationToken); }
                    finally { conn?.Dispose(); }
                },
                $"ExecRawListAsync<{typeof(T).Name}>");
        }

        public static Task<ErrorOr<T>> ExecRawOneAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default) where T : class
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try { return await DBMA.InternalExecRawOneAsync<T>(conn, sql, param, null, cancellationToken); }
                    finally { conn?.Dispose(); }
                },
                $"ExecRawOneAsync<{typeof(T).Name}>");
        }

        /// <summary>
        /// The label is fixed text, so fallback log lines for different queries through this method
        /// look alike.
        /// </summary>
        public static Task<ErrorOr<DataTable>> ExecRawDataTableAsync(string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try { return await DBMA.InternalExecRawDataTableAsync(conn, sql, param, null, cancellationToken); }
                    finally { conn?.Dispose(); }
                },
                $"ExecRawDataTableAsync");
        }

        public static Task<ErrorOr<T>> ExecRawScalarAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            return ExecuteWithFallbackAsync(
                async (connStr) =>
                {
                    var conn = DBMA.GetDbConnection(connStr);
                    try { return await DBMA.InternalExecRawScalarAsync<T>(conn, sql, param, null, cancellationToken); }
                    finally { conn?.Dispose(); }
                },
                $"ExecRawScalarAsync<{typeof(T).Name}>");
        }
    }
}
