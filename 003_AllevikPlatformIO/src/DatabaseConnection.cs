/*
 * Wraps an ADO.NET DbConnection and runs text commands on it, returning results as Allevik.IO
 * result objects. Each Execute method builds a fresh command through GetCommand, which binds the
 * parameter dictionary in a way that depends on the provider type. The method then runs the
 * command and disposes it. Query methods read every result set into a DataSet, and ToResultSet
 * copies it into a ResultSet. The single-table variants keep only the first table. The class never
 * opens the connection on its own, so callers use Open or OpenAsync first, and Dispose releases
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Odbc;
using System.Data.OleDb;

namespace Allevik.Platform.IO
{
	public class DatabaseConnection : Allevik.IO.IDatabaseConnection, IDisposable
	{
		// Private members
		private static ConnectionState[] BusyConnectionStates =
			new ConnectionState[] { ConnectionState.Connecting, ConnectionState.Executing, ConnectionState.Fetching };

		/// <summary>
		/// This holds the busy states plus Open, so a busy connection also counts as open. Contains
		/// compares whole values, so a state that combines flags matches neither array.
		/// </summary>
		private static ConnectionState[] OpenConnectionStates =
			new ConnectionState[] { ConnectionState.Connecting, ConnectionState.Executing, ConnectionState.Fetching, ConnectionState.Open };

        /// <summary>
        /// The wrapper owns this connection. Dispose disposes it and sets it to null.
        /// </summary>
        private DbConnection Conn;

        public DatabaseConnection(DbConnection conn)
        { Conn = conn; }

        ~DatabaseConnection()
        { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer does not need to run, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool cleanUpManaged)
        {
            if (Conn != null)
            {
                Conn.Dispose();
                // Setting the field to null makes a second Dispose call do nothing.
                Conn = null;
            }
        }

		// Private and protected functions
		private static Allevik.IO.ResultSet ToResultSet(DataSet ds)
		{
			// Initial result set and result tables
			var rs = new Allevik.IO.ResultSet();
			foreach(DataTable tbl in ds.Tables)
			{
				// Each DataTable becomes one ResultTable. Columns are created before rows, so
				// row.ItemArray values line up with the column order.
				var rtbl = new Allevik.IO.ResultTable(rs);
				foreach(DataColumn rcol in tbl.Columns)
					new Allevik.IO.ResultColumn(rtbl, rcol.ColumnName, rcol.DataType);
				foreach (DataRow row in tbl.Rows)
					new Allevik.IO.ResultRow(rtbl, row.ItemArray);
			}

			// Return result set
			return rs;
		}

		/// <summary>Returns true if database connection is a busy.</summary>
		public bool IsBusy
		{
			get
			{
				// Conn.State is read at the moment of the call, so the answer can change right
				// after it returns.
				return BusyConnectionStates.Contains(Conn.State);
			}
		}

		/// <summary>Returns true if database connection is open.</summary>
		public bool IsOpen
		{
			get
			{
				return OpenConnectionStates.Contains(Conn.State);
			}
		}

        // Close the connection
        public void Close()
        { Conn.Close(); }
	
		// Execute multiple queries
		public Allevik.IO.ResultSet ExecuteMultipleQueries(string commandText, IDictionary<string, object> parameters = null)
		{
			using (var cmd = GetCommand(commandText, parameters))
			{
				// Dataset and data reader to get results
				var ds = new DataSet();
				using (var reader = cmd.ExecuteReader())
				{
					// Load all rows from results
					do
					{
						var tbl = new DataTable();
						// DataTable.Load consumes the current result set and moves the reader on
						// to the next one. When none remain it closes the reader, which is what
						// ends the loop. For example, a batch of two SELECT statements yields two
						// tables.
						tbl.Load(reader);
						ds.Tables.Add(tbl);
					} while (!reader.IsClosed);
				}

				// Convert to result set and return value
				return ToResultSet(ds);
			}
		}

		// Execute multiple queries asynchronously
		public async Task<Allevik.IO.ResultSet> ExecuteMultipleQueriesAsync(string commandText, IDictionary<string, object> parameters = null, CancellationToken? cancellationToken = default(CancellationToken?))
		{
			using (var cmd = GetCommand(commandText, parameters))
			{
				// Dataset and data reader to get results
				var ds = new DataSet();
				// If the token is null, the overload without a token is called.
				using (var reader = (cancellationToken.HasValue ? (await cmd.ExecuteReaderAsync(cancellationToken.Value)) : (await cmd.ExecuteReaderAsync())))
				{
					// Load all rows from results
					do
					{
						var tbl = new DataTable();
						// Load is synchronous, so rows are fetched on the calling thread even in
						// this async method.
						tbl.Load(reader);
						ds.Tables.Add(tbl);
					} while (!reader.IsClosed);
				}

				// Convert to result set and return value
				return ToResultSet(ds);
			}
		}
	
		// Execute a non-query (UPDATE, DELETE, etc)
		public int ExecuteNonQuery(string commandText, IDictionary<string, object> parameters = null)
		{
			// This returns the affected-row count the provider reports for the command.
			using (var cmd = GetCommand(commandText, parameters))
				return cmd.ExecuteNonQuery();
		}

		// Executes a non-query (UPDATE, DELETE, etc) asynchronously
		public async Task<int> ExecuteNonQueryAsync(string commandText, IDictionary<string, object> parameters = null, CancellationToken? cancellationToken = default(CancellationToken?))
		{
			using (var cmd = GetCommand(commandText, parameters))
				return (cancellationToken.HasValue ? (await cmd.ExecuteNonQueryAsync(cancellationToken.Value)) : (await cmd.ExecuteNonQueryAsync()));
		}

		// Executes a query
		public Allevik.IO.ResultTable ExecuteQuery(string commandText, IDictionary<string, object> parameters = null)
		{
			var rs = ExecuteMultipleQueries(commandText, parameters);
			// Every result set is read, but only the first is returned. If the command produced no
			// result sets, the method returns null.
			return (rs.Tables.Any() ? rs.Tables[0] : null);
		}

		// Executes a query asynchronously
		public async Task<Allevik.IO.ResultTable> ExecuteQueryAsync(string commandText, IDictionary<string, object> parameters = null, CancellationToken? cancellationToken = default(CancellationToken?))
		{
			// The token is passed on only when the caller supplied one.
			var rs = (cancellationToken.HasValue ? (await ExecuteMultipleQueriesAsync(commandText, parameters, cancellationToken.Value)) : (await ExecuteMultipleQueriesAsync(commandText, parameters)));
			return (rs.Tables.Any() ? rs.Tables[0] : null);
		}
	
		// Executes a scalar query
		public object ExecuteScalar(string commandText, IDictionary<string, object> parameters = null)
		{
			// The result is the first column of the first row, as the provider returns it.
			using (var cmd = GetCommand(commandText, parameters))
				return cmd.ExecuteScalar();
		}

		// Executes a scalar query asynchronously
		public async Task<object> ExecuteScalarAsync(string commandText, IDictionary<string, object> parameters = null, CancellationToken? cancellationToken = default(CancellationToken?))
		{
			using (var cmd = GetCommand(commandText, parameters))
				return (cancellationToken.HasValue ? (await cmd.ExecuteScalarAsync(cancellationToken.Value)) : (await cmd.ExecuteScalarAsync()));
		}
	
		// Creates a database command (internal)
		private DbCommand GetCommand(string commandText, IDictionary<string, object> parameters = null)
		{
			// AddWithValue belongs to each provider's own parameter collection and not to
			// DbParameterCollection. That is why the known providers are handled one by one.
			if (Conn is OdbcConnection)
			{
				var cmd = ((OdbcConnection)Conn).CreateCommand();
				cmd.CommandText = commandText;
				if (parameters != null)
					foreach (var param in parameters)
						cmd.Parameters.AddWithValue(param.Key, param.Value);
				return cmd;
			}
			else if (Conn is OleDbConnection)
			{
				var cmd = ((OleDbConnection)Conn).CreateCommand();
				cmd.CommandText = commandText;
				if (parameters != null)
					foreach (var param in parameters)
						cmd.Parameters.AddWithValue(param.Key, param.Value);
				return cmd;
			}
			else if (Conn is SqlConnection)
			{
				var cmd = ((SqlConnection)Conn).CreateCommand();
				cmd.CommandText = commandText;
				if (parameters != null)
					foreach (var param in parameters)
						cmd.Parameters.AddWithValue(param.Key, param.Value);
				return cmd;
			}
			else
			{
                // For any other provider the keys are ignored and the values go straight to
                // AddRange. Callers therefore supply parameter objects as the dictionary values.
                var cmd = Conn.CreateCommand();
				cmd.CommandText = commandText;
				if (parameters != null)
					cmd.Parameters.AddRange(parameters.Keys.Select(k => parameters[k]).ToArray());
				return cmd;
			}
		}

        /// <summary>Connects to the database server.</summary>
        public void Open()
		{ Conn.Open(); }

        /// <summary>Connects to the database server.</summary>
        public async Task OpenAsync(CancellationToken? cancellationToken = default(CancellationToken?))
		{
            // As in the Execute methods, a null token selects the overload without cancellation.
            if (cancellationToken.HasValue)
                await Conn.OpenAsync(cancellationToken.Value);
            else
                await Conn.OpenAsync();
        }
	}
}
