using System;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
	/// <summary>
	/// A volume known by its device id and its label. Serialized as both, escaped, joined by "|".
	/// </summary>
	public class VolumeDescriptor : IVolumeDescriptor
	{
		private const char Separator = '|';
		private readonly string deviceId;
		private readonly string label;

		public VolumeDescriptor(string deviceId, string label)
		{
			this.deviceId = deviceId ?? string.Empty;
			this.label = label ?? string.Empty;
		}

		/// <summary>
		/// Same device id and label: CompleteMatch; same device id only: DeviceMatch; same
		/// non-empty label only: FuzzyMatch; otherwise NoMatch.
		/// </summary>
		public MatchingScore CompareTo(IVolumeDescriptor other)
		{
			VolumeDescriptor volume = other as VolumeDescriptor;
			if (volume == null)
			{
				return MatchingScore.NoMatch;
			}

			bool sameLabel = string.Equals(label, volume.label, StringComparison.Ordinal);
			if (string.Equals(deviceId, volume.deviceId, StringComparison.Ordinal))
			{
				return sameLabel ? MatchingScore.CompleteMatch : MatchingScore.DeviceMatch;
			}

			return sameLabel && label.Length > 0 ? MatchingScore.FuzzyMatch : MatchingScore.NoMatch;
		}

		public string Serialize()
		{
			return Uri.EscapeDataString(deviceId) + Separator + Uri.EscapeDataString(label);
		}

		/// <summary>
		/// Rebuilds a descriptor from <see cref="Serialize"/>'s text; null for null or other text.
		/// </summary>
		public static VolumeDescriptor Deserialize(string text)
		{
			string[] parts = text == null ? null : text.Split(Separator);
			if (parts == null || parts.Length != 2)
			{
				return null;
			}

			return new VolumeDescriptor(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
		}
	}
}
