/*
 * Wraps the device SDK's native calls for reading and setting a device's clock, resetting it,
 * uploading resource files and firmware, and applying basic, network and authentication settings.
 * Each public method takes a device id and uses the shared sdkContext field of the partial class.
 * Each turns a failing BS2ErrorCode into a thrown Exception, which its own catch converts into a
 * Tuple whose first item is false and whose last item is that exception, so no exception reaches
 * the caller. The settings methods read and write back: they first read the device's current
 * structures, overwrite only the fields taken from SuDeviceSettings, then write them back. Most
 * checks accept BS_SDK_ERROR_NOT_SUPPORTED as success, but the basic-settings method and the IP
 * reads and writes do not.
 */
using Torvinix.ModelHelper.Models;
using System;
using System.Configuration;
using System.Linq;
using System.Text;

namespace Torvinix.SDKHelper
{
	public partial class SDKHelperClass
	{
		/// <summary>
		/// Get all device's available date & time
		/// </summary>
		/// <param name="deviceId">Id of the device</param>
		public Tuple<bool, SuDeviceSettings, Exception> GetDeviceDateTime(UInt32 deviceId)
		{
			// Reads the whole device configuration only to obtain systemConfig.timezone, then
			// reads the raw device clock; both calls treat NOT_SUPPORTED as success and carry on.
			try
			{
				SuDeviceSettings oDeviceSettings = new SuDeviceSettings();
				BS2Configs bs2Configs = Util.AllocateStructure<BS2Configs>();

				// All 32 mask bits are set so the request covers every section selected by the
				// mask, systemConfig among them.
				bs2Configs.configMask = 0xFFFFFFFF;

				uint size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(BS2Configs));
				// Get device's configuration
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetConfig(sdkContext, deviceId, ref bs2Configs);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetConfig): " + err);
				}

