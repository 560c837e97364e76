namespace TorvinixDeviceSyncer.Models
{
    /// <summary>
    /// Base of what is compared between a device and Security Center to decide a sync.
    /// </summary>
    public abstract class Syncable
    {
        public SyncStatus Status { get; set; }

        /// <summary>Value equality: whether the item on the device matches the one to sync.</summary>
        public abstract bool Equals(Syncable other);
    }
}
