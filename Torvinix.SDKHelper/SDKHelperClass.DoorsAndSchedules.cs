/*
 * Pushes card-reader settings, doors, access schedules and access groups into a device through the
 * device SDK's API calls, all using the shared sdkContext of this partial class. Each public
 * method wraps its calls in try/catch and reports through a Tuple: the first item is success and
 * the second is the caught exception. The create-or-update methods add the device-side id as a
 * third item. Doors and schedules are matched by a case-insensitive, trimmed name read from a
 * zero-padded byte buffer. A match is rewritten under its existing id; otherwise a new id is
 * derived from the ids already on the device. The removal methods send their ids as arrays of
 * 32-bit values, either unmanaged or managed depending on the API call.
 */
using System;
using Genetec.Sdk.Diagnostics.Logging.Core;
using System.Text;
using System.Collections.Generic;
using Torvinix.ModelHelper;
using System.Runtime.InteropServices;
using Torvinix.ModelHelper.Models;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Reads the device's current card and Wiegand settings, overlays the fields taken from
        /// argCardConfig, and writes both back, so fields not touched here keep their device
        /// values. Every SDK step accepts BS_SDK_ERROR_NOT_SUPPORTED and carries on. Any other
        /// error code throws, is logged, and the method returns (false, exception) instead of
        /// propagating it.
        /// </summary>
        public Tuple<bool, Exception> SetCardConfiguration(uint argDeviceID, CardConfig argCardConfig, IntegrationClients argClientCode = IntegrationClients.NEXTAGE)
        {
            try
            {
                BS2CardConfig pCardCfg;
                BS2ErrorCode rc = (BS2ErrorCode)API.BS2_GetCardConfig(sdkContext, argDeviceID, out pCardCfg);

                // A NOT_SUPPORTED result does not stop the method; pCardCfg is then used and later
                // written back in whatever state the out call left it.
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("Error while getting Device Card Configuration (BS2_GetCardConfig) [" + argDeviceID.ToString() + "]: " + rc.ToString());
                }

                BS2WiegandConfig pWiegandCfg;
                // Both configs are read before either is changed, so a failure in this read throws
                // before anything is written to the device.
                rc = (BS2ErrorCode)API.BS2_GetWiegandConfig(sdkContext, argDeviceID, out pWiegandCfg);

                if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_GetWiegandConfig: " + rc.ToString());
                }

                // The CSN format flag and byte order are copied for every client code. The factory
                // and card model block below runs only for the two client codes in the next
                // condition.
                pCardCfg.useWiegandFormat = argCardConfig.csnCardConfig.useformatType;
                pCardCfg.byteOrder = argCardConfig.csnCardConfig.byteOrder;

                // Any client code other than these two skips the card model lookup, leaving
                // formatID, dataType, useSecondaryKey and the mifare fields exactly as read from
                // the device.
                if (argClientCode == IntegrationClients.GENETEC || argClientCode == IntegrationClients.INGEM)
                {
                    BS2FactoryConfig pFactoryCfg;
                    rc = (BS2ErrorCode)API.BS2_GetFactoryConfig(sdkContext, argDeviceID, out pFactoryCfg);

                    if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while getting Device Factory Configuration (BS2_GetFactoryConfig) [" + argDeviceID.ToString() + "]: " + rc.ToString());
                    }
                    UInt16 cardModel = 0;
                    // modelName arrives as a byte buffer. It is decoded as UTF-8, stripped of
                    // trailing NUL padding, and re-marshalled as a NUL-terminated ANSI string
                    // because BS2_GetCardModel takes a pointer. The HGlobal is freed right after
                    // the call and before rc is checked, so the error throw below leaves nothing
                    // allocated.
                    IntPtr modelName = Marshal.StringToHGlobalAnsi(Encoding.UTF8.GetString(pFactoryCfg.modelName).TrimEnd('\0'));
                    rc = (BS2ErrorCode)API.BS2_GetCardModel(modelName, out cardModel);
                    Marshal.FreeHGlobal(modelName);

                    if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while getting Device Card Model (BS2_GetCardModel) [" + argDeviceID.ToString() + "]: " + rc.ToString());
                    }

                    // Card models 0, 1, 4 and 5 get formatID 1, dataType 0 and no secondary key.
                    // Only 0, 4 and 5 go on to the mifare settings, so model 1 stops after those
                    // three fields. Any other model value leaves the card config unchanged.
                    switch (cardModel)
                    {
                        case 0:
                        case 1:
                        case 4:
                        case 5:
                            {
                                pCardCfg.formatID = 1;
                                pCardCfg.dataType = 0;
                                pCardCfg.useSecondaryKey = 0;

                                switch (cardModel)
                                {
                                    case 0:
                                    case 4:
                                    case 5:
                                        {
                                            // Sets the mifare start block and six-byte primary key
                                            // per client code, writing each key byte into the
                                            // existing primaryKey array by index. Only the first
                                            // branch also sets smartCardByteOrder; the second
                                            // keeps the device value.
                                            if (argClientCode == IntegrationClients.GENETEC)
                                            {
                                                pCardCfg.smartCardByteOrder = 0;
                                                pCardCfg.mifare.startBlockIndex = 56;
                                                pCardCfg.mifare.primaryKey[0] = 0xa9;
                                                pCardCfg.mifare.primaryKey[1] = 0xb8;
                                                pCardCfg.mifare.primaryKey[2] = 0xc7;
                                                pCardCfg.mifare.primaryKey[3] = 0xd6;
                                                pCardCfg.mifare.primaryKey[4] = 0xe0;
                                                pCardCfg.mifare.primaryKey[5] = 0xff;
                                            }
                                            else if (argClientCode == IntegrationClients.INGEM)
                                            {
                                                pCardCfg.mifare.startBlockIndex = 5;
                                                pCardCfg.mifare.primaryKey[0] = 0;
                                                pCardCfg.mifare.primaryKey[1] = 0;
                                                pCardCfg.mifare.primaryKey[2] = 0;
                                                pCardCfg.mifare.primaryKey[3] = 0;
                                                pCardCfg.mifare.primaryKey[4] = 0;
                                                pCardCfg.mifare.primaryKey[5] = 0;
                                            }
                                            break;
                                        }
                                    default:
                                        break;
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }

                // A useformatType of 1 selects a CSN Wiegand format, and the stored index is one
                // more than csnWiegandFormat: format 0 becomes index 1, and format 2 becomes 3.
                // Any other useformatType writes index 0.
                if (argCardConfig.csnCardConfig.useformatType == 1)
                {
                    pWiegandCfg.wiegandCSNIndex = (byte)(argCardConfig.csnCardConfig.csnWiegandFormat + 1);
                }
                else
                {
                    pWiegandCfg.wiegandCSNIndex = 0;
                }

                // The card mask comes from InputWiegandFormatType over the requested input mask
                // list and replaces whatever mask the device held.
                pWiegandCfg.wiegandCardMask = InputWiegandFormatType(argCardConfig.wiegandCardConfig.inputmaskformatlist);
                // Card config is written before Wiegand config. If the card write fails, the
                // Wiegand write is skipped. A Wiegand write failure, however, leaves the new card
                // config already on the device.
                rc = (BS2ErrorCode)API.BS2_SetCardConfig(sdkContext, argDeviceID, ref pCardCfg);

                if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_SetCardConfig: " + rc.ToString());
                }

                rc = (BS2ErrorCode)API.BS2_SetWiegandConfig(sdkContext, argDeviceID, ref pWiegandCfg);

                if (rc != BS2ErrorCode.BS_SDK_SUCCESS && rc != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("BS2_SetWiegandConfig: " + rc.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                // Unlike the door, schedule and access-rule methods below, failures here are
                // logged with the device id before being returned.
                _logger.TraceError(ex, "Error while setting card configuration into device [ID: " + argDeviceID.ToString() + "]");
                return new Tuple<bool, Exception>(false, ex);
            }
        }
        /// <summary>
        /// Fetches every door on the device and looks for one whose name matches argDoorConf.name,
        /// ignoring case and surrounding spaces; a match is rewritten in place under its existing
        /// doorID. If none matches, a new door is written with an id one past the highest doorID
        /// seen. Returns (true, null, doorId) on success and (false, exception, 0) on any failure.
        /// </summary>
        public Tuple<bool, Exception, UInt32> CreateOrUpdateDoorInDevice(uint deviceId, DeviceDoorConfiguration argDoorConf)
        {
            uint newDoorId = 0;
            try
            {
                IntPtr pDoorHead = IntPtr.Zero;
                UInt32 nDoor = 0;

                // BS2_GetAllDoor yields a native block of nDoor contiguous BS2Door structs, which
                // is read by pointer stepping and handed back with BS2_ReleaseObject. Unlike the
                // card config path, NOT_SUPPORTED counts as an error here.
                BS2ErrorCode rc = (BS2ErrorCode)API.BS2_GetAllDoor(sdkContext, deviceId, out pDoorHead, out nDoor);
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("CreateOrUpdateDoorInDevice failed with : " + rc.ToString());
                }
                IntPtr pDoor = pDoorHead;
                int sizeOfDoor = Marshal.SizeOf(typeof(BS2Door));
                bool doorExist = false;
                uint maxDoorId = 0;
                // Walks the native array by advancing pDoor by the marshalled struct size.
                // maxDoorId is only complete when no name matches; a successful update breaks out
                // early, but then the creation path that needs maxDoorId does not run.
                for (int i = 0; i < nDoor; i++)
                {
                    BS2Door door = (BS2Door)Marshal.PtrToStructure(pDoor, typeof(BS2Door));
                    maxDoorId = Math.Max(maxDoorId, door.doorID);
                    string fetchedName = "";
                    // The name buffer is zero-padded. Scanning back from the end finds the last
                    // non-zero byte and decodes only up to it, so "Lobby" followed by zeros
                    // becomes "Lobby".
                    for (int z = door.name.Length - 1; z >= 0; z--)
                    {
                        if (door.name[z] != 0)
                        {
                            fetchedName = Encoding.UTF8.GetString(door.name, 0, z + 1);
                            break;
                        }
                    }
                    // Both sides are uppercased and trimmed, so " lobby " matches "LOBBY". The
                    // first matching door wins, and later doors with the same name are never
                    // examined.
                    if (fetchedName.ToUpper().Trim().Equals(argDoorConf.name.ToUpper().Trim()))
                    {
                        doorExist = true;
                        newDoorId = door.doorID;
                        door.entryDeviceID = argDoorConf.entryDeviceID;
                        door.exitDeviceID = argDoorConf.exitDeviceID;
                        // On update, a null relay, sensor or button in the request clears that
                        // member to device 0, port 0 and switch type 0 rather than keeping the
                        // device's old wiring.
                        if (argDoorConf.relay != null)
                        {
                            door.relay.deviceID = argDoorConf.relay.deviceID;
                            door.relay.port = argDoorConf.relay.port;
                        }
                        else
                        {
                            door.relay.deviceID = 0;
                            door.relay.port = 0;
                        }
                        if (argDoorConf.sensor != null)
                        {
                            door.sensor.deviceID = argDoorConf.sensor.deviceID;
                            door.sensor.port = argDoorConf.sensor.port;
                            door.sensor.switchType = argDoorConf.sensor.switchType;
                        }
                        else
                        {
                            door.sensor.deviceID = 0;
                            door.sensor.port = 0;
                            door.sensor.switchType = 0;
                        }
                        if (argDoorConf.button != null)
                        {
                            door.button.deviceID = argDoorConf.button.deviceID;
                            door.button.port = argDoorConf.button.port;
                            door.button.switchType = argDoorConf.button.switchType;
                        }
                        else
                        {
                            door.button.deviceID = 0;
                            door.button.port = 0;
                            door.button.switchType = 0;
                        }
                        door.autoLockTimeout = argDoorConf.autoLockTimeout;
                        door.heldOpenTimeout = argDoorConf.heldOpenTimeout;
                        door.instantLock = argDoorConf.instantLock;
                        door.lockFlags = argDoorConf.lockFlags;
                        door.unlockFlags = argDoorConf.unlockFlags;
                        door.unconditionalLock = argDoorConf.unconditionalLock;                        

                        // The single door is marshalled into a newly allocated HGlobal block sized
                        // for doors.Count structs, laid out back to back as BS2_SetDoor receives
                        // them. StructureToPtr's false argument means nothing is freed from the
                        // fresh, uninitialised memory first.
                        List<BS2Door> doors = new List<BS2Door>() { door };
                        int outLength = Marshal.SizeOf(typeof(BS2Door));
                        IntPtr pBSXData = Marshal.AllocHGlobal(outLength * doors.Count);
                        IntPtr pTempData = pBSXData;

                        foreach (BS2Door item in doors)
                        {
                            Marshal.StructureToPtr(item, pTempData, false);
                            pTempData = (IntPtr)((Int64)pTempData + outLength);
                        }
                        rc = (BS2ErrorCode)API.BS2_SetDoor(sdkContext, deviceId, pBSXData, (UInt32)doors.Count);

                        // The buffer is freed whether or not the call succeeded. On success the
                        // loop breaks and the native door list is released after the loop. On
                        // failure it is released here, because the throw skips that later release.
                        Marshal.FreeHGlobal(pBSXData);
                        if (rc == BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            break;
                        }
                        else
                        {
                            API.BS2_ReleaseObject(pDoorHead);
                            throw new Exception("CreateOrUpdateDoorInDevice failed with : " + rc.ToString());
                        }
                    }
                    pDoor = (IntPtr)((Int64)pDoor + sizeOfDoor);
                }
                API.BS2_ReleaseObject(pDoorHead);


                // Creation path: the new id is the highest existing doorID plus one. For example,
                // doors 1, 2 and 7 give 8, and a device with no doors gives 1.
                if (doorExist == false)
                {
                    uint tempNewId = maxDoorId + 1;                               

                    BS2Door tempDoor = Util.AllocateStructure<BS2Door>();     

                    tempDoor.doorID = tempNewId;                              

                    newDoorId = tempNewId;

                    // The name is UTF-8 encoded into the cleared fixed-length buffer. A name whose
                    // bytes exceed the length of tempDoor.name makes Array.Copy throw, which the
                    // catch turns into (false, exception, 0).
                    byte[] name = Encoding.UTF8.GetBytes(argDoorConf.name);   

                    Array.Clear(tempDoor.name, 0, BS2Environment.BS2_DOOR_NAME_LEN);  

                    Array.Copy(name, tempDoor.name, name.Length);                   
                    tempDoor.entryDeviceID = argDoorConf.entryDeviceID;
                    tempDoor.exitDeviceID = argDoorConf.exitDeviceID;
                    // Unlike the update path, a null relay, sensor or button here leaves that
                    // member as Util.AllocateStructure produced it instead of writing zeros.
                    if (argDoorConf.relay != null)
                    {
                        tempDoor.relay.deviceID = argDoorConf.relay.deviceID;
                        tempDoor.relay.port = argDoorConf.relay.port;
                    }
                    if (argDoorConf.sensor != null)
                    {
                        tempDoor.sensor.deviceID = argDoorConf.sensor.deviceID;
                        tempDoor.sensor.port = argDoorConf.sensor.port;
                        tempDoor.sensor.switchType = argDoorConf.sensor.switchType;
                    }
                    if (argDoorConf.button != null)
                    {
                        tempDoor.button.deviceID = argDoorConf.button.deviceID;
                        tempDoor.button.port = argDoorConf.button.port;
                        tempDoor.button.switchType = argDoorConf.button.switchType;
                    }
                    tempDoor.autoLockTimeout = argDoorConf.autoLockTimeout;
                    tempDoor.heldOpenTimeout = argDoorConf.heldOpenTimeout;
                    tempDoor.instantLock = argDoorConf.instantLock;
                    tempDoor.lockFlags = argDoorConf.lockFlags;
                    tempDoor.unlockFlags = argDoorConf.unlockFlags;
                    tempDoor.unconditionalLock = argDoorConf.unconditionalLock;

                    // Uses the same single-struct marshalling as the update branch, and the buffer
                    // is again freed before rc is checked.
                    List<BS2Door> doors = new List<BS2Door>() { tempDoor };                                     
                    int outLength = Marshal.SizeOf(typeof(BS2Door));                                            
                    IntPtr pBSXData = Marshal.AllocHGlobal(outLength * doors.Count);                            
                                                                                                                
                    IntPtr pTempData = pBSXData;                                                                
                                                                                                                
                    foreach (BS2Door item in doors)                                                             
                    {                                                                                           
                        Marshal.StructureToPtr(item, pTempData, false);                                         
                        pTempData = (IntPtr)((Int64)pTempData + outLength);                                     
                    }                                                                                           
                                                                                                                
                    rc = (BS2ErrorCode)API.BS2_SetDoor(sdkContext, deviceId, pBSXData, (UInt32)doors.Count);    
                    Marshal.FreeHGlobal(pBSXData);
                    if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("CreateOrUpdateDoorInDevice failed with : " + rc.ToString());
                    }
                }
                // newDoorId holds either the matched door's id or the newly created one; the catch
                // returns 0 in its place.
                return new Tuple<bool, Exception, UInt32>(true, null, newDoorId);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception, UInt32>(false, ex, 0);
            }
        }
        /// <summary>
        /// Writes the single door id into an unmanaged array sized for doorIdList.Count 32-bit
        /// entries and asks the device to remove it. Any non-success code, NOT_SUPPORTED included,
        /// becomes (false, exception).
        /// </summary>
        public Tuple<bool, Exception> RemoveDoorFromDevice(uint deviceId, uint argDoorId)
        {
            try
            {
                List<uint> doorIdList = new List<uint>() { argDoorId };
                IntPtr pBSXArray = Marshal.AllocHGlobal(sizeof(uint) * doorIdList.Count);
                IntPtr pTempArray = pBSXArray;
                foreach (UInt32 item in doorIdList)
                {
                    // Each id is written as a 4-byte int and the pointer advanced by 4, matching
                    // the sizeof(uint) used for the allocation.
                    Marshal.WriteInt32(pTempArray, (int)item);
                    pTempArray = (IntPtr)((Int64)pTempArray + 4);
                }
                BS2ErrorCode rc = (BS2ErrorCode)API.BS2_RemoveDoor(sdkContext, deviceId, pBSXArray, (UInt32)doorIdList.Count);
                Marshal.FreeHGlobal(pBSXArray);
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("RemoveDoorFromDevice failed with : " + rc.ToString());
                }
                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }
        /// <summary>
        /// Reads all access schedules, finds one whose name matches ignoring case and surrounding
        /// spaces, and writes a freshly built schedule under that id, or under a new id when
        /// nothing matches. Nothing from the old schedule is merged in: the written schedule holds
        /// only what argScheduleConf supplies, with the holiday schedule count set to zero.
        /// </summary>
        public Tuple<bool, Exception, UInt32> CreateOrUpdateScheduleInDevice(uint deviceId, DeviceScheduleConfiguration argScheduleConf)
        {
            uint newScheduleId = 0;
            try
            {
                CSP_BS2Schedule[] pScheduleHead = new CSP_BS2Schedule[0];
                UInt32 nSchedule = 0;
                // This wrapper hands back a managed CSP_BS2Schedule array plus a count, so unlike
                // the door path there is no native list to release.
                BS2ErrorCode rc = API.CSP_BS2_GetAllAccessSchedule(sdkContext, deviceId, out pScheduleHead, out nSchedule);
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("CreateOrUpdateScheduleInDevice failed with : " + rc.ToString());
                }
                bool scheduleExist = false;
                for (UInt32 i = 0; i < nSchedule; i++)
                {
                    CSP_BS2Schedule schedule = pScheduleHead[i];
                    string fetchedName = "";
                    for (int z = schedule.name.Length - 1; z >= 0; z--)
                    {
                        if (schedule.name[z] != 0)
                        {
                            fetchedName = Encoding.UTF8.GetString(schedule.name, 0, z + 1);
                            break;
                        }
                    }
                    // The first name match supplies the id and ends the scan; later schedules with
                    // the same name are not checked.
                    if (fetchedName.ToUpper().Trim().Equals(argScheduleConf.name.ToUpper().Trim()))
                    {
                        scheduleExist = true;
                        newScheduleId = schedule.id;
                        break;
                    }
                }

                // The new id is one more than the largest existing id, but never below 2. For
                // example, ids 2 and 5 give 6. An empty device, or one holding only id 0 or 1,
                // gives 2.
                if (scheduleExist == false)
                {
                    newScheduleId = 0;
                    for (int i = 0; i < nSchedule; i++)
                    {
                        if (pScheduleHead[i].id >= newScheduleId)
                        {
                            newScheduleId = pScheduleHead[i].id + 1;
                        }
                    }
                    if (newScheduleId < 2)
                    {
                        newScheduleId = 2;
                    }
                }
                // The struct is built from scratch for both create and update. Any field not set
                // below therefore comes from Util.AllocateStructure, not from the schedule already
                // on the device.
                var newSchedule = Util.AllocateStructure<CSP_BS2Schedule>();
                newSchedule.id = newScheduleId;
                // Name handling matches the door path: the cleared buffer receives the UTF-8
                // bytes, and an over-long name makes Array.Copy throw into the catch.
                var name = Encoding.UTF8.GetBytes(argScheduleConf.name);
                Array.Clear(newSchedule.name, 0, BS2Environment.BS2_SCHEDULE_NAME_LEN);
                Array.Copy(name, newSchedule.name, name.Length);
                newSchedule.numHolidaySchedules = 0;
                // The union checks run after the id lookup but before any write, so an invalid
                // request leaves the device unchanged.
                if (argScheduleConf.scheduleUnion == null)
                {
                    throw new Exception("Invalid schedule!");
                }
                else
                {
                    // isDaily decides which union member is filled. The other member is left as
                    // allocated.
                    if (argScheduleConf.isDaily == true)
                    {
                        if (argScheduleConf.scheduleUnion.dailySchedule == null)
                        {
                            throw new Exception("Invalid daily schedule!");
                        }
                        newSchedule.isDaily = (byte)BS2EnumAndConstant.TRUE;
                        newSchedule.scheduleUnion.daily.startDate = argScheduleConf.scheduleUnion.dailySchedule.startDate;
                        // numDays is narrowed to a byte and drives the loop. Each day's numPeriods
                        // then bounds the inner loop. A count larger than the source or
                        // destination array makes indexing throw, which the catch returns as
                        // (false, exception, 0).
                        newSchedule.scheduleUnion.daily.numDays = (byte)argScheduleConf.scheduleUnion.dailySchedule.numDays;
                        for (byte day = 0; day < newSchedule.scheduleUnion.daily.numDays; day++)
                        {
                            newSchedule.scheduleUnion.daily.schedule[day].numPeriods = (byte)argScheduleConf.scheduleUnion.dailySchedule.schedules[day].numPeriods;
                            for (byte period = 0; period < newSchedule.scheduleUnion.daily.schedule[day].numPeriods; period++)
                            {
                                newSchedule.scheduleUnion.daily.schedule[day].periods[period].startTime = argScheduleConf.scheduleUnion.dailySchedule.schedules[day].periods[period].startTime;
                                newSchedule.scheduleUnion.daily.schedule[day].periods[period].endTime = argScheduleConf.scheduleUnion.dailySchedule.schedules[day].periods[period].endTime;
                            }
                        }
                    }
                    else
                    {
                        if (argScheduleConf.scheduleUnion.weeklySchedule == null)
                        {
                            throw new Exception("Invalid weekly schedule!");
                        }
                        newSchedule.isDaily = (byte)BS2EnumAndConstant.FALSE;
                        // Weekly schedules always fill exactly seven day slots, indexes 0 to 6.
                        // weeklySchedule.schedules must therefore hold at least seven entries, or
                        // indexing throws.
                        for (byte dayOfWeek = 0; dayOfWeek < 7; dayOfWeek++)     
                        {
                            newSchedule.scheduleUnion.weekly.schedule[dayOfWeek].numPeriods = (byte)argScheduleConf.scheduleUnion.weeklySchedule.schedules[dayOfWeek].numPeriods;
                            for (byte period = 0; period < newSchedule.scheduleUnion.weekly.schedule[dayOfWeek].numPeriods; period++)
                            {
                                newSchedule.scheduleUnion.weekly.schedule[dayOfWeek].periods[period].startTime = argScheduleConf.scheduleUnion.weeklySchedule.schedules[dayOfWeek].periods[period].startTime;
                                newSchedule.scheduleUnion.weekly.schedule[dayOfWeek].periods[period].endTime = argScheduleConf.scheduleUnion.weeklySchedule.schedules[dayOfWeek].periods[period].endTime;
                            }
                        }
                    }
                }
                List<CSP_BS2Schedule> schedules = new List<CSP_BS2Schedule>() { newSchedule };
                // The one-element list is converted to an array for the wrapper, which takes the
                // count as a separate argument.
                rc = API.CSP_BS2_SetAccessSchedule(sdkContext, deviceId, schedules.ToArray(), (UInt32)schedules.Count);     
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("CreateOrUpdateScheduleInDevice failed with : " + rc.ToString());
                }
                return new Tuple<bool, Exception, UInt32>(true, null, newScheduleId);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception, UInt32>(false, ex, 0);
            }
        }
        /// <summary>
        /// Removes one schedule by id by passing a managed array straight to the wrapper, so unlike
        /// RemoveDoorFromDevice no native buffer is allocated or freed.
        /// </summary>
        public Tuple<bool, Exception> RemoveScheduleFromDevice(uint deviceId, uint argScheduleId)
        {
            try
            {
                List<uint> scheduleIdList = new List<uint>() { argScheduleId };
                BS2ErrorCode rc = API.CSP_BS2_RemoveAccessSchedule(sdkContext, deviceId, scheduleIdList.ToArray(), (UInt32)scheduleIdList.Count);
                if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("RemoveScheduleFromDevice failed with : " + rc.ToString());
                }
                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }      
        /// <summary>
        /// Removes the access levels listed in argDeviceAcessGroup, then the access group itself,
        /// each in one batched call. Null entries in accessLevels are skipped, and a null or empty
        /// accessLevels goes straight to the group removal. A failed level removal throws before
        /// the group is touched, so the group stays on the device.
        /// </summary>
        public Tuple<bool, Exception> RemoveAccessRuleFromDevice(uint deviceId, DeviceAccessGroupConfiguration argDeviceAcessGroup)
        {
            var rc = BS2ErrorCode.BS_SDK_SUCCESS;
            try
            {
                if (argDeviceAcessGroup == null)
                {
                    throw new Exception("RemoveAccessRuleFromDevice failed with : Invalid Acces Group object");
                }

                if (argDeviceAcessGroup.accessLevels != null && argDeviceAcessGroup.accessLevels.Length > 0)
                {
                    List<uint> accessLevelIdList = new List<uint>();
                    foreach (DeviceAccessLevelConfiguration argLevel in argDeviceAcessGroup.accessLevels)
                    {
                        if (argLevel != null)
                        {
                            accessLevelIdList.Add(argLevel.accessLevelId);
                        }
                    }

                    // If every entry was null, no level removal call is made at all.
                    if (accessLevelIdList.Count > 0)
                    {
                        // Level ids are packed as consecutive 32-bit values, so three levels need
                        // 12 bytes. The buffer is freed before rc is checked, so the throw below
                        // leaves nothing allocated.
                        IntPtr pBSXArray = Marshal.AllocHGlobal(sizeof(uint) * accessLevelIdList.Count);
                        IntPtr pTempArray = pBSXArray;
                        foreach (UInt32 item in accessLevelIdList)
                        {
                            Marshal.WriteInt32(pTempArray, (int)item);
                            pTempArray = (IntPtr)((Int64)pTempArray + 4);
                        }

                        rc = (BS2ErrorCode)API.BS2_RemoveAccessLevel(sdkContext, deviceId, pBSXArray, (UInt32)accessLevelIdList.Count);
                        Marshal.FreeHGlobal(pBSXArray);
                        if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("RemoveAccessRuleFromDevice failed with : " + rc.ToString());
                        }
                    }
                }

                // The list holds exactly the one group id, so the group removal below runs on
                // every call that gets this far, whether or not any levels were listed.
                List<uint> accessGroupIdList = new List<uint>() { argDeviceAcessGroup.accessGroupId };
                if (accessGroupIdList.Count > 0)
                {
                    IntPtr pBSXArray = Marshal.AllocHGlobal(sizeof(uint) * accessGroupIdList.Count);
                    IntPtr pTempArray = pBSXArray;
                    foreach (UInt32 item in accessGroupIdList)
                    {
                        Marshal.WriteInt32(pTempArray, (int)item);
                        pTempArray = (IntPtr)((Int64)pTempArray + 4);
                    }
                    // The group removal uses the same packing as the level removal. Any
                    // non-success code, NOT_SUPPORTED included, becomes (false, exception), even
                    // though the levels may already be gone.
                    rc = (BS2ErrorCode)API.BS2_RemoveAccessGroup(sdkContext, deviceId, pBSXArray, (UInt32)accessGroupIdList.Count);
                    Marshal.FreeHGlobal(pBSXArray);
                    if (rc != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("RemoveAccessRuleFromDevice failed with : " + rc.ToString());
                    }
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

    }
}
