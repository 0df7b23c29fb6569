using System;
using System.Globalization;

namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// A stable object id: the folder id plus the base name. Its text form is the folder id in
	/// invariant digits, ":" and the base name, for example "12:a.mp3"; a folder's is "12:".
	/// </summary>
	public class MediaObjectId
	{
		public MediaObjectId(long folderId, string baseName)
		{
			FolderId = folderId;
			BaseName = baseName;
		}

		/// <summary>
		/// Parses the text that <see cref="ToString"/> writes.
		/// </summary>
		/// <exception cref="FormatException">The text has no ":" or no number before it.</exception>
		public MediaObjectId(string oid)
		{
			int separator = oid.IndexOf(':');
			long folderId;
			if (separator < 0 || !long.TryParse(oid.Substring(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out folderId))
			{
				throw new FormatException("Invalid object id: " + oid);
			}

			FolderId = folderId;
			BaseName = oid.Substring(separator + 1);
		}

		public long FolderId { get; private set; }

		public string BaseName { get; private set; }

		public override string ToString()
		{
			return FolderId.ToString(CultureInfo.InvariantCulture) + ":" + BaseName;
		}
	}
}
