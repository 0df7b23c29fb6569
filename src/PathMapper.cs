using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.ObjectIdPathMapper
{
	/// <summary>
	/// Shared MEF part: one instance per container. Other processes on the same database are
	/// serialized by the named mutex.
	/// </summary>
	[Export(typeof(IObjectIdPathMapper))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class PathMapper : IObjectIdPathMapper, ITestObjectIdPathMapper, IDisposable
	{
		#region Data members

		private PathMapperData data;
		private bool disposed;
		private readonly ISimpleIpc ipcListener;
		private Mutex mutex;

		#endregion

		#region Construction etc.

		/// <summary>
		/// Initializes a new instance of the <see cref="PathMapper"/> class.
		/// </summary>
		/// <param name="databasePath">The path to the database. 
		/// If null is passed as path the default path for the OIDPathMapper is used.</param>
		/// <param name="ipcListener"></param>
		[ImportingConstructor]
		public PathMapper([Import("SmmConfiguration.OipmDatabasePath", AllowDefault = true)] string databasePath, ISimpleIpc ipcListener)
		{
			this.ipcListener = ipcListener;
			data = new PathMapperData(databasePath);
			// Every process sharing the database must use this exact name. Otherwise they no
			// longer exclude each other.
			mutex = new Mutex(false, "PathMapper_Mutex_D9D6C0EC-4800-4bc0-9CF4-645BD9B7D3DF");
		}

		#endregion

		#region IObjectIdPathMapper Implementation

		/// <summary>Returns the OID for a given path.</summary>
		/// <param name="mediaPath">The XID path to be mapped.</param>
		/// <returns>
		/// The mapped OID or null if the the path
		/// does not contain an object.
		/// </returns>
		public MediaObjectId GetObjectId(IMediaPath mediaPath)
		{
			if (mediaPath == null)
			{
				throw new ArgumentNullException("mediaPath");
			}

			if (mediaPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "mediaPath");
			}

			MediaObjectId oid = null;

			// This lookup is not read-only. GetVolumeId and GetFolderId insert missing volume and
			// folder rows and begin a transaction to do so.
			using (PathMapperLock pmLock = new PathMapperLock(mutex, data, false))
			{

				oid = GetObjectIdInternal(mediaPath, pmLock);

			}
			return oid;
		}

		/// <summary>
		/// Returns the OID for a given basename.
		/// </summary>
		/// <param name="folderId">The folder Id.</param>
		/// <param name="unnormalizedBaseName">The unnormalized base name of the media object.</param>
		/// <returns>The OID of the object.</returns>
		public MediaObjectId GetObjectIdFromWindowsBaseName(long folderId, string unnormalizedBaseName)
		{
			// Builds the OID from the arguments alone without touching the database. It may
			// therefore name an object that has no row.
			string normalizedBaseName = MediaPath.NormalizeWindowsPath(unnormalizedBaseName, false);
			return new MediaObjectId(folderId, normalizedBaseName);
		}

		/// <summary>
		/// Returns the OID for a given basename.
		/// </summary>
		/// <param name="folderId">The folder Id.</param>
		/// <param name="baseName">Base name of the object (unescaped or eascaped).</param>
		/// <param name="isBaseNameEscaped">if set to <c>true</c> [is base name escaped].</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">File namename or arguments is null.</exception>
		/// <exception cref="ArgumentException">if the file name cannot be converted.</exception>
		public MediaObjectId GetObjectIdFromBaseName(long folderId, string baseName, bool isBaseNameEscaped)
		{
			if (isBaseNameEscaped)
			{
				// Unescape before normalizing. For example, "a%20b.mp3" becomes "a b.mp3", so
				// escaped and plain names give the same OID.
				baseName = Uri.UnescapeDataString(baseName);
			}

			string normalizedBaseName = MediaPath.NormalizeWindowsPath(baseName, false);
			return new MediaObjectId(folderId, normalizedBaseName);
		}

		/// <summary>
		/// Caller must hold pmLock. It is passed on so row creation can start a transaction.
		/// </summary>
		MediaObjectId GetObjectIdInternal(IMediaPath mediaPath, PathMapperLock pmLock)
		{
			// try to find volume id
			long volumeId = data.GetVolumeId(mediaPath.Volume, pmLock);

			if (volumeId == -1)
			{
				// volume not found - return null
				return null;
			}

			// try to find folder id
			long folderId = data.GetFolderId(volumeId, mediaPath.IsDirectory ? mediaPath.PathOnVolume : mediaPath.DirectoryName, pmLock);

			if (folderId == -1)
			{
				// folder not found - return null
				return null;
			}

			// construct OID and return
			return new MediaObjectId(folderId, mediaPath.IsDirectory ? string.Empty : mediaPath.BaseName);
		}

		/// <summary>
		/// Returns a list of OIDs from an media path collection (files and/or folders).
		/// OID of a media path will be unavaliable if it does not
		/// contain an object.
		/// </summary>
		/// <param name="mediaPathCollection">Collection of media paths.</param>
		/// <returns>(Unavaliable) List of OIDs.</returns>
		/// <exception cref="PathMapperException">Thrown if any volume (cannot be deserialized),folder or the given file does not exist.</exception>
		public IEnumerable<MediaObjectId> GetObjectIds(IEnumerable<IMediaPath> mediaPathCollection)
		{
			if (mediaPathCollection == null)
			{
				throw new ArgumentNullException("mediaPathCollection");
			}

			MediaObjectIdCollection oidList = new MediaObjectIdCollection();

			using (PathMapperLock pmLock = new PathMapperLock(mutex, data, false))
			{
				foreach (IMediaPath mediaPath in mediaPathCollection)
				{
					// A bad entry aborts the whole batch and nothing is returned.
					if (mediaPath == null)
					{
						throw new PathMapperException("Media path is null");
					}

					if (mediaPath.Volume == null)
					{
						throw new PathMapperException("Volume is null");
					}

					MediaObjectId oid = GetObjectIdInternal(mediaPath, pmLock);

					// Null OIDs are added too, so positions still match the input.
					oidList.Add(oid);
				}
			}

			return oidList;
		}

		/// <summary>
		/// Returns the path for a given OID.
		/// OID path will be unavaliable if the database
		/// does not contain a matching path.
		/// </summary>
		/// <param name="mediaObjectId">The OID.</param>
		/// <returns>(Unavaliable) mapped XID path.</returns>
		public IMediaPath GetPathToObject(MediaObjectId mediaObjectId)
		{
			if (mediaObjectId == null)
			{
				throw new ArgumentNullException("mediaObjectId");
			}

			MediaPath path = null;

			using (new PathMapperLock(mutex, data, false))
			{

				long folderId = mediaObjectId.FolderId;
				string basename = mediaObjectId.BaseName;
				string volume;
				string folder;
				try
				{
					// A PathMapperException here is treated as an unknown OID, and the method
					// returns null.
					data.GetFolderData(folderId, out volume, out folder);
				}
				catch (PathMapperException)
				{
					// No object known for the specified OID

					return path;
				}

				// The path is rebuilt from the stored descriptor and stored folder text, so its
				// casing comes from the database, not the caller.
				IVolumeDescriptor volumeDescriptor = VolumeDescriptor.Deserialize(volume);

				MediaPath folderPath = new MediaPath(volumeDescriptor, folder, true);

				if (!string.IsNullOrEmpty(basename))
				{
					folderPath.Append(basename, false);
				}
				path = folderPath;
			}
			return path;
		}

		#region Rename, Move

		/// <summary>
		/// Renames a single object. Checks if on the same volume and
		/// path. Oid does not change.
		/// </summary>
		/// <param name="oldMediaPath">The old path.</param>
		/// <param name="newMediaPath">The new path.</param>
		/// <returns>A tuple containing the old and new Oid.</returns>
		/// <exception cref="PathMapperException">Thrown if the paths are equal or volumes are not compatible or file does not exist.</exception>
		public IMediaObjectIdChange Rename(IMediaPath oldMediaPath, IMediaPath newMediaPath)
		{
			if (oldMediaPath == null)
			{
				throw new ArgumentNullException("oldMediaPath");
			}

			if (newMediaPath == null)
			{
				throw new ArgumentNullException("newMediaPath");
			}

			if (oldMediaPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "oldMediaPath");
			}

			if (newMediaPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "newMediaPath");
			}

			if (newMediaPath.IsDirectory)
			{
				throw new ArgumentException("Directory is not allowed", "newMediaPath");
			}

			if (oldMediaPath.IsDirectory)
			{
				throw new ArgumentException("Directory is not allowed", "oldMediaPath");
			}

			IMediaObjectIdChange oidChange = null;
			using (PathMapperLock pmLock = new PathMapperLock(mutex, data, true))
			{
				MatchingScore xidComp = oldMediaPath.Volume.CompareTo(newMediaPath.Volume);

				// A DeviceMatch is accepted as well as a CompleteMatch. Move applies no such
				// volume check.
				if (!(xidComp == MatchingScore.CompleteMatch || xidComp == MatchingScore.DeviceMatch))
				{
					throw new PathMapperException("Volumes are not equal");
				}

				// Only the base name may change. The directory must be the same, ignoring case.
				if (!oldMediaPath.DirectoryName.Equals(newMediaPath.DirectoryName, StringComparison.OrdinalIgnoreCase))
				{
					throw new PathMapperException("Paths are not equal");
				}

				// Use OIDs from database, since paths are equal but may differ in case
				MediaObjectId oldOid = GetObjectIdInternal(oldMediaPath, pmLock);
				// Both paths share the directory, so both OIDs get the same folder id and differ
				// only in base name.
				MediaObjectId newOid = GetObjectIdInternal(newMediaPath, pmLock);

				// A file rename changes no folder or volume rows. It exists only as a history
				// entry that clients replay.
				oidChange = new MediaObjectIdChange()
				{
					OldValue = oldOid,
					NewValue = newOid,
					Timestamp = DateTime.UtcNow
				};

				// The history row is written before the broadcast, and both happen inside the
				// lock.
				data.AddMediaObjectIdChange(oidChange);
				// ipcListener may be null. In that case the change is recorded but nobody is
				// notified.
				if (ipcListener != null)
				{ ipcListener.Broadcast(SimpleIpcMessage.DatabaseChanged); }
			}
			return oidChange;
		}

		/// <summary>
		/// Moves a single object as well to a different volume as to a different location.
		/// </summary>
		/// <param name="oldMediaPath"></param>
		/// <param name="newMediaPath"></param>
		/// <returns></returns>
		public IMediaObjectIdChange Move(IMediaPath oldMediaPath, IMediaPath newMediaPath)
		{
			if (oldMediaPath == null)
			{
				throw new ArgumentNullException("oldMediaPath");
			}

			if (newMediaPath == null)
			{
				throw new ArgumentNullException("newMediaPath");
			}

			if (oldMediaPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "oldMediaPath");
			}

			if (newMediaPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "newMediaPath");
			}

			if (newMediaPath.IsDirectory)
			{
				throw new ArgumentException("Directory is not allowed", "newMediaPath");
			}

			if (oldMediaPath.IsDirectory)
			{
				throw new ArgumentException("Directory is not allowed", "oldMediaPath");
			}

			IMediaObjectIdChange oidChange = null;
			using (PathMapperLock pmLock = new PathMapperLock(mutex, data, true))
			{
				MatchingScore xidComp = oldMediaPath.Volume.CompareTo(newMediaPath.Volume);

				// Only the same directory on a CompleteMatch volume is rejected. The same
				// directory with a DeviceMatch still counts as a move.
				if (oldMediaPath.DirectoryName.Equals(newMediaPath.DirectoryName, StringComparison.OrdinalIgnoreCase)
					&& xidComp == MatchingScore.CompleteMatch)
				{
					throw new PathMapperException("Paths are equal");
				}

				// The file name must stay the same, ignoring case, so a move combined with a
				// rename is refused. Note this throws ArgumentException, not PathMapperException.
				if (!oldMediaPath.BaseName.Equals(newMediaPath.BaseName, StringComparison.OrdinalIgnoreCase))
				{
					throw new ArgumentException("File names are not equal");
				}

				// Use OIDs from database, since paths are equal but may differ in case
				MediaObjectId oldOid = GetObjectIdInternal(oldMediaPath, pmLock);
				// Resolving the target creates its volume and folder rows if they are unknown.
				MediaObjectId newOid = GetObjectIdInternal(newMediaPath, pmLock);

				oidChange = new MediaObjectIdChange()
				{
					OldValue = oldOid,
					NewValue = newOid,
					Timestamp = DateTime.UtcNow
				};

				data.AddMediaObjectIdChange(oidChange);

				if (ipcListener != null)
				{ ipcListener.Broadcast(SimpleIpcMessage.DatabaseChanged); }
			}
			return oidChange;
		}

		/// <summary>
		/// Updates a folder, means changes the path for the Oid place holder. Works
		/// only on the same volume!
		/// </summary>
		/// <param name="oldPath">Old path.</param>
		/// <param name="newPath">New path.</param>
		/// <exception cref="PathMapperException">Thrown if volume is unknown or target folder already exists.</exception>
		public void RenameFolder(IMediaPath oldPath, IMediaPath newPath)
		{
			if (oldPath == null)
			{
				throw new ArgumentNullException("oldPath");
			}

			if (newPath == null)
			{
				throw new ArgumentNullException("newPath");
			}

			if (oldPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "oldPath");
			}

			if (newPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "newPath");
			}

			if (!oldPath.IsDirectory)
			{
				throw new ArgumentException("Not a directory", "oldPath");
			}

			if (!newPath.IsDirectory)
			{
				throw new ArgumentException("Not a directory", "newPath");
			}

			using (new PathMapperLock(mutex, data, true))
			{
				MatchingScore xidComp = oldPath.Volume.CompareTo(newPath.Volume);

				if (!(xidComp == MatchingScore.CompleteMatch || xidComp == MatchingScore.DeviceMatch))
				{
					throw new PathMapperException("Volumes are not equal");
				}

				// new Volume is allowed to be unknown for update of an existig folder
				long volumeId = data.FindVolumeId(oldPath.Volume);
				// FindVolumeId needs a CompleteMatch, while GetVolumeId also accepts DeviceMatch
				// and FuzzyMatch. A volume that lookups resolve can therefore be "Unknown" here.
				if (volumeId == -1)
				{
					throw new PathMapperException("Unknown volume");
				}

				// The collision check runs before any update, so a clash leaves every row
				// unchanged.
				if (data.FindFolderId(volumeId, newPath.PathOnVolume) != -1)
				{
					throw new PathMapperException("Target folder already exists");
				}

				// Scans every folder row of the volume, so cost grows with the number of folders
				// stored.
				foreach (FolderItem folderItem in data.GetFoldersForVolumeId(volumeId))
				{
					MediaPath oldFolder = new MediaPath(oldPath.Volume, folderItem.FolderPath, true);

					// The folder and all its descendants are rewritten. Folder ids stay the same,
					// so OIDs of contained files stay valid.
					if (oldPath.IsAncestorOf(oldFolder)
						|| (oldPath.CompareTo(oldFolder) == MatchingScore.CompleteMatch))
					{
						// Prefix swap example: old "Music/Rock", new "Music/Pop" and row
						// "Music/Rock/Live" give "Music/Pop/Live".
						string newFolderPath = folderItem.FolderPath.StartsWith(oldPath.PathOnVolume, StringComparison.OrdinalIgnoreCase)
							? newPath.PathOnVolume + folderItem.FolderPath.Substring(oldPath.PathOnVolume.Length)
							: folderItem.FolderPath.Replace(oldPath.PathOnVolume, newPath.PathOnVolume);
						// Each row keeps its own VolumeId. Only the path text changes.
						data.UpdateFolder(folderItem.FolderId, folderItem.VolumeId, newFolderPath);
					}
				}

			}
		}

		/// <summary>
		/// Updates a folder with all its children, means changes the path for
		/// each Oid (if there is one).
		/// </summary>
		/// <param name="oldPath">Old path to folder.</param>
		/// <param name="newPath">New path to folder.</param>
		/// <exception cref="PathMapperException">Thrown if volume is unknown or target folder already exists.</exception>
		public void MoveFolder(IMediaPath oldPath, IMediaPath newPath)
		{

			if (oldPath == null)
			{
				throw new ArgumentNullException("oldPath");
			}

			if (newPath == null)
			{
				throw new ArgumentNullException("newPath");
			}

			if (oldPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "oldPath");
			}

			if (newPath.Volume == null)
			{
				throw new ArgumentException("Volume is null", "newPath");
			}

			if (!oldPath.IsDirectory)
			{
				throw new ArgumentException("Not a directory", "oldPath");
			}

			if (!newPath.IsDirectory)
			{
				throw new ArgumentException("Not a directory", "newPath");
			}

			using (PathMapperLock pmLock = new PathMapperLock(mutex, data, true))
			{
				// The target volume is created if unknown, while the source volume must already
				// exist with a CompleteMatch.
				long volumeId = data.GetVolumeId(newPath.Volume, pmLock);
				long oldVolumeId = data.FindVolumeId(oldPath.Volume);
				if (oldVolumeId == -1)
				{
					throw new PathMapperException("Unknown volume");
				}

				// The collision is checked on the target volume, where the rows will land.
				if (data.FindFolderId(volumeId, newPath.PathOnVolume) != -1)
				{
					throw new PathMapperException("Target folder already exists");
				}

				foreach (FolderItem folderItem in data.GetFoldersForVolumeId(oldVolumeId))
				{
					MediaPath oldFolder = new MediaPath(oldPath.Volume, folderItem.FolderPath, true);

					if (oldPath.IsAncestorOf(oldFolder)
						|| (oldPath.CompareTo(oldFolder) == MatchingScore.CompleteMatch))
					{
						string newFolderPath = folderItem.FolderPath.StartsWith(oldPath.PathOnVolume, StringComparison.OrdinalIgnoreCase)
							? newPath.PathOnVolume + folderItem.FolderPath.Substring(oldPath.PathOnVolume.Length)
							: folderItem.FolderPath.Replace(oldPath.PathOnVolume, newPath.PathOnVolume);
						// Rows are moved to the target volume id but keep their folder ids, so
						// OIDs survive a cross-volume move.
						data.UpdateFolder(folderItem.FolderId, volumeId, newFolderPath);
					}
				}
			}
		}

		#endregion Rename, Move

		#region Delete

		public void DeleteFolder(IMediaPath path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path.Volume == null)
			{
				throw new ArgumentException("Volume is null", "path");
			}

			if (!path.IsDirectory)
			{
				throw new ArgumentException("Not a directory", "path");
			}

			using (new PathMapperLock(mutex, data, true))
			{
				long volumeId = data.FindVolumeId(path.Volume);
				// An unknown volume is a no-op rather than an error.
				if (volumeId == -1)
				{
					return;
				}

				foreach (FolderItem folderItem in data.GetFoldersForVolumeId(volumeId))
				{
					MediaPath oldFolder = new MediaPath(path.Volume, folderItem.FolderPath, true);

					if (path.IsAncestorOf(oldFolder)
						|| (path.CompareTo(oldFolder) == MatchingScore.CompleteMatch))
					{
						// Removes the folder and each descendant row. Unlike Rename and Move, no
						// history entry is written.
						data.DeleteFolder(folderItem.VolumeId, folderItem.FolderId);
					}
				}
			}
		}

		public void DeleteVolume(IMediaPath mediaPathVolume)
		{
			if (mediaPathVolume == null)
			{
				throw new ArgumentNullException("mediaPathVolume");
			}

			using (new PathMapperLock(mutex, data, true))
			{
				// The volume is matched by its exact serialized descriptor text, not by
				// MatchingScore.
				data.DeleteVolume(mediaPathVolume.Volume.Serialize());
			}
		}


		#endregion Delete

		#region Change history

		/// <summary>
		/// Gets the index of the last change in path to OID mapping. Can be used to request only
		/// changes since the last index (see PathMapper.GetChanges).
		/// </summary>
		/// <value>The index of the last change.</value>
		public long LastChangeIndex
		{
			get
			{
				long lastIndex = -1;
				using (new PathMapperLock(mutex, data, false))
				{
					lastIndex = data.GetLastIndex();
				}
				return lastIndex;
			}
		}

		/// <summary>
		/// Gets all changes converted to IDynamicChange. If no changes are availible,
		/// the list is empty (not null).
		/// </summary>
		/// <param name="firstIndex">The index of the last known change.</param>
		/// <param name="lastIndex">The index of the most recent notified change.</param>
		/// <returns>List of changes with indexes greater then firstIndex. If a checksum is null,
		/// the corresponding checksum of the last change is null.</returns>
		public IEnumerable<IMediaObjectIdChange> GetChangesBetweenIndexes(long firstIndex, long lastIndex)
		{
			IEnumerable<IMediaObjectIdChange> resultList;
			using (new PathMapperLock(mutex, data, false))
			{
				resultList = data.GetHistory(firstIndex, lastIndex).Select(item =>
				new MediaObjectIdChange
				{
					Index = item.Id,
					OldValue = new MediaObjectId(item.OldOID),
					NewValue = new MediaObjectId(item.NewOID),
					Timestamp = item.Timestamp
				}).ToList<IMediaObjectIdChange>();
			}
			return resultList;
		}

		#endregion Change history

		#region Clear database

		/// <summary>
		/// Clears the database. Use with care!
		/// </summary>
		public void ClearDatabase()
		{
			using (new PathMapperLock(mutex, data, true))
			{
				data.ClearDatabase();
			}
		}

		#endregion

		#endregion

		#region Dispose implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag is set in finally, so a failure during cleanup is never retried.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (!disposed)
				{
					if (disposing)
					{
						// cleanup managed components
						if (data != null)
						{
							data.Dispose();
							data = null;
						}
						if (mutex != null)
						{
							mutex.Close();
							mutex = null;
						}
					}
				}
			}
			finally
			{
				disposed = true;
			}
		}

		~PathMapper()
		{
			// Passes false, so the finalizer never touches data or mutex.
			Dispose(false);
		}

		#endregion

		#region Com-Fassaden

		public IEnumerable ComGetObjectIds(IEnumerable mediaPathCollection)
		{
			// Cast keeps every element, so the result lines up with the input and a null entry
			// aborts the batch as in GetObjectIds.
			return GetObjectIds(mediaPathCollection.Cast<IMediaPath>());
		}

		public IEnumerable ComGetChangesBetweenIndexes(long firstIndex, long lastIndex)
		{
			return GetChangesBetweenIndexes(firstIndex, lastIndex);
		}

		public ISimpleIpc SimpleIpc
		{
			get { return ipcListener; }
		}

		#endregion Com-Fassaden
	}

}
