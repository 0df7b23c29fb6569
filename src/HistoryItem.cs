/*
 * Holds one change-history row; the constructor defaults Id to -1, both OIDs to empty strings and
 * Timestamp to DateTime.MinValue.
 */
using System;

namespace Ellemex.Framework.ObjectIdPathMapper
{
	internal class HistoryItem
	{
		public HistoryItem()
		{
			Id = -1;
			OldOID = string.Empty;
			NewOID = string.Empty;
			Timestamp = DateTime.MinValue;
		}

		public long Id { get; set; }
		public string OldOID { get; set; }
		public string NewOID { get; set; }
		public DateTime Timestamp { get; set; }
	}
}
