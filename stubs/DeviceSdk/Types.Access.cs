// Stand-in for the Torvinix device SDK (a device, not the product): door, schedule, access,
// user, credential and event structures, with the fields and array lengths the callers use.
using System;
using System.Runtime.InteropServices;

namespace Torvinix
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DoorRelay
    {
        public uint deviceID;
        public byte port;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DoorSensor
    {
        public uint deviceID;
        public byte port;
        public byte switchType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ExitButton
    {
        public uint deviceID;
        public byte port;
        public byte switchType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Door
    {
        public uint doorID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_DOOR_NAME_LEN)] public byte[] name;
        public uint entryDeviceID;
        public uint exitDeviceID;
        public BS2DoorRelay relay;
        public BS2DoorSensor sensor;
        public BS2ExitButton button;
        public uint autoLockTimeout;
        public uint heldOpenTimeout;
        public byte instantLock;
        public byte unlockFlags;
        public byte lockFlags;
        public byte unconditionalLock;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2TimePeriod
    {
        public ushort startTime;
        public ushort endTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DaySchedule
    {
        public byte numPeriods;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public BS2TimePeriod[] periods;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DailySchedule
    {
        public uint startDate;
        public byte numDays;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 90)] public BS2DaySchedule[] schedule;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2WeeklySchedule
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public BS2DaySchedule[] schedule;
    }

    /// <summary>Managed form of the schedule union: both forms present, isDaily tells which one counts.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BS2ScheduleUnion
    {
        public BS2DailySchedule daily;
        public BS2WeeklySchedule weekly;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CSP_BS2Schedule
    {
        public uint id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_SCHEDULE_NAME_LEN)] public byte[] name;
        public byte isDaily;
        public byte numHolidaySchedules;
        public BS2ScheduleUnion scheduleUnion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2DoorSchedule
    {
        public uint doorID;
        public uint scheduleID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AccessLevel
    {
        public uint id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_ACCESS_LEVEL_NAME_LEN)] public byte[] name;
        public byte numDoorSchedules;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public BS2DoorSchedule[] doorSchedules;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2NumOfLevelUnion
    {
        public byte numAccessLevels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2LevelUnion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public uint[] accessLevels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AccessGroup
    {
        public uint id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_ACCESS_GROUP_NAME_LEN)] public byte[] name;
        public BS2NumOfLevelUnion numOflevelUnion;
        public BS2LevelUnion levelUnion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2AuthOperatorLevel
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
        public byte level;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2User
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
        public byte formatVersion;
        public byte flag;
        public ushort version;
        public byte numCards;
        public byte numFingers;
        public byte numFaces;
        public byte authGroupID;
        public uint faceChecksum;
        public uint infoMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserSetting
    {
        public uint startTime;
        public uint endTime;
        public byte fingerAuthMode;
        public byte cardAuthMode;
        public byte idAuthMode;
        public byte securityLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserSettingEx
    {
        public byte faceAuthMode;
        public byte fingerprintAuthMode;
        public byte cardAuthMode;
        public byte idAuthMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserBlob
    {
        public BS2User user;
        public BS2UserSetting setting;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_NAME_LEN)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
        public IntPtr cardObjs;
        public IntPtr fingerObjs;
        public IntPtr faceObjs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] accessGroupId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserBlobEx
    {
        public BS2User user;
        public BS2UserSetting setting;
        public BS2UserSettingEx settingEx;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_NAME_LEN)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
        public IntPtr cardObjs;
        public IntPtr fingerObjs;
        public IntPtr faceObjs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] accessGroupId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserFaceExBlob
    {
        public BS2User user;
        public BS2UserSetting setting;
        public BS2UserSettingEx settingEx;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_NAME_LEN)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
        public IntPtr cardObjs;
        public IntPtr fingerObjs;
        public IntPtr faceObjs;
        public IntPtr faceExObjs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] accessGroupId;
    }

    /// <summary>A user without biometrics (cards only).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserSmallBlob
    {
        public BS2User user;
        public BS2UserSetting setting;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_NAME_LEN)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
        public IntPtr cardObjs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] accessGroupId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2CSNCard
    {
        public byte type;
        public byte size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Fingerprint
    {
        public byte index;
        public byte flag;
        public ushort reserved;
        /// <summary>Two templates of 384 bytes (scan index 0 and 1).</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 768)] public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Face
    {
        public byte faceIndex;
        public byte numOfTemplate;
        public byte flag;
        public byte reserved;
        public ushort imageLen;
        public ushort reserved2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40960)] public byte[] imageData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 90240)] public byte[] templateData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2TemplateEx
    {
        public byte isIR;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2FaceExWarped
    {
        public byte faceIndex;
        public byte numOfTemplate;
        public byte flag;
        public byte reserved;
        public uint imageLen;
        public ushort irImageLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] unused;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40960)] public byte[] imageData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30720)] public byte[] irImageData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public BS2TemplateEx[] templateEx;
    }

    /// <summary>One device log record (what BS2_GetLog returns and the monitoring callback receives).
    /// A presented card gives ACCESS_GRANTED / ACCESS_DENIED (userID and cardID) or IDENTIFY_FAIL (cardID only), with the door it was read at.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BS2Event
    {
        public uint id;
        public uint dateTime;
        public uint deviceID;
        /// <summary>A BS2EventCodeEnum value.</summary>
        public ushort code;
        /// <summary>1 when an image log was taken with this event (BS2_GetImageLog).</summary>
        public byte image;
        public byte param;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] cardID;
        public uint doorID;
    }
}
