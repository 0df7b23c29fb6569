/*
 * Registers culture-aware SQLite functions through System.Data.SQLite attributes: UPPER, LOWER,
 * CHARINDEX and a NOCASE collation. UPPER and LOWER pass DBNull through unchanged. CHARINDEX takes
 * its case sensitivity from whichever collation SQLite binds to the call.
 */
using System;
using System.Data.SQLite;
using System.Globalization;

namespace Ellemex.Framework.MediaLibrary
{
	[SQLiteFunction(Name = "UPPER", Arguments = 1, FuncType = FunctionType.Scalar)]
	public class FunctionUpper : SQLiteFunction
	{

		public override object Invoke(object[] args)
		{
			if (args == null)
			{ throw new ArgumentNullException("args"); }

			if (args.Length != 1)
			{
				throw new ArgumentException("Invalid number of arguments");
			}

			// Any non-null value is cased as its ToString text, using the current culture at call
			// time.
			return args[0] is DBNull ? DBNull.Value : args[0].ToString().ToUpper(CultureInfo.CurrentCulture);
		}


	}
	[SQLiteFunction(Name = "LOWER", Arguments = 1, FuncType = FunctionType.Scalar)]
	public class FunctionLower : SQLiteFunction
	{

		public override object Invoke(object[] args)
		{
			if (args == null)
			{ throw new ArgumentNullException("args"); }

			if (args.Length != 1)
			{
				throw new ArgumentException("Invalid number of arguments");
			}

			return args[0] is DBNull ? DBNull.Value : args[0].ToString().ToLower(CultureInfo.CurrentCulture);
		}
	}

	[SQLiteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
	[SQLiteFunction(Name = "CHARINDEX", Arguments = 3, FuncType = FunctionType.Scalar)]
	public class FunctionCharIndex : SQLiteFunctionEx
	{
		public override object Invoke(object[] args)
		{
			// If the bound collation ranks "a" and "A" as equal, the search ignores case. This
			// runs before the null check on args.
			StringComparison comparison = GetCollationSequence().Compare("a", "A") == 0 ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture;

			if (args == null)
			{ throw new ArgumentNullException("args"); }

			switch (args.Length)
			{
				case 2:
					// IndexOf returns -1 when there is no match, so 0 means not found. For
					// example, CHARINDEX('b', 'abc') gives 1 + 1 = 2.
					return args[1].ToString().IndexOf(args[0].ToString(), comparison) + 1;

				case 3:
					// The third argument is a 1-based start, as the result is 1-based. It must lie
					// within the searched string.
					return args[1].ToString().IndexOf(args[0].ToString(),
						Convert.ToInt32(args[2], CultureInfo.InvariantCulture) - 1, comparison) + 1;

				default:
					throw new ArgumentException("Invalid number of arguments");
			}
		}
	}

	[SQLiteFunction(FuncType = FunctionType.Collation, Name = "NOCASE")]
	public class CollationNoCase : SQLiteFunction
	{
		/// <summary>
		/// The culture is captured once, when the class is first used, and not on each comparison.
		/// </summary>
		private static readonly CultureInfo culture = CultureInfo.CurrentCulture;

		public override int Compare(string param1, string param2)
		{
			if (string.IsNullOrEmpty(param1))
			{
				// Null and empty strings are equal to each other and sort after any non-empty
				// string, so Compare("", "x") returns 1.
				return string.IsNullOrEmpty(param2) ? 0 : 1;
			}

			if (string.IsNullOrEmpty(param2))
			{
				return -1;
			}

			return string.Compare(param1, param2, true, culture);
		}
	}
}
