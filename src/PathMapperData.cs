using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.ObjectIdPathMapper
{
	/// <summary>
	/// Encapsulates the data layer for Oid path matching.
	/// </summary>
	/// <remarks> Dispose must be called after use.</remarks>
	internal class PathMapperData : IDisposable, ITransaction
	{
		#region Data members

		private PathMapperDatabase database;
		private bool disposed;

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="PathMapperData"/> class.
		/// </summary>
		/// <param name="databasePath"> The full path an name of the database file.</param>
		public PathMapperData(string databasePath)
		{
			// Null selects the shared default directory. An explicit path must contain a directory
			// part, which is created if missing.
			if (databasePath == null)
			{
				string defaultDir = DefaultSettings.BaseDirectoryForSharedData;
				string fileName = Path.Combine(defaultDir, "PathMapper.db");
				database = new PathMapperDatabase(fileName);
			}
			else
			{
				string dir = Path.GetDirectoryName(databasePath);
				Directory.CreateDirectory(dir);

				database = new PathMapperDatabase(databasePath);
			}
		}


		#region Volume handling

		/// <summary>
		/// Gets the Volume Id for a given volume descriptor.
		/// </summary>
		/// <param name="volume">The volume descriptor.</param>
		/// <param name="pmLock">To implement critical sections on data level.</param>
		/// <returns>The Volume Id.</returns>
		public long GetVolumeId(IVolumeDescriptor volume, PathMapperLock pmLock)
		{
			long volumeId = -1;

			// The first matching row in database order wins. Descriptors that fail to deserialize
			// are skipped.
			foreach (VolumeItem item in database.GetVolumes())
			{
				VolumeDescriptor candidate = VolumeDescriptor.Deserialize(item.VolumeDescriptor);

				if (candidate != null)
				{
					MatchingScore comp = candidate.CompareTo(volume);

					// Accepts DeviceMatch and FuzzyMatch as well as CompleteMatch, so a slightly
					// changed descriptor reuses the existing volume.
					if (comp == MatchingScore.CompleteMatch ||
						comp == MatchingScore.DeviceMatch ||
						comp == MatchingScore.FuzzyMatch)
					{
						volumeId = item.VolumeId;
						break;
					}
				}
			}

			if (volumeId == -1)
			{
				// The transaction is begun before the first write. Only a miss writes.
				pmLock.BeginTransaction();
				volumeId = database.AddVolume(volume.Serialize());
			}

			return volumeId;
		}

		/// <summary>
		/// Finds the volume id for a given volume descriptor. In contrast to GetVolumeId
		/// no new volume created if there is no volume for the given descriptor.
		/// </summary>
		/// <param name="volume">The volume descriptor.</param>
		public long FindVolumeId(IVolumeDescriptor volume)
		{
			long volumeId = -1;

			foreach (VolumeItem item in database.GetVolumes())
			{
				VolumeDescriptor candidate = VolumeDescriptor.Deserialize(item.VolumeDescriptor);

				if (candidate != null)
				{
					MatchingScore comp = candidate.CompareTo(volume);

					if (comp == MatchingScore.CompleteMatch)
					{
						volumeId = item.VolumeId;
						break;
					}
				}
			}
			return volumeId;
		}

		#endregion

		#region Folder handling

		/// <summary>
		/// Gets the folder id (and creates a row as needed).
		/// </summary>
		/// <param name="volumeId">The volume id.</param>
		/// <param name="path">The path on the relative volume.</param>
		/// <param name="pmLock">The Mutex lock.</param>
		/// <returns></returns>
		public long GetFolderId(long volumeId, string path, PathMapperLock pmLock)
		{
			long folderId = database.GetFolderId(volumeId, path);
			if (folderId == -1)
			{
				// Another process can insert the same path between the lookup and this insert.
				pmLock.BeginTransaction();
				try
				{
					folderId = database.AddPath(volumeId, path);
				}
				catch (System.Data.Common.DbException ex)
				{
					if (PathMapperDatabase.IsConstraintViolationException(ex))
					{
						// Another thread already inserted this path
						folderId = database.GetFolderId(volumeId, path);	
					}
					else
					{
						throw;
					}
				}
			}

			return folderId;
		}

		/// <summary>
		/// Finds the folder id.
		/// </summary>
		/// <param name="volumeId">The volume id.</param>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public long FindFolderId(long volumeId, string path)
		{
			return database.GetFolderId(volumeId, path);
		}


		public void GetFolderData(long folderId, out string volumeDescriptor, out string path)
		{
			long volumeId;
			// GetPathToObject treats a PathMapperException from here as an unknown OID.
			database.GetFolderData(folderId, out volumeId, out path);
			database.GetVolumeData(volumeId, out volumeDescriptor);

		}

		public List<FolderItem> GetFoldersForVolumeId(long volumeId)
		{
			return database.GetFoldersForVolumeId(volumeId);
		}

		#endregion

		public void AddMediaObjectIdChange(IMediaObjectIdChange oidChange)
		{
			// OIDs are stored in their string form. GetChangesBetweenIndexes parses them back with
			// the MediaObjectId string constructor.
			database.AddHistory(oidChange.OldValue.ToString(), oidChange.NewValue.ToString(), oidChange.Timestamp);
		}


		#region Change history

		public List<HistoryItem> GetHistory(long firstIndex, long lastIndex)
		{
			return database.GetHistory(firstIndex, lastIndex);
		}
		#endregion

		#region Update

		public void UpdateFolder(long folderId, long volumeId, string path)
		{
			database.UpdateFolder(folderId, volumeId, path);
		}

		#endregion Update

		#region Delete

		public void DeleteFolder(long volumeId, long folderId)
		{
			database.DeleteFolder(volumeId, folderId);
		}

		public void DeleteVolume(string volumeDesc)
		{
			database.DeleteVolume(volumeDesc);
		}


		#endregion Delete

		/// <summary>
		/// Clears the database. Use with care!
		/// </summary>
		public void ClearDatabase()
		{
			database.ClearDatabase();
		}

		public long GetLastIndex()
		{
			return database.GetLastIndex();
		}

		#region Dispose implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (!disposed)
				{
					if (disposing)
					{
						// cleanup managed components
						if (database != null)
						{
							database.Dispose();
							database = null;
						}
					}
				}
			}
			finally
			{
				disposed = true;
			}
		}

		#region Implementation of ITransaction

		public void BeginTransaction()
		{
			database.BeginTransaction();
		}

		public void CommitTransaction()
		{
			database.CommitTransaction();
		}

		#endregion

		#endregion


	}
}
