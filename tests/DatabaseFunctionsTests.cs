/*
 * Runs single SQL expressions on a connection the test opens itself. This shows that the mapper's
 * custom functions and collation apply to any connection on its database.
 */
using System.Data.SQLite;
using Xunit;

namespace Ellemex.Framework.ObjectIdPathMapper.Tests
{
	/// <summary>
	/// The SQL functions of DatabaseFunctions.cs on a connection opened beside the mapper's.
	/// </summary>
	public class DatabaseFunctionsTests : MapperTestBase
	{
		private object Query(string sql)
		{
			using (var connection = new SQLiteConnection("data source=" + DatabasePath))
			{
				connection.Open();
				using (var command = new SQLiteCommand(sql, connection))
				{
					return command.ExecuteScalar();
				}
			}
		}

		[Fact]
		public void CharIndexTakesAOneBasedStart()
		{
			// The start is one-based: from 2 the 'b' at position 2 is found, and from 3 the next
			// one, at 4.
			Assert.Equal(2L, Query("SELECT CHARINDEX('b','abcb',2)"));
			Assert.Equal(4L, Query("SELECT CHARINDEX('b','abcb',3)"));
			Assert.Equal(2L, Query("SELECT CHARINDEX('b','abc')"));
		}

		[Fact]
		public void FunctionsFoldCaseByCultureAndNoCaseSortsEmptyLast()
		{
			// SQLite's built-in LOWER and UPPER fold only ASCII letters, so Ä becoming ä shows the
			// culture-aware overrides.
			Assert.Equal("äb", Query("SELECT LOWER('ÄB')"));
			Assert.Equal("ÄB", Query("SELECT UPPER('äb')"));
			Assert.Equal(1L, Query("SELECT UPPER(NULL) IS NULL AND LOWER(NULL) IS NULL"));
			Assert.Equal(0L, Query("SELECT CHARINDEX('B','abc')"));
			// CHARINDEX follows the collation of the searched text: a binary compare misses 'B',
			// while NOCASE finds it at 2.
			Assert.Equal(2L, Query("SELECT CHARINDEX('B','abc' COLLATE NOCASE)"));
			// Sorted by NOCASE, 'A' comes before 'b' and the empty string comes last, which gives
			// the trailing comma.
			Assert.Equal("A,b,", Query("SELECT group_concat(v) FROM (SELECT v FROM (SELECT 'b' v UNION ALL SELECT '' UNION ALL SELECT 'A') ORDER BY v COLLATE NOCASE)"));
		}
	}
}
