/*
 * Pushes configuration to devices and drives them at run time through the native device SDK, using
 * the shared sdkContext handle and the _logger held by the other parts of SDKHelperClass.
 * ConfigureDeviceForMonitoring writes several device settings in a fixed order. The door methods
 * pack door IDs into unmanaged buffers for lock, unlock and release commands. Real-time monitoring
 * needs CallbackFuncForLogs to store the log callback before StartMonitoring hands it to the SDK,
 * and StopMonitoring clears it. The remaining methods read stored and image logs and set or remove
 * operator levels; most of them log failures rather than throw.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Torvinix.ModelHelper.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using static Torvinix.SDKHelper.Util;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        #region Setting Methods

        /// <summary>
        /// This method configures Device based on cardConfig.
        /// </summary>
        /// <param name="argDeviceID"></param>
        /// <param name="argCardConfig"></param>
        /// <param name="argClientCode"></param>
        public void ConfigureDeviceForMonitoring(uint argDeviceID, CardConfig argCardConfig,
                                                    IntegrationClients argClientCode = IntegrationClients.NEXTAGE)
        {
            try
            {
                // The structs are filled by the SDK get calls below, changed in place and written
                // back. Each set call sends the whole struct, so fields not touched here keep the
                // values the device reported.
                BS2ErrorCode err;
                BS2AuthConfig authConfig;
                BS2AuthConfigExt authConfigEx;
                BS2FingerprintConfig fpConfig;

                // Fingerprint failures are only logged, unlike the steps after it. A device that
                // reports an error here still gets its system, card, authentication and trigger
                // settings.
                err = (BS2ErrorCode)API.BS2_GetFingerprintConfig(sdkContext, argDeviceID, out fpConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    _logger.TraceError("Error while getting Device Fingerprint Configuration (BS2_GetFingerprintConfig) [" + argDeviceID.ToString() + "]: "
                                      + err.ToString());
                }
                else
                {
                    // Runs on success and also on BS_SDK_ERROR_NOT_SUPPORTED, so the set call is
                    // attempted even when the get was not supported.
                    fpConfig.templateFormat = (byte)BS2FingerprintTemplateFormatEnum.FORMAT_DEFAULT;

                    err = (BS2ErrorCode)API.BS2_SetFingerprintConfig(sdkContext, argDeviceID, ref fpConfig);
                    if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        _logger.TraceError("Error while setting Device Fingerprint Configuration (BS2_GetFingerprintConfig) [" + argDeviceID.ToString() + "]: "
                                          + err.ToString());
                    }
                }

                BS2SystemConfig sysConfig;
                // From here on, any failure throws to the catch at the bottom. That catch logs the
                // error and skips every step not yet done, so a device can be left partly
                // configured.
                err = (BS2ErrorCode)API.BS2_GetSystemConfig(sdkContext, argDeviceID, out sysConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device System Configuration (BS2_GetSystemConfig) [" + argDeviceID.ToString() + "]: "
                                      + err.ToString());
                }
                // The offset is taken from this machine's local zone at call time. For example,
                // UTC+05:30 gives 19800 seconds and UTC-03:00 gives -10800.
                DateTimeOffset now = DateTimeOffset.Now;
                sysConfig.useAlphanumericID = (byte)1;
                sysConfig.timezone = (int)now.Offset.TotalSeconds; // Timezone offset in seconds
                sysConfig.syncTime = (byte)1;
                err = (BS2ErrorCode)API.BS2_SetSystemConfig(sdkContext, argDeviceID, ref sysConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while setting Device System Configuration (BS2_SetSystemConfig) [" + argDeviceID.ToString() + "]: "
                                      + err.ToString());
                }

                // The helper returns a success flag and an exception instead of throwing.
                // Rethrowing here sends the failure to the outer catch, so card configuration and
                // the later steps are not run.
                var (predefinedWgResult, predefinedWgException) = SetPredefinedWiegandFormat(argDeviceID, argClientCode);
                if (!predefinedWgResult)
                    throw predefinedWgException;

                // Runs only after the predefined Wiegand format step succeeds, and uses the same
                // client code.
                var (setCardConfigResult, setCardFormatException) = SetCardConfiguration(argDeviceID, argCardConfig, argClientCode);
                if (!setCardConfigResult)
                    throw setCardFormatException;

                // The capabilities are needed below because maxInputPorts sets how many trigger
                // items are built.
                var capabilities = GetDeviceCapabilities(argDeviceID);
                if (capabilities is null)
                {
                    throw new Exception("Cannot get device capabilities");
                }

                // The extended auth config is read first and written back first, before the plain
                // auth config. Both structs get the same three values.
                err = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, argDeviceID, out authConfigEx);

                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_GetAuthConfigExt: " + err.ToString());
                }
                err = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, argDeviceID, out authConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_GetAuthConfig: " + err.ToString());
                }

                // Global APB is turned on with a match timeout of 5 and fail action 1, and the
                // same three values go into authConfigEx below.
                authConfig.useGlobalAPB = 1;
                authConfig.matchTimeout = 5;
                authConfig.globalAPBFailAction = 1;
                authConfigEx.useGlobalAPB = 1;
                authConfigEx.matchTimeout = 5;
                authConfigEx.globalAPBFailAction = 1;

                err = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, argDeviceID, ref authConfigEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_SetAuthConfigExt: " + err.ToString());
                }
                err = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, argDeviceID, ref authConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_SetAuthConfig: " + err.ToString());
                }

                // The item count is twice the number of input ports: one normally-open trigger and
                // one normally-closed trigger for each port. With 4 ports, items 0–3 use switch
                // type 0 and items 4–7 use switch type 1, both for ports 0–3.
                BS2TriggerActionConfig triggerActionCfg = AllocateStructure<BS2TriggerActionConfig>();
                // The product is cast to a byte, so it only holds counts up to 255.
                triggerActionCfg.numItems = (byte)(capabilities.maxInputPorts * 2);

                // The first half of the items, index i for port i, gets a normally-open input
                // trigger.
                for (int i = 0; i < capabilities.maxInputPorts; i++)
                {
                    triggerActionCfg.items[i].trigger.deviceID = argDeviceID;
                    triggerActionCfg.items[i].trigger.type = (byte)TriggerActionType.TA_INPUT;

                    // The input trigger is built as its own struct and turned into bytes, because
                    // the trigger item holds it as a raw byte union.
                    BS2InputTrigger inputTrigger = AllocateStructure<BS2InputTrigger>();
                    inputTrigger.port = (byte)i;
                    inputTrigger.switchType = 0; // SW_NO
                    inputTrigger.duration = 200; // signal duration in ms
                    inputTrigger.scheduleID = 1; // always on
                    byte[] triggerBytes = ConvertTo<BS2InputTrigger>(ref inputTrigger);
                    // The union is cleared first so any bytes beyond the serialized trigger are
                    // zero. Array.Copy then fills the front and throws if the serialized trigger
                    // is longer than the union.
                    Array.Clear(triggerActionCfg.items[i].trigger.triggerUnion, 0, triggerActionCfg.items[i].trigger.triggerUnion.Length);
                    Array.Copy(triggerBytes, triggerActionCfg.items[i].trigger.triggerUnion, triggerBytes.Length);

                    // Only the action's deviceID is set and its union is zeroed, so each item
                    // carries a trigger with an otherwise empty action.
                    triggerActionCfg.items[i].action.deviceID = argDeviceID;
                    Array.Clear(triggerActionCfg.items[i].action.actionUnion, 0, triggerActionCfg.items[i].action.actionUnion.Length);
                }

                // The second half, index maxInputPorts + i, repeats the same ports with switch
                // type 1 (normally closed). Otherwise the steps match the loop above.
                for (int i = 0; i < capabilities.maxInputPorts; i++)
                {
                    triggerActionCfg.items[capabilities.maxInputPorts + i].trigger.deviceID = argDeviceID;
                    triggerActionCfg.items[capabilities.maxInputPorts + i].trigger.type = (byte)TriggerActionType.TA_INPUT;

                    BS2InputTrigger inputTrigger = AllocateStructure<BS2InputTrigger>();
                    inputTrigger.port = (byte)i;
                    inputTrigger.switchType = 1; // SW_NC

                    inputTrigger.duration = 200; // signal duration in ms
                    inputTrigger.scheduleID = 1; // always on
                    byte[] triggerBytes = ConvertTo<BS2InputTrigger>(ref inputTrigger);
                    Array.Clear(triggerActionCfg.items[capabilities.maxInputPorts + i].trigger.triggerUnion, 0, triggerActionCfg.items[capabilities.maxInputPorts + i].trigger.triggerUnion.Length);
                    Array.Copy(triggerBytes, triggerActionCfg.items[capabilities.maxInputPorts + i].trigger.triggerUnion, triggerBytes.Length);

                    triggerActionCfg.items[capabilities.maxInputPorts + i].action.deviceID = argDeviceID;
                    Array.Clear(triggerActionCfg.items[capabilities.maxInputPorts + i].action.actionUnion, 0, triggerActionCfg.items[capabilities.maxInputPorts + i].action.actionUnion.Length);
                }

                // The whole table is sent in one call, so the items written above make up the
                // device's trigger-action configuration.
                err = (BS2ErrorCode)API.BS2_SetTriggerActionConfig(sdkContext, argDeviceID, ref triggerActionCfg);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_SetTriggerActionConfig: " + err.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above ends here and is only logged; the caller cannot
                // see whether configuration finished.
                _logger.TraceError(ex, "Error while setting default device configuration into device [ID: " + argDeviceID.ToString() + "]: "
                                        + ex.Message);
            }
        }

        public void CheckGlobalAPBViolation(uint deviceId, ushort seq, int errorCode)
        {
            try
            {
                // The sequence and error code are passed straight to the SDK with a trailing 0.
                // The SDK's return code is ignored, so only a thrown exception gets logged.
                API.BS2_CheckGlobalAPBViolation(sdkContext, deviceId, seq, errorCode, 0);
            }
            catch (Exception ex)
            {
                _logger.TraceError($"Error while checking global APB violation for device [ID: {deviceId.ToString()} {ex}]");
            }
        }

        /// <summary>
        /// Release door lock
        /// </summary>
        /// <param name="doorIDList"></param>
        /// <param name="deviceID"></param>
        /// <param name="lockUnlockOption"></param>
        public void ReleaseDoor(List<UInt32> doorIDList, UInt32 deviceID, int lockUnlockOption)
        {
            try
            {
                // An empty list does nothing: no SDK call and no log entry.
                if (doorIDList.Count > 0)
                {
                    // Four bytes are allocated per door and each ID is written in sequence as a
                    // packed native array; three doors take 12 bytes. The cast to Int32 keeps the
                    // bit pattern, so IDs above int.MaxValue are sent unchanged.
                    IntPtr ptrDoorIDList = Marshal.AllocHGlobal(sizeof(UInt32) * doorIDList.Count);
                    IntPtr pId = ptrDoorIDList;
                    foreach (UInt32 doorID in doorIDList)
                    {
                        Marshal.WriteInt32(pId, (Int32)doorID);
                        pId += sizeof(UInt32);
                    }

                    // The option is mapped to SDK flag bits: release 0, unlock 1, lock 2, long
                    // release 4. A value that matches none of the four stays 0, the same as
                    // SINGLE_RELEASE.
                    Byte unlockOption = 0b00000000;
                    if (lockUnlockOption == (int)LockUnlockOption.SINGLE_RELEASE)
                    {
                        unlockOption = 0b00000000;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_UNLOCK)
                    {
                        unlockOption = 0b00000001;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_LOCK)
                    {
                        unlockOption = 0b00000010;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.LONG_RELEASE)
                    {
                        unlockOption = 0b00000100;
                    }

                    // Only the low three bits are allowed. A value with any higher bit set frees
                    // the buffer and returns without calling the device or logging.
                    Byte mask = 0b00000111;

                    if ((unlockOption & ~mask) != 0)
                    {
                        // Invalid value.
                        Marshal.FreeHGlobal(ptrDoorIDList);
                        return;
                    }

                    // The buffer is freed right after the native call returns, before the result
                    // is checked, so it is released whether the command succeeded or failed.
                    BS2ErrorCode err = (BS2ErrorCode)API.BS2_ReleaseDoor(sdkContext, deviceID, unlockOption, ptrDoorIDList, (uint)doorIDList.Count);
                    Marshal.FreeHGlobal(ptrDoorIDList);
                    if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        // The thrown error goes to the catch below and is only logged, so callers
                        // do not see door command failures.
                        throw new Exception("BS2_ReleaseDoor: " + err.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while releasing doors from device [ID: " + deviceID.ToString() + "] [Door Flag: " + lockUnlockOption.ToString() + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Lock doors
        /// </summary>
        /// <param name="doorIDList"></param>
        /// <param name="deviceID"></param>
        /// <param name="lockUnlockOption"></param>
        public void LockDoor(List<UInt32> doorIDList, UInt32 deviceID, int lockUnlockOption)
        {
            try
            {
                if (doorIDList.Count > 0)
                {
                    // Builds the same packed array of 32-bit door IDs as ReleaseDoor, 4 bytes per
                    // door.
                    IntPtr ptrDoorIDList = Marshal.AllocHGlobal(sizeof(UInt32) * doorIDList.Count);
                    IntPtr pId = ptrDoorIDList;
                    foreach (UInt32 doorID in doorIDList)
                    {
                        Marshal.WriteInt32(pId, (Int32)doorID);
                        pId += sizeof(UInt32);
                    }

                    // The same option-to-bit mapping as ReleaseDoor is used, even though this
                    // method sends a lock command. An unrecognised option is sent as 0.
                    Byte unlockOption = 0b00000000;
                    if (lockUnlockOption == (int)LockUnlockOption.SINGLE_RELEASE)
                    {
                        unlockOption = 0b00000000;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_UNLOCK)
                    {
                        unlockOption = 0b00000001;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_LOCK)
                    {
                        unlockOption = 0b00000010;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.LONG_RELEASE)
                    {
                        unlockOption = 0b00000100;
                    }

                    Byte mask = 0b00000111;

                    if ((unlockOption & ~mask) != 0)
                    {
                        // Invalid value.
                        Marshal.FreeHGlobal(ptrDoorIDList);
                        return;
                    }

                    // The device ID, option bits and packed door list are passed to the lock call.
                    // Memory is freed straight after, whatever the result.
                    BS2ErrorCode err = (BS2ErrorCode)API.BS2_LockDoor(sdkContext, deviceID, unlockOption, ptrDoorIDList, (uint)doorIDList.Count);
                    Marshal.FreeHGlobal(ptrDoorIDList);
                    if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("BS2_LockDoor: " + err.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while locking doors from device [ID: " + deviceID.ToString() + "] [Door Flag: " + lockUnlockOption.ToString() + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlock doors
        /// </summary>
        /// <param name="doorIDList"></param>
        /// <param name="deviceID"></param>
        /// <param name="lockUnlockOption"></param>
        public void UnlockDoor(List<uint> doorIDList, uint deviceID, int lockUnlockOption)
        {
            // This debug entry is written before the try block, so it is logged even for an empty
            // list, and anything thrown while building it reaches the caller.
            _logger.TraceDebug("Unlocking doors from device [ID: " + deviceID.ToString() + "] [Door Flag: " + lockUnlockOption.ToString() + "] Door IDs " + string.Join(", ", doorIDList));
            try
            {
                if (doorIDList.Count > 0)
                {
                    IntPtr ptrDoorIDList = Marshal.AllocHGlobal(sizeof(uint) * doorIDList.Count);
                    IntPtr pId = ptrDoorIDList;
                    foreach (uint doorID in doorIDList)
                    {
                        Marshal.WriteInt32(pId, (Int32)doorID);
                        pId += sizeof(uint);
                    }

                    // Maps the option to the same flag bits as ReleaseDoor and LockDoor.
                    Byte unlockOption = 0b00000000;
                    if (lockUnlockOption == (int)LockUnlockOption.SINGLE_RELEASE)
                    {
                        unlockOption = 0b00000000;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_UNLOCK)
                    {
                        unlockOption = 0b00000001;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.SINGLE_LOCK)
                    {
                        unlockOption = 0b00000010;
                    }
                    else if (lockUnlockOption == (int)LockUnlockOption.LONG_RELEASE)
                    {
                        unlockOption = 0b00000100;
                    }

                    Byte mask = 0b00000111;

                    if ((unlockOption & ~mask) != 0)
                    {
                        // Invalid value.
                        Marshal.FreeHGlobal(ptrDoorIDList);
                        return;
                    }

                    // The buffer holds doorIDList.Count entries, and the same count is passed as
                    // the number of doors.
                    BS2ErrorCode err = (BS2ErrorCode)API.BS2_UnlockDoor(sdkContext, deviceID, unlockOption, ptrDoorIDList, (uint)doorIDList.Count);
                    Marshal.FreeHGlobal(ptrDoorIDList);
                    if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("BS2_UnlockDoor: " + err.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while unlocking doors from device [ID: " + deviceID.ToString() + "] [Door Flag: " + lockUnlockOption.ToString() + "]: " + ex.Message);
            }
        }

        #endregion

        #region Monitoring Log

        /// <summary>
        /// Realtime event monitoring
        /// </summary>
        /// <param name="argCallBack"></param>
        public void CallbackFuncForLogs(Action<uint, IntPtr, uint> argCallBack)
        {
            try
            {
                // The user's action is wrapped in the SDK delegate type and stored in the shared
                // field that StartMonitoring later passes to native code. Keeping it in a field
                // keeps the delegate reachable while the SDK may call it. Any exception is
                // ignored.
                cbOnLogReceivedEx = new API.OnLogReceivedEx(argCallBack);
            }
            catch (Exception)
            {
            }
        }

        public void StartMonitoring(uint deviceId)
        {
            try
            {
                // Passes whatever callback is stored at the time. If CallbackFuncForLogs has not
                // been called, or StopMonitoring has cleared the field, the SDK gets null.
                BS2ErrorCode e = (BS2ErrorCode)API.BS2_StartMonitoringLogEx(sdkContext, deviceId, cbOnLogReceivedEx);
                if (e != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(e.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while starting realtime event monitoring for device [ID: " + deviceId.ToString() + "]: " + ex.Message);
            }
        }

        public void StopMonitoring(uint deviceId)
        {
            try
            {
                API.BS2_StopMonitoringLog(sdkContext, deviceId);
                // The callback field is shared by every device, so stopping one device also clears
                // the callback that StartMonitoring would pass for any other device.
                cbOnLogReceivedEx = null;
            }
            catch (Exception)
            {
            }
        }

        // BS2_GetImageLog
        public Tuple<IntPtr, uint, bool> GetImageLog(uint deviceID, uint eventId)
        {
            // The tuple holds the image pointer, its length and a success flag. On failure the
            // pointer and length are whatever the SDK left in the out parameters, starting from
            // IntPtr.Zero and 0.
            Tuple<IntPtr, uint, bool> retVal = null;
            IntPtr imagePtr = IntPtr.Zero;
            uint imageLen = 0;
            try
            {
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetImageLog(sdkContext, deviceID, eventId, out imagePtr, out imageLen);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    // This value is replaced in the catch below with an identical tuple, so the
                    // failure result always comes from the catch.
                    retVal = Tuple.Create<IntPtr, uint, bool>(imagePtr, imageLen, false);
                    throw new Exception(err.ToString());
                }
                retVal = Tuple.Create<IntPtr, uint, bool>(imagePtr, imageLen, true);
                return retVal;
            }
            catch (Exception)
            {
                // Any failure, from the SDK or thrown here, is turned into a false flag and no
                // error is logged.
                retVal = Tuple.Create<IntPtr, uint, bool>(imagePtr, imageLen, false);
                return retVal;
            }
        }

        #endregion

        #region GetLogs

        /// <summary>
        /// Get Logs from the requested event offset index onwards
        /// </summary>
        /// <param name="deviceId">Id of the device for which logs need to be fteched</param>
        /// <param name="offsetEventIndex">Event Offset from where onwards records needs to be fetched</param>
        /// <param name="amountToFetch">Total number of events to be fetched</param>
        /// <returns></returns>
        public Tuple<List<BS2Event>, uint, Exception> GetLogsFromOffset(uint deviceID, uint offsetEventIndex, uint amountToFetch = 0)
        {
            Type t = typeof(BS2Event);
            int structSize = Marshal.SizeOf(t);
            // If fetchAll is set, the method keeps requesting batches; otherwise it makes exactly
            // one request for amountToFetch events.
            bool fetchAll = false;
            uint eventIndex = 0;
            uint fetchTotal;
            IntPtr logsPtr = IntPtr.Zero;
            uint numberOfLogs = 0;
            List<BS2Event> logs = new List<BS2Event>();
            try
            {
                eventIndex = offsetEventIndex;
                fetchTotal = amountToFetch;
                // A zero amount means fetch everything, done in batches of 1024.
                if (fetchTotal == 0)
                {
                    fetchAll = true;
                    fetchTotal = 1024;
                }

                // The loop ends when a batch holds fewer than 1024 events or only one fetch was
                // asked for. For example, batches of 1024, 1024 and 452 stop after the third.
                do
                {
                    logsPtr = IntPtr.Zero;
                    // A failed request throws. The catch still returns every event collected from
                    // earlier batches, together with the exception.
                    if (API.BS2_GetLog(sdkContext, deviceID, eventIndex, fetchTotal, out logsPtr, out numberOfLogs) != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Can't get logs from event offset [" + offsetEventIndex.ToString() + "] for device [ID: " + deviceID.ToString() + "]");
                    }

                    if (numberOfLogs > 0)
                    {
                        IntPtr p = logsPtr;
                        for (int i = 0; i < numberOfLogs; i++)
                        {
                            // Each event is copied out of the native array by stepping the pointer
                            // one struct size at a time.
                            BS2Event bs2Event = (BS2Event)Marshal.PtrToStructure(p, t);
                            logs.Add(bs2Event);
                            p += structSize;

                            // After each batch, eventIndex holds the id of the last event read,
                            // and that value becomes the start index of the next request.
                            eventIndex = bs2Event.id;
                        }
                        // The native buffer is released only when the batch has events, after they
                        // have been copied into the managed list.
                        API.BS2_ReleaseObject(logsPtr);
                    }
                }
                while (numberOfLogs >= 1024 && fetchAll != false);

                // The uint is the count from the last batch only, not logs.Count. In the 1024,
                // 1024, 452 example it is 452, while the list holds all events read.
                return new Tuple<List<BS2Event>, uint, Exception>(logs, numberOfLogs, null);
            }
            catch (Exception ex)
            {
                return Tuple.Create<List<BS2Event>, uint, Exception>(logs, numberOfLogs, ex);
            }
        }

        #endregion

        #region OPERATOR SETTINGS

        public void SetAuthOperatorLevelEx(uint deviceID, string userID, int operatorLevel)
        {
            IntPtr userOperatorLevelPtr = IntPtr.Zero;
            try
            {
                // A one-element list is built so the same packing loop fits the SDK call that
                // takes an array and a count.
                List<string> operatorIDs = new List<string>();
                operatorIDs.Add(userID);

                // One struct is reused for every entry. Its userID bytes are cleared before each
                // copy so no bytes from an earlier ID remain.
                BS2AuthOperatorLevel authOperatorLevel = AllocateStructure<BS2AuthOperatorLevel>();
                Int32 size = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                // The buffer holds one struct per operator, so its size is the marshalled struct
                // size times the count.
                userOperatorLevelPtr = Marshal.AllocHGlobal(size * operatorIDs.Count);

                IntPtr arrayPtr = userOperatorLevelPtr;
                foreach (var operatorID in operatorIDs)
                {
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(operatorID);
                    Array.Clear(authOperatorLevel.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
                    // A UTF-8 ID longer than the userID array makes Array.Copy throw, which the
                    // catch logs; nothing is sent to the device.
                    Array.Copy(bytes, authOperatorLevel.userID, bytes.Length);

                    // The requested level is matched against three operator types, and any other
                    // value is stored as NONE.
                    if (operatorLevel == (int)BS2UserOperatorType.ALL_USER)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.ALL_USER;
                    }
                    else if (operatorLevel == (int)BS2UserOperatorType.USER_MANAGER)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.USER_MANAGER;
                    }
                    else if (operatorLevel == (int)BS2UserOperatorType.CONFIGURATION)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.CONFIGURATION;
                    }
                    else
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.NONE;
                    }

                    // fDeleteOld is false because the memory is freshly allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(authOperatorLevel, arrayPtr, false);
                    arrayPtr += size;
                }

                // The packed struct array and its count are passed to the SDK in one call.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_SetAuthOperatorLevelEx(sdkContext, deviceID, userOperatorLevelPtr, (UInt32)operatorIDs.Count);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(result.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while setting operator level into device [ID: " + deviceID.ToString() + "]: " + ex.Message);
            }
            finally
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so this is safe to run even when the
                // failure happened before the allocation.
                Marshal.FreeHGlobal(userOperatorLevelPtr);
            }
        }

        /// <summary>
        /// Method to support operator ID which is in integer format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="userID"></param>
        /// <param name="operatorLevel"></param>
        public void SetAuthOperatorLevelExV2(uint deviceID, uint userID, int operatorLevel)
        {
            IntPtr userOperatorLevelPtr = IntPtr.Zero;
            try
            {
                List<uint> operatorIDs = new List<uint>();
                operatorIDs.Add(userID);

                BS2AuthOperatorLevel authOperatorLevel = AllocateStructure<BS2AuthOperatorLevel>();
                Int32 size = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                userOperatorLevelPtr = Marshal.AllocHGlobal(size * operatorIDs.Count);

                IntPtr arrayPtr = userOperatorLevelPtr;
                foreach (var operatorID in operatorIDs)
                {
                    // The numeric ID is sent as its decimal text, so 1234 becomes the UTF-8 digits
                    // "1234" in the userID field, the same form the string overload sends.
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(operatorID.ToString());
                    Array.Clear(authOperatorLevel.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
                    Array.Copy(bytes, authOperatorLevel.userID, bytes.Length);

                    if (operatorLevel == (int)BS2UserOperatorType.ALL_USER)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.ALL_USER;
                    }
                    else if (operatorLevel == (int)BS2UserOperatorType.USER_MANAGER)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.USER_MANAGER;
                    }
                    else if (operatorLevel == (int)BS2UserOperatorType.CONFIGURATION)
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.CONFIGURATION;
                    }
                    else
                    {
                        authOperatorLevel.level = (byte)BS2UserOperatorType.NONE;
                    }

                    // Each struct is written into the unmanaged buffer, and the pointer then
                    // advances by its marshalled size.
                    Marshal.StructureToPtr(authOperatorLevel, arrayPtr, false);
                    arrayPtr += size;
                }

                // The same SDK call as the string overload is used; only the ID conversion above
                // differs.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_SetAuthOperatorLevelEx(sdkContext, deviceID, userOperatorLevelPtr, (UInt32)operatorIDs.Count);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(result.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while setting operator level into device [ID: " + deviceID.ToString() + "]: " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(userOperatorLevelPtr);
            }
        }

        // BS2_RemoveAuthOperatorLevelEx
        public void DelAuthOperatorLevelEx(uint deviceID, string userID)
        {
            IntPtr operatorIDsPtr = IntPtr.Zero;
            try
            {
                List<string> operatorIDs = new List<string>();
                operatorIDs.Add(userID);

                // Removal sends only user IDs, each in a fixed slot of BS2_USER_ID_SIZE bytes, not
                // whole operator-level structs.
                Int32 size = BS2Environment.BS2_USER_ID_SIZE;

                Byte[] userIdByte = new Byte[size];

                operatorIDsPtr = Marshal.AllocHGlobal(size * operatorIDs.Count);

                IntPtr arrayPtr = operatorIDsPtr;
                foreach (var operatorID in operatorIDs)
                {
                    Array.Clear(userIdByte, 0, userIdByte.Length);
                    Byte[] bytes = Encoding.UTF8.GetBytes(operatorID);
                    // Math.Min truncates an over-long ID to the slot size instead of throwing,
                    // unlike the set methods. Shorter IDs are zero-padded because the slot was
                    // cleared just before.
                    Array.Copy(bytes, userIdByte, Math.Min(bytes.Length, userIdByte.Length));

                    // The whole slot is written, padding included, so each entry in the buffer is
                    // exactly BS2_USER_ID_SIZE bytes.
                    Marshal.Copy(userIdByte, 0, arrayPtr, userIdByte.Length);

                    arrayPtr += size;
                }

                BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAuthOperatorLevelEx(sdkContext, deviceID, operatorIDsPtr, (UInt32)operatorIDs.Count);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(result.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while removing operator level from device [ID: " + deviceID.ToString() + "]: " + ex.Message);
            }
            finally
            {
                // Frees the buffer whether the call succeeded or threw; nothing is freed if it was
                // never allocated.
                Marshal.FreeHGlobal(operatorIDsPtr);
            }
        }

        /// <summary>
        /// Method to support operator ID which is in integer format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="userID"></param>
        public void DelAuthOperatorLevelExV2(uint deviceID, uint userID)
        {
            IntPtr operatorIDsPtr = IntPtr.Zero;
            try
            {
                List<uint> operatorIDs = new List<uint>();
                operatorIDs.Add(userID);

                Int32 size = BS2Environment.BS2_USER_ID_SIZE;

                Byte[] userIdByte = new Byte[size];

                operatorIDsPtr = Marshal.AllocHGlobal(size * operatorIDs.Count);

                IntPtr arrayPtr = operatorIDsPtr;
                foreach (var operatorID in operatorIDs)
                {
                    Array.Clear(userIdByte, 0, userIdByte.Length);
                    // The uint is converted to decimal text before encoding, so it fills the same
                    // kind of slot as a string ID.
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(operatorID.ToString());
                    Array.Copy(bytes, userIdByte, Math.Min(bytes.Length, userIdByte.Length));

                    Marshal.Copy(userIdByte, 0, arrayPtr, userIdByte.Length);

                    arrayPtr += size;
                }

                // Failure is logged by the catch and never rethrown to the caller.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAuthOperatorLevelEx(sdkContext, deviceID, operatorIDsPtr, (UInt32)operatorIDs.Count);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(result.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while removing operator level from device [ID: " + deviceID.ToString() + "]: " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(operatorIDsPtr);
            }
        }

        #endregion
    }
}
