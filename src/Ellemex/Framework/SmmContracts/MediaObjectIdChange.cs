/*
 * Mutable change record holding a history index, the object id before and after, and its time.
 */
using System;

namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// Settable <see cref="IMediaObjectIdChange"/>.
	/// </summary>
	public class MediaObjectIdChange : IMediaObjectIdChange
	{
		public long Index { get; set; }

		public MediaObjectId OldValue { get; set; }

		public MediaObjectId NewValue { get; set; }

		public DateTime Timestamp { get; set; }
	}
}
