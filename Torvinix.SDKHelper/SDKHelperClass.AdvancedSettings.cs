/*
 * Pushes operator-chosen device settings to a device through the SDK's API calls and reports the
 * outcome instead of throwing. Most config setters read the device's current structures first,
 * overwrite the fields the caller controls, then write each structure back, so any field not
 * assigned keeps the value the device returned. Every method runs its calls through the shared
 * sdkContext field and a target deviceId, and turns a non-success BS2ErrorCode into an exception
 * that its own catch converts to a (false, exception) tuple. Writes happen one structure at a
 * time, so a failure part way leaves earlier writes applied on the device. The remaining methods
 * build a fixed multi-format Wiegand table, reboot a device, and enroll a PIN-protected user with
 * an operator level.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Torvinix.ModelHelper.Models;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Returns (true, null) once display, status, Wiegand and VoIP settings are written, or
        /// (false, ex) for the first failure, never throwing. Each of the four structures is read
        /// from the device, patched from argSettingsToUpdate.deviceAuthenticationInfo, and written
        /// back in the order display, status, Wiegand, VoIP. A null argSettingsToUpdate or any null
        /// nested object raises NullReferenceException, which is also returned as (false, ex).
        /// </summary>
        public Tuple<bool, Exception> SetDeviceAdvancedSettings(uint deviceId, SuDeviceSettings argSettingsToUpdate)
        {
            try
            {
                BS2DisplayConfig displayConfig;
                BS2StatusConfig statusConfig;
                BS2WiegandConfig wiegandConfig;
                BS2VoipConfigExt voipConfigExt;

                // BS_SDK_ERROR_NOT_SUPPORTED is tolerated on every get and set below, so a device
                // lacking one feature still gets its other settings; any other non-success code
                // stops the method before anything is written.
                BS2ErrorCode displayConfigCode = (BS2ErrorCode)API.BS2_GetDisplayConfig(sdkContext, deviceId, out displayConfig);
                if (displayConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && displayConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Advanced Configuration (BS2_GetDisplayConfig): " + displayConfigCode.ToString());
                }

                BS2ErrorCode statusConfigCode = (BS2ErrorCode)API.BS2_GetStatusConfig(sdkContext, deviceId, out statusConfig);
                if (statusConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && statusConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Advanced Configuration (BS2_GetStatusConfig): " + statusConfigCode.ToString());
                }

                BS2ErrorCode wiegandCfgCode = (BS2ErrorCode)API.BS2_GetWiegandConfig(sdkContext, deviceId, out wiegandConfig);
                if (wiegandCfgCode != BS2ErrorCode.BS_SDK_SUCCESS && wiegandCfgCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Advanced Configuration (BS2_GetWiegandConfig): " + wiegandCfgCode.ToString());
                }

                // All four reads finish before any write, so a read failure leaves the device
                // untouched.
                BS2ErrorCode voipCfgCode = (BS2ErrorCode)API.BS2_GetVoipConfigExt(sdkContext, deviceId, out voipConfigExt);
                if (voipCfgCode != BS2ErrorCode.BS_SDK_SUCCESS && voipCfgCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Intercom Configuration (BS2_GetVoipConfigExt): " + voipCfgCode.ToString());
                }

                // Convert.ToUInt32 throws for a value it cannot convert, such as a negative
                // number, and that exception ends up in the returned tuple.
                displayConfig.language = Convert.ToUInt32(argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.language);
                displayConfig.background = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.background;
                displayConfig.volume = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.volume;
                displayConfig.bgTheme = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.bgTheme;
                displayConfig.dateFormat = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.dateFormat;
                displayConfig.menuTimeout = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.menuTimeout;
                // A zero message timeout is not passed through; it is replaced by the fixed value
                // 500 instead of being multiplied.
                if(argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.msgTimeout == 0)
                {
                    displayConfig.msgTimeout = 500;
                }
                else
                {
                    // A non-zero input is scaled by 1000 before the ushort cast, e.g. 3 becomes
                    // 3000.
                    displayConfig.msgTimeout = (ushort)(argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.msgTimeout * 1000);
                }
                displayConfig.backlightTimeout = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.backlightTimeout;
                displayConfig.displayDateTime = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.displayDateTime;
                displayConfig.useVoice = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.useVoice;
                displayConfig.timeFormat = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.timeFormat;
                displayConfig.homeFormation = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.homeFormation;
                displayConfig.useUserPhrase = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.useUserPhrase;
                displayConfig.queryUserPhrase = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.queryUserPhrase;
                displayConfig.useScreenSaver = argSettingsToUpdate.deviceAuthenticationInfo.displayConfig.useScreenSaver;

                // Only these Wiegand fields are overwritten; every other field of wiegandConfig
                // keeps what BS2_GetWiegandConfig returned.
                wiegandConfig.mode = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.mode;
                wiegandConfig.useWiegandBypass = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.useWiegandBypass;
                wiegandConfig.useFailCode = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.useFailCode;
                wiegandConfig.failCode = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.failCode;
                wiegandConfig.outPulseInterval = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.outPulseInterval;
                wiegandConfig.outPulseWidth = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.outPulseWidth;
                wiegandConfig.useWiegandUserID = argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.useWiegandUserID;
                // The input mask is not copied directly but built by InputWiegandFormatType from
                // the caller's inputmaskformatlist.
                wiegandConfig.wiegandInputMask = InputWiegandFormatType(argSettingsToUpdate.deviceAuthenticationInfo.wiegandConfig.inputmaskformatlist);

                // Indexes 0 through 9 are copied, ten LED entries in all, so both the device
                // structure and the caller's led array need at least ten elements or an
                // IndexOutOfRangeException is returned as failure.
                for (int count = 0; count <= 9; count++)
                {
                   statusConfig.led[count].enabled = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.led[count].enabled;
                   statusConfig.led[count].count = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.led[count].count;
                   // The right-hand side reads the length of the signal array the device returned
                   // before it is replaced, so the new array has the same size and the caller's
                   // signal list must be at least that long.
                   statusConfig.led[count].signal = new BS2LedSignal[statusConfig.led[count].signal.Length];
                   // Each signal is rebuilt from the caller's color, duration and delay at the
                   // same index, so every slot of the new array is filled.
                   for(int countS = 0; countS < statusConfig.led[count].signal.Length; countS++)
                    {
                        statusConfig.led[count].signal[countS] = new BS2LedSignal()
                        {
                            color = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.led[count].signal[countS].color,
                            duration = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.led[count].signal[countS].duration,
                            delay = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.led[count].signal[countS].delay,
                        };
                    }
                }

                // Buzzer entries follow the same scheme as the LEDs: ten entries, each signal
                // array re-created at the device's own length and filled from the caller's list.
                for (int count = 0; count <= 9; count++)
                {
                    statusConfig.buzzer[count].enabled = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].enabled;
                    statusConfig.buzzer[count].count = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].count;
                    // As with the LEDs, the device-supplied length decides how many buzzer signals
                    // are copied.
                    statusConfig.buzzer[count].signal = new BS2BuzzerSignal[statusConfig.buzzer[count].signal.Length];
                    for (int countS = 0; countS < statusConfig.buzzer[count].signal.Length; countS++)
                    {
                        statusConfig.buzzer[count].signal[countS] = new BS2BuzzerSignal()
                        {
                            tone = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].signal[countS].tone,
                            fadeout = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].signal[countS].fadeout,
                            duration = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].signal[countS].duration,
                            delay = argSettingsToUpdate.deviceAuthenticationInfo.statusConfig.buzzer[count].signal[countS].delay,
                        };
                    }
                }

                // Only microphone and speaker volume change in the VoIP structure; the rest of the
                // read-back configuration is sent back as it was.
                voipConfigExt.volume.mic = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.volume.mic;
                voipConfigExt.volume.speaker = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.volume.speaker;

                // Writes start here; if a later set fails, the structures already written stay on
                // the device.
                displayConfigCode = (BS2ErrorCode)API.BS2_SetDisplayConfig(sdkContext, deviceId, ref displayConfig);
                if (displayConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && displayConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device Advanced Configuration (BS2_SetDisplayConfig): " + displayConfigCode.ToString());
                }

                statusConfigCode = (BS2ErrorCode)API.BS2_SetStatusConfig(sdkContext, deviceId, ref statusConfig);
                if (statusConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && statusConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device Advanced Configuration (BS2_SetStatusConfig): " + statusConfigCode.ToString());
                }

                wiegandCfgCode = (BS2ErrorCode)API.BS2_SetWiegandConfig(sdkContext, deviceId, ref wiegandConfig);
                if (wiegandCfgCode != BS2ErrorCode.BS_SDK_SUCCESS && wiegandCfgCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device Advanced Configuration (BS2_SetWiegandConfig): " + wiegandCfgCode.ToString());
                }

                // The VoIP write is last, so its failure still leaves the display, status and
                // Wiegand changes in place.
                voipCfgCode = (BS2ErrorCode)API.BS2_SetVoipConfigExt(sdkContext, deviceId, ref voipConfigExt);
                if (voipCfgCode != BS2ErrorCode.BS_SDK_SUCCESS && voipCfgCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device Intercom Configuration (BS2_SetVoipConfigExt): " + voipCfgCode.ToString());
                }
                // Success is reported even when some reads or writes came back NOT_SUPPORTED.
                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                // Every exception, including SDK failures and null or index errors from the input,
                // is returned rather than rethrown.
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Reads the thermal camera and extended face structures, overlays the caller's values, and
        /// writes them back thermal first, then face. It returns (true, null) or (false, ex) in the
        /// same way as the other setters, and NOT_SUPPORTED is treated as success on each call.
        /// </summary>
        public Tuple<bool, Exception> SetDeviceThermalMaskSettings(uint deviceId, SuDeviceSettings argSettingsToUpdate)
        {
            try
            {
                BS2ThermalCameraConfig tuConfig;
                BS2FaceConfigExt faceConfigExt;

                // Both reads complete before either write, so a failed read changes nothing on the
                // device.
                BS2ErrorCode tuConfigCode = (BS2ErrorCode)API.BS2_GetThermalCameraConfig(sdkContext, deviceId, out tuConfig);
                if (tuConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && tuConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device ThermalMask Configuration (BS2_GetThermalCameraConfig): " + tuConfigCode.ToString());
                }

                BS2ErrorCode faceConfigExtCode = (BS2ErrorCode)API.BS2_GetFaceConfigExt(sdkContext, deviceId, out faceConfigExt);
                if (faceConfigExtCode != BS2ErrorCode.BS_SDK_SUCCESS && faceConfigExtCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device ThermakMask Configuration (BS2_GetFaceConfigExt): " + faceConfigExtCode.ToString());
                }

                // Distance, emission rate, compensation and the region of interest are copied
                // field by field; the other camera fields keep the device's values.
                tuConfig.distance = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.distance;
                tuConfig.emissionRate = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.emissionRate;
                tuConfig.useBodyCompensation = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.useBodyCompensation;
                tuConfig.compensationTemperature = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.compensationTemperature;
                tuConfig.roi.x = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.roi.x;
                tuConfig.roi.y = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.roi.y;
                tuConfig.roi.width = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.roi.width;
                tuConfig.roi.height = argSettingsToUpdate.deviceAuthenticationInfo.thermalCameraConfig.roi.height;

                // The caller's thermalFormat is stored first because the branch below tests the
                // copied value to choose how the thresholds are converted.
                faceConfigExt.thermalCheckMode = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalCheckMode;
                faceConfigExt.maskCheckMode = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.maskCheckMode;
                faceConfigExt.thermalFormat = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalFormat;
                // With format 0 the caller's thresholds are converted before storing; any other
                // format passes them through unchanged.
                if (faceConfigExt.thermalFormat == 0)
                {
                    // Integer arithmetic, truncating: an input of 9860 gives (9860 - 3200) * 5 / 9
                    // = 33300 / 9 = 3700.
                    faceConfigExt.thermalThresholdLow = (ushort)((argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdLow - 3200) * 5 / 9);
                    faceConfigExt.thermalThresholdHigh = (ushort)((argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdHigh - 3200) * 5 / 9);
                }
                else
                {
                    // For non-zero formats both thresholds are stored exactly as supplied.
                    faceConfigExt.thermalThresholdLow = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdLow;
                    faceConfigExt.thermalThresholdHigh = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.thermalThresholdHigh;
                }
                faceConfigExt.maskDetectionLevel = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.maskDetectionLevel;
                faceConfigExt.auditTemperature = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.auditTemperature;
                faceConfigExt.useRejectSound = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useRejectSound;
                faceConfigExt.useOverlapThermal = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useOverlapThermal;
                faceConfigExt.useDynamicROI = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.useDynamicROI;
                faceConfigExt.faceCheckOrder = argSettingsToUpdate.deviceAuthenticationInfo.faceConfigExt.faceCheckOrder;


                // If this write succeeds and the face write then fails, the new thermal camera
                // settings remain on the device.
                tuConfigCode = (BS2ErrorCode)API.BS2_SetThermalCameraConfig(sdkContext, deviceId, ref tuConfig);
                if (tuConfigCode != BS2ErrorCode.BS_SDK_SUCCESS && tuConfigCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device ThermalMask Configuration (BS2_SetThermalCameraConfig): " + tuConfigCode.ToString());
                }

                // The face structure is written last, so it is the only change lost when it alone
                // fails.
                faceConfigExtCode = (BS2ErrorCode)API.BS2_SetFaceConfigExt(sdkContext, deviceId, ref faceConfigExt);
                if (faceConfigExtCode != BS2ErrorCode.BS_SDK_SUCCESS && faceConfigExtCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device ThermakMask Configuration (BS2_SetFaceConfigExt): " + faceConfigExtCode.ToString());
                }
                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Builds a multi-format Wiegand table in memory and writes it with one
        /// BS2_SetWiegandMultiConfig call, without reading the device's current table. Formats 0 to
        /// 6 are always the same; slot 7 is filled only for the Axis and Genetec clients, so the
        /// default NEXTAGE client sends slot 7 as it came from the allocation. Unlike the other
        /// setters, NOT_SUPPORTED counts as failure here.
        /// </summary>
        public Tuple<bool, Exception> SetPredefinedWiegandFormat(uint deviceId, IntegrationClients argClientCode = IntegrationClients.NEXTAGE)
        {
            try
            {
                // The structure starts from Util.AllocateStructure, and each format below replaces
                // its arrays with new, zeroed ones before setting bytes.
                BS2WiegandMultiConfig Wmconfig = Util.AllocateStructure<BS2WiegandMultiConfig>();

                // Format IDs run 1 to 8 in slots 0 to 7, one more than the slot index.
                Wmconfig.formats[0].formatID = 1;
                Wmconfig.formats[0].format.length = 26;
                // idFields and parityFields are given 128 bytes, parityType and parityPos 4
                // entries; the assignments below set only the listed indexes, and every other byte
                // stays zero.
                Wmconfig.formats[0].format.idFields = new byte[128];
                Wmconfig.formats[0].format.parityFields = new byte[128];
                Wmconfig.formats[0].format.parityType = new byte[4];
                Wmconfig.formats[0].format.parityPos = new byte[4];

                // These ID and parity byte values are written exactly as listed and are not
                // derived from the length.
                Wmconfig.formats[0].format.idFields[28] = 0x01;
                Wmconfig.formats[0].format.idFields[29] = 0xFE;
                Wmconfig.formats[0].format.idFields[61] = 0x01;
                Wmconfig.formats[0].format.idFields[62] = 0xFF;
                Wmconfig.formats[0].format.idFields[63] = 0xFE;
                // Two parity entries are used here; in each of formats 0 to 5, parityPos[1] equals
                // length minus one, e.g. 25 for this 26-bit format and 33 for the 34-bit one
                // below.
                Wmconfig.formats[0].format.parityType[0] = 2;
                Wmconfig.formats[0].format.parityType[1] = 1;
                Wmconfig.formats[0].format.parityPos[0] = 0;
                Wmconfig.formats[0].format.parityPos[1] = 25;
                Wmconfig.formats[0].format.parityFields[28] = 0x01;
                Wmconfig.formats[0].format.parityFields[29] = 0xFF;
                Wmconfig.formats[0].format.parityFields[30] = 0xE0;
                Wmconfig.formats[0].format.parityFields[62] = 0x1F;
                Wmconfig.formats[0].format.parityFields[63] = 0xFE;

                // Same layout as format 0 with a length of 34, different ID and parity bytes, and
                // the second parity position at 33.
                Wmconfig.formats[1].formatID = 2;
                Wmconfig.formats[1].format.length = 34;
                Wmconfig.formats[1].format.idFields = new byte[128];
                Wmconfig.formats[1].format.parityFields = new byte[128];
                Wmconfig.formats[1].format.parityType = new byte[4];
                Wmconfig.formats[1].format.parityPos = new byte[4];

                Wmconfig.formats[1].format.idFields[27] = 0x01;
                Wmconfig.formats[1].format.idFields[28] = 0xFF;
                Wmconfig.formats[1].format.idFields[29] = 0xFF;
                Wmconfig.formats[1].format.idFields[30] = 0xFF;
                Wmconfig.formats[1].format.idFields[31] = 0xFE;
                Wmconfig.formats[1].format.parityType[0] = 2;
                Wmconfig.formats[1].format.parityType[1] = 1;
                Wmconfig.formats[1].format.parityPos[0] = 0;
                Wmconfig.formats[1].format.parityPos[1] = 33;
                Wmconfig.formats[1].format.parityFields[27] = 0x0F;
                Wmconfig.formats[1].format.parityFields[28] = 0xFF;
                Wmconfig.formats[1].format.parityFields[29] = 0xFE;
                Wmconfig.formats[1].format.parityFields[61] = 0x01;
                Wmconfig.formats[1].format.parityFields[62] = 0xFF;
                Wmconfig.formats[1].format.parityFields[63] = 0xFE;

                // Formats 3 and 4 (IDs 3 and 4) both have length 37 and the same parity positions
                // 0 and 36 but different ID and parity bytes.
                Wmconfig.formats[2].formatID = 3;
                Wmconfig.formats[2].format.length = 37;
                Wmconfig.formats[2].format.idFields = new byte[128];
                Wmconfig.formats[2].format.parityFields = new byte[128];
                Wmconfig.formats[2].format.parityType = new byte[4];
                Wmconfig.formats[2].format.parityPos = new byte[4];

                Wmconfig.formats[2].format.idFields[27] = 0x0F;
                Wmconfig.formats[2].format.idFields[28] = 0xFF;
                Wmconfig.formats[2].format.idFields[29] = 0xFF;
                Wmconfig.formats[2].format.idFields[30] = 0xFF;
                Wmconfig.formats[2].format.idFields[31] = 0xFE;
                Wmconfig.formats[2].format.parityType[0] = 2;
                Wmconfig.formats[2].format.parityType[1] = 1;
                Wmconfig.formats[2].format.parityPos[0] = 0;
                Wmconfig.formats[2].format.parityPos[1] = 36;
                Wmconfig.formats[2].format.parityFields[27] = 0x01;
                Wmconfig.formats[2].format.parityFields[28] = 0xFF;
                Wmconfig.formats[2].format.parityFields[29] = 0xFC;
                Wmconfig.formats[2].format.parityFields[61] = 0x07;
                Wmconfig.formats[2].format.parityFields[62] = 0xFF;
                Wmconfig.formats[2].format.parityFields[63] = 0xFE;

                // Format ID 4 reuses the 37-bit length and parity layout of the previous entry
                // with its own masks.
                Wmconfig.formats[3].formatID = 4;
                Wmconfig.formats[3].format.length = 37;
                Wmconfig.formats[3].format.idFields = new byte[128];
                Wmconfig.formats[3].format.parityFields = new byte[128];
                Wmconfig.formats[3].format.parityType = new byte[4];
                Wmconfig.formats[3].format.parityPos = new byte[4];


                // The ID bytes for this format fall in two groups, indexes 59 to 61 and 29 to 31,
                // written out of ascending order; the order of assignment does not matter.
                Wmconfig.formats[3].format.idFields[59] = 0x0F;
                Wmconfig.formats[3].format.idFields[60] = 0xFF;
                Wmconfig.formats[3].format.idFields[61] = 0xF0;
                Wmconfig.formats[3].format.idFields[29] = 0x0F;
                Wmconfig.formats[3].format.idFields[30] = 0xFF;
                Wmconfig.formats[3].format.idFields[31] = 0xFE;
                Wmconfig.formats[3].format.parityType[0] = 2;
                Wmconfig.formats[3].format.parityType[1] = 1;
                Wmconfig.formats[3].format.parityPos[0] = 0;
                Wmconfig.formats[3].format.parityPos[1] = 36;
                Wmconfig.formats[3].format.parityFields[27] = 0x0F;
                Wmconfig.formats[3].format.parityFields[28] = 0xFF;
                Wmconfig.formats[3].format.parityFields[29] = 0xFC;
                Wmconfig.formats[3].format.parityFields[61] = 0x07;
                Wmconfig.formats[3].format.parityFields[62] = 0xFF;
                Wmconfig.formats[3].format.parityFields[63] = 0xFE;


                // Format ID 5 uses three parity entries, and its parity bytes span three groups:
                // 27 to 31, 59 to 63 and 91 to 95.
                Wmconfig.formats[4].formatID = 5;
                Wmconfig.formats[4].format.length = 35;
                Wmconfig.formats[4].format.idFields = new byte[128];
                Wmconfig.formats[4].format.parityFields = new byte[128];
                Wmconfig.formats[4].format.parityType = new byte[4];
                Wmconfig.formats[4].format.parityPos = new byte[4];
                Wmconfig.formats[4].format.idFields[27] = 0x01;
                Wmconfig.formats[4].format.idFields[28] = 0xFF;
                Wmconfig.formats[4].format.idFields[29] = 0xE0;
                Wmconfig.formats[4].format.idFields[61] = 0x1F;
                Wmconfig.formats[4].format.idFields[62] = 0xFF;
                Wmconfig.formats[4].format.idFields[63] = 0xFE;

                // The third parity entry is placed at position 0 while the first sits at 1, so
                // positions are not listed in ascending order.
                Wmconfig.formats[4].format.parityType[0] = 2;
                Wmconfig.formats[4].format.parityType[1] = 1;
                Wmconfig.formats[4].format.parityType[2] = 1;
                Wmconfig.formats[4].format.parityPos[0] = 1;
                Wmconfig.formats[4].format.parityPos[1] = 34;
                Wmconfig.formats[4].format.parityPos[2] = 0;
                Wmconfig.formats[4].format.parityFields[27] = 0x01;
                Wmconfig.formats[4].format.parityFields[28] = 0xB6;
                Wmconfig.formats[4].format.parityFields[29] = 0xDB;
                Wmconfig.formats[4].format.parityFields[30] = 0x6D;
                Wmconfig.formats[4].format.parityFields[31] = 0xB6;
                Wmconfig.formats[4].format.parityFields[59] = 0x03;
                Wmconfig.formats[4].format.parityFields[60] = 0x6D;
                Wmconfig.formats[4].format.parityFields[61] = 0xB6;
                Wmconfig.formats[4].format.parityFields[62] = 0xDB;
                Wmconfig.formats[4].format.parityFields[63] = 0x6C;
                Wmconfig.formats[4].format.parityFields[91] = 0x03;
                Wmconfig.formats[4].format.parityFields[92] = 0xFF;
                Wmconfig.formats[4].format.parityFields[93] = 0xFF;
                Wmconfig.formats[4].format.parityFields[94] = 0xFF;
                Wmconfig.formats[4].format.parityFields[95] = 0xFF;

                // Format ID 6 has length 48 and, like ID 5, three parity entries with positions 1,
                // 47 and 0.
                Wmconfig.formats[5].formatID = 6;
                Wmconfig.formats[5].format.length = 48;
                Wmconfig.formats[5].format.idFields = new byte[128];
                Wmconfig.formats[5].format.parityFields = new byte[128];
                Wmconfig.formats[5].format.parityType = new byte[4];
                Wmconfig.formats[5].format.parityPos = new byte[4];
                Wmconfig.formats[5].format.idFields[26] = 0x3F;
                Wmconfig.formats[5].format.idFields[27] = 0xFF;
                Wmconfig.formats[5].format.idFields[28] = 0xFF;
                Wmconfig.formats[5].format.idFields[61] = 0xFF;
                Wmconfig.formats[5].format.idFields[62] = 0xFF;
                Wmconfig.formats[5].format.idFields[63] = 0xFE;

                Wmconfig.formats[5].format.parityType[0] = 2;
                Wmconfig.formats[5].format.parityType[1] = 1;
                Wmconfig.formats[5].format.parityType[2] = 1;
                Wmconfig.formats[5].format.parityPos[0] = 1;
                Wmconfig.formats[5].format.parityPos[1] = 47;
                Wmconfig.formats[5].format.parityPos[2] = 0;
                Wmconfig.formats[5].format.parityFields[26] = 0x1B;
                Wmconfig.formats[5].format.parityFields[27] = 0x6D;
                Wmconfig.formats[5].format.parityFields[28] = 0xB6;
                Wmconfig.formats[5].format.parityFields[29] = 0xDB;
                Wmconfig.formats[5].format.parityFields[30] = 0x6D;
                Wmconfig.formats[5].format.parityFields[31] = 0xB6;
                Wmconfig.formats[5].format.parityFields[58] = 0x36;
                Wmconfig.formats[5].format.parityFields[59] = 0xDB;
                Wmconfig.formats[5].format.parityFields[60] = 0x6D;
                Wmconfig.formats[5].format.parityFields[61] = 0xB6;
                Wmconfig.formats[5].format.parityFields[62] = 0xDB;
                Wmconfig.formats[5].format.parityFields[63] = 0x6C;
                Wmconfig.formats[5].format.parityFields[90] = 0x7F;
                Wmconfig.formats[5].format.parityFields[91] = 0xFF;
                Wmconfig.formats[5].format.parityFields[92] = 0xFF;
                Wmconfig.formats[5].format.parityFields[93] = 0xFF;
                Wmconfig.formats[5].format.parityFields[94] = 0xFF;
                Wmconfig.formats[5].format.parityFields[95] = 0xFF;

                // Format ID 7 sets only length and ID bytes; its parity arrays are never assigned,
                // so they stay as allocated.
                Wmconfig.formats[6].formatID = 7;
                Wmconfig.formats[6].format.length = 32;
                Wmconfig.formats[6].format.idFields = new byte[128];
                Wmconfig.formats[6].format.idFields[28] = 0xFF;
                Wmconfig.formats[6].format.idFields[29] = 0xFF;
                Wmconfig.formats[6].format.idFields[30] = 0xFF;
                Wmconfig.formats[6].format.idFields[31] = 0xFF;

                // Slot 7 depends on the client: Axis gets a 37-bit format and Genetec a 128-bit
                // one, and any other client leaves the slot unset.
                if (argClientCode == IntegrationClients.Axis)
                {
                    Wmconfig.formats[7].formatID = 8;
                    Wmconfig.formats[7].format.length = 37;
                    Wmconfig.formats[7].format.idFields = new byte[128];
                    Wmconfig.formats[7].format.idFields[27] = 0x1F;
                    Wmconfig.formats[7].format.idFields[28] = 0xFF;
                    Wmconfig.formats[7].format.idFields[29] = 0xFF;
                    Wmconfig.formats[7].format.idFields[30] = 0xFF;
                    Wmconfig.formats[7].format.idFields[31] = 0xFF;
                }
                else if (argClientCode == IntegrationClients.Genetec)
                {
                    // For Genetec, idFields bytes 16 through 31 are all 0xFF, sixteen consecutive
                    // bytes, with length 128.
                    Wmconfig.formats[7].formatID = 8;
                    Wmconfig.formats[7].format.length = 128;
                    Wmconfig.formats[7].format.idFields = new byte[128];
                    Wmconfig.formats[7].format.idFields[16] = 0xFF;
                    Wmconfig.formats[7].format.idFields[17] = 0xFF;
                    Wmconfig.formats[7].format.idFields[18] = 0xFF;
                    Wmconfig.formats[7].format.idFields[19] = 0xFF;
                    Wmconfig.formats[7].format.idFields[20] = 0xFF;
                    Wmconfig.formats[7].format.idFields[21] = 0xFF;
                    Wmconfig.formats[7].format.idFields[22] = 0xFF;
                    Wmconfig.formats[7].format.idFields[23] = 0xFF;
                    Wmconfig.formats[7].format.idFields[24] = 0xFF;
                    Wmconfig.formats[7].format.idFields[25] = 0xFF;
                    Wmconfig.formats[7].format.idFields[26] = 0xFF;
                    Wmconfig.formats[7].format.idFields[27] = 0xFF;
                    Wmconfig.formats[7].format.idFields[28] = 0xFF;
                    Wmconfig.formats[7].format.idFields[29] = 0xFF;
                    Wmconfig.formats[7].format.idFields[30] = 0xFF;
                    Wmconfig.formats[7].format.idFields[31] = 0xFF;
                }

                // The whole table is sent in one call, so either every slot is accepted or an
                // exception carries the error code.
                BS2ErrorCode WmconfigCode = (BS2ErrorCode)API.BS2_SetWiegandMultiConfig(sdkContext, deviceId, ref Wmconfig);
                if (WmconfigCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while setting Device Predefined Wiegand Configuration (BS2_SetWiegandMultiConfig): " + WmconfigCode.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Asks the device to reboot and returns (true, null) when the call succeeds or reports
        /// NOT_SUPPORTED, and (false, ex) for any other code.
        /// </summary>
        public Tuple<bool, Exception> RestartDevice(uint deviceId)
        {
            try
            {
                BS2ErrorCode restartDevceErrCode = (BS2ErrorCode)API.BS2_RebootDevice(sdkContext, deviceId);
                // A device that does not support rebooting is reported as a success, so callers
                // cannot tell from the tuple whether a restart happened.
                if (restartDevceErrCode != BS2ErrorCode.BS_SDK_SUCCESS && restartDevceErrCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while restarting device (BS2_RebootDevice): " + restartDevceErrCode.ToString());
                }
                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Enrolls one user with ID "su" and name "Super User" protected by suPIN, then gives that
        /// ID an operator level of ALL_USER. It queries the device first to learn whether PIN
        /// support is present, which decides how the PIN bytes are filled. Unmanaged buffers are
        /// freed in finally blocks whether or not a call fails, and every failure comes back as
        /// (false, ex).
        /// </summary>
        public Tuple<bool, Exception> CreateSuperAdminUser(uint deviceId, string suPIN)
        {
            try
            {
                BS2SimpleDeviceInfo simpleDeviceInfo;
                BS2SimpleDeviceInfoEx simpleDeviceInfoEx;

                // This read must succeed outright, NOT_SUPPORTED included, because pinSupported
                // from it drives the PIN handling below.
                BS2ErrorCode retCode = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId, out simpleDeviceInfo, out simpleDeviceInfoEx);
                if (retCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + retCode.ToString());
                }

                // Any non-zero pinSupported value becomes true.
                bool pinSupported = Convert.ToBoolean(simpleDeviceInfo.pinSupported);

                IntPtr operatorLevelPointer = IntPtr.Zero;

                // A single-element blob array is used because BS2_EnrollUser below is called with
                // a count of 1.
                BS2UserBlob[] user = Util.AllocateStructureArray<BS2UserBlob>(1);

                BS2AuthOperatorLevel operateLevel = Util.AllocateStructure<BS2AuthOperatorLevel>();

                int operatorLevelsize = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                // Buffer for exactly one operator level record; it is freed in the outer finally,
                // even when enrollment throws.
                operatorLevelPointer = Marshal.AllocHGlobal(operatorLevelsize);
                try
                {
                    IntPtr operatelevelOffset = operatorLevelPointer;

                    // The flag value 3 is written as is for this user.
                    user[0].user.flag = 3;

                    // The ID and name buffers are cleared to their full SDK sizes before copying,
                    // so the rest of each buffer is zero after the text; text longer than a buffer
                    // makes Array.Copy throw, and that is returned as failure.
                    byte[] userIDByte = Encoding.UTF8.GetBytes("su");
                    Array.Clear(user[0].user.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
                    Array.Copy(userIDByte, user[0].user.userID, userIDByte.Length);
                    byte[] nameByte = Encoding.UTF8.GetBytes("Super User");
                    Array.Clear(user[0].name, 0, BS2Environment.BS2_USER_NAME_LEN);
                    Array.Copy(nameByte, user[0].name, nameByte.Length);

                    // The PIN's UTF-8 bytes are copied into the pin buffer first; a null suPIN
                    // throws here, and a PIN longer than BS2_PIN_HASH_SIZE bytes makes Array.Copy
                    // throw.
                    byte[] pinByte = Encoding.UTF8.GetBytes(suPIN);
                    Array.Clear(user[0].pin, 0, BS2Environment.BS2_PIN_HASH_SIZE);
                    Array.Copy(pinByte, user[0].pin, pinByte.Length);

                    // When the device supports PINs, the raw bytes copied above are overwritten by
                    // the output of BS2_MakePinCode; otherwise they are what gets enrolled.
                    if (pinSupported == true)
                    {
                        IntPtr pinPointer = Marshal.StringToHGlobalAnsi(suPIN);
                        IntPtr ptrPIN = Marshal.AllocHGlobal(BS2Environment.BS2_PIN_HASH_SIZE);
                        try
                        {
                            // The SDK receives the PIN as an ANSI string in unmanaged memory and
                            // writes BS2_PIN_HASH_SIZE bytes into ptrPIN.
                            BS2ErrorCode pinRet = (BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pinPointer, ptrPIN);
                            if (pinRet != BS2ErrorCode.BS_SDK_SUCCESS && pinRet != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                            {
                                throw new Exception("Error while MakePinCode call failed(BS2_MakePinCode): " + pinRet.ToString());
                            }
                            // The full BS2_PIN_HASH_SIZE bytes from the SDK buffer replace the
                            // whole pin field.
                            Marshal.Copy(ptrPIN, user[0].pin, 0, BS2Environment.BS2_PIN_HASH_SIZE);
                        }
                        finally
                        {
                            // Both unmanaged PIN buffers are released even when BS2_MakePinCode
                            // fails.
                            Marshal.FreeHGlobal(pinPointer);
                            Marshal.FreeHGlobal(ptrPIN);
                        }
                    }

                    // The user must be enrolled before the operator level is set, because that
                    // level is keyed by the same "su" ID.
                    BS2ErrorCode userRetErrorCode = (BS2ErrorCode)API.BS2_EnrollUser(sdkContext, deviceId, user, 1, 1);

                    if (userRetErrorCode != BS2ErrorCode.BS_SDK_SUCCESS && userRetErrorCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while Creating user into device (BS2_EnrollUser): " + userRetErrorCode.ToString());
                    }

                    // The operator level's userID is built the same way as the enrolled user's ID,
                    // cleared and then filled with "su", so the two match.
                    byte[] userIDByte1 = Encoding.UTF8.GetBytes("su");
                    Array.Clear(operateLevel.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
                    Array.Copy(userIDByte1, operateLevel.userID, userIDByte1.Length);
                    // ALL_USER is stored as a byte because the level field is a byte.
                    operateLevel.level = (byte)BS2UserOperatorType.ALL_USER;

                    // The managed structure is copied into the unmanaged buffer, since
                    // BS2_SetAuthOperatorLevelEx takes a pointer plus a count.
                    Marshal.StructureToPtr(operateLevel, operatelevelOffset, false);
                    operatelevelOffset = (IntPtr)((long)operatelevelOffset + operatorLevelsize);

                    // The count of 1 matches the single record marshalled into
                    // operatorLevelPointer.
                    BS2ErrorCode operLevelErrorCode = (BS2ErrorCode)API.BS2_SetAuthOperatorLevelEx(sdkContext, deviceId, operatorLevelPointer, 1);
                    if (operLevelErrorCode != BS2ErrorCode.BS_SDK_SUCCESS && operLevelErrorCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while Assign Auth Operator level on user(BS2_SetAuthOperatorLevelEx): " + operLevelErrorCode.ToString());
                    }
                }
                finally
                {
                    // Freed in all cases, including when enrollment or the operator level call
                    // throws.
                    Marshal.FreeHGlobal(operatorLevelPointer);
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                // Errors from any stage, device info, PIN creation, enrollment or operator level,
                // are returned here, and an enrolled user stays on the device even if the later
                // operator level step fails.
                return new Tuple<bool, Exception>(false, ex);
            }

        }
    }
}
