/*
 * Reads the full configuration of one access-control device through the native SDK and gathers it
 * into a single settings model. The work is a fixed sequence of SDK reads, each checked against a
 * result code and then copied field by field into the model. Each read uses the shared sdkContext.
 * Capability flags from the early device-info read decide whether a later read's failure ends the
 * run or is ignored. Any exception ends in one catch, which logs it through _logger and returns a
 * failure tuple.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Torvinix.ModelHelper;
using Torvinix.ModelHelper.Models;
using Torvinix.SDKHelper;
namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Returns a tuple of (success flag, settings, exception); success gives (true, model,
        /// null) and any failure gives (false, null, exception). Nothing is rethrown, so callers
        /// must test Item1 instead of catching. The method writes no shared state, and a run that
        /// fails partway returns no partial model.
        /// </summary>
        public Tuple<bool, Torvinix.ModelHelper.Models.SuDeviceSettings, Exception> GetDeviceSettings(uint deviceId)
        {
            // Every throw below, including ones raised by lookups, array indexing or helper calls,
            // lands in the catch at the end and becomes a failure tuple.
            try
            {

                Torvinix.ModelHelper.Models.SuDeviceSettings suDeviceSettings = new Torvinix.ModelHelper.Models.SuDeviceSettings();
                // Capabilities are read first because later steps depend on them, for example
                // displaySupported. When the call yields null, the class field errorDescription is
                // used as the message of the exception thrown below.
                suDeviceSettings.deviceAbilities = GetDeviceCapabilities(deviceId);

                if (suDeviceSettings.deviceAbilities == null)
                {
                    throw new Exception(errorDescription);
                }

                // These two structs are filled by the next call and their flags gate the error
                // checks of several later reads: wlanSupported, rs485ExSupported, fingerSupported,
                // faceSupported and bits of the supported mask. That is why this call must come
                // before those reads.
                Torvinix.BS2SimpleDeviceInfo bS2SimpleDeviceInfo;
                Torvinix.BS2SimpleDeviceInfoEx bS2SimpleDeviceInfoEx;

                // A BS_SDK_ERROR_NOT_SUPPORTED result is let through, so the method goes on with
                // whatever the out structs hold. Any other non-success code throws.
                BS2ErrorCode rv = (BS2ErrorCode)Torvinix.API.BS2_GetDeviceInfoEx (sdkContext, deviceId, out bS2SimpleDeviceInfo, out bS2SimpleDeviceInfoEx);

                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + rv.ToString());
                }

                // The config struct is allocated through the Util helper, not with a plain
                // default, before it is passed by ref to the SDK.
                Torvinix.BS2Configs configs = Util.AllocateStructure<Torvinix.BS2Configs>();
                // Setting all 32 bits of configMask asks BS2_GetConfig for every config block in
                // one call; factoryConfig, systemConfig and displayConfig are all read from this
                // struct below.
                configs.configMask = uint.MaxValue;
                int size = Marshal.SizeOf(typeof(Torvinix.BS2Configs));

                // Same rule as the device-info read: success or NOT_SUPPORTED continue, any other
                // code throws with the call name in the message.
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetConfig(sdkContext, deviceId, ref configs);
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetConfig): " + rv.ToString());
                }


                suDeviceSettings.deviceid = deviceId;
                // The numeric device type is cast to BS2DeviceTypeEnum and used as a key into the
                // API's product-name table. Any exception from this lookup takes the catch path
                // like an SDK error.
                suDeviceSettings.devicetype = Torvinix.API.productNameDictionary[(BS2DeviceTypeEnum)bS2SimpleDeviceInfo.type];
                // The firmware string is built as "major.minor.ext [revision]", for example 1.2.3
                // with revision bytes "abc" gives "1.2.3 [abc]".
                StringBuilder sBFVersion = new StringBuilder();
                sBFVersion.Append(string.Format("{0}.{1}.{2}", configs.factoryConfig.firmwareVer.major, configs.factoryConfig.firmwareVer.minor, configs.factoryConfig.firmwareVer.ext));
                // The revision bytes are decoded as UTF-8 in full. Control characters from the raw
                // bytes are stripped later, when the whole string goes through
                // RemoveControlCharactersFromString.
                sBFVersion.Append(" [" + Encoding.UTF8.GetString(configs.factoryConfig.firmwareRev) + "]");
                // The hardware version uses only major.minor.ext with no bracketed revision,
                // unlike the firmware and kernel strings.
                StringBuilder sBHVersion = new StringBuilder();
                sBHVersion.Append(string.Format("{0}.{1}.{2}", configs.factoryConfig.boardVer.major, configs.factoryConfig.boardVer.minor, configs.factoryConfig.boardVer.ext));

                // The kernel string uses the same "major.minor.ext [revision]" form as the
                // firmware string, with the revision taken from kernelRev.
                StringBuilder sBKVersion = new StringBuilder();
                sBKVersion.Append(string.Format("{0}.{1}.{2}", configs.factoryConfig.kernelVer.major, configs.factoryConfig.kernelVer.minor, configs.factoryConfig.kernelVer.ext));
                sBKVersion.Append(" [" + Encoding.UTF8.GetString(configs.factoryConfig.kernelRev) + "]");


                // Each raw string is cleaned with RemoveControlCharactersFromString before it is
                // stored. The model name is decoded straight from its byte array.
                suDeviceSettings.devicemodel = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(configs.factoryConfig.modelName));
                suDeviceSettings.firmwareversion = Util.RemoveControlCharactersFromString(sBFVersion.ToString());
                suDeviceSettings.hardwareversion = Util.RemoveControlCharactersFromString(sBHVersion.ToString());
                suDeviceSettings.kernelversion = Util.RemoveControlCharactersFromString(sBKVersion.ToString());
                // These flags are true only when the byte equals exactly 1; a value of 2 gives
                // false. The Convert.ToBoolean flags further down treat any non-zero value as
                // true, so 2 gives true there.
                suDeviceSettings.isdevicelocked = configs.systemConfig.deviceLocked == 1;
                // The timezone value is stored as read and is used again below as a seconds offset
                // for the device clock.
                suDeviceSettings.devicetimezone = configs.systemConfig.timezone;
                suDeviceSettings.synctimewithserver = configs.systemConfig.syncTime == 1;

                // The SDK date format is cast through int into the model enum, so the two enums
                // must share numeric values.
                suDeviceSettings.devicedateformat = (Torvinix.ModelHelper.Models.DeviceDateFormat)(int)configs.displayConfig.dateFormat;
                uint deviceTime = 0;

                 // Unlike most reads, this one tolerates no error code: even NOT_SUPPORTED throws,
                 // because there is no clock value to fall back on.
                 rv = (BS2ErrorCode)Torvinix.API.BS2_GetDeviceTime(sdkContext, deviceId, out deviceTime);
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS))
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceTime): " + rv.ToString());
                }
                // The raw timestamp is converted and then shifted by the timezone value taken as
                // seconds; for example a timezone of 3600 moves 12:00:00 to 13:00:00.
                suDeviceSettings.devicedatetime = Util.ConvertFromUnixTimestamp(deviceTime).AddSeconds(configs.systemConfig.timezone);
                // Convert.ToBoolean on these numeric flags gives true for any non-zero value and
                // false only for 0.
                suDeviceSettings.pinSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.pinSupported);
                suDeviceSettings.nameSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.userNameSupported);
                suDeviceSettings.cardSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.cardSupported);
                // displaySupported comes from the capabilities read, not from the device-info
                // struct, and it later gates the display and status config error checks.
                suDeviceSettings.displaySupported = Convert.ToBoolean(suDeviceSettings.deviceAbilities.displaySupported);
                suDeviceSettings.wiegandSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.wiegandSupported);
                suDeviceSettings.rs485ExSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.rs485ExSupported);
                // Bits 16, 17 and 18 of the extended supported mask are tested separately. For
                // example a mask of 0x30000 sets the finger and face flags and clears faceEx.
                suDeviceSettings.fingerScanSupported = ((bS2SimpleDeviceInfoEx.supported & 0x10000u) == 0x10000u);
                suDeviceSettings.faceScanSupported = ((bS2SimpleDeviceInfoEx.supported & 0x20000u) == 0x20000u);
                suDeviceSettings.faceExScanSupported = ((bS2SimpleDeviceInfoEx.supported & 0x40000u) == 0x40000u);
                suDeviceSettings.voipSupported = Convert.ToBoolean(bS2SimpleDeviceInfo.voipSupported);

                // The three network structs are read one after another. The address test and the
                // model built below need all three.
                Torvinix.BS2IpConfig ipconfig;
                Torvinix.BS2IpConfigExt extIPconfig;
                Torvinix.BS2WlanConfig wlanconfig;

                // IP and extended IP reads tolerate NOT_SUPPORTED and throw on any other failure.
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetIPConfig(sdkContext, deviceId, out ipconfig);
                if (rv != ( BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Network Configuration (BS2_GetIPConfig): " + rv.ToString());
                }

                rv = (BS2ErrorCode)Torvinix.API.BS2_GetIPConfigExt(sdkContext, deviceId, out extIPconfig);
                if (rv != ( BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Network Configuration (BS2_GetIPConfigExt): " + rv.ToString());
                }

                // A WLAN read failure throws only when the device reports wlanSupported as exactly
                // 1 and the code is not NOT_SUPPORTED; on other devices the failure is ignored and
                // wlanconfig is still copied below.
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetWlanConfig(sdkContext, deviceId, out wlanconfig);
                if (rv != ( BS2ErrorCode.BS_SDK_SUCCESS) && bS2SimpleDeviceInfo.wlanSupported == 1 && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Network Configuration (BS2_GetWlanConfig): " + rv.ToString());
                }

                if (Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(ipconfig.ipAddress)).Equals("0.0.0.0"))
                {
                    throw new Exception("Device is initializing network. Please try after some time.");
                }

                // Every byte-array field is decoded as UTF-8 and cleaned the same way as the
                // factory strings. The DNS address comes from the extended IP struct, and all wlan
                // fields come from wlanconfig.
                suDeviceSettings.deviceNetworkConfig = new Torvinix.ModelHelper.Models.DeviceNetworkConfig
                {
                    deviceconnectionmode = ipconfig.connectionMode,
                    usedhcp = ipconfig.useDHCP == 1,
                    deviceip = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(ipconfig.ipAddress)),
                    devicesubnetmask = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(ipconfig.subnetMask)),
                    devicegateway = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(ipconfig.gateway)),
                    deviceport = ipconfig.port,
                    usedns = ipconfig.useDNS == 1 ? true : false,
                    devicednnserveraddr = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(extIPconfig.dnsAddr)),
                    deviceserveraddress = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(ipconfig.serverAddr)),
                    deviceserverport = ipconfig.serverPort,
                    devicesslserverport = ipconfig.sslServerPort,
                    devicemtusize = ipconfig.mtuSize,
                    devicebaseband = ipconfig.baseband,
                    usewlan = wlanconfig.enabled == 1,
                    operationmode = wlanconfig.operationMode,
                    authType = wlanconfig.authType,
                    encryptionType = wlanconfig.encryptionType,
                    essid = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(wlanconfig.essid)),
                    authkey = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(wlanconfig.authKey))
                };



                // The RS485 config is read once and used in two places: the serial config here and
                // the intelligent-slave info further down.
                Torvinix.BS2Rs485Config configRS485;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetRS485Config(sdkContext, deviceId, out configRS485);
                if (rv != ( BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Serial Configuration (BS2_GetRS485Config): " + rv.ToString());
                }

                // Only the mode and the first channel's baud rate reach the basic serial model, so
                // indexing channels[0] needs the native array to have at least one entry.
                suDeviceSettings.deviceSerialConfig = new DeviceRS485Config
                {
                    mode = configRS485.mode,
                    baudrate = configRS485.channels[0].baudRate  // first channel only
                };


                // The extended RS485 check differs from the others: when rs485ExSupported is 1,
                // any non-success code throws, NOT_SUPPORTED included. When the flag is not 1,
                // every failure is ignored.
                Torvinix.BS2Rs485ConfigEX configRS485Ex;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetRS485ConfigEx(sdkContext, deviceId, out configRS485Ex);
                if (rv != ( BS2ErrorCode.BS_SDK_SUCCESS) && (bS2SimpleDeviceInfo.rs485ExSupported == 1 ))
                {
                    throw new Exception("Error while getting Device Serial Configuration (BS2_GetRS485ConfigEx): " + rv.ToString());
                }

                // The model array takes the full native array length, but only numOfChannels
                // entries are filled below. For example with 4 slots and numOfChannels 2, entries
                // 2 and 3 stay null.
                suDeviceSettings.deviceSerialConfigEx = new DeviceRS485ConfigEx
                {
                    mode = configRS485Ex.mode,
                    numOfChannels = configRS485Ex.numOfChannels,
                    channels = new DeviceRs485ChannelEX[configRS485Ex.channels.Length],
                };

                // The loop bound is the reported channel count, not the array length, so each
                // index from 0 to numOfChannels - 1 must exist in the native array.
                for (int i = 0; i < configRS485Ex.numOfChannels; i++)
                {
                    suDeviceSettings.deviceSerialConfigEx.channels[i] = new DeviceRs485ChannelEX
                    {
                        baudRate = configRS485Ex.channels[i].baudRate,
                        channelIndex = configRS485Ex.channels[i].channelIndex,
                        useRegistance = configRS485Ex.channels[i].useRegistance,
                        numOfDevices = configRS485Ex.channels[i].numOfDevices,
                        slaveDevices = new DeviceRs485SlaveDeviceEX[configRS485Ex.channels[i].slaveDevices.Length],
                    };

                    // Slave devices follow the same pattern: the array is sized by the native
                    // length and only the first numOfDevices entries are filled, with the rest
                    // left null.
                    for (int j = 0; j < configRS485Ex.channels[i].numOfDevices; j++)
                    {
                        suDeviceSettings.deviceSerialConfigEx.channels[i].slaveDevices[j] = new DeviceRs485SlaveDeviceEX
                        {
                            deviceID = configRS485Ex.channels[i].slaveDevices[j].deviceID,
                            deviceType = configRS485Ex.channels[i].slaveDevices[j].deviceType,
                            enableOSDP = configRS485Ex.channels[i].slaveDevices[j].enableOSDP,
                            connected = configRS485Ex.channels[i].slaveDevices[j].connected,
                            channelInfo = configRS485Ex.channels[i].slaveDevices[j].channelInfo
                        };
                    }
                }

                // The intelligent-slave info is taken from the basic RS485 config read earlier,
                // not from the extended one.
                suDeviceSettings.deviceIntelligentInfo = new DeviceIntelligentSlaveInfo();
                suDeviceSettings.deviceIntelligentInfo.useexceptioncode = configRS485.intelligentInfo.useExceptionCode;
                // The exception code is a fixed 8-byte buffer. Array.Copy then takes exactly 8
                // bytes from the native array, which must therefore hold at least 8.
                suDeviceSettings.deviceIntelligentInfo.exceptioncode = new byte[8];
                suDeviceSettings.deviceIntelligentInfo.outputinfo = configRS485.intelligentInfo.outputFormat;
                suDeviceSettings.deviceIntelligentInfo.osdpId = configRS485.intelligentInfo.osdpID;

                Array.Copy(configRS485.intelligentInfo.exceptionCode, 0, suDeviceSettings.deviceIntelligentInfo.exceptioncode, 0, suDeviceSettings.deviceIntelligentInfo.exceptioncode.Length);

                // The authentication container is created before any of its sub-configs are
                // assigned. Every block below (auth, finger, face, display, status, wiegand,
                // input, thermal, voip) writes into it.
                suDeviceSettings.deviceAuthenticationInfo = new DeviceAuthenticationInfo();

                Torvinix.BS2AuthConfig configAuth;

                // Basic auth config tolerates NOT_SUPPORTED and throws on other failures, with no
                // capability flag involved.
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetAuthConfig(sdkContext, deviceId, out configAuth);
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetAuthConfig): " + rv.ToString());
                }

                suDeviceSettings.deviceAuthenticationInfo.authConfig = new DeviceAuthConfig();
                // The schedule array is copied in full at the native length, so the model keeps
                // every entry, including unused ones.
                suDeviceSettings.deviceAuthenticationInfo.authConfig.authSchedule = new uint[configAuth.authSchedule.Length];
                Array.Copy(configAuth.authSchedule, 0, suDeviceSettings.deviceAuthenticationInfo.authConfig.authSchedule, 0, configAuth.authSchedule.Length);

                suDeviceSettings.deviceAuthenticationInfo.authConfig.useGlobalAPB = configAuth.useGlobalAPB;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.globalAPBFailAction = configAuth.globalAPBFailAction;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.usePrivateAuth = configAuth.usePrivateAuth;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.faceDetectionLevel = configAuth.faceDetectionLevel;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.useServerMatching = configAuth.useServerMatching;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.useFullAccess = configAuth.useFullAccess;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.matchTimeout = configAuth.matchTimeout;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.authTimeout = configAuth.authTimeout;
                suDeviceSettings.deviceAuthenticationInfo.authConfig.numOperators = configAuth.numOperators;

                Torvinix.BS2AuthConfigExt configAuthExt;

                rv = (BS2ErrorCode)Torvinix.API.BS2_GetAuthConfigExt(sdkContext, deviceId, out configAuthExt);

                // The extended auth read is fatal only when bit 0 of the extended supported mask
                // is set and the code is not NOT_SUPPORTED. For example a mask of 0x10000 leaves
                // bit 0 clear, so any failure here is ignored.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && ((bS2SimpleDeviceInfoEx.supported & 1) == 1) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetAuthConfigExt): " + rv.ToString());
                }

                // As with basic auth, the extended schedule is copied at full native length before
                // the scalar fields.
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx = new DeviceAuthConfigEx();
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.extAuthSchedule = new uint[configAuthExt.extAuthSchedule.Length];
                Array.Copy(configAuthExt.extAuthSchedule, 0, suDeviceSettings.deviceAuthenticationInfo.authConfigEx.extAuthSchedule, 0, configAuthExt.extAuthSchedule.Length);
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.useGlobalAPB = configAuthExt.useGlobalAPB;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.globalAPBFailAction = configAuthExt.globalAPBFailAction;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.useGroupMatching = configAuthExt.useGroupMatching;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.usePrivateAuth = configAuthExt.usePrivateAuth;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.faceDetectionLevel = configAuthExt.faceDetectionLevel;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.useServerMatching = configAuthExt.useServerMatching;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.useFullAccess = configAuthExt.useFullAccess;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.matchTimeout = configAuthExt.matchTimeout;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.authTimeout = configAuthExt.authTimeout;
                suDeviceSettings.deviceAuthenticationInfo.authConfigEx.numOperators = configAuthExt.numOperators;

                Torvinix.BS2FingerprintConfig fingerprintConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetFingerprintConfig(sdkContext, deviceId, out fingerprintConfig);
                // Fingerprint read failures are fatal only when fingerSupported is exactly 1.
                // Otherwise the out struct is copied below whatever the result.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && bS2SimpleDeviceInfo.fingerSupported == 1 && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetFingerprintConfig): " + rv.ToString());
                }

                // Each fingerprint field is copied one-to-one into the model, with no conversion.
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig = new DeviceFingerConfig();
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.securityLevel = fingerprintConfig.securityLevel;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.fastMode = fingerprintConfig.fastMode;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.sensitivity = fingerprintConfig.sensitivity;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.sensorMode = fingerprintConfig.sensorMode;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.templateFormat = fingerprintConfig.templateFormat;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.scanTimeout = fingerprintConfig.scanTimeout;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.successiveScan = fingerprintConfig.successiveScan;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.advancedEnrollment = fingerprintConfig.advancedEnrollment;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.showImage = fingerprintConfig.showImage;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.lfdLevel = fingerprintConfig.lfdLevel;
                suDeviceSettings.deviceAuthenticationInfo.fingerConfig.checkDuplicate = fingerprintConfig.checkDuplicate;

                Torvinix.BS2FaceConfig faceConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetFaceConfig(sdkContext, deviceId, out faceConfig);
                // Face config follows the same gating rule as fingerprint, keyed on faceSupported.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && bS2SimpleDeviceInfo.faceSupported == 1 && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetFaceConfig): " + rv.ToString());
                }

                suDeviceSettings.deviceAuthenticationInfo.faceConfig = new DeviceFaceConfig();
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.securityLevel = faceConfig.securityLevel;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.lightCondition = faceConfig.lightCondition;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.enrollThreshold = faceConfig.enrollThreshold;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.detectSensitivity = faceConfig.detectSensitivity;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.enrollTimeout = faceConfig.enrollTimeout;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.lfdLevel = faceConfig.lfdLevel;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.quickEnrollment = faceConfig.quickEnrollment;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.previewOption = faceConfig.previewOption;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.checkDuplicate = faceConfig.checkDuplicate;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.operationMode = faceConfig.operationMode;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.maxRotation = faceConfig.maxRotation;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.wideSearch = faceConfig.wideSearch;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.unused = faceConfig.unused;

                // The three nested ranges (face width, search range, detect distance) each get a
                // fresh model object before their fields are copied.
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.faceWidth = new FaceWidth();
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.faceWidth.min = faceConfig.faceWidth.min;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.faceWidth.max = faceConfig.faceWidth.max;

                suDeviceSettings.deviceAuthenticationInfo.faceConfig.searchRange = new SearchRange();
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.searchRange.x = faceConfig.searchRange.x;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.searchRange.width = faceConfig.searchRange.width;

                suDeviceSettings.deviceAuthenticationInfo.faceConfig.detectDistance = new DetectDistance();
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.detectDistance.min = faceConfig.detectDistance.min;
                suDeviceSettings.deviceAuthenticationInfo.faceConfig.detectDistance.max = faceConfig.detectDistance.max;


                Torvinix.BS2FaceConfigExt faceConfigExt;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetFaceConfigExt(sdkContext, deviceId, out faceConfigExt);

                // The extended face read uses the same bit-0 gate on the extended supported mask
                // as the extended auth read.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && ((bS2SimpleDeviceInfoEx.supported & 1) == 1) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetFaceConfigExt): " + rv.ToString());
                }

                // Thermal and mask settings are copied directly with no unit or range conversion.
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt = new DeviceFaceConfigExt();
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.thermalCheckMode = faceConfigExt.thermalCheckMode;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.maskCheckMode = faceConfigExt.maskCheckMode;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.thermalFormat = faceConfigExt.thermalFormat;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.thermalThresholdLow = faceConfigExt.thermalThresholdLow;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.thermalThresholdHigh = faceConfigExt.thermalThresholdHigh;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.maskDetectionLevel = faceConfigExt.maskDetectionLevel;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.auditTemperature = faceConfigExt.auditTemperature;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.useRejectSound = faceConfigExt.useRejectSound;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.useOverlapThermal = faceConfigExt.useOverlapThermal;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.useDynamicROI = faceConfigExt.useDynamicROI;
                suDeviceSettings.deviceAuthenticationInfo.faceConfigExt.faceCheckOrder = faceConfigExt.faceCheckOrder;


                Torvinix.BS2DisplayConfig displayConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetDisplayConfig(sdkContext, deviceId, out displayConfig);
                // A display read failure is fatal only when displaySupported, set from the
                // capabilities, is true.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && suDeviceSettings.displaySupported && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDisplayConfig): " + rv.ToString());
                }


                suDeviceSettings.deviceAuthenticationInfo.displayConfig = new DeviceDisplayConfig();
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.language = displayConfig.language;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.background = displayConfig.background;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.volume = displayConfig.volume;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.bgTheme = displayConfig.bgTheme;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.dateFormat = displayConfig.dateFormat;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.menuTimeout = displayConfig.menuTimeout;
                // This is the only display field that is converted: msgTimeout is divided by 1000
                // with integer truncation, so 3500 becomes 3 and 999 becomes 0.
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.msgTimeout = (ushort)(displayConfig.msgTimeout / 1000);
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.backlightTimeout = displayConfig.backlightTimeout;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.displayDateTime = displayConfig.displayDateTime;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.useVoice = displayConfig.useVoice;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.timeFormat = displayConfig.timeFormat;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.homeFormation = displayConfig.homeFormation;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.useUserPhrase = displayConfig.useUserPhrase;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.queryUserPhrase = displayConfig.queryUserPhrase;
                suDeviceSettings.deviceAuthenticationInfo.displayConfig.useScreenSaver = displayConfig.useScreenSaver;


                Torvinix.BS2StatusConfig statusConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetStatusConfig(sdkContext, deviceId, out statusConfig);
                // The status read uses the opposite gate from the display read: its failure throws
                // only when displaySupported is false.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && !suDeviceSettings.displaySupported && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetStatusConfig): " + rv.ToString());
                }

                suDeviceSettings.deviceAuthenticationInfo.statusConfig = new DeviceStatusConfig();
                // The LED entries and their signals are copied at the full native array lengths,
                // with no count field limiting them, so every slot gets a model object.
                suDeviceSettings.deviceAuthenticationInfo.statusConfig.led = new BS2LedStatusConfig[statusConfig.led.Length];
                for (int i = 0; i < statusConfig.led.Length; i++)
                {
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i] = new BS2LedStatusConfig();
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].enabled = statusConfig.led[i].enabled;
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].count = statusConfig.led[i].count;
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].signal = new Torvinix.ModelHelper.Models.BS2LedSignal[statusConfig.led[i].signal.Length];

                    for (int j = 0; j < statusConfig.led[i].signal.Length; j++)
                    {
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].signal[j] = new Torvinix.ModelHelper.Models.BS2LedSignal();
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].signal[j].color = statusConfig.led[i].signal[j].color;
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].signal[j].duration = statusConfig.led[i].signal[j].duration;
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.led[i].signal[j].delay = statusConfig.led[i].signal[j].delay;
                    }
                }

                // Buzzer entries are copied the same way as the LED entries, each with its nested
                // signal array at native length.
                suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer = new BS2BuzzerStatusConfig[statusConfig.buzzer.Length];
                for (int i = 0; i < statusConfig.buzzer.Length; i++)
                {
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i] = new BS2BuzzerStatusConfig();
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].enabled = statusConfig.buzzer[i].enabled;
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].count = statusConfig.buzzer[i].count;
                    suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal = new Torvinix.ModelHelper.Models.BS2BuzzerSignal[statusConfig.buzzer[i].signal.Length];

                    for (int j = 0; j < statusConfig.buzzer[i].signal.Length; j++)
                    {
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal[j] = new Torvinix.ModelHelper.Models.BS2BuzzerSignal();
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal[j].tone = statusConfig.buzzer[i].signal[j].tone;
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal[j].fadeout = statusConfig.buzzer[i].signal[j].fadeout;
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal[j].duration = statusConfig.buzzer[i].signal[j].duration;
                        suDeviceSettings.deviceAuthenticationInfo.statusConfig.buzzer[i].signal[j].delay = statusConfig.buzzer[i].signal[j].delay;
                    }
                }


                Torvinix.BS2WiegandConfig wiegandConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetWiegandConfig(sdkContext, deviceId, out wiegandConfig);
                // A Wiegand read failure is fatal only when the device-info wiegandSupported flag
                // converted to true.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && suDeviceSettings.wiegandSupported && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetWiegandConfig): " + rv.ToString());
                }

                suDeviceSettings.deviceAuthenticationInfo.wiegandConfig = new DeviceWiegandConfig
                {
                    mode = wiegandConfig.mode,
                    useWiegandBypass = wiegandConfig.useWiegandBypass,
                    useFailCode = wiegandConfig.useFailCode,
                    failCode = wiegandConfig.failCode,
                    outPulseWidth = wiegandConfig.outPulseWidth,
                    outPulseInterval = wiegandConfig.outPulseInterval,
                    formatID = wiegandConfig.formatID,
                    wiegandInputMask = wiegandConfig.wiegandInputMask,
                    wiegandCardMask = wiegandConfig.wiegandCardMask,
                    wiegandCSNIndex = wiegandConfig.wiegandCSNIndex,
                    useWiegandUserID = wiegandConfig.useWiegandUserID
                };

                // The format block is attached after the main Wiegand object. Its id and parity
                // fields are assigned as they come from the native struct.
                suDeviceSettings.deviceAuthenticationInfo.wiegandConfig.format = new WiegandFormat
                {
                    length = wiegandConfig.format.length,
                    idFields = wiegandConfig.format.idFields,
                    parityFields = wiegandConfig.format.parityFields,
                    parityType = wiegandConfig.format.parityType,
                    parityPos = wiegandConfig.format.parityPos
                };



                // Input config has no capability gate, so only NOT_SUPPORTED is tolerated.
                Torvinix.BS2InputConfig inputconfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetInputConfig(sdkContext, deviceId, out inputconfig);
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetInputConfig): " + rv.ToString());
                }

                suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig = new DeviceInputConfig
                {
                    numInputs = inputconfig.numInputs,
                    numSupervised = inputconfig.numSupervised
                };
                // The supervised-input array takes the native length, while the loop below fills a
                // fixed eight entries regardless of numSupervised.
                suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs = new DeviceSupervisedInputConfigSet[inputconfig.supervised_inputs.Length];
                //InputConfig/supervised_inputs
                for (int i = 0; i < 8; i++)
                {
                    // Each entry gets its port index, enabled flag and supervised index, then a
                    // nested config holding four resistance ranges.
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i] = new DeviceSupervisedInputConfigSet
                    {
                        portIndex = inputconfig.supervised_inputs[i].portIndex,
                        enabled = inputconfig.supervised_inputs[i].enabled,
                        supervised_index = inputconfig.supervised_inputs[i].supervised_index
                    };

                    // The short, open, on and off ranges each get a separate DeviceSVInputRange
                    // with min and max copied from the native config.
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i].config = new DeviceSupervisedInputConfig();
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i].config.shortInput = new DeviceSVInputRange
                    {
                        minValue = inputconfig.supervised_inputs[i].config.shortInput.minValue,
                        maxValue = inputconfig.supervised_inputs[i].config.shortInput.maxValue
                    };
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i].config.openInput = new DeviceSVInputRange
                    {
                        minValue = inputconfig.supervised_inputs[i].config.openInput.minValue,
                        maxValue = inputconfig.supervised_inputs[i].config.openInput.maxValue
                    };
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i].config.onInput = new DeviceSVInputRange
                    {
                        minValue = inputconfig.supervised_inputs[i].config.onInput.minValue,
                        maxValue = inputconfig.supervised_inputs[i].config.onInput.maxValue
                    };
                    suDeviceSettings.deviceAuthenticationInfo.deviceInputConfig.supervised_inputs[i].config.offInput = new DeviceSVInputRange
                    {
                        minValue = inputconfig.supervised_inputs[i].config.offInput.minValue,
                        maxValue = inputconfig.supervised_inputs[i].config.offInput.maxValue,
                    };
                }

                Torvinix.BS2ThermalCameraConfig thermalCameraConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetThermalCameraConfig(sdkContext, deviceId, out thermalCameraConfig);
                // The thermal camera read has no capability gate: NOT_SUPPORTED passes and the out
                // struct is copied below either way.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetThermalCameraConfig): " + rv.ToString());
                }


                suDeviceSettings.deviceAuthenticationInfo.thermalCameraConfig = new DeviceThermalCameraConfig
                {
                    distance = thermalCameraConfig.distance,
                    emissionRate = thermalCameraConfig.emissionRate,
                    useBodyCompensation = thermalCameraConfig.useBodyCompensation,
                    compensationTemperature = thermalCameraConfig.compensationTemperature
                };
                // The region of interest is copied as x, y, width and height into its own model
                // object.
                suDeviceSettings.deviceAuthenticationInfo.thermalCameraConfig.roi = new ThermalCameraROI
                {
                    x = thermalCameraConfig.roi.x,
                    y = thermalCameraConfig.roi.y,
                    width = thermalCameraConfig.roi.width,
                    height = thermalCameraConfig.roi.height
                };

                Torvinix.BS2VoipConfig voipConfig;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetVoipConfig(sdkContext, deviceId, out voipConfig);
                // Both VoIP reads are fatal only when voipSupported converted to true and the code
                // is not NOT_SUPPORTED.
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && suDeviceSettings.voipSupported && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetVoipConfig): " + rv.ToString());
                }


                suDeviceSettings.deviceAuthenticationInfo.voipConfig = new VoipConfig();
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.serverUrl = voipConfig.serverUrl;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.serverPort = voipConfig.serverPort;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.userID = voipConfig.userID;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.userPW = voipConfig.userPW;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.exitButton = voipConfig.exitButton;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.dtmfMode = voipConfig.dtmfMode;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.bUse = voipConfig.bUse;
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.numPhonBook = voipConfig.numPhonBook;
                // The phonebook array takes the native length, but only numPhonBook entries are
                // filled. The native descript field maps to the model's description.
                suDeviceSettings.deviceAuthenticationInfo.voipConfig.phonebook = new ExtensionPhoneBookNumber[voipConfig.phonebook.Length];

                for (int i = 0; i < voipConfig.numPhonBook; i++)
                {
                    suDeviceSettings.deviceAuthenticationInfo.voipConfig.phonebook[i] = new ExtensionPhoneBookNumber
                    {
                        phoneNumber = voipConfig.phonebook[i].phoneNumber,
                        description = voipConfig.phonebook[i].descript
                    };
                }


                Torvinix.BS2VoipConfigExt voipConfigExt;
                rv = (BS2ErrorCode)Torvinix.API.BS2_GetVoipConfigExt(sdkContext, deviceId, out voipConfigExt);
                if (rv != (BS2ErrorCode.BS_SDK_SUCCESS) && suDeviceSettings.voipSupported && rv != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetVoipConfigExt): " + rv.ToString());
                }


                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt = new VoipConfigExt();
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.enabled = voipConfigExt.enabled;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.useOutboundProxy = voipConfigExt.useOutboundProxy;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.registrationDuration = voipConfigExt.registrationDuration;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.address = voipConfigExt.address;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.port = voipConfigExt.port;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.id = voipConfigExt.id;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.password = voipConfigExt.password;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.authorizationCode = voipConfigExt.authorizationCode;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.exitButton = voipConfigExt.exitButton;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.numPhoneBook = voipConfigExt.numPhoneBook;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.showExtensionNumber = voipConfigExt.showExtensionNumber;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.volume = new VoipConfigExtVolume();
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.volume.speaker = voipConfigExt.volume.speaker;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.volume.mic = voipConfigExt.volume.mic;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.outboundProxy = new VoipConfigExtOutboundProxy();
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.outboundProxy.address = voipConfigExt.outboundProxy.address;
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.outboundProxy.port = voipConfigExt.outboundProxy.port;
                // The extended phonebook follows the same rule, filling numPhoneBook entries and
                // leaving later slots null.
                suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.phonebook = new ExtensionPhoneBookNumber[voipConfigExt.phonebook.Length];

                for (int i = 0; i < voipConfigExt.numPhoneBook; i++)
                {
                    suDeviceSettings.deviceAuthenticationInfo.voipConfigExt.phonebook[i] = new ExtensionPhoneBookNumber
                    {
                        phoneNumber = voipConfigExt.phonebook[i].phoneNumber,
                        description = voipConfigExt.phonebook[i].description
                    };
                }




                // A fresh native capabilities struct is used only as a holder for the auth bytes
                // that are reinterpreted below.
                Torvinix.BS2DeviceCapabilities capabilities = new Torvinix.BS2DeviceCapabilities();

                // Capabilities are fetched a second time here. If this call yields null, the
                // member access below throws and the catch returns a failure result.
                Torvinix.ModelHelper.Models.DeviceAbilities deviceCapabilites = GetDeviceCapabilities(deviceId);

                suDeviceSettings.extendedMode = deviceCapabilites.extendedMode;
                // The raw auth bytes from the model are placed into the native struct so
                // BytesToStruct can read them as one of two layouts.
                capabilities.authSupported.auth = deviceCapabilites.authSupported.auth;

                // extendedMode decides the layout: 0 reads the bytes as the legacy layout with
                // three masks, and any non-zero value reads them as the extended layout with four
                // masks.
                if (!Convert.ToBoolean(deviceCapabilites.extendedMode))
                {
                    // Only lagacyAuth is set on this branch. extendedAuth is left unassigned, so
                    // callers should check extendedMode before reading either one.
                    Torvinix.BS2LagacyAuth lagacyAuth = Util.BytesToStruct<Torvinix.BS2LagacyAuth>(ref capabilities.authSupported.auth);
                    suDeviceSettings.deviceAuthenticationInfo.lagacyAuth = new LagacyAuth
                    {
                        biometricAuthMask = lagacyAuth.biometricAuthMask,
                        cardAuthMask = lagacyAuth.cardAuthMask,
                        idAuthMask = lagacyAuth.idAuthMask
                    };
                }
                else
                {
                    // The extended layout adds a face mask alongside the fingerprint, card and id
                    // masks; lagacyAuth is left unassigned on this branch.
                    Torvinix.BS2ExtendedAuth extendedAuth = Util.BytesToStruct<Torvinix.BS2ExtendedAuth>(ref capabilities.authSupported.auth);
                    suDeviceSettings.deviceAuthenticationInfo.extendedAuth = new ExtendedAuth
                    {
                        faceAuthMask = extendedAuth.faceAuthMask,
                        fingerprintAuthMask = extendedAuth.fingerprintAuthMask,
                        cardAuthMask = extendedAuth.cardAuthMask,
                        idAuthMask = extendedAuth.idAuthMask
                    };
                }

                // Success is reported only after every read and copy above has finished without
                // throwing.
                return Tuple.Create(true, suDeviceSettings, (Exception)null);
            }
            catch (Exception ex)
            {
                // The log entry names the device id so failures from different devices can be told
                // apart. The exception object is passed both to the logger and back to the caller.
                _logger.TraceError(ex, "Error while fetching settings from device [ID: " + deviceId + "]: " + ex.Message);
                // The explicit generic arguments are needed because a bare null settings value
                // gives Tuple.Create no type to infer.
                return Tuple.Create<bool, Torvinix.ModelHelper.Models.SuDeviceSettings, Exception>(false, null, ex);
            }
        }
    }
}
