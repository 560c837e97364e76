/*
 * Gives syncable models an immutable unsigned ID set at construction.
 */
namespace TorvinixDeviceSyncer.Models
{
    public abstract class IdSyncable : Syncable
    {
        public uint Id { get; }

        protected IdSyncable(uint id)
        {
            Id = id;
        }
    }
}
