// Stand-in for the Genetec Security Center SDK enumerations: the values this plug-in uses.
namespace Genetec.Sdk
{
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
        Visitor
    }

    public enum AccessPointType
    {
        None,
        Entrance,
        Exit
    }
}
