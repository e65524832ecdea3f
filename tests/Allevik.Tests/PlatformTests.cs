/*
 * Exercises the file accessor and the SQLite-backed database connection wrapper. The FileAccessor
 * tests write bytes through a write stream and read them back through a read stream, using a fresh
 * accessor for each operation. They also check which FileAccessorError is raised when encryption
 * and passphrase do not match. The DatabaseConnection tests run against an in-memory database
 * seeded with two rows and cover non-query, query, scalar and multi-statement calls in sync and
 * async forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allevik;
using Allevik.Platform;
using Allevik.Platform.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Allevik.Tests
{
	public class FileAccessorTests : IDisposable
	{
		/// <summary>
		/// A new instance per test gives each test its own temporary folder.
		/// </summary>
		private readonly string Folder = Directory.CreateTempSubdirectory("allevik").FullName;

		public void Dispose() => Directory.Delete(this.Folder, true);

		private static async Task WriteAsync(FileAccessor accessor, byte[] data)
		{
			// No AcquireLock call is made here. The write stream is disposed at the end of the
			// using block, before the lock is released.
			using (var stream = await accessor.GetWriteStreamAsync())
				await stream.WriteAsync(data, 0, data.Length);
			accessor.ReleaseLock();
		}

		private static async Task<byte[]> ReadAsync(FileAccessor accessor)
		{
			var memory = new MemoryStream();
			// Copies the whole read stream into memory before the lock is released.
			await (await accessor.GetReadStreamAsync()).CopyToAsync(memory);
			accessor.ReleaseLock();
			return memory.ToArray();
		}

		private static async Task<FileAccessorError> ReadErrorAsync(FileAccessor accessor)
		{
			// The accessor's error may arrive wrapped in other exceptions. The loop walks
			// InnerException, and the test fails if no FileAccessorException is found.
			var ex = await Assert.ThrowsAnyAsync<Exception>(() => accessor.GetReadStreamAsync());
			while (ex != null && !(ex is FileAccessorException))
				ex = ex.InnerException;
			Assert.NotNull(ex);
			return ((FileAccessorException)ex).Error;
		}

		[Fact]
		public async Task EncryptedFileReadsBackAndRefusesWrongPassphrases()
		{
			var path = Path.Combine(this.Folder, "db.gsd");
			// 5000 bytes of i * 7 cut to a byte. For example, i = 40 gives 280, which is stored as
			// 24.
			var data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
			await WriteAsync(new FileAccessor(path, "secret".ConvertToSecureString()), data);
			// The encrypted file's first byte must be 'S', unlike the plain data below, which
			// starts with '<'.
			Assert.Equal((byte)'S', File.ReadAllBytes(path)[0]);
			Assert.Equal(data, await ReadAsync(new FileAccessor(path, "secret".ConvertToSecureString())));
			// A wrong passphrase gives IncorrectPassphrase. No passphrase at all on an encrypted
			// file gives Encrypted.
			Assert.Equal(FileAccessorError.IncorrectPassphrase, await ReadErrorAsync(new FileAccessor(path, "wrong".ConvertToSecureString())));
			Assert.Equal(FileAccessorError.Encrypted, await ReadErrorAsync(new FileAccessor(path)));
		}

		[Fact]
		public async Task PlainFileReadsBackAndRefusesAPassphrase()
		{
			var path = Path.Combine(this.Folder, "plain.gsd");
			var data = new byte[] { (byte)'<', 1, 2, 3 };
			await WriteAsync(new FileAccessor(path), data);
			Assert.Equal(data, await ReadAsync(new FileAccessor(path)));
			// A passphrase on an unencrypted file is refused with NotEncrypted rather than
			// ignored.
			Assert.Equal(FileAccessorError.NotEncrypted, await ReadErrorAsync(new FileAccessor(path, "secret".ConvertToSecureString())));
		}

		[Fact]
		public async Task RelativePathIsRefusedForWriting()
		{
			// A path with no directory part is refused when the write stream is requested, and the
			// reason is carried in the inner exception's message.
			var ex = await Assert.ThrowsAnyAsync<Exception>(() => new FileAccessor("relative.gsd").GetWriteStreamAsync());
			Assert.Equal("Invalid path type", ex.InnerException.Message);
		}
	}

	public class DatabaseConnectionTests
	{
		private static DatabaseConnection Open()
		{
			// Each call opens its own in-memory database, which exists only as long as its
			// connection, so the tests share no rows.
			var connection = new DatabaseConnection(new SqliteConnection("Data Source=:memory:"));
			connection.Open();
			connection.ExecuteNonQuery("CREATE TABLE Tasks (Id INTEGER, Name TEXT); INSERT INTO Tasks VALUES (1, 'Write'), (2, 'Read');");
			return connection;
		}

		[Fact]
		public void QueriesReturnRowsWithColumnNamesAndTypes()
		{
			using (var connection = Open())
			{
				Assert.True(connection.IsOpen);
				// Each dictionary entry holds a ready SqliteParameter. The SQL refers to the
				// parameter's name, $id, not to the dictionary key.
				var parameters = new Dictionary<string, object> { { "id", new SqliteParameter("$id", 2) } };
				Assert.Equal(1, connection.ExecuteNonQuery("UPDATE Tasks SET Name = 'Reread' WHERE Id = $id", parameters));
				var table = connection.ExecuteQuery("SELECT Id, Name FROM Tasks ORDER BY Id");
				Assert.Equal(new[] { "Id", "Name" }, table.Columns.Select(c => c.Name));
				// SQLite INTEGER columns read back as long, so the values are compared as 2L, not
				// 2.
				Assert.Equal(new[] { typeof(long), typeof(string) }, table.Columns.Select(c => c.Type));
				Assert.Equal(new object[] { 2L, "Reread" }, table.Rows[1].ItemArray);
				// The lookup by "name" finds the column "Name", because DataRow falls back to a
				// case-insensitive match.
				Assert.Equal("Write", table.Rows[0]["name"]);
				Assert.Equal(2L, connection.ExecuteScalar("SELECT COUNT(*) FROM Tasks"));
				// Two statements give two tables, in statement order.
				var set = connection.ExecuteMultipleQueries("SELECT Id FROM Tasks; SELECT 1 AS One");
				Assert.Equal(2, set.Tables.Count);
				Assert.Equal(1L, set.Tables[1].Rows.Single()["One"]);
			}
		}

		[Fact]
		public async Task AsyncFormsReturnTheSameRows()
		{
			using (var connection = Open())
			{
				Assert.Equal(1, await connection.ExecuteNonQueryAsync("DELETE FROM Tasks WHERE Id = 1"));
				Assert.Equal("Read", (await connection.ExecuteQueryAsync("SELECT Name FROM Tasks")).Rows.Single()["Name"]);
				Assert.Equal(1L, await connection.ExecuteScalarAsync("SELECT COUNT(*) FROM Tasks"));
				Assert.Single((await connection.ExecuteMultipleQueriesAsync("SELECT * FROM Tasks")).Tables);
			}
		}
	}
}
