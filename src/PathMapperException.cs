using System;

namespace Ellemex.Framework.ObjectIdPathMapper
{
	/// <summary>
	/// Raised by the path mapper when a mapping, a database access or an argument's content fails.
	/// </summary>
	public class PathMapperException : Exception
	{
		public PathMapperException(string message)
			: base(message)
		{
		}

		public PathMapperException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
