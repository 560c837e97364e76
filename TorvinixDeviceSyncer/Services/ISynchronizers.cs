namespace TorvinixDeviceSyncer.Services
{
    /// <summary>Commits what Security Center holds for the device (doors, schedules, access rules, cardholders).</summary>
    public interface IGscSynchronizer : ISynchronizer
    {
    }

    /// <summary>Commits the new biometrics of the device's users.</summary>
    public interface IBiometricSynchronizer : ISynchronizer
    {
    }
}
