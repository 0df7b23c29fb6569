namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// A file or folder: a volume plus a path on that volume.
	/// </summary>
	public interface IMediaPath
	{
		IVolumeDescriptor Volume { get; }

		/// <summary>The normalized path on the volume, with "/" separators; "" is the root.</summary>
		string PathOnVolume { get; }

		/// <summary>What stands before the last "/" of PathOnVolume; "" at the volume root.</summary>
		string DirectoryName { get; }

		/// <summary>The last segment of PathOnVolume.</summary>
		string BaseName { get; }

		bool IsDirectory { get; }

		bool IsAncestorOf(IMediaPath other);

		MatchingScore CompareTo(IMediaPath other);
	}
}
