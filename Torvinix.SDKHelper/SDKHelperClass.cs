/*
 * Wraps a native device SDK behind one context handle. InitializeSDK allocates and initializes
 * that context and registers the connection callbacks, ReleaseSDK frees it, and every SDK call in
 * between passes the same sdkContext. The discovery methods reset and report the shared
 * deviceSearchResult list, while ConnectDevice and AllowDevice consult connectedDevices and
 * waitingDevices, each under its own lock. The slave-device methods fetch a master's RS485 slave
 * table into native memory and walk it entry by entry; the add and remove variants change one
 * entry's enableOSDP flag and write the whole table back. Each public method catches its own
 * failures, stores the message in errorDescription and returns false or a failed tuple instead of
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Genetec.Sdk.Diagnostics.Logging;
using Genetec.Sdk.Diagnostics.Logging.Core;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Holds the message of the most recent caught exception from any method. A later success
        /// does not clear it, so it can describe a failure older than the last call.
        /// </summary>
        private string errorDescription = "";
        /// <summary>
        /// Native SDK context. It is IntPtr.Zero until InitializeSDK succeeds and goes back to zero
        /// after ReleaseSDK or a failed initialization; every SDK call below passes it unchanged.
        /// </summary>
        private IntPtr sdkContext = IntPtr.Zero;
        /// <summary>
        /// Instance logger created in the constructor. Most methods log their request, their SDK
        /// response and any caught error through it.
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// Ids accepted as connected. AllowDevice adds to it and both ConnectDevice(uint) and
        /// AllowDevice read it, always under connectedListLock.
        /// </summary>
        private readonly List<uint> connectedDevices = new List<uint>();
        /// <summary>
        /// Ids waiting to be allowed. AllowDevice checks this list and removes from it under
        /// waitingListLock; GetWaitingDevices hands out the list itself, not a copy.
        /// </summary>
        private readonly List<uint> waitingDevices = new List<uint>();
        /// <summary>
        /// Ids found by the latest search. Both search methods clear it before they start, and
        /// SearchDevicesEx keeps only devices whose id is in it.
        /// </summary>
        private readonly List<uint> deviceSearchResult = new List<uint>();

        /// <summary>
        /// Each list has its own lock object. AllowDevice takes the two locks one after the other
        /// and never holds both at the same time.
        /// </summary>
        private object waitingListLock = new object();
        private object connectedListLock = new object();
        private object logLock = new object();

        /// <summary>
        /// Event to raise when any device disconnect or connect
        /// </summary>
        public event EventHandler DeviceConnectionEvent
        {
            // Subscription is done under a lock, so two threads that subscribe at the same moment
            // cannot overwrite each other's combined delegate.
            add
            {
                lock (deviceConnectionEventLock)
                {
                    this.deviceConnectionEvent += value;
                }
            }
            // Removal uses the same lock as add, so add and remove on the backing delegate are
            // never interleaved.
            remove
            {
                lock (deviceConnectionEventLock)
                {
                    this.deviceConnectionEvent -= value;
                }
            }
        }
        /// <summary>
        /// Private lock that guards only the backing delegate of DeviceConnectionEvent.
        /// </summary>
        private readonly object deviceConnectionEventLock = new object();
        private EventHandler deviceConnectionEvent;

        /// <summary>
        /// These delegates are kept in fields while they are registered with native code. A
        /// delegate that nothing references can be garbage-collected while the SDK still holds a
        /// pointer to it.
        /// </summary>
        private API.OnDeviceFound deviceFoundCallback = null;
        private API.OnDeviceAccepted deviceAcceptedCallback = null;
        private API.OnDeviceConnected deviceConnectedCallback = null;
        private API.OnDeviceDisconnected deviceDisconnectedCallback = null;
        private API.OnCheckGlobalAPBViolation cbCheckGlobalAPBViolation = null;
        private API.OnLogReceivedEx cbOnLogReceivedEx = null;

        /// <summary>
        /// Default constructor of Torvinix device Manager class
        /// </summary>
        public SDKHelperClass()
        {
            // The logger is created once for each instance and tagged with a fixed source name,
            // which then appears in every trace this class writes.
            _logger = Logger.CreateInstanceLogger(this, "TORVINIX DEVICE MANAGER");
        }

        /// <summary>
        /// Get Last Error description
        /// </summary>
        /// <returns></returns>
        public string GetLastErrorDescription()
        {
            // Returns the stored text only. It does not say which call failed or whether the
            // latest call failed at all.
            return errorDescription;
        }

        /// <summary>
        /// Get list of available devices
        /// </summary>
        /// <returns></returns>
        public List<uint> GetAvailableDevices()
        {
            // Returns the live field rather than a copy, so the caller sees later clears and
            // additions and shares the list with the search methods.
            return deviceSearchResult;
        }

        /// <summary>
        /// Get list of waiting devices
        /// </summary>
        /// <returns></returns>
        public List<uint> GetWaitingDevices()
        {
            // Returns the live list without taking waitingListLock, so a reader can observe
            // AllowDevice removing entries while it reads.
            return waitingDevices;
        }


        /// <summary>
        /// Function to initialize the SDK for every server access.
        /// </summary>
        ///
        /// <param name="argServerPort">
        /// Server listening port from Devices
        /// </param>
        ///
        /// <returns>
        /// Boolean (true or false)
        /// </returns>
        ///
        /// <example>
        /// InitializeSDK(51212);
        /// </example>
        /// 
        public bool InitializeSDK(ushort argServerPort)
        {
            // The steps must run in this order: allocate, set the port, initialize, register
            // listeners. The port is applied before BS2_Initialize, and listeners need an
            // initialized context.
            try
            {
                _logger.TraceInformation("Initializing Torvinix device manager with server port: " + argServerPort.ToString());
                //Allocate context
                sdkContext = API.BS2_AllocateContext();
                // A zero handle means allocation failed. Throwing here sends control to the catch
                // block, which returns false with this message.
                if (sdkContext == IntPtr.Zero)
                {
                    throw new Exception("Can't allocate sdk context.");
                }

                //SDK pre-initialization
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_SetServerPort(sdkContext, argServerPort);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Pre SDK initialization failed with : " + errorCode.ToString());
                }

                //SDK initialization
                errorCode = (BS2ErrorCode)API.BS2_Initialize(sdkContext);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("SDK initialization failed with : " + errorCode.ToString());
                }

                //Register callback functions/methods
                deviceFoundCallback = new API.OnDeviceFound(DeviceFound);
                deviceAcceptedCallback = new API.OnDeviceAccepted(DeviceAccepted);
                deviceConnectedCallback = new API.OnDeviceConnected(DeviceConnected);
                deviceDisconnectedCallback = new API.OnDeviceDisconnected(DeviceDisconnected);

                // One call registers all four callbacks against the context. A failure here still
                // leaves an initialized context, which the catch block then releases.
                errorCode = (BS2ErrorCode)API.BS2_SetDeviceEventListener(sdkContext, deviceFoundCallback, deviceAcceptedCallback, deviceConnectedCallback, deviceDisconnectedCallback);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Can't register a callback functions/methods to a sdk.: " + errorCode.ToString());
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error while initializing Torvinix device manager!");
                errorDescription = e.Message;
                // Any failure after allocation releases the context and resets the field to zero,
                // so the instance returns to its uninitialized state.
                if (sdkContext != IntPtr.Zero)
                {
                    API.BS2_ReleaseContext(sdkContext);
                    sdkContext = IntPtr.Zero;
                }
                return false;
            }
        }

        /// <summary>
        /// Function to Release the SDK from the server.
        /// </summary>
        ///
        /// <returns>
        /// n/a
        /// </returns>
        ///
        /// <example>
        /// n/a
        /// </example>
        public void ReleaseSDK()
        {
            try
            {
                _logger.TraceInformation("Releaseing Torvinix device manager!");
                // Release Context
                if (sdkContext != IntPtr.Zero)
                {
                    // The context is released before the callback fields are cleared. The
                    // delegates therefore stay reachable for as long as the context they were
                    // registered with exists.
                    API.BS2_ReleaseContext(sdkContext);
                    sdkContext = IntPtr.Zero;
                }

                // Clearing these fields lets the delegates be collected. InitializeSDK builds new
                // ones on its next call.
                deviceFoundCallback = null;
                deviceAcceptedCallback = null;
                deviceConnectedCallback = null;
                deviceDisconnectedCallback = null;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error while releasing the Torvinix device manager!");
                errorDescription = e.Message;
            }
        }

        /// <summary>
        /// Function to set device search Time out
        /// </summary>
        /// <param name="argSeconds"></param>
        /// <returns></returns>
        public bool SetDeviceSearchTimeOut(uint argSeconds)
        {
            try
            {
                _logger.TraceInformation("Request received to set timeout value for device search. Parameters: [Timeout Value: " + argSeconds.ToString() + "]");
                // Start device searching
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_SetDeviceSearchingTimeout(sdkContext, argSeconds);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Request to set timeout for device search failed with : " + errorCode.ToString());
                }
                _logger.TraceDebug("Response to set timeout value for device search [Timeout Value: " + argSeconds.ToString() + "]: " + errorCode.ToString());
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error while setting timeout value for device search!");
                errorDescription = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Function to Search for currently available devices in network
        /// </summary>
        ///
        /// <returns>
        /// Success flag and the list of discovered device ids
        /// </returns>
        ///
        /// <example>
        /// SearchDevices();
        /// </example>
        /// 
        public Tuple<bool, List<uint>> SearchDevices()
        {
            try
            {
                _logger.TraceInformation("Request received to search available devices into subnet");
                // The shared result list is emptied first, so it holds only ids added during or
                // after this search. Callers holding the list from GetAvailableDevices see it
                // empty at this point.
                deviceSearchResult.Clear();
                // Start device searching
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_SetDeviceSearchingTimeout(sdkContext, 10);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Request to set timeout for device search failed with : " + errorCode.ToString());
                }

                errorCode = (BS2ErrorCode)API.BS2_SearchDevices(sdkContext);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Search device request failed with : " + errorCode.ToString());
                }
                _logger.TraceDebug(new Genetec.Sdk.Diagnostics.Logging.TraceEntry() { Message = "Response to search device request: " + errorCode.ToString(), DetailedMessage = "Discovered Devices: \n" + string.Join("," + Environment.NewLine, deviceSearchResult) });
                // The tuple holds the shared list itself, so its contents can still change after
                // this method returns. On failure the list slot is null.
                return new Tuple<bool, List<uint>>(true, deviceSearchResult);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error while searching available torvinix devices in subnet!");
                errorDescription = e.Message;
                return new Tuple<bool, List<uint>>(false, null);
            }
        }

        /// <summary>
        /// Returns a named tuple: success flag, the caught exception (null on success), and one
        /// (DeviceId, ProductName, LocalIP, Port) entry for each device that passes the filter
        /// below.
        /// </summary>
        public (bool Success,Exception Ex, List<(uint DeviceId, string ProductName, string LocalIP, string Port)> DeviceDetails) SearchDevicesEx(uint searchTimeout)
        {
            // Created before the try block, so whatever was collected before a failure is still
            // returned in the failure tuple.
            List<(uint DeviceId, string ProductName, string LocalIP, string Port)> _deviceDetails = new List<(uint DeviceId, string ProductName, string LocalIP, string Port)>();
            IntPtr devicePtr = IntPtr.Zero;
            uint deviceCount = 0;
            try
            {
                _logger.TraceInformation("Request received to search available devices into subnet");
                // Clearing the list before the search matters for the filter below: only devices
                // whose id enters deviceSearchResult during this search can appear in the result.
                deviceSearchResult.Clear();
                // Start device searching
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_SetDeviceSearchingTimeout(sdkContext, searchTimeout);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Request to set timeout for device search failed with : {errorCode}");
                }

                errorCode = (BS2ErrorCode)API.BS2_SearchDevices(sdkContext);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Search device request failed with : {errorCode}");
                }
                _logger.TraceDebug(new Genetec.Sdk.Diagnostics.Logging.TraceEntry() { Message = "Response to search device request: " + errorCode.ToString(), DetailedMessage = "Discovered Devices: \n" + string.Join("," + Environment.NewLine, deviceSearchResult) });
                //Get the device count and device information of searched devices.

                errorCode = (BS2ErrorCode)API.BS2_GetDevices(sdkContext, out devicePtr, out deviceCount);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Get details of searched devices failed with : {errorCode}");
                }
                if (deviceCount > 0)
                {
                    for (uint uiCnt = 0; uiCnt < deviceCount; uiCnt++)
                    {
                        BS2SimpleDeviceInfo deviceInfo;
                        // Ids are read as consecutive 4-byte integers. For example, entry 2 is
                        // read at byte offset 8 from devicePtr.
                        uint deviceID = (uint)Marshal.ReadInt32(devicePtr, (int)uiCnt * 4);
                        // A failure for any single device aborts the whole loop. Devices that
                        // passed the filter before it stay in the returned list.
                        errorCode = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out deviceInfo);
                        if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception($"Get details of searched devices failed with : {errorCode} for device [Id: {deviceID}]");
                        }
                        // BitConverter writes the uint in machine byte order, and IPAddress reads
                        // the bytes as they come. For example, on a little-endian host the value
                        // 0x167100CB becomes the bytes CB 00 71 16, which read as 203.0.113.22.
                        string RemoteIP = new IPAddress(BitConverter.GetBytes(deviceInfo.connectedIP)).ToString();
                        string LocalIP = new IPAddress(BitConverter.GetBytes(deviceInfo.ipv4Address)).ToString();
                        string Port = deviceInfo.port.ToString();
                        // A type missing from productNameDictionary gets the UNKNOWN entry's name
                        // with the raw type appended. For example, type 99 gives that name
                        // followed by "(99)".
                        string ProductName = API.productNameDictionary.ContainsKey((BS2DeviceTypeEnum)deviceInfo.type) ? API.productNameDictionary[(BS2DeviceTypeEnum)deviceInfo.type] : API.productNameDictionary[BS2DeviceTypeEnum.UNKNOWN] + "(" + deviceInfo.type.ToString() + ")";

                        if (!LocalIP.Equals("0.0.0.0") && !LocalIP.Equals("255.255.255.255"))
                        {
                            if (RemoteIP.Equals("255.255.255.255") || RemoteIP.Equals("0.0.0.0"))
                            {
                                if (deviceSearchResult.Contains(deviceID))
                                {
                                    _deviceDetails.Add((deviceID, ProductName, LocalIP, Port));
                                }
                            }
                        }
                    }
                }
                // A success with an empty list is possible: either no devices answered, or none of
                // them passed the filter.
                return (true, null, _deviceDetails);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error while searching available torvinix devices in subnet!");
                errorDescription = e.Message;
                return (false, e, _deviceDetails);
            }
            finally
            {
                // The id array comes from the SDK, so it is freed with BS2_ReleaseObject. If
                // BS2_GetDevices failed before setting the pointer, nothing is freed.
                if (devicePtr != IntPtr.Zero)
                {
                    API.BS2_ReleaseObject(devicePtr);
                }
            }
        }
        /// <summary>
        /// Function to Connect the device by using ID
        /// </summary>
        ///
        /// <param name="deviceId">
        /// Device ID
        /// </param>
        ///
        /// <returns>
        /// Boolean (true or false)
        /// </returns>
        ///
        /// <example>
        /// ConnectDevice(51211);
        /// </example>
        /// 
        public bool ConnectDevice(uint deviceId)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                _logger.TraceInformation("Request received to connect device using device id [Deviec ID: " + deviceId.ToString() + "]");
                // List.Find returns 0 when nothing matches. An id that is in the list therefore
                // compares equal, and so does an id of 0 even when the list is empty.
                lock (connectedListLock)
                {
                    if (connectedDevices.Find(id => id == deviceId) == deviceId)
                    {
                        // A device already accepted by AllowDevice returns true without contacting
                        // the SDK. The finally block still logs the elapsed time.
                        return true;
                    }
                }
                // The lock is released before this call, so the SDK connect runs without holding
                // connectedListLock. This method does not add the id to connectedDevices.
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_ConnectDevice(sdkContext, deviceId);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Device connection request failed with : " + errorCode.ToString());
                }
                _logger.TraceDebug("Response to connect device using device id [Deviec ID: " + deviceId.ToString() + "]: " + errorCode.ToString());
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Device connection request using device id failed for Device ID : " + deviceId.ToString());
                errorDescription = e.Message;
                return false;
            }
            finally
            {
                // Runs on every path, including the early return above. It logs the elapsed
                // TimeSpan as a string.
                _logger.TracePerformance($"Device connection request using device id [{deviceId.ToString()}] completed within: {sw.Elapsed.ToString()} milliseconds.");
            }
        }

        /// <summary>
        /// Function to connect the device by using device IP
        /// </summary>
        ///
        /// <param name="deviceIP">
        /// Device IP
        /// </param>
        /// <param name="deviceId">
        /// Connected device ID
        /// </param>
        /// <param name="devicePort">
        /// Device Port
        /// </param>
        ///
        /// <returns>
        /// Boolean (true or false)
        /// </returns>
        ///
        /// <example>
        /// ConnectDevice("203.0.113.22", out deviceId, 51211);
        /// </example>
        /// 
        public bool ConnectDevice(string deviceIP, out uint deviceId, ushort devicePort = 51211)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The local variable receives the SDK's id. The out parameter is assigned only on
                // the success path and in the catch block, which sets it to 0.
                uint _deviceId = 0;
                _logger.TraceInformation("Request received to connect device using device IP [IP: " + deviceIP + "] [Port: " + devicePort.ToString() + "]");
                //check argument
                if (!IPAddress.TryParse(deviceIP, out _))
                {
                    throw new Exception("Invalid device IP address: " + deviceIP);
                }
                // devicePort is a ushort, so this check can fail only for 0; no value can exceed
                // 65535.
                if (devicePort <= 0 || devicePort > 65535)
                {
                    throw new Exception("Invalid device port: " + devicePort.ToString());
                }

                // The SDK takes the address as an ANSI string in unmanaged memory. The buffer is
                // freed right after the call returns, whatever the result.
                IntPtr deviceAddress = Marshal.StringToHGlobalAnsi(deviceIP);
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_ConnectDeviceViaIP(sdkContext, deviceAddress, devicePort, out _deviceId);
                Marshal.FreeHGlobal(deviceAddress);
                // BS_SDK_ERROR_EXIST is accepted as success, so this method returns true with the
                // id the SDK wrote out.
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS && errorCode != BS2ErrorCode.BS_SDK_ERROR_EXIST)
                {
                    throw new Exception("Device connection request failed with : " + errorCode.ToString());
                }
                _logger.TraceDebug("Response to connect device using device IP [IP: " + deviceIP + "] [Port: " + devicePort.ToString() + "]: " + errorCode.ToString());
                deviceId = _deviceId;
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Device connection request using device IP failed for [IP: " + deviceIP + "] [Port: " + devicePort.ToString() + "]");
                // Callers always get an id: 0 on failure, so a returned id of 0 alongside false
                // means no device was connected.
                deviceId = 0;
                errorDescription = e.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance($"Device connection request using device IP [IP: {deviceIP}] [Port: {devicePort.ToString()}] completed within: {sw.Elapsed.ToString()}");
            }
        }

        /// <summary>
        /// Function to disconnect the device
        /// </summary>
        ///
        /// <param name="deviceId">
        /// Device ID
        /// </param>
        ///
        /// <returns>
        /// Boolean (true or false)
        /// </returns>
        ///
        /// <example>
        /// DisconnectDevice(51211);
        /// </example>
        ///
        /// 
        public bool DisconnectDevice(uint deviceId)
        {
            try
            {
                _logger.TraceInformation("Request received to diconnect device [Deviec ID: " + deviceId.ToString() + "]");
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_DisconnectDevice(sdkContext, deviceId);
                // BS_SDK_ERROR_CANNOT_FIND_DEVICE is accepted, so disconnecting an id the SDK does
                // not know still returns true. The local lists are left unchanged.
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS && errorCode != BS2ErrorCode.BS_SDK_ERROR_CANNOT_FIND_DEVICE)
                {
                    throw new Exception("Device disconnection request failed with : " + errorCode.ToString());
                }
                _logger.TraceDebug("Response to disconnect device [Deviec ID: " + deviceId.ToString() + "]: " + errorCode.ToString());
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Device disconnection request failed for Device ID : " + deviceId.ToString());
                errorDescription = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Function to Allow device connection
        /// </summary>
        ///
        /// <param name="deviceId">
        /// Device ID
        /// </param>
        ///
        /// <returns>
        /// Boolean (true or false)
        /// </returns>
        ///
        /// <example>
        /// AllowDevice(51211);
        /// </example>
        /// 
        public bool AllowDevice(uint deviceId)
        {
            try
            {
                _logger.TraceInformation("Request received to allow device [Deviec ID: " + deviceId.ToString() + "]");
                // A device already in connectedDevices skips the waiting-list check entirely. Its
                // waiting entry, if any, is still removed below.
                bool isDeviceExistInConnectedList = false;
                lock (connectedListLock)
                {
                    if (connectedDevices.Find(id => id == deviceId) == deviceId)
                    {
                        isDeviceExistInConnectedList = true;
                    }
                }
                if (!isDeviceExistInConnectedList)
                {
                    bool isDeviceExistInWaitingList = false;
                    lock (waitingListLock)
                    {
                        // As with the connected list, Find returns 0 when nothing matches, so an
                        // id of 0 always counts as waiting.
                        if (waitingDevices.Find(id => id == deviceId) == deviceId)
                        {
                            isDeviceExistInWaitingList = true;
                        }
                    }
                    if (!isDeviceExistInWaitingList)
                    {
                        // An id found in neither list cannot be allowed. The method returns false
                        // and stores this message.
                        throw new Exception("Device is not in waiting list");
                    }
                    lock (connectedListLock)
                    {
                        // Find returning 0 means the id is not yet present, so the add happens at
                        // most once even if two threads reach this point.
                        if (connectedDevices.Find(id => id == deviceId) == 0)
                        {
                            connectedDevices.Add(deviceId);
                        }
                    }
                }
                // Removal is done under the waiting lock after the connected lock has been
                // released. The id therefore appears in connectedDevices before it leaves
                // waitingDevices.
                lock (waitingListLock)
                {
                    uint id = waitingDevices.Find(d => d == deviceId);
                    if (id == deviceId)
                    {
                        waitingDevices.Remove(id);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Request to allow device failed for Device ID : " + deviceId.ToString());
                errorDescription = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Function to search the RS485 slave devices of a master device
        /// </summary>
        ///
        /// <param name="argMasterDeviceId">
        /// Master device ID
        /// </param>
        ///
        /// <returns>
        /// Success flag, list of slave devices (ID, product name, connected) and the error if any
        /// </returns>
        ///
        /// <example>
        /// SearchSlaveDevices(51211);
        /// </example>
        ///
        /// 
        public Tuple<bool, List<Tuple<uint, string, bool>>, Exception> SearchSlaveDevices(uint argMasterDeviceId)
        {
            // Native buffer filled by the slave query. It is freed in the finally block on every
            // path.
            IntPtr deviceCfgPtr = IntPtr.Zero;
            uint returnedObjCount = 0;
            uint devicecount = 0;
            Stopwatch sw = Stopwatch.StartNew();
            bool _bExDeviceSupport = false;
            try
            {
                _logger.TraceInformation("Request received to search RS485 slave devices for device [ID: " + argMasterDeviceId.ToString() + "]");
                var slaveDevices = new List<Tuple<uint, string, bool>>();
                BS2ErrorCode errorCode = (BS2ErrorCode)0;
                // BS_SDK_ERROR_NOT_SUPPORTED is tolerated because only basicInfo.type is used
                // below. Any other error aborts.
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, argMasterDeviceId, out BS2SimpleDeviceInfo basicInfo, out BS2SimpleDeviceInfoEx deviceInfoEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err.ToString());
                }

                // Only a CORESTATION_40 master uses the extended slave query and the extended
                // entry layout; every other type uses BS2_GetSlaveDevice. The flag chosen here
                // decides the struct size used for the walk.
                if (basicInfo.type == (ushort)BS2DeviceTypeEnum.CORESTATION_40)
                {
                    _bExDeviceSupport = true;
                    // The extended query is passed 255 as its third argument and reports both a
                    // returned-object count and a device count. Only devicecount is used for the
                    // walk.
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveExDevice(sdkContext, argMasterDeviceId, 255u, out deviceCfgPtr, out returnedObjCount, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Error while searching Slave Devices (BS2_GetSlaveExDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                else
                {
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveDevice(sdkContext, argMasterDeviceId, out deviceCfgPtr, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Error while searching Slave Devices (BS2_GetSlaveDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                _logger.TraceDebug(new Genetec.Sdk.Diagnostics.Logging.TraceEntry() { Message = "Response received from search RS485 slave devices for device [ID: " + argMasterDeviceId.ToString() + "]", DetailedMessage = "Discovered Device Count: \n" + devicecount.ToString() });
                if (devicecount > 0)
                {
                    var bufferPtr = deviceCfgPtr;
                    // The entry size decides the stride. For example, with an entry size of 20
                    // bytes, entry 3 would start 60 bytes past deviceCfgPtr.
                    int size_slave = _bExDeviceSupport ? Marshal.SizeOf(typeof(BS2Rs485SlaveDeviceEX)) : Marshal.SizeOf(typeof(BS2Rs485SlaveDevice));
                    for (int uiCnt = 0; uiCnt < devicecount; uiCnt++)
                    {
                        if (!_bExDeviceSupport)
                        {
                            BS2Rs485SlaveDevice slaveInfo = (BS2Rs485SlaveDevice)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDevice));
                            // Each result is (device id, product name, connected), where connected
                            // is true only when the byte equals 1. Unknown types get the UNKNOWN
                            // name with the raw type appended.
                            slaveDevices.Add(Tuple.Create(slaveInfo.deviceID, API.productNameDictionary.ContainsKey((BS2DeviceTypeEnum)slaveInfo.deviceType) ? API.productNameDictionary[(BS2DeviceTypeEnum)slaveInfo.deviceType] : API.productNameDictionary[BS2DeviceTypeEnum.UNKNOWN] + "(" + slaveInfo.deviceType.ToString() + ")", slaveInfo.connected == 1));
                        }
                        else
                        {
                            BS2Rs485SlaveDeviceEX slaveInfoEx = (BS2Rs485SlaveDeviceEX)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDeviceEX));
                            slaveDevices.Add(Tuple.Create(slaveInfoEx.deviceID, API.productNameDictionary.ContainsKey((BS2DeviceTypeEnum)slaveInfoEx.deviceType) ? API.productNameDictionary[(BS2DeviceTypeEnum)slaveInfoEx.deviceType] : API.productNameDictionary[BS2DeviceTypeEnum.UNKNOWN] + "(" + slaveInfoEx.deviceType.ToString() + ")", slaveInfoEx.connected == 1));
                        }
                        //Get next info
                        bufferPtr = (IntPtr)((long)bufferPtr + size_slave);
                    }
                }

                // With zero slaves this still succeeds, returning an empty list. On failure the
                // list slot is null and the exception is returned.
                return new Tuple<bool, List<Tuple<uint, string, bool>>, Exception>(true, slaveDevices, null);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while searching RS485 slave devices for device [ID: " + argMasterDeviceId.ToString() + "]");
                errorDescription = ex.Message;
                return new Tuple<bool, List<Tuple<uint, string, bool>>, Exception>(false, null, ex);
            }
            finally
            {
                if (deviceCfgPtr != IntPtr.Zero)
                {
                    API.BS2_ReleaseObject(deviceCfgPtr);
                }
                _logger.TracePerformance($"Search RS485 slave devices for device [ID: {argMasterDeviceId.ToString()}] request completed within: {sw.Elapsed.ToString()}");
            }
        }

        /// <summary>
        /// Function to enable an RS485 slave device on a master device
        /// </summary>
        ///
        /// <param name="argMasterDeviceId">
        /// Master device ID
        /// </param>
        /// <param name="argReqSlaveDevices">
        /// Slave device ID
        /// </param>
        ///
        /// <returns>
        /// Success flag and the error if any
        /// </returns>
        ///
        /// <example>
        /// AddSlaveDevices(51211, 51212);
        /// </example>
        ///
        /// 
        public Tuple<bool, Exception> AddSlaveDevices(uint argMasterDeviceId, uint argReqSlaveDevices)
        {
            // Same query and layout choice as SearchSlaveDevices. Here, though, the buffer is
            // edited in place and sent back to the master.
            IntPtr deviceCfgPtr = IntPtr.Zero;
            uint returnedObjCount = 0;
            uint devicecount = 0;
            bool _bExDeviceSupport = false;
            // Channel sent with BS2_SetSlaveExDevice. It stays 0 unless a matching entry is
            // changed, so the channel comes from the single entry this call enables.
            byte _ExPort = 0;
            try
            {
                BS2ErrorCode errorCode = (BS2ErrorCode)0;
                _logger.TraceInformation("Request received to add RS485 slave devices for device [ID: " + argMasterDeviceId.ToString() + "] [Slave device id: " + argReqSlaveDevices.ToString() + "] ");
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, argMasterDeviceId, out BS2SimpleDeviceInfo basicInfo, out BS2SimpleDeviceInfoEx deviceInfoEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err.ToString());
                }

                if (basicInfo.type == (ushort)BS2DeviceTypeEnum.CORESTATION_40)
                {
                    _bExDeviceSupport = true;
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveExDevice(sdkContext, argMasterDeviceId, 255u, out deviceCfgPtr, out returnedObjCount, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while searching Slave Devices (BS2_GetSlaveExDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                else
                {
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveDevice(sdkContext, argMasterDeviceId, out deviceCfgPtr, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while searching Slave Devices (BS2_GetSlaveDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                if (devicecount > 0)
                {
                    var bufferPtr = deviceCfgPtr;
                    int size_slave = _bExDeviceSupport ? Marshal.SizeOf(typeof(BS2Rs485SlaveDeviceEX)) : Marshal.SizeOf(typeof(BS2Rs485SlaveDevice));
                    for (int uiCnt = 0; uiCnt < devicecount; uiCnt++)
                    {
                        if (!_bExDeviceSupport)
                        {
                            BS2Rs485SlaveDevice slaveInfo = (BS2Rs485SlaveDevice)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDevice));
                            // Only the requested slave, and only if it is not already enabled,
                            // gets enableOSDP set to 1. All other entries are written back exactly
                            // as they were read.
                            if (slaveInfo.deviceID == argReqSlaveDevices && slaveInfo.enableOSDP != 1)
                            {
                                slaveInfo.enableOSDP = 1;
                                // Copies the edited struct over the same slot in the native
                                // buffer. Passing false means the old contents are not freed
                                // before being overwritten.
                                Marshal.StructureToPtr(slaveInfo, bufferPtr, false);
                            }
                        }
                        else
                        {
                            BS2Rs485SlaveDeviceEX slaveInfoEx = (BS2Rs485SlaveDeviceEX)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDeviceEX));
                            if (slaveInfoEx.deviceID == argReqSlaveDevices && slaveInfoEx.enableOSDP != 1)
                            {
                                _ExPort = slaveInfoEx.channelInfo;
                                slaveInfoEx.enableOSDP = 1;
                                Marshal.StructureToPtr(slaveInfoEx, bufferPtr, false);
                            }
                        }
                        //Get next info
                        bufferPtr = (IntPtr)((long)bufferPtr + size_slave);
                    }

                    // The whole table, with its original count, is sent back in one call, so every
                    // slave's setting is rewritten, not just the changed one.
                    if (_bExDeviceSupport)
                    {
                        errorCode = (BS2ErrorCode)API.BS2_SetSlaveExDevice(sdkContext, argMasterDeviceId, _ExPort, deviceCfgPtr, devicecount);
                        // BS_SDK_ERROR_EXIST from the set call is accepted as success. The remove
                        // path does not accept it.
                        if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS && errorCode != BS2ErrorCode.BS_SDK_ERROR_EXIST)
                        {
                            throw new Exception($"Error while adding Slave Devices (BS2_SetSlaveExDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                        }
                    }
                    else
                    {
                        errorCode = (BS2ErrorCode)API.BS2_SetSlaveDevice(sdkContext, argMasterDeviceId, deviceCfgPtr, devicecount);
                        if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS && errorCode != BS2ErrorCode.BS_SDK_ERROR_EXIST)
                        {
                            throw new Exception($"Error while adding Slave Devices (BS2_SetSlaveDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                        }
                    }
                    return new Tuple<bool, Exception>(true, null);
                }
                // Reached only when the master reports no slaves. A requested id that is absent
                // from a non-empty table instead resends the table unchanged and returns success.
                throw new Exception("No slave device found!");
            }
            catch (Exception ex)
            {
                // Failures here are stored in errorDescription and returned, but not written to
                // the logger.
                errorDescription = ex.Message;
                return new Tuple<bool, Exception>(false, ex);
            }
            finally
            {
                if (deviceCfgPtr != IntPtr.Zero)
                {
                    API.BS2_ReleaseObject(deviceCfgPtr);
                }
            }
        }

        /// <summary>
        /// Function to disable an RS485 slave device on a master device
        /// </summary>
        ///
        /// <param name="argMasterDeviceId">
        /// Master device ID
        /// </param>
        /// <param name="argReqSlaveDevices">
        /// Slave device ID
        /// </param>
        ///
        /// <returns>
        /// Success flag and the error if any
        /// </returns>
        ///
        /// <example>
        /// RemoveSlaveDevices(51211, 51212);
        /// </example>
        ///
        /// 
        public Tuple<bool, Exception> RemoveSlaveDevices(uint argMasterDeviceId, uint argReqSlaveDevices)
        {
            // Mirrors AddSlaveDevices, but clears enableOSDP on the matching entry instead of
            // setting it.
            IntPtr deviceCfgPtr = IntPtr.Zero;
            uint returnedObjCount = 0;
            uint devicecount = 0;
            bool _bExDeviceSupport = false;
            byte _ExPort = 0;
            try
            {
                BS2ErrorCode errorCode = (BS2ErrorCode)0;
                _logger.TraceInformation("Request received to remove RS485 slave devices from device [ID: " + argMasterDeviceId.ToString() + "] [Slave device id: " + argReqSlaveDevices.ToString() + "] ");
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, argMasterDeviceId, out BS2SimpleDeviceInfo basicInfo, out BS2SimpleDeviceInfoEx deviceInfoEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS && err != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err.ToString());
                }

                if (basicInfo.type == (ushort)BS2DeviceTypeEnum.CORESTATION_40)
                {
                    _bExDeviceSupport = true;
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveExDevice(sdkContext, argMasterDeviceId, 255u, out deviceCfgPtr, out returnedObjCount, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while searching Slave Devices (BS2_GetSlaveExDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                else
                {
                    errorCode = (BS2ErrorCode)API.BS2_GetSlaveDevice(sdkContext, argMasterDeviceId, out deviceCfgPtr, out devicecount);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while searching Slave Devices (BS2_GetSlaveDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                    }
                }
                if (devicecount > 0)
                {
                    var bufferPtr = deviceCfgPtr;
                    int size_slave = _bExDeviceSupport ? Marshal.SizeOf(typeof(BS2Rs485SlaveDeviceEX)) : Marshal.SizeOf(typeof(BS2Rs485SlaveDevice));
                    for (int uiCnt = 0; uiCnt < devicecount; uiCnt++)
                    {
                        if (!_bExDeviceSupport)
                        {
                            BS2Rs485SlaveDevice slaveInfo = (BS2Rs485SlaveDevice)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDevice));
                            // Only an entry that matches the id and is currently enabled is
                            // changed. If the slave is already disabled, the table is sent back
                            // unchanged.
                            if (slaveInfo.deviceID == argReqSlaveDevices && slaveInfo.enableOSDP == 1)
                            {
                                slaveInfo.enableOSDP = 0;
                                Marshal.StructureToPtr(slaveInfo, bufferPtr, false);
                            }
                        }
                        else
                        {
                            BS2Rs485SlaveDeviceEX slaveInfoEx = (BS2Rs485SlaveDeviceEX)Marshal.PtrToStructure(bufferPtr, typeof(BS2Rs485SlaveDeviceEX));
                            if (slaveInfoEx.deviceID == argReqSlaveDevices && slaveInfoEx.enableOSDP == 1)
                            {
                                slaveInfoEx.enableOSDP = 0;
                                // The channel is taken from the entry being disabled. If no entry
                                // matches, the extended set call receives channel 0.
                                _ExPort = slaveInfoEx.channelInfo;
                                Marshal.StructureToPtr(slaveInfoEx, bufferPtr, false);
                            }
                        }
                        //Get next info
                        bufferPtr = (IntPtr)((long)bufferPtr + size_slave);
                    }
                    if (_bExDeviceSupport)
                    {
                        // Unlike the add path, any non-success code, including BS_SDK_ERROR_EXIST,
                        // fails the removal.
                        errorCode = (BS2ErrorCode)API.BS2_SetSlaveExDevice(sdkContext, argMasterDeviceId, _ExPort, deviceCfgPtr, devicecount);
                        if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception($"Error while removing Slave Devices (BS2_SetSlaveExDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                        }
                    }
                    else
                    {
                        errorCode = (BS2ErrorCode)API.BS2_SetSlaveDevice(sdkContext, argMasterDeviceId, deviceCfgPtr, devicecount);
                        if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception($"Error while removing Slave Devices (BS2_SetSlaveDevice) for [" + argMasterDeviceId.ToString() + "]: " + errorCode.ToString());
                        }
                    }
                    return new Tuple<bool, Exception>(true, null);
                }
                // As in AddSlaveDevices, only an empty slave table reaches this throw. An unknown
                // slave id still returns success.
                throw new Exception("No slave device found!");
            }
            catch (Exception ex)
            {
                errorDescription = ex.Message;
                return new Tuple<bool, Exception>(false, ex);
            }
            finally
            {
                // The buffer from the get call is freed after the set call has used it, on
                // success, on failure, and when no slaves were found.
                if (deviceCfgPtr != IntPtr.Zero)
                {
                    API.BS2_ReleaseObject(deviceCfgPtr);
                }
            }
        }
    }
}
