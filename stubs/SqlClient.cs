// Stand-in for Microsoft.Data.SqlClient, compiled into the worker off Windows only: the few
// members that Worker.cs calls, handed on to Npgsql and a local PostgreSQL (see setup.sh).
// The connection string's Server, Database, User Id and Password are kept and Encrypt dropped;
// "EXEC name" runs as "CALL name()"; any other SQL passes through unchanged.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    public enum SqlBulkCopyOptions
    {
        Default
    }

    public class SqlConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Encrypt");
            Connection = new NpgsqlConnection(builder.ConnectionString);
        }

        public void Open() => Connection.Open();

        public SqlTransaction BeginTransaction() => new SqlTransaction(Connection.BeginTransaction());

        public void Dispose() => Connection.Dispose();
    }

    public class SqlTransaction
    {
        internal readonly NpgsqlTransaction Transaction;

        internal SqlTransaction(NpgsqlTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Commit() => Transaction.Commit();

        public void Rollback() => Transaction.Rollback();
    }

    public class SqlCommand : IDisposable
    {
        private readonly NpgsqlCommand _command;

        public SqlCommand(string commandText, SqlConnection connection, SqlTransaction? transaction = null)
        {
            if (commandText.StartsWith("EXEC ", StringComparison.OrdinalIgnoreCase))
            {
                commandText = "CALL " + commandText.Substring(5).Trim() + "()";
            }
            _command = new NpgsqlCommand(commandText, connection.Connection, transaction?.Transaction);
        }

        public int ExecuteNonQuery() => _command.ExecuteNonQuery();

        public object? ExecuteScalar() => _command.ExecuteScalar();

        public void Dispose() => _command.Dispose();
    }

    public class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly SqlTransaction _transaction;

        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction externalTransaction)
        {
            _connection = connection;
            _transaction = externalTransaction;
        }

        public string DestinationTableName { get; set; } = "";

        public int BatchSize { get; set; }

        public int BulkCopyTimeout { get; set; }

        /// <summary>
        /// Inserts each row into the table's columns by position, as SqlBulkCopy maps them with
        /// no column mappings.
        /// </summary>
        public void WriteToServer(DataTable table)
        {
            string values = string.Join(", ", Enumerable.Range(1, table.Columns.Count).Select(n => "$" + n));
            using var command = new NpgsqlCommand($"INSERT INTO {DestinationTableName} VALUES ({values})",
                _connection.Connection, _transaction.Transaction);
            command.CommandTimeout = BulkCopyTimeout;
            foreach (DataRow row in table.Rows)
            {
                command.Parameters.Clear();
                foreach (object? value in row.ItemArray)
                {
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                }
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }
}
