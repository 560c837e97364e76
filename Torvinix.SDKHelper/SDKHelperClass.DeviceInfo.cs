/*
 * Wraps native SDK calls made for one device id: searching, listing, adding and removing Wiegand
 * device ids, reading capabilities and reading model data, plus callbacks that track found,
 * accepted and connected device ids. Each public method calls API with the shared sdkContext,
 * turns a failing BS2ErrorCode into an exception and catches it in the same method, so callers get
 * a success flag and the exception instead of a throw; GetDeviceCapabilities instead returns null
 * and sets errorDescription. Id arrays cross the native boundary as packed 4-byte integers: arrays
 * returned by the SDK are released with BS2_ReleaseObject, and arrays sent to it are allocated
 * with AllocHGlobal and freed after the call. The connect and disconnect callbacks update
 * connectedDevices under its lock and then raise deviceConnectionEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Torvinix.ModelHelper.Models;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        #region Wiegand Features

        /// <summary>
        /// Returns (true, list) on success even when the list is empty, and (false, whatever was
        /// collected so far, exception) on failure, so callers must check the flag rather than rely
        /// on a null list.
        /// </summary>
        public Tuple<bool, List<AvailableWiegandDevices>, Exception> SearchWiegandDevice(uint deviceId)
        {
            // Created before the try so the catch block can still hand back this list.
            List<AvailableWiegandDevices> availableWiegandDevice = new List<AvailableWiegandDevices>();
            try
            {
                IntPtr devicePtr = IntPtr.Zero;
                uint deviceCount = 0;

                BS2ErrorCode status = (BS2ErrorCode)API.BS2_SearchWiegandDevices(sdkContext, deviceId, out devicePtr,
                    out deviceCount);

                if (status != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while Searching Wiegand Devices (BS2_SearchWiegandDevices): " +
                                        status.ToString());
                }
                // With a count of zero nothing is read or released, and the empty list is returned
                // as a success.
                if (deviceCount > 0)
                {
                    for (int i = 0; i < deviceCount; i++)
                    {
                        // The SDK buffer is a packed array of 32-bit ids, so entry i sits at byte
                        // offset i * 4; for example, with three devices the offsets are 0, 4 and
                        // 8.
                        uint wiegandDeviceId =
                            Convert.ToUInt32(System.Runtime.InteropServices.Marshal.ReadInt32(devicePtr, i * 4));
                        availableWiegandDevice.Add(new AvailableWiegandDevices
                        {
                            Index = i, WiegandDeviceID = wiegandDeviceId
                        });
                    }

                    // Releases the SDK-owned buffer only after every entry has been copied into
                    // managed objects.
                    API.BS2_ReleaseObject(devicePtr);
                    return new Tuple<bool, List<AvailableWiegandDevices>, Exception>(true, availableWiegandDevice,
                        null);
                }
                else
                {
                    return new Tuple<bool, List<AvailableWiegandDevices>, Exception>(true, availableWiegandDevice,
                        null);
                }
            }
            catch (Exception ex)
            {
                return new Tuple<bool, List<AvailableWiegandDevices>, Exception>(false, availableWiegandDevice, ex);
            }
        }

        /// <summary>
        /// Parses the given strings into ids and sends them in one native call; strings that are
        /// empty or fail UInt32.TryParse are skipped, so {"12", "", "x", "7"} sends just 12 and 7.
        /// </summary>
        public Tuple<bool, Exception> AddWiegandDevice(uint deviceId, String[] wiegandDeviceIds)
        {
            try
            {
                List<uint> addingDeviceIds = new List<uint>();
                foreach (string deviceIdString in wiegandDeviceIds)
                {
                    uint result = 0;
                    if (deviceIdString.Length > 0 && UInt32.TryParse(deviceIdString, out result))
                    {
                        addingDeviceIds.Add(result);
                    }
                }

                // When no string parses, the native call is skipped entirely and the method still
                // reports success.
                if (addingDeviceIds.Count > 0)
                {
                    // Unmanaged buffer of 4 bytes per id, filled in the same packed layout the SDK
                    // returns from its search and get calls.
                    IntPtr ids = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * addingDeviceIds.Count);
                    for (int i = 0; i < addingDeviceIds.Count; i++)
                    {
                        // The uint is cast to int only because WriteInt32 takes an int; the same
                        // 32 bits are written.
                        System.Runtime.InteropServices.Marshal.WriteInt32(ids, i * 4, (int)addingDeviceIds[i]);
                    }

                    BS2ErrorCode status = (BS2ErrorCode)API.BS2_AddWiegandDevices(sdkContext, deviceId, ids,
                        (uint)addingDeviceIds.Count);
                    // Frees the buffer before the status is checked, so it is also released when
                    // the call reports an error.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ids);
                    if (status != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Error while adding Wiegand Device (BS2_AddWiegandDevices): " +
                                            status.ToString());
                    }
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Unlike SearchWiegandDevice, a count of zero is treated as a failure here, and on any
        /// failure the list in the result is null rather than empty.
        /// </summary>
        public Tuple<bool, List<AvailableWiegandDevices>, Exception> GetWiegandDevice(uint deviceId)
        {
            try
            {
                IntPtr devicePtr = IntPtr.Zero;
                uint deviceCount = 0;
                List<AvailableWiegandDevices> addedWiegandDevices = new List<AvailableWiegandDevices>();

                BS2ErrorCode status = (BS2ErrorCode)API.BS2_GetWiegandDevices(sdkContext, deviceId, out devicePtr,
                    out deviceCount);

                if (status != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Wiegand Devices (BS2_GetWiegandDevices): " +
                                        status.ToString());
                }

                if (deviceCount > 0)
                {
                    // Same 4-byte stride reading as in SearchWiegandDevice.
                    for (int i = 0; i < deviceCount; i++)
                    {
                        uint wiegandDeviceId =
                            Convert.ToUInt32(System.Runtime.InteropServices.Marshal.ReadInt32(devicePtr, i * 4));
                        addedWiegandDevices.Add(new AvailableWiegandDevices { Index = i, WiegandDeviceID = wiegandDeviceId });
                    }

                    // Releases the SDK buffer once every id has been copied out.
                    API.BS2_ReleaseObject(devicePtr);
                }
                else
                {
                    // Thrown inside the try, so it reaches the caller as (false, null, exception)
                    // rather than propagating.
                    throw new Exception("There is no wiegand device in the device.");
                }

                return new Tuple<bool, List<AvailableWiegandDevices>, Exception>(true,
                    addedWiegandDevices, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, List<AvailableWiegandDevices>, Exception>(false, null, ex);
            }
        }

        /// <summary>
        /// Mirrors AddWiegandDevice: unparsable or empty strings are dropped, nothing is sent when
        /// none remain, and success is reported in that case.
        /// </summary>
        public Tuple<bool, Exception> RemoveWiegandDevice(uint deviceId, String[] wiegandDeviceIds)
        {
            try
            {
                List<uint> removingDeviceIds = new List<uint>();
                foreach (string deviceIdString in wiegandDeviceIds)
                {
                    uint result = 0;
                    if (deviceIdString.Length > 0 && UInt32.TryParse(deviceIdString, out result))
                        removingDeviceIds.Add(result);
                }

                if (removingDeviceIds.Count > 0)
                {
                    // Unmanaged buffer of 4 bytes per id in the SDK's packed layout.
                    IntPtr ids = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * removingDeviceIds.Count);
                    for (int i = 0; i < removingDeviceIds.Count; i++)
                    {
                        System.Runtime.InteropServices.Marshal.WriteInt32(ids, i * 4, (int)removingDeviceIds[i]);
                    }

                    BS2ErrorCode status = (BS2ErrorCode)API.BS2_RemoveWiegandDevices(sdkContext, deviceId, ids,
                        (uint)removingDeviceIds.Count);
                    // Freed before the status check so both the success and error paths release
                    // it.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ids);
                    if (status != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Error while Removing Wiegand Device (BS2_RemoveWiegandDevices): " +
                                            status.ToString());
                    }
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }
        #endregion

        /// <summary>
        /// List&lt;uint&gt;.Find returns default(uint), 0, when no element matches, so the id is
        /// appended only when it is not already present.
        /// </summary>
        private void DeviceFound(uint deviceID)
        {
            // This list is updated without taking a lock, unlike the waiting and connected lists
            // below.
            if (deviceSearchResult.Find(id => id == deviceID) == 0)
                deviceSearchResult.Add(deviceID);
        }

        /// <summary>
        /// Adds the id to waitingDevices once, under waitingListLock, using the same Find-returns-0
        /// test for absence.
        /// </summary>
        private void DeviceAccepted(uint deviceID)
        {
            lock (waitingListLock)
            {
                if (waitingDevices.Find(id => id == deviceID) == 0)
                    waitingDevices.Add(deviceID);
            }
        }

        /// <summary>
        /// Records the id in connectedDevices if absent, then raises deviceConnectionEvent with
        /// deviceConnected set to true.
        /// </summary>
        void DeviceConnected(uint deviceID)
        {
            lock (connectedListLock)
            {
                if (connectedDevices.Find(id => id == deviceID) == 0)
                {
                    // new device
                    connectedDevices.Add(deviceID);
                }
            }

            // The handler is copied under deviceConnectionEventLock and invoked after the lock is
            // released, so a concurrent unsubscribe cannot clear it between the null check and the
            // call, and handlers run without that lock held.
            EventHandler temp;
            lock (deviceConnectionEventLock)
            {
                temp = deviceConnectionEvent;
            }

            if (temp != null)
            {
                temp(this, new DeviceConnectionEventArgs
                {
                    deviceID = deviceID,
                    deviceConnected = true
                });
            }
        }

        /// <summary>
        /// Find returns the id itself when it is present, so only a listed id is removed; the event
        /// with deviceConnected set to false is raised either way.
        /// </summary>
        void DeviceDisconnected(uint deviceID)
        {
            lock (connectedListLock)
            {
                if (connectedDevices.Find(id => id == deviceID) == deviceID)
                {
                    // remove disconnected device
                    connectedDevices.Remove(deviceID);
                }
            }

            // Same copy-then-invoke pattern as in DeviceConnected.
            EventHandler temp;
            lock (deviceConnectionEventLock)
            {
                temp = deviceConnectionEvent;
            }

            if (temp != null)
            {
                temp(this, new DeviceConnectionEventArgs
                {
                    deviceID = deviceID,
                    deviceConnected = false
                });
            }
        }


        /// <summary>
        /// Builds a DeviceAbilities from three native queries (capabilities, basic device info and
        /// input config) and returns null on any failure, leaving the message in errorDescription.
        /// </summary>
        public DeviceAbilities GetDeviceCapabilities(uint deviceId)
        {
            try
            {
                // Blocks the calling thread for five seconds before the first query, so every call
                // takes at least that long.
                System.Threading.Thread.Sleep(5000);
                BS2DeviceCapabilities deviceCapabilities;
                BS2ErrorCode status =
                    ((BS2ErrorCode)API.BS2_GetDeviceCapabilities(sdkContext, deviceId,
                        out deviceCapabilities));
                // NOT_SUPPORTED is let through, so the fields read below come from whatever the
                // native call left in the out structure.
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting device capabilities: " + status.ToString());
                }


                BS2SimpleDeviceInfo deviceInfo;
                status =
                    ((BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceId,
                        out deviceInfo));
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("GetDeviceCapabilities failed with : " + status.ToString());
                }

                // Reader count is 0 for the listed controller and module types and 1 for every
                // other type.
                byte maxreaders = 1;
                if (deviceInfo.type == (byte)BS2DeviceTypeEnum.CORESTATION_40 || deviceInfo.type == (byte)BS2DeviceTypeEnum.IM_120 || deviceInfo.type == (byte)BS2DeviceTypeEnum.SECURE_IO_2 || deviceInfo.type == (byte)BS2DeviceTypeEnum.DOOR_MODULE_20 || deviceInfo.type == (byte)BS2DeviceTypeEnum.DOOR_MODULE_21 || deviceInfo.type == (byte)BS2DeviceTypeEnum.OUTPUT_MODULE || deviceInfo.type == (byte)BS2DeviceTypeEnum.INPUT_MODULE || deviceInfo.type == (byte)BS2DeviceTypeEnum.IO_DEVICE)
                {
                    maxreaders = 0;
                }
                else
                {
                    maxreaders = 1;
                }

                byte inputport = 0;
                BS2InputConfig deviceInputConfig;
                // The input port count prefers the input config's numInputs; only when that call
                // returns NOT_SUPPORTED does it fall back to the capabilities' maxInputPorts.
                status =
                    ((BS2ErrorCode)API.BS2_GetInputConfig(sdkContext, deviceId,
                        out deviceInputConfig));

                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("GetDeviceCapabilities failed with : " + status.ToString());
                }
                if (status == BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    inputport = deviceInputConfig.numInputs;
                }
                else
                {
                    inputport = deviceCapabilities.maxInputPorts;
                }

                // For SECURE_IO_2 the queried values are overridden: input ports become 2 and
                // relays 1, whatever the device reported.
                if (deviceInfo.type == (int)BS2DeviceTypeEnum.SECURE_IO_2)
                {
                    inputport = 2;
                    deviceCapabilities.maxRelays = 1;
                }

                // Each supported flag below is the bitwise AND of a capability mask with one enum
                // flag, narrowed to a byte, rather than a separate boolean.
                return new DeviceAbilities
                {
                    maxInputPorts = inputport, // Maximum number of supported input ports  
                    maxOutputPorts = deviceCapabilities.maxOutputPorts, // Maximum number of supported output ports 
                    maxRelays = deviceCapabilities.maxRelays,
                    maxReaders = maxreaders,
                    extendedMode = deviceCapabilities.authSupported.extendedMode,
                    authSupported = new AuthSupported
                    {
                        auth = deviceCapabilities.authSupported.auth
                    }, // Various credential (such as Card, Fingerprint and Face)
                    maxRS485Channels = deviceCapabilities.maxRS485Channels, // Maximum number of supported RS-485 channels  

                    //Bitmask field that indicates which system feature is supported
                    cameraSupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.CAMERA),
                    tamperSupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.TAMPER),
                    wlanSupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.WIRELESS_LAN),
                    displaySupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.DISPLAY),
                    thermalSupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.THERMAL),
                    maskSupported = (byte)(deviceCapabilities.systemSupported &
                                           (uint)BS2SystemFunctionSupported.WEARING_MASK_DETECTION),
                    faceExSupported = (byte)(deviceCapabilities.systemSupported &
                                             (uint)BS2SystemFunctionSupported.FACE_EX),
                    voipExSupported =
                        (byte)(deviceCapabilities.systemSupported & (uint)BS2SystemFunctionSupported.VOIP_EX),

                    //Bitmask field that indicates which function is supported
                    rtspSupported =
                        (byte)(deviceCapabilities.functionSupported & (uint)BS2CommFunctionSupported.RTSP),
                    lfdSupported =
                        (byte)(deviceCapabilities.functionSupported & (uint)BS2CommFunctionSupported.LFD),
                    visualQRSupported =
                        (byte)(deviceCapabilities.functionSupported & (uint)BS2CommFunctionSupported.VISUAL_QR),

                    // Bitmask field that indicates which main board function is supported
                    enableLicenseFuncSupported =
                        (byte)(deviceCapabilities.functionExSupported &
                               (uint)BS2MainBoardFunctionSupported.SECUREIO_SETTABLE),
                    osdpStandardCentralSupported =
                        (byte)(deviceCapabilities.functionExSupported &
                               (uint)BS2MainBoardFunctionSupported.SECUREIO_CENTALIZED)
                };
            }
            catch (Exception ex)
            {
                // The exception is not returned; callers see only null and must read
                // errorDescription for the reason.
                errorDescription = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Combines extended device info, the full configuration, factory config and the card model
        /// derived from the factory model name into a SuDeviceSettings; on failure it returns
        /// (false, null, exception).
        /// </summary>
        public Tuple<bool, SuDeviceSettings, Exception> GetDeviceInfo(uint deviceId)
        {
            try
            {
                SuDeviceSettings deviceSettings = new SuDeviceSettings();

                BS2SimpleDeviceInfo deviceInfoForModel;
                BS2SimpleDeviceInfoEx deviceInfoEx;
                BS2ErrorCode status =
                    ((BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId,
                        out deviceInfoForModel,
                        out deviceInfoEx));
                // NOT_SUPPORTED is tolerated here and in the calls below, so later steps may work
                // on out values the SDK did not fill.
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " +
                                        status.ToString());
                }

                // Setting every bit of configMask requests every configuration section in one
                // BS2_GetConfig call.
                var config = Util.AllocateStructure<BS2Configs>();
                config.configMask = 0xFFFFFFFF;
                int configSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BS2Configs));

                status = (BS2ErrorCode)API.BS2_GetConfig(sdkContext, deviceId, ref config);
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetConfig): " +
                                        status.ToString());
                }

                BS2FactoryConfig factoryConfig;
                status = ((BS2ErrorCode)API.BS2_GetFactoryConfig(sdkContext, deviceId, out factoryConfig));
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Factory Configuration (BS2_GetFactoryConfig) [" +
                                        deviceId.ToString() + "]: " +
                                        status.ToString());
                }

                ushort cardModel = 0;
                // The factory model name bytes are decoded as UTF-8, trailing NUL padding is
                // trimmed, and the text is copied into an unmanaged ANSI string for
                // BS2_GetCardModel.
                IntPtr modelName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(Encoding.UTF8
                    .GetString(factoryConfig.modelName).TrimEnd('\0'));
                status = ((BS2ErrorCode)API.BS2_GetCardModel(modelName, out cardModel));
                // Freed right after the call, before the status check, so the string is released
                // on both paths.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(modelName);
                if (status != BS2ErrorCode.BS_SDK_SUCCESS &&
                    status != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Card Model (BS2_GetCardModel) [" +
                                        deviceId.ToString() + "]: " +
                                        status.ToString());
                }

                deviceSettings.deviceid = deviceId;
                // The product name is looked up by the numeric device type reported by
                // BS2_GetDeviceInfoEx, while devicetype below stores that same number as text.
                deviceSettings.devicetypemodel =
                    API.productNameDictionary[(BS2DeviceTypeEnum)deviceInfoForModel.type].ToString();
                deviceSettings.devicetype = deviceInfoForModel.type.ToString();
                deviceSettings.cardmodel = cardModel.ToString();
                // The model text comes from the factoryConfig inside the full BS2Configs read
                // above, not from the separate BS2_GetFactoryConfig result, and has control
                // characters such as NUL padding removed.
                deviceSettings.devicemodel =
                    Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(config.factoryConfig.modelName));

                return new Tuple<bool, SuDeviceSettings, Exception>(true, deviceSettings, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, SuDeviceSettings, Exception>(false, null, ex);
            }
        }
    }
}
