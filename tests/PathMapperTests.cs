/*
 * Checks PathMapper on a private database per test. It covers how paths map to folder ids and base
 * names and back, how volumes are matched, and how file and folder renames, moves and deletions
 * change the rows. It also checks how each recorded change is numbered and broadcast.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using Ellemex.Framework.ObjectIdPathMapper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.ObjectIdPathMapper.Tests
{
	public class PathMapperTests : MapperTestBase
	{
		[Fact]
		public void DatabaseKeepsItsRowsWhenOpenedAgain()
		{
			MediaObjectId oid = Mapper.GetObjectId(File("Rock/a.mp3"));
			Mapper.Dispose();
			// Reopening the same file must keep the earlier row and the schema version.
			Mapper = new PathMapper(DatabasePath, Ipc);

			Assert.Equal("Rock/a.mp3", PathOf(oid));
			using (var connection = new SQLiteConnection("data source=" + DatabasePath))
			using (var command = new SQLiteCommand("PRAGMA user_version", connection.OpenAndReturn()))
			{
				// The mapper stamps user_version 1 into the database it creates.
				Assert.Equal(1L, command.ExecuteScalar());
			}
		}

		[Fact]
		public void GetObjectIdGivesOneFolderIdPerFolderIgnoringCase()
		{
			MediaObjectId a = Mapper.GetObjectId(File("Rock/a.mp3"));
			MediaObjectId b = Mapper.GetObjectId(File(@"Rock\b.mp3"));
			// Folder matching ignores case and path separators, so ROCK and Rock\ share Rock's
			// folder id.
			MediaObjectId x = Mapper.GetObjectId(File("ROCK/x.mp3"));
			// A folder's own oid carries that folder's id and an empty base name.
			MediaObjectId folder = Mapper.GetObjectId(Folder("Rock"));

			Assert.Equal(new[] { "a.mp3", "b.mp3", "x.mp3", "" }, new[] { a.BaseName, b.BaseName, x.BaseName, folder.BaseName });
			Assert.All(new[] { b, x, folder }, oid => Assert.Equal(a.FolderId, oid.FolderId));
			Assert.NotEqual(a.FolderId, Mapper.GetObjectId(File("Pop/a.mp3")).FolderId);
			Assert.Throws<ArgumentNullException>(() => Mapper.GetObjectId(null));
		}

		[Fact]
		public void GetObjectIdReusesAVolumeThatMatchesByDeviceOrLabel()
		{
			long folderId = Mapper.GetObjectId(File("Rock/a.mp3")).FolderId;

			// A volume is reused when its device id or its label matches. DISK-1 relabelled and
			// Music on DISK-2 both reach the same folder, while DISK-3 labelled Other matches
			// neither and gets a new one.
			Assert.Equal(folderId, Mapper.GetObjectId(File("Rock/a.mp3", new VolumeDescriptor("DISK-1", "Renamed"))).FolderId);
			Assert.Equal(folderId, Mapper.GetObjectId(File("Rock/a.mp3", new VolumeDescriptor("DISK-2", "Music"))).FolderId);
			Assert.NotEqual(folderId, Mapper.GetObjectId(File("Rock/a.mp3", new VolumeDescriptor("DISK-3", "Other"))).FolderId);
		}

		[Fact]
		public void GetObjectIdsKeepsInputOrder()
		{
			MediaPath[] paths = { File("Rock/a.mp3"), File("Pop/b.mp3"), Folder("Rock") };

			List<MediaObjectId> oids = Mapper.GetObjectIds(paths).ToList();

			// Each oid is compared, as a string, with what GetObjectId gives for the path at the
			// same position.
			Assert.Equal(paths.Select(p => Mapper.GetObjectId(p).ToString()), oids.Select(o => o.ToString()));
		}

		[Fact]
		public void ComGetObjectIdsKeepsPositionsAndRejectsNull()
		{
			MediaObjectId[] oids = Mapper.ComGetObjectIds(new object[] { File("Rock/a.mp3"), File("Pop/b.mp3") }).Cast<MediaObjectId>().ToArray();

			Assert.Equal(new[] { "a.mp3", "b.mp3" }, oids.Select(o => o.BaseName));
			Assert.NotEqual(oids[0].FolderId, oids[1].FolderId);
			// A null element is rejected with PathMapperException, not ArgumentNullException.
			Assert.Throws<PathMapperException>(() => Mapper.ComGetObjectIds(new object[] { File("Rock/a.mp3"), null }));
		}

		[Fact]
		public void BaseNameEscapedOrPlainGivesTheFilesOid()
		{
			MediaObjectId oid = Mapper.GetObjectId(File("Rock/a b.mp3"));

			// With isBaseNameEscaped the name is decoded first, so %20 finds the file whose name
			// has a space.
			Assert.Equal(oid.ToString(), Mapper.GetObjectIdFromBaseName(oid.FolderId, "a%20b.mp3", true).ToString());
			Assert.Equal(oid.ToString(), Mapper.GetObjectIdFromBaseName(oid.FolderId, "a b.mp3", false).ToString());
			Assert.Equal(oid.ToString(), Mapper.GetObjectIdFromWindowsBaseName(oid.FolderId, "a b.mp3").ToString());
			// '?' cannot appear in a Windows file name, so both lookups throw ArgumentException.
			Assert.Throws<ArgumentException>(() => Mapper.GetObjectIdFromBaseName(oid.FolderId, "a?.mp3", false));
			Assert.Throws<ArgumentException>(() => Mapper.GetObjectIdFromWindowsBaseName(oid.FolderId, "a?.mp3"));
		}

		[Fact]
		public void GetPathToObjectMapsFilesAndFoldersBack()
		{
			MediaObjectId file = Mapper.GetObjectId(File("Rock/Live/a.mp3"));
			IMediaPath folder = Mapper.GetPathToObject(Mapper.GetObjectId(Folder("Rock/Live")));

			Assert.Equal("Rock/Live/a.mp3", PathOf(file));
			Assert.False(Mapper.GetPathToObject(file).IsDirectory);
			Assert.True(folder.IsDirectory);
			Assert.Equal("Rock/Live", folder.PathOnVolume);
			// An id that no row has yields null rather than an exception.
			Assert.Null(Mapper.GetPathToObject(new MediaObjectId(999, "a.mp3")));
		}

		[Fact]
		public void RenameRecordsAndBroadcastsTheChange()
		{
			IMediaObjectIdChange change = Mapper.Rename(File("Rock/a.mp3"), File("Rock/b.mp3"));

			Assert.Equal(change.OldValue.FolderId, change.NewValue.FolderId);
			Assert.Equal(new[] { "a.mp3", "b.mp3" }, new[] { change.OldValue.BaseName, change.NewValue.BaseName });
			// A first index of -1 takes every change up to the newest; one rename writes exactly
			// one change and one broadcast.
			Assert.Single(Mapper.GetChangesBetweenIndexes(-1, Mapper.LastChangeIndex));
			Assert.Equal(1, Ipc.Count);
			// A rename must stay in one folder on one volume, otherwise it throws
			// PathMapperException; passing a folder path with a file path throws
			// ArgumentException.
			Assert.Throws<PathMapperException>(() => Mapper.Rename(File("Rock/a.mp3"), File("Pop/a.mp3")));
			Assert.Throws<PathMapperException>(() => Mapper.Rename(File("Rock/a.mp3"), File("Rock/b.mp3", new VolumeDescriptor("DISK-2", "Other"))));
			Assert.Throws<ArgumentException>(() => Mapper.Rename(Folder("Rock"), File("Rock/b.mp3")));
		}

		[Fact]
		public void MoveGivesTheTargetFoldersIdAndRefusesRenames()
		{
			IMediaObjectIdChange change = Mapper.Move(File("Rock/a.mp3"), File("Pop/a.mp3"));

			// The new oid takes the target folder's id, the same one GetObjectId gives Pop.
			Assert.Equal(Mapper.GetObjectId(Folder("Pop")).FolderId, change.NewValue.FolderId);
			Assert.NotEqual(change.OldValue.FolderId, change.NewValue.FolderId);
			Assert.Single(Mapper.GetChangesBetweenIndexes(-1, Mapper.LastChangeIndex));
			Assert.Equal(1, Ipc.Count);
			// Only the case of the folder differs, so this counts as the same folder and is
			// refused as a move; a changed base name throws ArgumentException.
			Assert.Throws<PathMapperException>(() => Mapper.Move(File("Rock/a.mp3"), File("ROCK/a.mp3")));
			Assert.Throws<ArgumentException>(() => Mapper.Move(File("Rock/a.mp3"), File("Pop/b.mp3")));
		}

		[Fact]
		public void RenameFolderRewritesDescendantsAndKeepsTheirIds()
		{
			MediaObjectId live = Mapper.GetObjectId(File("Music/Rock/Live/a.mp3"));
			Mapper.GetObjectId(Folder("Music/Jazz"));

			// Renaming onto an existing folder throws and leaves descendant paths unchanged.
			Assert.Throws<PathMapperException>(() => Mapper.RenameFolder(Folder("Music/Rock"), Folder("Music/Jazz")));
			Assert.Equal("Music/Rock/Live/a.mp3", PathOf(live));
			// A volume that matches by neither device nor label has no such folder, so the rename
			// throws.
			Assert.Throws<PathMapperException>(() => Mapper.RenameFolder(Folder("Music/Rock", new VolumeDescriptor("X", "Y")), Folder("Music/Pop", new VolumeDescriptor("X", "Y"))));

			Mapper.RenameFolder(Folder("Music/Rock"), Folder("Music/Pop"));
			// The descendant keeps its oid; only its stored path changes.
			Assert.Equal("Music/Pop/Live/a.mp3", PathOf(live));
		}

		[Fact]
		public void MoveFolderToAnotherVolumeKeepsOids()
		{
			var archive = new VolumeDescriptor("DISK-2", "Archive");
			MediaObjectId live = Mapper.GetObjectId(File("Music/Rock/Live/a.mp3"));

			// DISK-2 labelled Archive matches neither the device nor the label of Disk, so the
			// folder lands on another volume.
			Mapper.MoveFolder(Folder("Music/Rock"), Folder("Old/Rock", archive));

			IMediaPath path = Mapper.GetPathToObject(live);
			Assert.Equal("Old/Rock/Live/a.mp3", path.PathOnVolume);
			Assert.Equal(MatchingScore.CompleteMatch, archive.CompareTo(path.Volume));
		}

		[Fact]
		public void DeleteFolderRemovesDescendantsOnly()
		{
			MediaObjectId live = Mapper.GetObjectId(File("Music/Rock/Live/a.mp3"));
			MediaObjectId rock = Mapper.GetObjectId(File("Music/Rock/b.mp3"));
			MediaObjectId pop = Mapper.GetObjectId(File("Music/Pop/c.mp3"));

			// Deleting on an unmatched volume throws nothing and removes nothing.
			Mapper.DeleteFolder(Folder("Music/Rock", new VolumeDescriptor("X", "Y")));
			Assert.Equal("Music/Rock/b.mp3", PathOf(rock));

			// Deletion reaches files in the folder and in its subfolders, but not in sibling
			// folders.
			Mapper.DeleteFolder(Folder("Music/Rock"));
			Assert.Null(PathOf(live));
			Assert.Null(PathOf(rock));
			Assert.Equal("Music/Pop/c.mp3", PathOf(pop));
		}

		[Fact]
		public void DeleteVolumeForgetsItsObjects()
		{
			MediaObjectId oid = Mapper.GetObjectId(File("Rock/a.mp3"));

			// Any path on the volume names it; x.mp3 itself was never mapped.
			Mapper.DeleteVolume(File("x.mp3"));

			Assert.Null(PathOf(oid));
		}

		[Fact]
		public void HistoryGivesChangesAfterTheFirstIndex()
		{
			Assert.Equal(-1, Mapper.LastChangeIndex);
			Mapper.Rename(File("Rock/a.mp3"), File("Rock/b.mp3"));
			long first = Mapper.LastChangeIndex;
			Mapper.Rename(File("Rock/b.mp3"), File("Rock/c.mp3"));
			long last = Mapper.LastChangeIndex;

			List<IMediaObjectIdChange> all = Mapper.GetChangesBetweenIndexes(-1, last).ToList();
			Assert.Equal(new[] { first, last }, all.Select(c => c.Index));
			Assert.Equal(new[] { "a.mp3>b.mp3", "b.mp3>c.mp3" }, all.Select(c => c.OldValue.BaseName + ">" + c.NewValue.BaseName));
			// The first index is exclusive and the last inclusive, so first to last yields only
			// the second rename.
			Assert.Equal(last, Assert.Single(Mapper.GetChangesBetweenIndexes(first, last)).Index);
		}

		[Fact]
		public void ClearDatabaseForgetsEverything()
		{
			MediaObjectId oid = Mapper.Rename(File("Rock/a.mp3"), File("Rock/b.mp3")).OldValue;

			// Clearing drops the history, so LastChangeIndex is -1 again, and drops every mapping.
			Mapper.ClearDatabase();

			Assert.Equal(-1, Mapper.LastChangeIndex);
			Assert.Null(PathOf(oid));

			// A transaction that cannot begin must not leave the mutex held for other threads.
			byte[] database = System.IO.File.ReadAllBytes(DatabasePath);
			// Overwriting the file with as many zero bytes makes ClearDatabase fail with
			// SQLiteException; the saved bytes are written back afterwards.
			System.IO.File.WriteAllBytes(DatabasePath, new byte[database.Length]);
			Assert.Throws<SQLiteException>(() => Mapper.ClearDatabase());
			System.IO.File.WriteAllBytes(DatabasePath, database);
			// If the failed call had kept the mutex, this thread's ClearDatabase would block and
			// Join would time out; making it a background thread keeps a stuck thread from holding
			// the process open.
			var otherThread = new Thread(() => Mapper.ClearDatabase()) { IsBackground = true };
			otherThread.Start();
			Assert.True(otherThread.Join(10000));
		}
	}
}
