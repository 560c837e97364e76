/*
 * Holds one user fingerprint record: index, flag, a reserved field and raw data bytes.
 */
namespace TorvinixDeviceSyncer.Models
{
    public class UserFingerprint
    {
        public byte Index { get; set; }
        public byte Flag { get; set; }
        public ushort Reserved { get; set; }
        public byte[] Data { get; set; }
    }
}
