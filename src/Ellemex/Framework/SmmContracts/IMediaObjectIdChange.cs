using System;

namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// One entry of the change history: an object's OID before and after a rename or move.
	/// </summary>
	public interface IMediaObjectIdChange
	{
		long Index { get; }

		MediaObjectId OldValue { get; }

		MediaObjectId NewValue { get; }

		DateTime Timestamp { get; }
	}
}
