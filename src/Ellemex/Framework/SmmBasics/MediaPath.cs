using System;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
	/// <summary>
	/// A file or folder on a volume. The path is kept normalized: "/" separators, no empty
	/// segments, case as given.
	/// </summary>
	public class MediaPath : IMediaPath
	{
		private const string InvalidNameCharacters = "<>:\"|?*";

		public MediaPath(IVolumeDescriptor volume, string path, bool isDirectory)
		{
			Volume = volume;
			PathOnVolume = NormalizeWindowsPath(path, isDirectory);
			IsDirectory = isDirectory;
		}

		public IVolumeDescriptor Volume { get; private set; }

		public string PathOnVolume { get; private set; }

		public bool IsDirectory { get; private set; }

		public string DirectoryName
		{
			get
			{
				int separator = PathOnVolume.LastIndexOf('/');
				return separator < 0 ? string.Empty : PathOnVolume.Substring(0, separator);
			}
		}

		public string BaseName
		{
			get { return PathOnVolume.Substring(PathOnVolume.LastIndexOf('/') + 1); }
		}

		/// <summary>
		/// Adds one segment below this path, in place, and takes the new kind.
		/// </summary>
		public void Append(string name, bool isDirectory)
		{
			string segment = NormalizeWindowsPath(name, isDirectory);
			PathOnVolume = PathOnVolume.Length == 0 ? segment : PathOnVolume + "/" + segment;
			IsDirectory = isDirectory;
		}

		/// <summary>
		/// Turns "\" into "/" and drops empty segments; case is kept.
		/// </summary>
		/// <exception cref="ArgumentNullException">The path is null.</exception>
		/// <exception cref="ArgumentException">A character Windows forbids in names, or a file
		/// path that normalizes to nothing.</exception>
		public static string NormalizeWindowsPath(string path, bool isDirectory)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			foreach (char c in path)
			{
				if (char.IsControl(c) || InvalidNameCharacters.IndexOf(c) >= 0)
				{
					throw new ArgumentException("Invalid character in path: " + path, "path");
				}
			}

			string normalized = string.Join("/", path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
			if (!isDirectory && normalized.Length == 0)
			{
				throw new ArgumentException("A file path must not be empty", "path");
			}

			return normalized;
		}

		/// <summary>
		/// NoMatch unless both are of one kind and their paths are equal ignoring case; then the
		/// volumes decide.
		/// </summary>
		public MatchingScore CompareTo(IMediaPath other)
		{
			if (IsDirectory != other.IsDirectory || !string.Equals(PathOnVolume, other.PathOnVolume, StringComparison.OrdinalIgnoreCase))
			{
				return MatchingScore.NoMatch;
			}

			return Volume.CompareTo(other.Volume);
		}

		/// <summary>
		/// True when this is a directory on a matching volume and the other path lies strictly
		/// below it, ignoring case.
		/// </summary>
		public bool IsAncestorOf(IMediaPath other)
		{
			if (!IsDirectory || Volume.CompareTo(other.Volume) == MatchingScore.NoMatch)
			{
				return false;
			}

			return PathOnVolume.Length == 0
				? other.PathOnVolume.Length > 0
				: other.PathOnVolume.StartsWith(PathOnVolume + "/", StringComparison.OrdinalIgnoreCase);
		}
	}
}
