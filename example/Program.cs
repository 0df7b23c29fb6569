using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Ellemex.Framework.ObjectIdPathMapper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

// Does the host's part: composes the PathMapper part through MEF and maps each given file path to
// its OID and back.
// Usage: <database path> <device id> <volume label> <path on volume>...
class ConsoleIpc : ISimpleIpc
{
	public void Broadcast(SimpleIpcMessage message)
	{
		Console.WriteLine("broadcast: " + message);
	}
}

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 4)
		{
			Console.Error.WriteLine("usage: <database path> <device id> <volume label> <path on volume>...");
			return 2;
		}

		using (var container = new CompositionContainer(new AssemblyCatalog(typeof(PathMapper).Assembly)))
		{
			container.ComposeExportedValue("SmmConfiguration.OipmDatabasePath", args[0]);
			container.ComposeExportedValue<ISimpleIpc>(new ConsoleIpc());
			IObjectIdPathMapper mapper = container.GetExportedValue<IObjectIdPathMapper>();

			var volume = new VolumeDescriptor(args[1], args[2]);
			for (int i = 3; i < args.Length; i++)
			{
				MediaObjectId oid = mapper.GetObjectId(new MediaPath(volume, args[i], false));
				Console.WriteLine(oid + "\t" + mapper.GetPathToObject(oid).PathOnVolume);
			}
		}
		return 0;
	}
}
