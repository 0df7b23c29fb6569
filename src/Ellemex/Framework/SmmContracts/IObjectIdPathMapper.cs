/*
 * Contract that PathMapper implements in the tests: it maps a path to a MediaObjectId made of a
 * folder id and a base name, and maps that id back to a path. Renames and moves return a recorded
 * change. LastChangeIndex with GetChangesBetweenIndexes lets a client replay every change after an
 * index it has already seen.
 */
using System.Collections.Generic;

namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// Maps media paths to stable object ids and back, and records the changes that clients replay.
	/// </summary>
	public interface IObjectIdPathMapper
	{
		MediaObjectId GetObjectId(IMediaPath mediaPath);

		MediaObjectId GetObjectIdFromWindowsBaseName(long folderId, string unnormalizedBaseName);

		MediaObjectId GetObjectIdFromBaseName(long folderId, string baseName, bool isBaseNameEscaped);

		IEnumerable<MediaObjectId> GetObjectIds(IEnumerable<IMediaPath> mediaPathCollection);

		IMediaPath GetPathToObject(MediaObjectId mediaObjectId);

		IMediaObjectIdChange Rename(IMediaPath oldMediaPath, IMediaPath newMediaPath);

		IMediaObjectIdChange Move(IMediaPath oldMediaPath, IMediaPath newMediaPath);

		void RenameFolder(IMediaPath oldPath, IMediaPath newPath);

		void MoveFolder(IMediaPath oldPath, IMediaPath newPath);

		void DeleteFolder(IMediaPath path);

		void DeleteVolume(IMediaPath mediaPathVolume);

		/// <summary>
		/// Index of the newest recorded change; the tests read -1 while none exists.
		/// </summary>
		long LastChangeIndex { get; }

		IEnumerable<IMediaObjectIdChange> GetChangesBetweenIndexes(long firstIndex, long lastIndex);
	}
}
