// Stand-in for the Torvinix device SDK (a device, not the product): device information and
// configuration structures, with the fields and array lengths the callers in Torvinix.SDKHelper use.
using System;
using System.Runtime.InteropServices;

namespace Torvinix
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SimpleDeviceInfo
    {
        public uint id;
        public ushort type;
        public byte connectionMode;
        public uint ipv4Address;
        public ushort port;
        public uint connectedIP;
        public uint maxNumOfUser;
        public byte userNameSupported;
        public byte pinSupported;
        public byte cardSupported;
        public byte fingerSupported;
        public byte faceSupported;
        public byte wlanSupported;
        public byte wiegandSupported;
        public byte voipSupported;
        public byte rs485ExSupported;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SimpleDeviceInfoEx
    {
        /// <summary>0x10000 fingerprint scan, 0x20000 face scan, 0x40000 visual face scan.</summary>
        public uint supported;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AuthSupported
    {
        public byte extendedMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] auth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DeviceCapabilities
    {
        public uint maxUsers;
        public byte maxInputPorts;
        public byte maxOutputPorts;
        public byte maxRelays;
        public byte maxRS485Channels;
        public uint systemSupported;
        public uint functionSupported;
        public uint functionExSupported;
        public BS2AuthSupported authSupported;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2LagacyAuth
    {
        public byte biometricAuthMask;
        public byte cardAuthMask;
        public byte idAuthMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ExtendedAuth
    {
        public uint faceAuthMask;
        public uint fingerprintAuthMask;
        public uint cardAuthMask;
        public uint idAuthMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Version
    {
        public byte major;
        public byte minor;
        public byte ext;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FactoryConfig
    {
        public uint deviceID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] macAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] modelName;
        public BS2Version boardVer;
        public BS2Version kernelVer;
        public BS2Version firmwareVer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] kernelRev;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] firmwareRev;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SystemConfig
    {
        public int timezone;
        public byte syncTime;
        public byte deviceLocked;
        public byte useAlphanumericID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DisplayConfig
    {
        public uint language;
        public byte background;
        public byte volume;
        public byte bgTheme;
        public byte dateFormat;
        public ushort menuTimeout;
        public ushort msgTimeout;
        public ushort backlightTimeout;
        public byte displayDateTime;
        public byte useVoice;
        public byte timeFormat;
        public byte homeFormation;
        public byte useUserPhrase;
        public byte queryUserPhrase;
        public byte useScreenSaver;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Configs
    {
        public uint configMask;
        public BS2FactoryConfig factoryConfig;
        public BS2SystemConfig systemConfig;
        public BS2DisplayConfig displayConfig;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2IpConfig
    {
        /// <summary>0: the server connects to the device; 1: the device dials in to the server port.</summary>
        public byte connectionMode;
        public byte useDHCP;
        public byte useDNS;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ipAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] gateway;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] subnetMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] serverAddr;
        public ushort port;
        public ushort serverPort;
        public ushort mtuSize;
        public byte baseband;
        public ushort sslServerPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2IpConfigExt
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] dnsAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] serverUrl;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WlanConfig
    {
        public byte enabled;
        public byte operationMode;
        public byte authType;
        public byte encryptionType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] essid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] authKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485Channel
    {
        public uint baudRate;
        public byte channelIndex;
        public byte useRegistance;
        public byte numOfDevices;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2IntelligentPDInfo
    {
        public byte useExceptionCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] exceptionCode;
        public byte outputFormat;
        public byte osdpID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485Config
    {
        public byte mode;
        public byte numOfChannels;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public BS2Rs485Channel[] channels;
        public BS2IntelligentPDInfo intelligentInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485SlaveDevice
    {
        public uint deviceID;
        public ushort deviceType;
        public byte enableOSDP;
        public byte connected;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485SlaveDeviceEX
    {
        public uint deviceID;
        public ushort deviceType;
        public byte enableOSDP;
        public byte connected;
        public byte channelInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485ChannelEX
    {
        public uint baudRate;
        public byte channelIndex;
        public byte useRegistance;
        public byte numOfDevices;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public BS2Rs485SlaveDeviceEX[] slaveDevices;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Rs485ConfigEX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] mode;
        public ushort numOfChannels;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public BS2Rs485ChannelEX[] channels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AuthConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] authSchedule;
        public byte useGlobalAPB;
        public byte globalAPBFailAction;
        public byte usePrivateAuth;
        public byte faceDetectionLevel;
        public byte useServerMatching;
        public byte useFullAccess;
        public byte matchTimeout;
        public byte authTimeout;
        public byte numOperators;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AuthConfigExt
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public uint[] extAuthSchedule;
        public byte useGlobalAPB;
        public byte globalAPBFailAction;
        public byte useGroupMatching;
        public byte usePrivateAuth;
        public byte faceDetectionLevel;
        public byte useServerMatching;
        public byte useFullAccess;
        public byte matchTimeout;
        public byte authTimeout;
        public byte numOperators;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FingerprintConfig
    {
        public byte securityLevel;
        public byte fastMode;
        public byte sensitivity;
        public byte sensorMode;
        public byte templateFormat;
        public ushort scanTimeout;
        public byte successiveScan;
        public byte advancedEnrollment;
        public byte showImage;
        public byte lfdLevel;
        public byte checkDuplicate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceWidth
    {
        public ushort min;
        public ushort max;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceSearchRange
    {
        public ushort x;
        public ushort width;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceDetectDistance
    {
        public byte min;
        public byte max;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceConfig
    {
        public byte securityLevel;
        public byte lightCondition;
        public byte enrollThreshold;
        public byte detectSensitivity;
        public ushort enrollTimeout;
        public byte lfdLevel;
        public byte quickEnrollment;
        public byte previewOption;
        public byte checkDuplicate;
        public byte operationMode;
        public byte maxRotation;
        public BS2FaceWidth faceWidth;
        public BS2FaceSearchRange searchRange;
        public BS2FaceDetectDistance detectDistance;
        public byte wideSearch;
        public byte unused;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceConfigExt
    {
        public byte thermalCheckMode;
        public byte maskCheckMode;
        public byte thermalFormat;
        public ushort thermalThresholdLow;
        public ushort thermalThresholdHigh;
        public byte maskDetectionLevel;
        public byte auditTemperature;
        public byte useRejectSound;
        public byte useOverlapThermal;
        public byte useDynamicROI;
        public byte faceCheckOrder;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2LedSignal
    {
        public byte color;
        public ushort duration;
        public ushort delay;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2BuzzerSignal
    {
        public byte tone;
        public byte fadeout;
        public ushort duration;
        public ushort delay;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2LedStatus
    {
        public byte enabled;
        public ushort count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public BS2LedSignal[] signal;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2BuzzerStatus
    {
        public byte enabled;
        public ushort count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public BS2BuzzerSignal[] signal;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2StatusConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public BS2LedStatus[] led;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public BS2BuzzerStatus[] buzzer;
        public byte configSyncRequired;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WiegandFormat
    {
        public uint length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] idFields;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] parityFields;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] parityType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] parityPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WiegandConfig
    {
        public byte mode;
        public byte useWiegandBypass;
        public byte useFailCode;
        public byte failCode;
        public ushort outPulseWidth;
        public ushort outPulseInterval;
        public uint formatID;
        public BS2WiegandFormat format;
        public ushort wiegandInputMask;
        public ushort wiegandCardMask;
        public byte wiegandCSNIndex;
        public byte useWiegandUserID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WiegandMultiFormat
    {
        public uint formatID;
        public BS2WiegandFormat format;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WiegandMultiConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public BS2WiegandMultiFormat[] formats;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2MifareCard
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] primaryKey;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] secondaryKey;
        public ushort startBlockIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2CardConfig
    {
        public byte byteOrder;
        public byte useWiegandFormat;
        public byte dataType;
        public byte useSecondaryKey;
        public BS2MifareCard mifare;
        public uint formatID;
        public byte smartCardByteOrder;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SVInputRange
    {
        public ushort minValue;
        public ushort maxValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SupervisedInputConfig
    {
        public BS2SVInputRange shortInput;
        public BS2SVInputRange openInput;
        public BS2SVInputRange onInput;
        public BS2SVInputRange offInput;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2SupervisedInput
    {
        public byte portIndex;
        public byte enabled;
        public byte supervised_index;
        public BS2SupervisedInputConfig config;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2InputConfig
    {
        public byte numInputs;
        public byte numSupervised;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public BS2SupervisedInput[] supervised_inputs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ThermalCameraROI
    {
        public ushort x;
        public ushort y;
        public ushort width;
        public ushort height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ThermalCameraConfig
    {
        public byte distance;
        public byte emissionRate;
        public BS2ThermalCameraROI roi;
        public byte useBodyCompensation;
        public sbyte compensationTemperature;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2VoipPhoneBookItem
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] phoneNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 144)] public byte[] descript;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2VoipConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] serverUrl;
        public ushort serverPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] userID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] userPW;
        public byte exitButton;
        public byte dtmfMode;
        public byte bUse;
        public uint numPhonBook;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public BS2VoipPhoneBookItem[] phonebook;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ExtensionPhoneBookItem
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] phoneNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 144)] public byte[] description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2VoipVolume
    {
        public byte speaker;
        public byte mic;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2VoipOutboundProxy
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] address;
        public ushort port;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2VoipConfigExt
    {
        public byte enabled;
        public byte useOutboundProxy;
        public ushort registrationDuration;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] address;
        public ushort port;
        public BS2VoipVolume volume;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] password;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] authorizationCode;
        public BS2VoipOutboundProxy outboundProxy;
        public byte exitButton;
        public byte numPhoneBook;
        public byte showExtensionNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public BS2ExtensionPhoneBookItem[] phonebook;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2EventFilter
    {
        public byte mainEventCode;
        public uint scheduleID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2EventConfig
    {
        public uint numImageEventFilter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public BS2EventFilter[] imageEventFilter;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2InputTrigger
    {
        public byte port;
        public byte switchType;
        public ushort duration;
        public uint scheduleID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Trigger
    {
        public uint deviceID;
        public byte type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] triggerUnion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Action
    {
        public uint deviceID;
        public byte type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] actionUnion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2TriggerAction
    {
        public BS2Trigger trigger;
        public BS2Action action;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2TriggerActionConfig
    {
        public byte numItems;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public BS2TriggerAction[] items;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ResourceItem
    {
        public byte index;
        public uint dataLen;
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ResourceElement
    {
        public byte type;
        public uint numResData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public BS2ResourceItem[] resData;
    }
}
