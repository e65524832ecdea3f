// Stand-in for System.Data.SqlServerCe (SQL Server Compact), handing on to Microsoft.Data.Sqlite.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public class SqlCeConnectionStringBuilder : SqliteConnectionStringBuilder
	{
		// Like SQL CE, opening never creates a missing file.
		public SqlCeConnectionStringBuilder() => Mode = SqliteOpenMode.ReadWrite;

		// SQLite always keeps the password in the connection string.
		public bool PersistSecurityInfo { get; set; }
	}

	public class SqlCeConnection : SqliteConnection
	{
		public SqlCeConnection(string connectionString) : base(connectionString) { }

		public override void Open()
		{
			try
			{
				base.Open();
				// SQL CE checks the file on opening; SQLite only on the first read.
				using (var command = CreateCommand())
				{
					command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
					command.ExecuteScalar();
				}
			}
			catch (Exception exception) when (exception is SqliteException || exception is InvalidOperationException)
			{
				Close();
				throw new SqlCeException(exception, NativeErrorOf(exception));
			}
		}

		// SQLite results mapped to the SQL CE native error numbers (SSCE_M_*); 0 where none fits.
		private int NativeErrorOf(Exception exception)
		{
			var hasPassword = !string.IsNullOrEmpty(new SqliteConnectionStringBuilder(ConnectionString).Password);
			return (exception as SqliteException)?.SqliteErrorCode switch
			{
				null => hasPassword ? 25080 : 0, // a password, but no encryption support
				3 or 23 => 25039, // PERM, AUTH: file access denied
				5 or 6 => 25034, // BUSY, LOCKED: file lock violation
				10 => 25051, // IOERR: disk I/O
				11 => 25017, // CORRUPT: database corrupted
				13 => 25037, // FULL: disk full
				14 => 25046, // CANTOPEN: file not found
				26 => hasPassword ? 25028 : 25011, // NOTADB: invalid password or database
				_ => 0
			};
		}
	}

	public class SqlCeException : DbException
	{
		public SqlCeException(Exception inner, int nativeError) : base(inner.Message, inner) => NativeError = nativeError;

		public int NativeError { get; }
	}
}
