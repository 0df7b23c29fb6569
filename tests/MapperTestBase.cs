/*
 * Shared fixture. Each test instance gets its own database in a new temporary folder and a
 * PathMapper built with a broadcast-counting IPC. It also gets helpers that make file and folder
 * paths on one default volume.
 */
using System;
using System.IO;
using Ellemex.Framework.ObjectIdPathMapper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.ObjectIdPathMapper.Tests
{
	/// <summary>
	/// Counts broadcasts, as a host's ISimpleIpc would receive them.
	/// </summary>
	public class RecordingIpc : ISimpleIpc
	{
		public int Count { get; private set; }

		public void Broadcast(SimpleIpcMessage message)
		{
			// Any broadcast other than DatabaseChanged fails the test at once.
			Assert.Equal(SimpleIpcMessage.DatabaseChanged, message);
			Count++;
		}
	}

	/// <summary>
	/// A PathMapper built as MEF builds it, on a database in a fresh temporary folder.
	/// </summary>
	public abstract class MapperTestBase : IDisposable
	{
		protected static readonly VolumeDescriptor Disk = new VolumeDescriptor("DISK-1", "Music");
		protected readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
		protected readonly RecordingIpc Ipc = new RecordingIpc();
		/// <summary>
		/// Not readonly, so a test can dispose it and open the same database again.
		/// </summary>
		protected PathMapper Mapper;

		protected MapperTestBase()
		{
			Mapper = new PathMapper(DatabasePath, Ipc);
		}

		protected string DatabasePath
		{
			get { return Path.Combine(TempDirectory, "PathMapper.db"); }
		}

		protected static MediaPath File(string path, VolumeDescriptor volume = null)
		{
			// The last argument false marks a file; Folder passes true for a directory.
			return new MediaPath(volume ?? Disk, path, false);
		}

		protected static MediaPath Folder(string path, VolumeDescriptor volume = null)
		{
			return new MediaPath(volume ?? Disk, path, true);
		}

		protected string PathOf(MediaObjectId oid)
		{
			IMediaPath path = Mapper.GetPathToObject(oid);
			// Null when the mapper has no path for the id, which lets tests assert deletions.
			return path == null ? null : path.PathOnVolume;
		}

		public void Dispose()
		{
			// The mapper is disposed first so the database file is closed before its folder is
			// deleted.
			Mapper.Dispose();
			Directory.Delete(TempDirectory, true);
		}
	}
}
