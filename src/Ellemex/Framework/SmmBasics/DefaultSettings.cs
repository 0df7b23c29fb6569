using System;
using System.IO;

namespace Ellemex.Framework.SmmBasics
{
	/// <summary>
	/// Default locations shared by the media manager's components.
	/// </summary>
	public static class DefaultSettings
	{
		/// <summary>
		/// The folder "Ellemex" under the common application data folder, created if missing.
		/// </summary>
		public static string BaseDirectoryForSharedData
		{
			get
			{
				string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ellemex");
				Directory.CreateDirectory(directory);
				return directory;
			}
		}
	}
}
