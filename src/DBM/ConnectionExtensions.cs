/*
 * Helpers for opening a connection only when needed and for turning a sequence of objects into a
 * DataTable. The DataTable has one column per public instance property of the element type, and it
 * feeds the bulk methods.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace RALDAZA.DBM
{
    public static class ConnectionExtensions
    {
        public static async Task TryOpenAsync(this IDbConnection connection, CancellationToken cancellationToken = default)
        {
            if (connection == null)
                throw new InvalidOperationException("Connection is null");

            // Any state other than Open, including Broken, goes on to an open attempt.
            if (connection.State == ConnectionState.Open)
                return;

            if (connection is DbConnection dbConnection)
            {
                await dbConnection.OpenAsync(cancellationToken);
            }
            else
            {
                // Connections that are not a DbConnection open synchronously, and the token is
                // ignored.
                connection.Open();
            }
        }


        public static DataTable ToDataTable<T>(this IEnumerable<T> list)
        {
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            DataTable table = new DataTable();

            foreach (var prop in properties)
            {
                // DataTable columns cannot use Nullable<T>, so an int? property gives an int
                // column, and its null values are stored as DBNull below.
                Type columnType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

                table.Columns.Add(prop.Name, columnType);
            }

            // Thêm dữ liệu
            foreach (var item in list)
            {
                // Values are read through the same properties array that built the columns, so
                // each value lands in its matching column. An empty list gives a table with
                // columns and no rows.
                object[] values = new object[properties.Length];

                for (int i = 0; i < properties.Length; i++)
                {
                    values[i] = properties[i].GetValue(item) ?? DBNull.Value;
                }

                table.Rows.Add(values);
            }

            return table;
        }
    }
}
