namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// Describes a volume. Its serialized text is what the path mapper stores in its Volume table.
	/// </summary>
	public interface IVolumeDescriptor
	{
		MatchingScore CompareTo(IVolumeDescriptor other);

		string Serialize();
	}
}
