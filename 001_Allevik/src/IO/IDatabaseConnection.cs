/*
 * Describes a database connection that runs command text with optional parameters keyed by string.
 * Each execute call comes in a blocking form and an async form. The async form also takes a
 * nullable cancellation token. The return types differ by call: ExecuteQuery gives one
 * ResultTable, ExecuteMultipleQueries a ResultSet of several tables, ExecuteNonQuery an int, and
 * ExecuteScalar a single object. IsOpen and IsBusy expose the connection's state, and disposing it
 * is part of the contract.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.IO
{
  public interface IDatabaseConnection : IDisposable
  {
    void Close();

    /// <summary>
    /// A null parameters argument, the default, means the command is sent with no parameters
    /// supplied by this call.
    /// </summary>
    ResultSet ExecuteMultipleQueries(string commandText
                                   , IDictionary<string, object> parameters = null);

    Task<ResultSet> ExecuteMultipleQueriesAsync(string commandText
                                              , IDictionary<string, object> parameters = null
                                              , CancellationToken? cancellationToken = null);

    int ExecuteNonQuery(string commandText
                      , IDictionary<string, object> parameters = null);

    Task<int> ExecuteNonQueryAsync(string commandText
                                 , IDictionary<string, object> parameters = null
                                 , CancellationToken? cancellationToken = null);

    ResultTable ExecuteQuery(string commandText
                           , IDictionary<string, object> parameters = null);

    Task<ResultTable> ExecuteQueryAsync(string commandText
                                      , IDictionary<string, object> parameters = null
                                      , CancellationToken? cancellationToken = null);

    object ExecuteScalar(string commandText
                       , IDictionary<string, object> parameters = null);

    Task<object> ExecuteScalarAsync(string commandText
                                  , IDictionary<string, object> parameters = null
                                  , CancellationToken? cancellationToken = null);

    bool IsBusy { get; }
    bool IsOpen { get; }

    void Open();

    Task OpenAsync(CancellationToken? cancellationToken = null);
  }
}
