/*
 * Static database helpers for the service's process classes. Connection strings are registered per
 * DatabaseConnectionType with SetDbConnection. Each command then joins the calling thread's
 * ambient DatabaseTransactionScope when that scope has a connection; otherwise it runs on a fresh
 * Pooled connection that the helper opens and closes. Stored procedure parameters are derived once
 * per name, cached as templates and handed out as fresh clones, which callers fill in and pass to
 * the Execute methods. All static state sits behind one lock, and that lock is never held while
 * the database is contacted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using Melretro.Newsfeed.Core.Database;

namespace Melretro.Newsfeed.Core
{
    /// <summary>
    /// Database access shared by the service's process classes: connection strings per
    /// connection type, stored procedure parameter sets and command execution, inside or
    /// outside a <see cref="DatabaseTransactionScope"/>.
    /// </summary>
    public abstract class ProcessBase
    {
        static readonly object sync = new object();
        static readonly Dictionary<DatabaseConnectionType, PulseConnectionString> connections = new Dictionary<DatabaseConnectionType, PulseConnectionString>();
        /// <summary>
        /// Templates from SqlCommandBuilder.DeriveParameters, keyed by procedure name regardless of
        /// case; they are never attached to a command, only cloned.
        /// </summary>
        static readonly Dictionary<string, SqlParameter[]> parameterCache = new Dictionary<string, SqlParameter[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sets (or with null clears) the connection string of a connection type.
        /// </summary>
        public static void SetDbConnection(PulseConnectionString connection, DatabaseConnectionType type)
        {
            lock (sync)
            {
                if (connection == null)
                    connections.Remove(type);
                else
                    connections[type] = connection;
                // Cached templates were derived against the old database, so any change of
                // connection drops them all.
                parameterCache.Clear();
            }
        }

        /// <summary>
        /// A new open connection to the Pooled database; the caller disposes it.
        /// </summary>
        public static SqlConnection ActiveSqlConnection
        {
            get
            {
                // Uses the Pooled string regardless of any scope; with no Pooled string set,
                // GetConnectionString throws before a connection exists.
                SqlConnection connection = new SqlConnection(GetConnectionString(DatabaseConnectionType.Pooled));
                try
                {
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return connection;
            }
        }

        static string GetConnectionString(DatabaseConnectionType type)
        {
            lock (sync)
            {
                PulseConnectionString connection;
                // Falls back to Pooled: with only Pooled set, asking for Enterprise returns the
                // Pooled string; with neither set, the code below throws.
                if (connections.TryGetValue(type, out connection) || connections.TryGetValue(DatabaseConnectionType.Pooled, out connection))
                    return connection.ConnectionString;
            }
            throw new InvalidOperationException("No database connection has been set.");
        }

        /// <summary>
        /// Fresh parameters of a stored procedure (Value null), keyed by name with '@', case-insensitively.
        /// The procedure's parameters are derived from the database once and cached.
        /// </summary>
        public static Dictionary<string, IDataParameter> GetSPParameterSet(string storedProcedureName)
        {
            SqlParameter[] template;
            // The lock covers only the lookup, because deriving talks to the database. Two threads
            // asking for the same uncached procedure may both derive it, and the later write
            // simply replaces an equivalent array.
            lock (sync)
                parameterCache.TryGetValue(storedProcedureName, out template);
            if (template == null)
            {
                // Derivation runs on its own Pooled connection, outside any transaction scope of
                // the thread.
                using (SqlConnection connection = ActiveSqlConnection)
                using (SqlCommand command = new SqlCommand(storedProcedureName, connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    SqlCommandBuilder.DeriveParameters(command);
                    template = new SqlParameter[command.Parameters.Count];
                    command.Parameters.CopyTo(template, 0);
                    command.Parameters.Clear();
                }
                lock (sync)
                    parameterCache[storedProcedureName] = template;
            }

            Dictionary<string, IDataParameter> parameters = new Dictionary<string, IDataParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlParameter parameter in template)
            {
                // Each call gets its own clones, so callers can set values and read OUTPUT results
                // without touching the cache or each other.
                SqlParameter copy = (SqlParameter)((ICloneable)parameter).Clone();
                copy.Value = null;
                parameters[copy.ParameterName] = copy;
            }
            return parameters;
        }

        public static IDataReader ExecuteDataReader(string commandText, CommandType commandType)
        {
            return ExecuteDataReader(commandText, commandType, null, CommandBehavior.Default);
        }

        public static IDataReader ExecuteDataReader(string commandText, CommandType commandType, Dictionary<string, IDataParameter> parameters)
        {
            return ExecuteDataReader(commandText, commandType, parameters, CommandBehavior.Default);
        }

        /// <summary>
        /// Returns the SqlDataReader. Outside a scope the command has its own connection, closed
        /// with the reader. OUTPUT values are on the parameter objects once the reader is closed.
        /// </summary>
        public static IDataReader ExecuteDataReader(string commandText, CommandType commandType, Dictionary<string, IDataParameter> parameters, CommandBehavior behavior)
        {
            SqlCommand command = CreateCommand(commandText, commandType, parameters);
            // Inside a scope the connection is already open and belongs to the scope, so it is not
            // opened here and CloseConnection is left off; closing the reader leaves the scope's
            // transaction usable.
            if (command.Transaction != null)
                return command.ExecuteReader(behavior);
            try
            {
                command.Connection.Open();
                // CloseConnection ties the new connection's lifetime to the reader, so the caller
                // must close or dispose the reader to free it.
                return command.ExecuteReader(behavior | CommandBehavior.CloseConnection);
            }
            catch
            {
                // If opening or executing fails, no reader owns the connection, so it is disposed
                // here.
                command.Connection.Dispose();
                throw;
            }
        }

        public static int ExecuteNonQuery(string commandText, CommandType commandType, Dictionary<string, IDataParameter> parameters)
        {
            SqlCommand command = CreateCommand(commandText, commandType, parameters);
            try
            {
                if (command.Transaction == null)
                    command.Connection.Open();
                return command.ExecuteNonQuery();
            }
            finally
            {
                // Runs on success and on failure alike, so the parameters are always detached and
                // a command-owned connection is always closed.
                Release(command);
            }
        }

        public static object ExecuteScalar(string commandText, CommandType commandType, Dictionary<string, IDataParameter> parameters)
        {
            SqlCommand command = CreateCommand(commandText, commandType, parameters);
            try
            {
                if (command.Transaction == null)
                    command.Connection.Open();
                return command.ExecuteScalar();
            }
            finally
            {
                Release(command);
            }
        }

        /// <summary>
        /// A command on the current scope's connection and transaction, or else on a new
        /// (unopened) connection, carrying the dictionary's own parameter objects.
        /// </summary>
        static SqlCommand CreateCommand(string commandText, CommandType commandType, Dictionary<string, IDataParameter> parameters)
        {
            SqlCommand command = new SqlCommand(commandText);
            command.CommandType = commandType;
            DatabaseTransactionScope scope = DatabaseTransactionScope.Current;
            // A scope created with Suppress has no connection, so commands inside it fall through
            // to the else branch and run outside any transaction.
            if (scope != null && scope.Connection != null)
            {
                command.Connection = scope.Connection;
                command.Transaction = scope.Transaction;
                if (scope.CommandTimeout > 0)
                    command.CommandTimeout = scope.CommandTimeout;
            }
            else
            {
                // Left unopened; each Execute method opens it and decides who closes it.
                command.Connection = new SqlConnection(GetConnectionString(DatabaseConnectionType.Pooled));
            }
            if (parameters != null)
            {
                // The dictionary's own objects are attached, not copies, which is how OUTPUT
                // values written by the server become visible to the caller.
                foreach (IDataParameter parameter in parameters.Values)
                    command.Parameters.Add(parameter);
            }
            return command;
        }

        static void Release(SqlCommand command)
        {
            // Detaching the parameters lets the same parameter objects be added to another command
            // later; their values, including OUTPUT ones, stay on them.
            command.Parameters.Clear();
            // A command with a transaction runs on the scope's connection, which the scope
            // disposes, so only a private connection is disposed here.
            if (command.Transaction == null)
                command.Connection.Dispose();
            command.Dispose();
        }

        public static DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption, DatabaseConnectionType connectionType)
        {
            return NewTransactionScope(scopeOption, connectionType, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted }, 0);
        }

        public static DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption, DatabaseConnectionType connectionType, TransactionOptions transactionOptions)
        {
            return NewTransactionScope(scopeOption, connectionType, transactionOptions, 0);
        }

        /// <summary>
        /// Starts or joins a scope (see <see cref="TransactionScopeOption"/>); commands inside it use
        /// commandTimeout seconds when it is above 0.
        /// </summary>
        public static DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption, DatabaseConnectionType connectionType, TransactionOptions transactionOptions, int commandTimeout)
        {
            // Suppress needs no connection string, so it works even before SetDbConnection; for
            // other options a missing string throws here. A Required scope that joins an outer one
            // still looks its string up, but it keeps the outer connection.
            string connectionString = scopeOption == TransactionScopeOption.Suppress ? null : GetConnectionString(connectionType);
            return new DatabaseTransactionScope(scopeOption, connectionString, transactionOptions.IsolationLevel, commandTimeout);
        }
    }
}
