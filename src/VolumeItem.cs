/*
 * Plain record pairing a volume's database id with its descriptor text.
 */
namespace Ellemex.Framework.ObjectIdPathMapper
{
    internal class VolumeItem
    {
        public long VolumeId { get; set; }
        public string VolumeDescriptor { get; set; }
    }
}
