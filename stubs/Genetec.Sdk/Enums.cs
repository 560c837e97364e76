// Stand-in for the Genetec Security Center SDK enumerations: the values this plug-in uses.
namespace Genetec.Sdk
{
    /// <summary>
    /// The SDK enumeration has more members, so these numbers need not match it.
    /// </summary>
    public enum EntityType
    {
        None,
        AccessPoint,
        AccessRule,
        Cardholder,
        CardholderGroup,
        Credential,
        CustomEntity,
        Door,
        Schedule,
        Visitor,
        Device,
        Role,
        SystemConfiguration
    }

    public enum AccessPointType
    {
        None,
        Entrance,
        Exit,
        Rex,
        EntrySensor
    }

    public enum CardholderState
    {
        Active,
        Expired,
        Inactive
    }

    public enum CredentialState
    {
        Active,
        Inactive
    }

    public enum CredentialType
    {
        Card,
        Pin
    }

    public enum State
    {
        NotRunning,
        Running,
        Warning
    }

    public enum ReportType
    {
        CardholderConfiguration,
        Custom
    }
}
