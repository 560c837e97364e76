// Stand-in for the Torvinix device SDK (a device, not the product): its enumerations and constants,
// with the members and values the callers in Torvinix.SDKHelper use. Values are this stand-in's own.
using System;

namespace Torvinix
{
    public enum BS2ErrorCode
    {
        BS_SDK_SUCCESS = 1,
        BS_SDK_ERROR_NOT_SUPPORTED = -1,
        BS_SDK_ERROR_EXIST = -2,
        BS_SDK_ERROR_CANNOT_FIND_DEVICE = -3,
        BS_SDK_ERROR_INVALID_PARAM = -4,
        BS_SDK_ERROR_NOT_INITIALIZED = -5,
        BS_SDK_ERROR_CANNOT_CONNECT_SOCKET = -6,
        BS_SDK_ERROR_NOT_FOUND = -7,
        BS_SDK_ERROR_INVALID_FIRMWARE = -8,
    }

    /// <summary>Device types the simulator reports; every one is a key of API.productNameDictionary.</summary>
    public enum BS2DeviceTypeEnum : ushort
    {
        UNKNOWN = 0,
        CARD_READER = 1,
        FINGER_READER = 2,
        FACE_READER = 3,
        VISUAL_FACE_READER = 4,
        DOOR_MODULE_20 = 5,
        DOOR_MODULE_21 = 6,
        SECURE_IO_2 = 7,
        OUTPUT_MODULE = 8,
        INPUT_MODULE = 9,
        IO_DEVICE = 10,
        IM_120 = 11,
        CORESTATION_40 = 14, // type 14: the controller with several RS-485 channels (ex-slave API)
    }

    /// <summary>Event codes: main code in the high byte, sub code in the low byte.</summary>
    public enum BS2EventCodeEnum : ushort
    {
        IDENTIFY_SUCCESS = 0x1100,
        /// <summary>A card no user of the device holds (cardID set, no userID): the device cannot decide.</summary>
        IDENTIFY_FAIL = 0x1300,
        /// <summary>A user's card at a door the user's access groups allow now (userID and cardID set).</summary>
        ACCESS_GRANTED = 0x1400,
        /// <summary>A user's card that the device's rules refuse: no level for the door, outside the schedule, expired or blocked (userID and cardID set).</summary>
        ACCESS_DENIED = 0x1500,
        USER_ENROLL_SUCCESS = 0x2000,
        USER_UPDATE_SUCCESS = 0x2100,
        USER_DELETE_SUCCESS = 0x2200,
        USER_DELETE_ALL_SUCCESS = 0x2300,
        DEVICE_REBOOT = 0x3000,
        DEVICE_TIME_SET = 0x3300,
        DEVICE_FIRMWARE_UPGRADED = 0x3400,
        DEVICE_RESOURCE_UPDATED = 0x3500,
        DOOR_UNLOCKED = 0x4000,
        DOOR_LOCKED = 0x4100,
        DOOR_RELEASED = 0x4200,
        APB_VIOLATION = 0x5000,
    }

    [Flags]
    public enum BS2UserMaskEnum : uint
    {
        DATA = 0x0001,
        SETTING = 0x0002,
        NAME = 0x0004,
        PHOTO = 0x0008,
        PIN = 0x0010,
        CARD = 0x0020,
        FINGER = 0x0040,
        FACE = 0x0080,
        ACCESS_GROUP = 0x0100,
        FACE_EX = 0x0800,
        ALL = 0xFFFF,
    }

    public enum BS2FingerprintTemplateFormatEnum : byte
    {
        FORMAT_DEFAULT = 0,
        FORMAT_ISO = 1,
        FORMAT_ANSI = 2,
    }

    [Flags]
    public enum BS2SystemFunctionSupported : uint
    {
        CAMERA = 0x01,
        TAMPER = 0x02,
        WIRELESS_LAN = 0x04,
        DISPLAY = 0x08,
        THERMAL = 0x10,
        WEARING_MASK_DETECTION = 0x20,
        FACE_EX = 0x40,
        VOIP_EX = 0x80,
    }

    [Flags]
    public enum BS2CommFunctionSupported : uint
    {
        RTSP = 0x01,
        LFD = 0x02,
        VISUAL_QR = 0x04,
    }

    [Flags]
    public enum BS2MainBoardFunctionSupported : uint
    {
        SECUREIO_SETTABLE = 0x01,
        SECUREIO_CENTALIZED = 0x02,
    }

    public enum BS2UserOperatorType : byte
    {
        NONE = 0,
        ALL_USER = 1,
        USER_MANAGER = 2,
        CONFIGURATION = 3,
    }

    public enum BS2EnumAndConstant : byte
    {
        FALSE = 0,
        TRUE = 1,
    }

    public enum TriggerActionType : byte
    {
        TA_NONE = 0,
        TA_EVENT = 1,
        TA_INPUT = 2,
        TA_SCHEDULE = 3,
    }

    public enum LockUnlockOption
    {
        SINGLE_RELEASE = 0,
        SINGLE_UNLOCK = 1,
        SINGLE_LOCK = 2,
        LONG_RELEASE = 3,
    }

    /// <summary>Sizes of the device's fixed buffers.</summary>
    public static class BS2Environment
    {
        public const int BS2_USER_ID_SIZE = 32;
        public const int BS2_PIN_HASH_SIZE = 32;
        public const int BS2_USER_NAME_LEN = 192;
        public const int BS2_DOOR_NAME_LEN = 144;
        public const int BS2_ACCESS_LEVEL_NAME_LEN = 144;
        public const int BS2_ACCESS_GROUP_NAME_LEN = 144;
        public const int BS2_SCHEDULE_NAME_LEN = 144;
    }

    /// <summary>The same sizes under the short name some callers use.</summary>
    public static class C
    {
        public const int BS2_USER_ID_SIZE = BS2Environment.BS2_USER_ID_SIZE;
        public const int BS2_PIN_HASH_SIZE = BS2Environment.BS2_PIN_HASH_SIZE;
    }

    /// <summary>The same sizes under the name other callers use.</summary>
    public static class Constants
    {
        public const int BS2_USER_ID_SIZE = BS2Environment.BS2_USER_ID_SIZE;
        public const int BS2_USER_NAME_LEN = BS2Environment.BS2_USER_NAME_LEN;
        public const int BS2_PIN_HASH_SIZE = BS2Environment.BS2_PIN_HASH_SIZE;
        public const int BS2_DOOR_NAME_LEN = BS2Environment.BS2_DOOR_NAME_LEN;
    }
}
