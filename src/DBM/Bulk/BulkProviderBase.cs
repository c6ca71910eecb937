using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using ErrorOr;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using RALDAZA.Core;

namespace RALDAZA.DBM.Bulk
{
    /// <summary>
    /// Shared by the bulk providers: the destination table's columns, read from the database, and
    /// each DataTable cell written as one SQL literal.
    /// </summary>
    internal abstract class BulkProviderBase : IBulkProvider
    {
        public abstract Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
        public abstract Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
        public abstract Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
        public abstract Task<ErrorOr<Success>> BulkUpdateAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, List<string> updateColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The destination's column names as the database spells them, in table order: every
        /// column the DataTable also has (matched without regard to case), or with primaryKeyOnly
        /// the primary-key columns. A DataTable column the table lacks, or a key column the
        /// DataTable lacks, is a validation error.
        /// </summary>
        protected static async Task<ErrorOr<List<string>>> GetColumnNamesAsync(IDbConnection connection, DataTable table, string tableName, bool primaryKeyOnly = false)
        {
            string? sql = connection switch
            {
                MySqlConnection => primaryKeyOnly
                    ? "SELECT COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY ORDINAL_POSITION"
                    : "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName ORDER BY ORDINAL_POSITION",
                NpgsqlConnection => primaryKeyOnly
                    ? "SELECT k.column_name FROM information_schema.table_constraints c JOIN information_schema.key_column_usage k ON k.constraint_schema = c.constraint_schema AND k.constraint_name = c.constraint_name WHERE c.constraint_type = 'PRIMARY KEY' AND c.table_schema = current_schema() AND c.table_name = @tableName ORDER BY k.ordinal_position"
                    : "SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @tableName ORDER BY ordinal_position",
                OracleConnection => primaryKeyOnly
                    ? "SELECT cc.COLUMN_NAME FROM USER_CONSTRAINTS c JOIN USER_CONS_COLUMNS cc ON cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME WHERE c.CONSTRAINT_TYPE = 'P' AND c.TABLE_NAME = :tableName ORDER BY cc.POSITION"
                    : "SELECT COLUMN_NAME FROM USER_TAB_COLUMNS WHERE TABLE_NAME = :tableName ORDER BY COLUMN_ID",
                _ => null
            };
            if (sql == null)
                return Error.Failure("GetColumnNames Failure", "Connection type is not supported");

            try
            {
                List<string> names;
                if (connection is MySqlConnection mySqlCnn)
                {
                    // MySqlConnector refuses a command that is not in the connection's open
                    // transaction, and MySQL commits DDL at once, so a copy of the connection
                    // reads the same metadata.
                    await using var copy = mySqlCnn.Clone();
                    names = (await copy.QueryAsync<string>(sql, new { tableName })).ToList();
                }
                else
                {
                    names = (await connection.QueryAsync<string>(sql, new { tableName })).ToList();
                }

                if (names.Count == 0)
                    return Error.Validation("GetColumnNames Validation", $"Table {tableName} has no {(primaryKeyOnly ? "primary key" : "columns")}.");

                var tableColumns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                var missing = primaryKeyOnly
                    ? names.Where(n => !tableColumns.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList()
                    : tableColumns.Where(c => !names.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                if (missing.Count > 0)
                    return Error.Validation("GetColumnNames Validation", $"Columns missing from {(primaryKeyOnly ? "the DataTable" : tableName)}: {string.Join(", ", missing)}");

                return names.Where(n => tableColumns.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            }
            catch (Exception ex)
            {
                return ex.ToError($"GetColumnNames Failure: {ex.Message} @tableName: {tableName}");
            }
        }

        /// <summary>
        /// The column names of GetColumnNamesAsync and, for each DataTable row, its values in that
        /// order as one tuple "(v1,v2,…)" to splice after VALUES.
        /// </summary>
        protected static async Task<ErrorOr<(List<string> columnNames, List<string> rows)>> GetColumnNamesAndValues(IDbConnection connection, DataTable table, string tableName)
        {
            var columns = await GetColumnNamesAsync(connection, table, tableName);
            if (columns.IsError)
                return columns.Errors;

            var rows = table.Rows.Cast<DataRow>()
                .Select(row => "(" + string.Join(",", columns.Value.Select(c => ColValue(table.Columns[c]!.DataType, row[c], connection))) + ")")
                .ToList();

            return (columns.Value, rows);
        }

        /// <summary>
        /// One cell as an SQL literal for the connection's server: NULL, a number in invariant
        /// form, TRUE or FALSE (1 or 0 on Oracle), a TIMESTAMP literal, a byte[] as its bytes in
        /// hex, or quoted text (a Guid in its hyphenated form) with each quote doubled, and on
        /// MySQL each backslash doubled too. On PostgreSQL a Guid is cast to uuid and a NULL to the
        /// DataTable column's type, so that a VALUES list has the columns' types.
        /// </summary>
        protected static string ColValue(Type type, object value, IDbConnection connection)
        {
            if (type == typeof(object) && value != null && value != DBNull.Value)
                type = value.GetType();

            if (value == null || value == DBNull.Value)
                return connection is NpgsqlConnection && PostgreSqlType(type) is string pgType ? "NULL::" + pgType : "NULL";

            if (value is byte[] bytes)
            {
                var hex = Convert.ToHexString(bytes);
                return connection switch
                {
                    NpgsqlConnection => "'\\x" + hex + "'::bytea",
                    OracleConnection => "HEXTORAW('" + hex + "')",
                    _ => "X'" + hex + "'"
                };
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return Convert.ToString(value, CultureInfo.InvariantCulture)!;
                case TypeCode.Boolean:
                    // Oracle before 23ai has no boolean in SQL.
                    if (connection is OracleConnection)
                        return (bool)value ? "1" : "0";
                    return (bool)value ? "TRUE" : "FALSE";
                case TypeCode.DateTime:
                    return "TIMESTAMP '" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            // MySQL reads a backslash in a string literal as an escape character.
            if (connection is MySqlConnection)
                text = text.Replace("\\", "\\\\");

            var literal = "'" + text.Replace("'", "''") + "'";
            return connection is NpgsqlConnection && value is Guid ? literal + "::uuid" : literal;
        }

        /// <summary>
        /// The PostgreSQL type of a DataTable column type, or null for text and other types, which
        /// PostgreSQL reads from an untyped literal.
        /// </summary>
        private static string? PostgreSqlType(Type type) => Type.GetTypeCode(type) switch
        {
            TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 => "smallint",
            TypeCode.UInt16 or TypeCode.Int32 => "integer",
            TypeCode.UInt32 or TypeCode.Int64 => "bigint",
            TypeCode.UInt64 or TypeCode.Decimal => "numeric",
            TypeCode.Single => "real",
            TypeCode.Double => "double precision",
            TypeCode.Boolean => "boolean",
            TypeCode.DateTime => "timestamp",
            _ => type == typeof(Guid) ? "uuid" : type == typeof(byte[]) ? "bytea" : null
        };
    }
}
