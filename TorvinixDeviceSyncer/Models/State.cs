/*
 * Defines sync status codes and user states; UserState's non-zero values are single bits.
 */
namespace TorvinixDeviceSyncer.Models
{
	public enum SyncStatus : ushort
	{
		None = 0x00,
		New = 0x01,
		Updated = 0x02,
		Deleted = 0x03
	}

	public enum UserState : ushort
	{
		None = 0x00,
		Enrolled = 0x01,

		Updated = 0x02,

		Deleted = 0x04,

		Disabled = 0x80
	}

}
