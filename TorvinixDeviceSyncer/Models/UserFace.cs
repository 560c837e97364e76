/*
 * Holds one face record for a user: index and flag bytes, a template count, an image length,
 * reserved fields, and raw image and template bytes.
 */
namespace TorvinixDeviceSyncer.Models
{
    public class UserFace
    {
        public byte FaceIndex { get; set; }
        public byte FaceFlag { get; set; }
        public byte NumOfTemplate { get; set; }
        public byte Flag { get; set; }
        public byte Reserved { get; set; }
        public ushort ImageLen { get; set; }
        public ushort Reserved2 { get; set; }
        public byte[] ImageData { get; set; }
        public byte[] TemplateData { get; set; }

    }
}
