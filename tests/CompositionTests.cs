/*
 * Builds the mapper from a MEF catalog of PathMapper's assembly, as a host would. It then checks
 * that a file maps to its oid and back, both with an explicit database path and with none.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using Ellemex.Framework.ObjectIdPathMapper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.ObjectIdPathMapper.Tests
{
	/// <summary>
	/// Composes the mapper through MEF, as the example host does.
	/// </summary>
	public class CompositionTests
	{
		private static CompositionContainer Compose(string databasePath)
		{
			var container = new CompositionContainer(new AssemblyCatalog(typeof(PathMapper).Assembly));
			// The path is exported under this contract name only when one is given; without it the
			// mapper uses the shared data folder, as the second test shows.
			if (databasePath != null)
			{
				container.ComposeExportedValue("SmmConfiguration.OipmDatabasePath", databasePath);
			}
			// RecordingIpc is offered as the ISimpleIpc export; it fails on any broadcast other
			// than DatabaseChanged.
			container.ComposeExportedValue<ISimpleIpc>(new RecordingIpc());
			return container;
		}

		[Fact]
		public void ComposedMapperMapsAFileToItsOidAndBack()
		{
			string directory = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
			var volume = new VolumeDescriptor("DISK-1", "Music");
			using (CompositionContainer container = Compose(Path.Combine(directory, "PathMapper.db")))
			{
				IObjectIdPathMapper mapper = container.GetExportedValue<IObjectIdPathMapper>();
				MediaObjectId oid = mapper.GetObjectId(new MediaPath(volume, @"Rock\Live\a.mp3", false));

				Assert.Equal("a.mp3", oid.BaseName);
				// Backslashes in the input come back as forward slashes.
				Assert.Equal("Rock/Live/a.mp3", mapper.GetPathToObject(oid).PathOnVolume);
			}
			// Disposing the container disposes the mapper and closes the database, so its folder
			// can be deleted.
			Directory.Delete(directory, true);
		}

		[Fact]
		public void WithoutDatabasePathTheDatabaseIsInTheSharedDataFolder()
		{
			// A fresh device id keeps this volume apart from any volume already in the shared
			// database.
			var volume = new VolumeDescriptor(Guid.NewGuid().ToString(), "Default");
			MediaObjectId oid;
			using (CompositionContainer container = Compose(null))
			{
				oid = container.GetExportedValue<IObjectIdPathMapper>().GetObjectId(new MediaPath(volume, "a.mp3", false));
			}

			using (var mapper = new PathMapper(Path.Combine(DefaultSettings.BaseDirectoryForSharedData, "PathMapper.db"), null))
			{
				IMediaPath path = mapper.GetPathToObject(oid);
				// The volume is deleted again so the shared database keeps no rows from the test.
				mapper.DeleteVolume(path);
				Assert.Equal(MatchingScore.CompleteMatch, path.CompareTo(new MediaPath(volume, "a.mp3", false)));
			}
		}
	}
}
