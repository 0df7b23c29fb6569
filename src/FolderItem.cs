/*
 * Row shape for a folder: its id, volume id and path.
 */
namespace Ellemex.Framework.ObjectIdPathMapper
{
	internal class FolderItem
	{
		public long FolderId { get; set; }
		public long VolumeId { get; set; }
		public string FolderPath { get; set; }
	}
}