				uint devicetime = 0;
				err= (BS2ErrorCode)API.BS2_GetDeviceTime(sdkContext, deviceId, out devicetime );
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Date & Time (BS2_GetDeviceTime): " + err);
				}

				// The raw clock value is converted by Util.ConvertFromUnixTimestamp, and the
				// timezone is then added as a count of seconds through AddSeconds. Example:
				// devicetime 1000 with timezone 3600 gives the converted time for 1000 plus one
				// extra hour.
				oDeviceSettings.devicedatetime = Util.ConvertFromUnixTimestamp(devicetime).AddSeconds(bs2Configs.systemConfig.timezone);
				return new Tuple<bool, SuDeviceSettings, Exception>(true, oDeviceSettings, null);
			}
			catch (Exception ex)
			{
				// Any failure, including the thrown SDK errors, returns false with a null settings
				// object, so callers must check Item1 before using Item2.
				return new Tuple<bool, SuDeviceSettings, Exception>(false, null, ex);
			}
		}

		/// <summary>
		/// Sets device's date & time
		/// </summary>
		public Tuple<bool, Exception> SetDeviceDateTime(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			try
			{
				// Util.GetPosixTime turns the DateTime into a seconds value, which is narrowed to
				// UInt32 for the SDK. No timezone offset is applied here, whereas
				// GetDeviceDateTime adds systemConfig.timezone after reading.
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_SetDeviceTime(sdkContext, deviceId, (UInt32)Util.GetPosixTime(argSettingsToUpdate.devicedatetime));
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Date & Time (BS2_SetDeviceTime): " + err);
				}

				return new Tuple<bool,Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>( false, ex);
			}
		}

		/// <summary>
		/// Sets device's to factory reset
		/// </summary>
		public Tuple<bool, Exception> FactoryReset(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			try
			{
				// NOT_SUPPORTED is reported as success, so a true result alone does not show that
				// the reset ran.
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_FactoryReset(sdkContext, deviceId);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Factory Reset (BS2_FactoryReset): " + err);
				}

				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}

		/// <summary>
		/// Sets device's Resource
		/// </summary>
		public Tuple<bool, Exception> UpdateResource(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			try
			{
				// The callback passed to BS2_UpdateResource ignores every progress report, so
				// callers see no progress, only the final outcome.
				var OnDeviceResourceProgress = new API.OnProgressChanged((devId, progressPercentage) =>
				{
					return;
				});

				// The resource element is filled in place; type is a fixed code, and resData is
				// filled from slot 0 upward.
				var resource = Util.AllocateStructure<BS2ResourceElement>();
				resource.type = 4;
				// index counts only the non-blank file names and is the slot in resData, while j
				// is the position in fileName; the two differ once a blank name has been skipped.
				int index = 0;
				try
				{
					for (int j = 0; j < argSettingsToUpdate.fileName.Count; j++)
					{
						// Blank or whitespace-only names are skipped, but their position still
						// counts. Example: names "a", "  ", "b" give resData[0].index 0 and
						// resData[1].index 2, with two slots used. A null entry throws on Trim,
						// and the method returns false.
						if (argSettingsToUpdate.fileName[j].Trim().Length > 0)
						{
							IntPtr resourceData = IntPtr.Zero;
							UInt32 resourceDataLen = 0;
							// numResData is raised before the file is loaded, so the finally loop
							// also covers a slot whose load then fails.
							resource.numResData++;
							// The stored index is the file's position in the caller's list, cast
							// to byte, not its position among the loaded files.
							resource.resData[index].index = (byte)j;

							if (Util.LoadBinary(argSettingsToUpdate.fileName[j], out resourceData, out resourceDataLen))
							{
								resource.resData[index].data = resourceData;
								resource.resData[index].dataLen = resourceDataLen;
							}
							else
							{
								throw new Exception("Invalid file!");
							}
							index++;
						}
					}

					// All loaded files go to the device in one BS2_UpdateResource call, which is
					// made even when every name was blank.
					var err = (BS2ErrorCode)API.BS2_UpdateResource(sdkContext, deviceId, ref resource, 0, OnDeviceResourceProgress);
					if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
					{
						throw new Exception("Error while setting Update Resource (BS2_UpdateResource): " + err);
					}
				}
				finally
				{
					// Runs after success and after any exception alike, passing the data pointer
					// of each of the first numResData slots to FreeHGlobal, so this method
					// releases the buffers that LoadBinary returned.
					for (int i = 0; i < (int)resource.numResData; i++)
						System.Runtime.InteropServices.Marshal.FreeHGlobal(resource.resData[i].data);
				}
				OnDeviceResourceProgress = null;

				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}

		/// <summary>
		/// Sets device's firmware update
		/// </summary>
		public Tuple<bool, Exception> FirmwareUpgrade(UInt32 deviceId, string firmwarePath)
		{
			try
			{
				// The file is loaded into a buffer whose pointer and length go straight to the
				// SDK; if loading fails, nothing is freed and the path is included in the error
				// message.
				IntPtr firmwareData = IntPtr.Zero;
				UInt32 firmwareDataLen = 0;
				if (!Util.LoadBinary(firmwarePath, out firmwareData, out firmwareDataLen))
				{
					throw new Exception("Error while reading FW file [" + firmwarePath+ "]");
				}

				// No progress callback is given, so the caller learns only the final result.
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_UpgradeFirmware(sdkContext, deviceId, firmwareData, firmwareDataLen, 0, null);
				// The buffer is released right after the SDK call and before err is checked, so it
				// is freed whether the upgrade succeeded or failed.
				System.Runtime.InteropServices.Marshal.FreeHGlobal(firmwareData);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Firmware Upgrade (BS2_UpgradeFirmware): " + err);
				}
				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}

		/// <summary>
		/// Sets device's basic configuration
		/// </summary>
		/// <remarks>
		///		1.	Timezone and Synchronize time from Server 
		///		2.	Date format
		/// </remarks>
		public Tuple<bool, Exception> SetDeviceBasicSettings(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			// Both structures are read before either is written, so a failed read leaves the
			// device unchanged. Unlike most calls in this class, NOT_SUPPORTED counts as an error
			// here.
			try
			{
				BS2SystemConfig systemConfig;
				BS2DisplayConfig displayConfig;
				
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetSystemConfig(sdkContext, deviceId, out systemConfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetSystemConfig): " + err);
				}

				err = (BS2ErrorCode)API.BS2_GetDisplayConfig(sdkContext, deviceId, out displayConfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetDisplayConfig): " + err);
				}

				// Any value other than true writes 0 to syncTime. Only syncTime, timezone and
				// dateFormat (narrowed to a byte) change; every other field keeps the value just
				// read, which is why both reads come first.
				systemConfig.syncTime = (byte)(argSettingsToUpdate.synctimewithserver == true ? 1 : 0);
				systemConfig.timezone = argSettingsToUpdate.devicetimezone;
				displayConfig.dateFormat = (byte)argSettingsToUpdate.devicedateformat;

				// The system config is written before the display config; if the display write
				// fails, the timezone and sync changes stay on the device and the method still
				// returns false.
				err = (BS2ErrorCode)API.BS2_SetSystemConfig(sdkContext, deviceId, ref systemConfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while setting Device Configuration (BS2_SetSystemConfig): " + err);
				}

				err = (BS2ErrorCode)API.BS2_SetDisplayConfig(sdkContext, deviceId, ref displayConfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while setting Device Configuration (BS2_SetDisplayConfig): " + err);
				}

				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}

		/// <summary>
		/// Sets device's network configuration
		/// </summary>
		/// <remarks>
		///		1.	IP Configuration
		///		2.	Connect to Server
		///		3.	RS485 Configuration
		/// </remarks>
		public Tuple<bool, Exception> SetDeviceNetworkSettings(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			// All four structures are read before any field is changed, so a failed read aborts
			// with nothing written. The IP and extended IP reads must succeed, while the WLAN and
			// RS485 reads also accept NOT_SUPPORTED.
			try
			{
				BS2IpConfig ipconfig;
				BS2IpConfigExt ipconfigext;
				BS2WlanConfig wlanconfig;

				BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetIPConfig(sdkContext, deviceId, out ipconfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while getting Device Network Configuration (BS2_GetIPConfig): " + err);
				}

				err = (BS2ErrorCode)API.BS2_GetIPConfigExt(sdkContext, deviceId, out ipconfigext);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while getting Device Network Configuration (BS2_GetIPConfigExt): " + err);
				}

				err = (BS2ErrorCode)API.BS2_GetWlanConfig(sdkContext, deviceId, out wlanconfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Network Configuration (BS2_GetWlanConfig): " + err);
				}

				BS2Rs485Config devSerialCfg;
				err = (BS2ErrorCode)API.BS2_GetRS485Config(sdkContext, deviceId, out devSerialCfg);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Serial Configuration (BS2_GetRS485Config): " + err);
				}

				// connectionMode is copied without conversion; useDHCP becomes 1 only when the
				// input is true.
				ipconfig.connectionMode = argSettingsToUpdate.deviceNetworkConfig.deviceconnectionmode;
				ipconfig.useDHCP = (byte)(argSettingsToUpdate.deviceNetworkConfig.usedhcp == true ? 1 : 0);

				// Each address string is stored as UTF-8 text, not parsed into octets. The field's
				// first 16 bytes are zeroed and the text is copied from the start, so an
				// 8-character string fills 8 bytes and leaves 8 zero bytes after it. A null string
				// leaves the field all zeros, and text longer than the destination array makes
				// Array.Copy throw, which ends in a false result.
				Byte[] ip = argSettingsToUpdate.deviceNetworkConfig.deviceip == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.deviceip);
				Array.Clear(ipconfig.ipAddress, 0, 16); if (ip != null) Array.Copy(ip, ipconfig.ipAddress, ip.Length);
				Byte[] subnetMask = argSettingsToUpdate.deviceNetworkConfig.devicesubnetmask == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.devicesubnetmask);
				Array.Clear(ipconfig.subnetMask, 0, 16); if (subnetMask != null) Array.Copy(subnetMask, ipconfig.subnetMask, subnetMask.Length);
				Byte[] gateway = argSettingsToUpdate.deviceNetworkConfig.devicegateway == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.devicegateway);
				Array.Clear(ipconfig.gateway, 0, 16); if (gateway != null) Array.Copy(gateway, ipconfig.gateway, gateway.Length);
				ipconfig.port = argSettingsToUpdate.deviceNetworkConfig.deviceport;

				// useDNS is set in the main IP structure while the DNS server text goes into the
				// extended structure, so a DNS change needs both writes below.
				ipconfig.useDNS = (byte)(argSettingsToUpdate.deviceNetworkConfig.usedns == true ? 1 : 0);
				Byte[] dns = argSettingsToUpdate.deviceNetworkConfig.devicednnserveraddr == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.devicednnserveraddr);
				Array.Clear(ipconfigext.dnsAddr, 0, 16); if (dns != null) Array.Copy(dns, ipconfigext.dnsAddr, dns.Length);

				// The server address follows the same zero-then-copy rule as the addresses above.
				Byte[] serverAddr = argSettingsToUpdate.deviceNetworkConfig.deviceserveraddress == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.deviceserveraddress);
				Array.Clear(ipconfig.serverAddr, 0, 16); if (serverAddr != null) Array.Copy(serverAddr, ipconfig.serverAddr, serverAddr.Length);
				ipconfig.serverPort = argSettingsToUpdate.deviceNetworkConfig.deviceserverport;

				// WLAN fields are overwritten even when the read returned NOT_SUPPORTED. essid and
				// authKey are replaced by new arrays sized to their encoded text instead of being
				// copied into existing buffers, and null input sets them to null.
				wlanconfig.enabled = (byte)(argSettingsToUpdate.deviceNetworkConfig.usewlan == true ? 1 : 0);
				wlanconfig.operationMode = argSettingsToUpdate.deviceNetworkConfig.operationmode;
				wlanconfig.essid = argSettingsToUpdate.deviceNetworkConfig.essid == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.essid);
				wlanconfig.authType = argSettingsToUpdate.deviceNetworkConfig.authType;
				wlanconfig.encryptionType = argSettingsToUpdate.deviceNetworkConfig.encryptionType;
				wlanconfig.authKey = argSettingsToUpdate.deviceNetworkConfig.authkey == null ? null : System.Text.Encoding.UTF8.GetBytes(argSettingsToUpdate.deviceNetworkConfig.authkey);

				// Only the mode and the first channel's baud rate change; any other RS485 channels
				// keep the values read.
				devSerialCfg.mode = argSettingsToUpdate.deviceSerialConfig.mode;
				devSerialCfg.channels[0].baudRate = argSettingsToUpdate.deviceSerialConfig.baudrate;

				// Writes run in the order IP, extended IP, RS485, WLAN. A failure stops the
				// sequence without undoing earlier writes, and only the last two accept
				// NOT_SUPPORTED.
				err = (BS2ErrorCode)API.BS2_SetIPConfig(sdkContext, deviceId, ref ipconfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while setting Device Network Configuration (BS2_SetIPConfig): " + err);
				}

				err = (BS2ErrorCode)API.BS2_SetIPConfigExt(sdkContext, deviceId, ref ipconfigext);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					throw new Exception("Error while setting Device Network Configuration (BS2_SetIPConfigExt): " + err);
				}

				err = (BS2ErrorCode)API.BS2_SetRS485Config(sdkContext, deviceId, ref devSerialCfg);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Serial Configuration (BS2_SetRS485Config): " + err);
				}

				err = (BS2ErrorCode)API.BS2_SetWlanConfig(sdkContext, deviceId, ref wlanconfig);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Network Configuration (BS2_SetWlanConfig): " + err);
				}

				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}

		/// <summary>
		/// Sets device's authentication configuration
		/// </summary>
		/// <remarks>
		///		1.	Authentication Mode
		///		2.	Fingerprint Authentication
		///		3.	Face Authentication
		///		4.	Temperature Screening and Mask Detection
		/// </remarks>
		public Tuple<bool, Exception> SetDeviceAuthenticationSettings(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
		{
			// authConfig and authConfigExt start as default values because each is filled by an
			// out call in only one branch, and the compiler cannot tell that the same extendedMode
			// test guards their later use.
			try
			{
				BS2AuthConfig authConfig = default(BS2AuthConfig);
				BS2AuthConfigExt authConfigExt = default(BS2AuthConfigExt);
				BS2FingerprintConfig fingerprintConfig;
				BS2FaceConfig faceConfig;
				BS2FaceConfigExt faceConfigExt;
				BS2SimpleDeviceInfo oDevInfo;
				BS2SimpleDeviceInfoEx oDevInfoExt;

				// Device information is fetched first; a failing result here aborts the method
				// before any authentication structure is read.
				BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId, out oDevInfo, out oDevInfoExt);
				if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err);
				}

				// extendedMode 0 selects the classic authentication structure and any other value
				// selects the extended one. The same test is repeated when copying fields and when
				// writing, so only one of the two structures is read, changed and written per
				// call.
				if (argSettingsToUpdate.extendedMode == 0)
				{
					BS2ErrorCode authErr = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceId, out authConfig);
					if (authErr != BS2ErrorCode.BS_SDK_SUCCESS && authErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
					{
						throw new Exception("Error while getting Device Configuration (BS2_GetAuthConfig): " + authErr);
					}
				}
				else
				{
					BS2ErrorCode authErr = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, deviceId, out authConfigExt);
					if (authErr != BS2ErrorCode.BS_SDK_SUCCESS && authErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
					{
						throw new Exception("Error while getting Device Configuration (BS2_GetAuthConfigExt): " + authErr);
					}
				}

				// The fingerprint, face and extended face reads all accept NOT_SUPPORTED, so the
				// method carries on for settings a device does not support.
				BS2ErrorCode fingerprintErr = (BS2ErrorCode)API.BS2_GetFingerprintConfig(sdkContext, deviceId, out fingerprintConfig);
				if (fingerprintErr != BS2ErrorCode.BS_SDK_SUCCESS && fingerprintErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetFingerprintConfig): " + fingerprintErr);
				}

				BS2ErrorCode faceErr = (BS2ErrorCode)API.BS2_GetFaceConfig(sdkContext, deviceId, out faceConfig);
				if (faceErr != BS2ErrorCode.BS_SDK_SUCCESS && faceErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetFaceConfig): " + faceErr);
				}

				BS2ErrorCode faceExtErr = (BS2ErrorCode)API.BS2_GetFaceConfigExt(sdkContext, deviceId, out faceConfigExt);
				if (faceExtErr != BS2ErrorCode.BS_SDK_SUCCESS && faceExtErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while getting Device Configuration (BS2_GetFaceConfigExt): " + faceExtErr);
				}

				//Authentication Mode
				if (argSettingsToUpdate.extendedMode == 0)
				{
					// Only the fields assigned below change; any other fields keep the device's
					// current values from the read above.
					authConfig.authSchedule = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.authSchedule;

					//Private authentication
					authConfig.usePrivateAuth = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.usePrivateAuth;

					//Face & finger detection level
					authConfig.faceDetectionLevel = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.faceDetectionLevel;
					
					//Face & finger matching
					authConfig.useServerMatching = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.useServerMatching;
					
					//Full access
					authConfig.useFullAccess = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.useFullAccess;

					//Maximum matching time
					authConfig.matchTimeout = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.matchTimeout;
					
					//Authentication timeout
					authConfig.authTimeout = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.authTimeout;

					//Operator genaration
					authConfig.numOperators  = argSettingsToUpdate.deviceAuthenticationInfo.authConfig.numOperators;
				}
				else
				{
					// The extended structure takes extAuthSchedule and useGroupMatching in place
					// of authSchedule; the remaining fields mirror the classic branch.
					authConfigExt.extAuthSchedule = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.extAuthSchedule;

					//Group matching
					authConfigExt.useGroupMatching = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.useGroupMatching;

					//Private authentication
					authConfigExt.usePrivateAuth = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.usePrivateAuth;

					//Face & finger detection level
					authConfigExt.faceDetectionLevel = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.faceDetectionLevel;

					//Face & finger matching
					authConfigExt.useServerMatching = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.useServerMatching;

					//Full access
					authConfigExt.useFullAccess = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.useFullAccess;

					//Maximum matching time
					authConfigExt.matchTimeout = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.matchTimeout;

					//Authentication timeout
					authConfigExt.authTimeout = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.authTimeout;

					//Operator genaration
					authConfigExt.numOperators = argSettingsToUpdate.deviceAuthenticationInfo.authConfigEx.numOperators;
				}

				//Fingerprint Authentication
				fingerprintConfig.securityLevel = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.securityLevel;
				// Fingerprint fields are copied one for one from fingerConfig; no range check is
				// made here, so values reach the device unchanged.
				fingerprintConfig.fastMode = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.fastMode;
				fingerprintConfig.sensitivity = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.sensitivity;
				fingerprintConfig.sensorMode = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.sensorMode;
				fingerprintConfig.templateFormat = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.templateFormat;
				fingerprintConfig.scanTimeout = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.scanTimeout;
				fingerprintConfig.successiveScan = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.successiveScan;
				fingerprintConfig.advancedEnrollment = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.advancedEnrollment;
				fingerprintConfig.showImage = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.showImage;
				fingerprintConfig.lfdLevel = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.lfdLevel;
				fingerprintConfig.checkDuplicate = argSettingsToUpdate.deviceAuthenticationInfo.fingerConfig.checkDuplicate;

				//Face Authentication
				faceConfig.securityLevel = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.securityLevel;
				// Face settings are copied the same way, including both ends of detectDistance;
				// nothing here checks that min is below max.
				faceConfig.lightCondition = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.lightCondition;
				faceConfig.enrollThreshold = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.enrollThreshold;
				faceConfig.detectSensitivity = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.detectSensitivity;
				faceConfig.enrollTimeout = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.enrollTimeout;
				faceConfig.lfdLevel = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.lfdLevel;
				faceConfig.quickEnrollment = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.quickEnrollment;
				faceConfig.previewOption = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.previewOption;
				faceConfig.detectDistance.min = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.detectDistance.min;
				faceConfig.detectDistance.max = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.detectDistance.max;
				faceConfig.checkDuplicate = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.checkDuplicate;
				faceConfig.operationMode = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.operationMode;
				faceConfig.maxRotation = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.maxRotation;
				faceConfig.wideSearch = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.wideSearch;
				faceConfig.unused = argSettingsToUpdate.deviceAuthenticationInfo.faceConfig.unused;

				//Temperature Screening and Mask Detection 
				faceConfigExt.thermalCheckMode = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalCheckMode;
				// The thermal and mask fields come from faceConfigExt and take effect through
				// BS2_SetFaceConfigExt, the last write of the method.
				faceConfigExt.maskCheckMode = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.maskCheckMode;
				faceConfigExt.thermalFormat = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalFormat;
				faceConfigExt.thermalThresholdLow = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdLow;
				faceConfigExt.thermalThresholdHigh = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdHigh;
				faceConfigExt.maskDetectionLevel = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.maskDetectionLevel;
				faceConfigExt.auditTemperature = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.auditTemperature;
				faceConfigExt.useRejectSound = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useRejectSound;
				faceConfigExt.useOverlapThermal = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useOverlapThermal;
				faceConfigExt.useDynamicROI = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useDynamicROI;
				faceConfigExt.faceCheckOrder = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.faceCheckOrder;

				//Authentication Mode
				if (argSettingsToUpdate.extendedMode == 0)
				{
					// Writes run in the order authentication, fingerprint, face, extended face.
					// Each accepts NOT_SUPPORTED, and an error stops the sequence with earlier
					// writes left in place.
					BS2ErrorCode authErr = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, deviceId, ref authConfig);
					if (authErr != BS2ErrorCode.BS_SDK_SUCCESS && authErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
					{
						throw new Exception("Error while setting Device Authentication Configuration (BS2_SetAuthConfig): " + authErr);
					}
				}
				else
				{
					BS2ErrorCode authErr = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, deviceId, ref authConfigExt);
					if (authErr != BS2ErrorCode.BS_SDK_SUCCESS && authErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
					{
						throw new Exception("Error while setting Device Authentication Configuration (BS2_SetAuthConfigExt): " + authErr);
					}
				}

				//Fingerprint Authentication
				fingerprintErr = (BS2ErrorCode)API.BS2_SetFingerprintConfig(sdkContext, deviceId, ref fingerprintConfig);
				if (fingerprintErr != BS2ErrorCode.BS_SDK_SUCCESS && fingerprintErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Authentication Configuration (BS2_SetFingerprintConfig): " + fingerprintErr);
				}

				//Face Authentication
				faceErr = (BS2ErrorCode)API.BS2_SetFaceConfig(sdkContext, deviceId, ref faceConfig);
				if (faceErr != BS2ErrorCode.BS_SDK_SUCCESS && faceErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Authentication Configuration (BS2_SetFaceConfig): " + faceErr);
				}

				//Temperature Screening and Mask Detection 
				faceExtErr = (BS2ErrorCode)API.BS2_SetFaceConfigExt(sdkContext, deviceId, ref faceConfigExt);
				if (faceExtErr != BS2ErrorCode.BS_SDK_SUCCESS && faceExtErr != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
				{
					throw new Exception("Error while setting Device Authentication Configuration (BS2_SetFaceConfigExt): " + faceExtErr);
				}

				// True means every write either succeeded or was reported as NOT_SUPPORTED by the
				// SDK.
				return new Tuple<bool, Exception>(true, null);
			}
			catch (Exception ex)
			{
				return new Tuple<bool, Exception>(false, ex);
			}
		}
	}
}
