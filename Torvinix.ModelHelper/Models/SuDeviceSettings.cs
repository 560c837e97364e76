/*
 * A device's full settings snapshot held as plain data. SuDeviceSettings is the root, with
 * identity, version and capability fields. The other classes hang off it as nested properties;
 * DeviceAuthenticationInfo, for example, collects authentication, biometric, display, status,
 * Wiegand, thermal, input and VoIP settings. No class has methods, so relations such as a count
 * matching an array length are not enforced here. Nested objects, arrays and lists stay null and
 * numbers stay zero until assigned, so readers must expect missing sections.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
	/// <summary>
	/// Capability flags such as cardSupported are plain booleans beside the nested config objects;
	/// nothing here requires a config to be present only when its flag is true.
	/// </summary>
	public class SuDeviceSettings
	{
		public uint deviceid { get; set; }
		public string devicetype { get; set; }
		public string devicetypemodel { get; set; }
		public string cardmodel { get; set; }
		public string devicemodel { get; set; }
		public string firmwareversion { get; set; }
		public string hardwareversion { get; set; }
		public string kernelversion { get; set; }
		public bool isdevicelocked { get; set; }
		/// <summary>
		/// ismasterdevice and isslavedevice are independent booleans, so both may be true or both
		/// false, and masterdeviceid defaults to 0 when unset.
		/// </summary>
		public bool ismasterdevice { get; set; }
		public bool isslavedevice { get; set; }
		public uint masterdeviceid { get; set; }
		public bool synctimewithserver { get; set; }
		/// <summary>
		/// devicedatetime carries no offset beyond its DateTime Kind, and devicetimezone is a
		/// separate int; any combining of the two happens outside this class.
		/// </summary>
		public DateTime devicedatetime { get; set; }
		public int devicetimezone { get; set; }
		public bool pinSupported { get; set; }
		public bool nameSupported { get; set; }
		public bool cardSupported { get; set; }
		public bool fingerScanSupported { get; set; }
		public bool faceScanSupported { get; set; }
		public bool faceExScanSupported { get; set; }
		public bool wiegandSupported { get; set; }
		public DeviceAbilities deviceAbilities { get; set; }
		public DeviceDateFormat devicedateformat { get; set; }
		public DeviceNetworkConfig deviceNetworkConfig { get; set; }
		/// <summary>
		/// The basic and the extended RS-485 configurations can both be set at once;
		/// rs485ExSupported is a separate flag that this class does not link to either one.
		/// </summary>
		public DeviceRS485Config deviceSerialConfig { get; set; }
		public DeviceRS485ConfigEx deviceSerialConfigEx { get; set; }
		public DeviceIntelligentSlaveInfo deviceIntelligentInfo { get; set; }
		public DeviceAuthenticationInfo deviceAuthenticationInfo { get; set; }
		public bool displaySupported { get; set; }
		public bool rs485ExSupported { get; set; }
		public byte extendedMode { get; set; }
		/// <summary>
		/// credentialsMask is a single byte, so it can represent at most eight distinct bits.
		/// </summary>
		public byte credentialsMask { get; set; }
		public List<string> fileName { get; set; }
		public bool voipSupported { get; set; }
		public List<DeviceFirmware> deviceFirmwareList { get; set; }
		public string descriptionName { get; set; }
	}

	public class DeviceFirmware
	{
		public string firmwareVersion { get; set; }
		public string deviceType { get; set; }
		public string firmwareFileName { get; set; }
	}

	public class DeviceNetworkConfig
	{
		/// <summary>
		/// deviceip, the subnet mask, the gateway and the server address are strings with no
		/// parsing or validation here, and ports are ushort, which limits them to 0–65535.
		/// </summary>
		public byte deviceconnectionmode { get; set; }
		public bool usedhcp { get; set; }
		public string deviceip { get; set; }
		public string devicesubnetmask { get; set; }
		public string devicegateway { get; set; }
		public ushort deviceport { get; set; }
		public bool usedns { get; set; }
		public string devicednnserveraddr { get; set; }
		public string deviceserveraddress { get; set; }
		public ushort deviceserverport { get; set; }
		public ushort devicesslserverport { get; set; }
		public ushort devicemtusize { get; set; }
		public byte devicebaseband { get; set; }
		/// <summary>
		/// The WLAN fields live in the same object as the wired ones; nothing clears or ignores
		/// them when usewlan is false.
		/// </summary>
		public bool usewlan { get; set; }
		public byte operationmode { get; set; }
		public byte authType { get; set; }
		public byte encryptionType { get; set; }
		public string essid { get; set; }
		public string authkey { get; set; }
	}

	public class DeviceRS485Config
	{
		/// <summary>
		/// mode is a single byte here, while DeviceRS485ConfigEx keeps mode as a byte array.
		/// </summary>
		public byte mode { get; set; }
		public uint baudrate { get; set; }
	}

	public class DeviceRS485ConfigEx
	{
		public byte[] mode { get; set; }
		/// <summary>
		/// numOfChannels is stored apart from channels, and nothing keeps it equal to
		/// channels.Length, so the code that fills this object must set both.
		/// </summary>
		public ushort numOfChannels { get; set; }
		public DeviceRs485ChannelEX[] channels { get; set; }
	}

	public class DeviceRs485ChannelEX
	{
		public uint baudRate { get; set; }
		public byte channelIndex { get; set; }
		public byte useRegistance { get; set; }
		public byte numOfDevices { get; set; }
		/// <summary>
		/// slaveDevices is a public field rather than a property like its neighbours, so reflection
		/// over properties alone will not see it; numOfDevices is its count and stays in step only
		/// if the caller keeps it so.
		/// </summary>
		public DeviceRs485SlaveDeviceEX[] slaveDevices;
		public byte channelType { get; set; }
	}

	public class DeviceRs485SlaveDeviceEX
	{
		public uint deviceID { get; set; }
		public ushort deviceType { get; set; }
		public byte enableOSDP { get; set; }
		public byte connected { get; set; }
		public byte channelInfo { get; set; }
	}

	public class DeviceInputConfig
	{
		/// <summary>
		/// numInputs and numSupervised are stored counts, and the length of supervised_inputs is
		/// not tied to either one here.
		/// </summary>
		public byte numInputs { get; set; }
		public byte numSupervised { get; set; }
		public DeviceSupervisedInputConfigSet[] supervised_inputs { get; set; }
	}

	public class DeviceSupervisedInputConfigSet
	{
		public byte portIndex { get; set; }
		public byte enabled { get; set; }
		public byte supervised_index { get; set; }
		public DeviceSupervisedInputConfig config { get; set; }
	}

	public class DeviceSupervisedInputConfig
	{
		/// <summary>
		/// Holds four ranges, one for each input state, and each range is a ushort min/max pair.
		/// </summary>
		public DeviceSVInputRange shortInput { get; set; }
		public DeviceSVInputRange openInput { get; set; }
		public DeviceSVInputRange onInput { get; set; }
		public DeviceSVInputRange offInput { get; set; }
	}

	public class DeviceSVInputRange
	{
		/// <summary>
		/// Public fields rather than properties; nothing requires minValue to be no greater than
		/// maxValue.
		/// </summary>
		public ushort minValue;
		public ushort maxValue;
	}

	public class DeviceIntelligentSlaveInfo
	{
		public byte useexceptioncode { get; set; }
		public byte[] exceptioncode { get; set; }
		public byte outputinfo { get; set; }
		public byte osdpId { get; set; }
	}

	public class DeviceAuthenticationInfo
	{
		/// <summary>
		/// Can hold both the byte-mask LagacyAuth and the uint-mask ExtendedAuth, and both
		/// DeviceAuthConfig and its Ex variant, at the same time.
		/// </summary>
		public LagacyAuth lagacyAuth { get; set; }
		public ExtendedAuth extendedAuth { get; set; }
		public DeviceAuthConfig authConfig { get; set; }
		public DeviceAuthConfigEx authConfigEx { get; set; }
		public DeviceFingerConfig fingerConfig { get; set; }
		public DeviceFaceConfig faceConfig { get; set; }
		public DeviceFaceConfigExt faceConfigExt { get; set; }
		public DeviceDisplayConfig displayConfig { get; set; }
		public DeviceResourceElement resourceElementConfig { get; set; }
		public DeviceStatusConfig statusConfig { get; set; }
		public DeviceWiegandConfig wiegandConfig { get; set; }
		public DeviceThermalCameraConfig thermalCameraConfig { get; set; }
		public DeviceInputConfig deviceInputConfig { get; set; }
		public VoipConfig voipConfig { get; set; }
		public VoipConfigExt voipConfigExt { get; set; }
	}

	public class LagacyAuth
	{
		public byte biometricAuthMask { get; set; }
		public byte cardAuthMask { get; set; }
		public byte idAuthMask { get; set; }
	}

	public class ExtendedAuth
	{
		/// <summary>
		/// Masks widen from byte in LagacyAuth to uint here, giving 32 bits per credential type
		/// instead of 8.
		/// </summary>
		public uint faceAuthMask { get; set; }
		public uint fingerprintAuthMask { get; set; }
		public uint cardAuthMask { get; set; }
		public uint idAuthMask { get; set; }
	}

	public class DeviceAuthConfig
	{
		/// <summary>
		/// authSchedule is a uint array whose length this class does not fix.
		/// </summary>
		public uint[] authSchedule { get; set; }
		public byte useGlobalAPB { get; set; }
		public byte globalAPBFailAction { get; set; }
		public byte usePrivateAuth { get; set; }
		public byte faceDetectionLevel { get; set; }
		public byte useServerMatching { get; set; }
		public byte useFullAccess { get; set; }
		public byte authTimeout { get; set; }
		public byte matchTimeout { get; set; }
		public byte numOperators { get; set; }
	}

	/// <summary>
	/// Has the same fields as DeviceAuthConfig, with extAuthSchedule in place of authSchedule and
	/// an added useGroupMatching byte.
	/// </summary>
	public class DeviceAuthConfigEx
	{
		public uint[] extAuthSchedule { get; set; }
		public byte useGlobalAPB { get; set; }
		public byte globalAPBFailAction { get; set; }
		public byte useGroupMatching { get; set; }
		public byte usePrivateAuth { get; set; }
		public byte faceDetectionLevel { get; set; }
		public byte useServerMatching { get; set; }
		public byte useFullAccess { get; set; }
		public byte authTimeout { get; set; }
		public byte matchTimeout { get; set; }
		public byte numOperators { get; set; }
	}

	public class DeviceFingerConfig
	{
		public byte securityLevel { get; set; }
		public byte fastMode { get; set; }
		public byte sensitivity { get; set; }
		public byte sensorMode { get; set; }
		public byte templateFormat { get; set; }
		/// <summary>
		/// scanTimeout is the only ushort in this class; the other settings are single bytes and so
		/// range from 0 to 255.
		/// </summary>
		public ushort scanTimeout { get; set; }
		public byte successiveScan { get; set; }
		public byte advancedEnrollment { get; set; }
		public byte showImage { get; set; }
		public byte lfdLevel { get; set; }
		public byte checkDuplicate { get; set; }
	}

	public class DeviceFaceConfig
	{
		public byte securityLevel { get; set; }
		public byte lightCondition { get; set; }
		public byte enrollThreshold { get; set; }
		public byte detectSensitivity { get; set; }
		public ushort enrollTimeout { get; set; }
		public byte lfdLevel { get; set; }
		public byte quickEnrollment { get; set; }
		public byte previewOption { get; set; }
		public byte checkDuplicate { get; set; }
		public byte operationMode { get; set; }
		public byte maxRotation { get; set; }
		/// <summary>
		/// faceWidth, searchRange and detectDistance are small classes with public fields that
		/// default to null, so reading their bounds needs a null check.
		/// </summary>
		public FaceWidth faceWidth { get; set; }
		public SearchRange searchRange { get; set; }
		public DetectDistance detectDistance { get; set; }
		public byte wideSearch { get; set; }
		public byte unused { get; set; }
	}
	public class FaceWidth
	{
		public ushort min;
		public ushort max;
	}
	public class SearchRange
	{
		public ushort x;
		public ushort width;
	}
	public class DetectDistance
	{
		/// <summary>
		/// DetectDistance uses byte bounds, while FaceWidth and SearchRange use ushort.
		/// </summary>
		public byte min;
		public byte max;
	}


	public class DeviceFaceConfigExt
	{
		public byte thermalCheckMode { get; set; }
		public byte maskCheckMode { get; set; }
		public byte thermalFormat { get; set; }
		public ushort thermalThresholdLow { get; set; }
		public ushort thermalThresholdHigh { get; set; }
		public byte maskDetectionLevel { get; set; }
		public byte auditTemperature { get; set; }
		public byte useRejectSound { get; set; }
		public byte useOverlapThermal { get; set; }
		public byte useDynamicROI { get; set; }
		public byte faceCheckOrder { get; set; }
	}

	public class DeviceDisplayConfig
	{
		public double language { get; set; }
		public byte background { get; set; }
		public byte volume { get; set; }
		public byte bgTheme { get; set; }
		public byte dateFormat { get; set; }
		public ushort menuTimeout { get; set; }
		public ushort msgTimeout { get; set; }
		public ushort backlightTimeout { get; set; }
		public byte displayDateTime { get; set; }
		public byte useVoice { get; set; }
		public byte timeFormat { get; set; }
		public byte homeFormation { get; set; }
		public byte useUserPhrase { get; set; }
		public byte queryUserPhrase { get; set; }
		public byte useScreenSaver { get; set; }
	}

	public class DeviceResourceElement
	{
		public byte type { get; set; }
		public uint numResData { get; set; }
		/// <summary>
		/// numResData is a uint count kept beside resData, and this class does not tie it to
		/// resData.Length.
		/// </summary>
		public ResourceItem[] resData { get; set; }
	}

	public class DeviceStatusConfig
	{
		/// <summary>
		/// led and buzzer are arrays of status configs; each entry has its own count beside its
		/// signal array, and the two are not checked against each other here.
		/// </summary>
		public BS2LedStatusConfig[] led { get; set; }
		public BS2BuzzerStatusConfig[] buzzer { get; set; }
		public byte configSyncRequired { get; set; }
	}

	public class BS2LedStatusConfig
	{
		public byte enabled { get; set; }
		public ushort count { get; set; }
		public BS2LedSignal[] signal { get; set; }
	}
	public class BS2LedSignal
	{
		public byte color { get; set; }
		public ushort duration { get; set; }
		public ushort delay { get; set; }
	}

	public class BS2BuzzerStatusConfig
	{
		public byte enabled { get; set; }
		public ushort count { get; set; }
		public BS2BuzzerSignal[] signal { get; set; }
	}
	public class BS2BuzzerSignal
	{
		public byte tone { get; set; }
		public byte fadeout { get; set; }
		public ushort duration { get; set; }
		public ushort delay { get; set; }
	}

	public class DeviceWiegandConfig
	{
		public byte mode { get; set; }
		public byte useWiegandBypass { get; set; }
		public byte useFailCode { get; set; }
		public byte failCode { get; set; }
		public ushort outPulseWidth { get; set; }
		public ushort outPulseInterval { get; set; }
		public uint formatID { get; set; }
		/// <summary>
		/// formatID is stored alongside the full format object, and nothing here links the id to
		/// the object's contents.
		/// </summary>
		public WiegandFormat format { get; set; }
		public ushort wiegandInputMask { get; set; }
		public ushort wiegandCardMask { get; set; }
		public byte wiegandCSNIndex { get; set; }
		public byte useWiegandUserID { get; set; }
		/// <summary>
		/// The int lists sit beside the ushort masks above, and this class does not derive the
		/// masks from the lists or the lists from the masks.
		/// </summary>
		public List<int> inputmaskformatlist { get; set; }
		public List<int> cardmaskformatlist { get; set; }
	}

	public class WiegandFormat
	{
		public uint length { get; set; }
		/// <summary>
		/// The four format arrays are independent; their lengths are not linked to length or to
		/// each other by this class.
		/// </summary>
		public byte[] idFields { get; set; }
		public byte[] parityFields { get; set; }
		public byte[] parityType { get; set; }
		public byte[] parityPos { get; set; }
	}

	public class DeviceThermalCameraConfig
	{
		public byte distance { get; set; }
		public byte emissionRate { get; set; }
		public ThermalCameraROI roi { get; set; }
		public byte useBodyCompensation { get; set; }
		/// <summary>
		/// compensationTemperature is sbyte, the only signed byte in these classes, so it holds
		/// −128 to 127 and can be negative.
		/// </summary>
		public sbyte compensationTemperature { get; set; }
	}
	public class ThermalCameraROI
	{
		/// <summary>
		/// The region is four public ushort fields rather than properties, and it defaults to null
		/// on DeviceThermalCameraConfig until assigned.
		/// </summary>
		public ushort x;
		public ushort y;
		public ushort width;
		public ushort height;
	}

	public class VoipConfig
	{
		/// <summary>
		/// serverUrl, userID and userPW are raw byte arrays rather than strings, so the text
		/// encoding is left to the code that fills and reads them.
		/// </summary>
		public byte[] serverUrl { get; set; }
		public ushort serverPort { get; set; }
		public byte[] userID { get; set; }
		public byte[] userPW { get; set; }
		public byte exitButton { get; set; }
		public byte dtmfMode { get; set; }
		public byte bUse { get; set; }
		/// <summary>
		/// numPhonBook is a uint here, while VoipConfigExt uses a byte numPhoneBook; neither is
		/// tied to phonebook.Length by these classes.
		/// </summary>
		public uint numPhonBook { get; set; }
		public ExtensionPhoneBookNumber[] phonebook { get; set; }
	}

	public class VoipConfigExt
	{
		public byte enabled { get; set; }
		public byte useOutboundProxy { get; set; }
		public ushort registrationDuration { get; set; }
		/// <summary>
		/// Like the outbound proxy, this stores its address as a byte array and its port as a
		/// ushort.
		/// </summary>
		public byte[] address { get; set; }
		public ushort port { get; set; }
		public VoipConfigExtVolume volume { get; set; }
		public byte[] id { get; set; }
		public byte[] password { get; set; }
		public byte[] authorizationCode { get; set; }
		public VoipConfigExtOutboundProxy outboundProxy { get; set; }
		public byte exitButton { get; set; }
		public byte numPhoneBook { get; set; }
		public byte showExtensionNumber { get; set; }
		public ExtensionPhoneBookNumber[] phonebook { get; set; }
	}

	public class VoipConfigExtVolume
	{
		public byte speaker { get; set; }
		public byte mic { get; set; }
	}

	public class VoipConfigExtOutboundProxy
	{
		public byte[] address { get; set; }
		public ushort port { get; set; }
	}
}
