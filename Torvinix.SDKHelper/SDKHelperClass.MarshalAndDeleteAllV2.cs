/*
 * Wraps native device SDK calls that remove data from a device, enroll a setup administrator and
 * read user records back. Each call first copies its managed inputs into unmanaged buffers from
 * Marshal.AllocHGlobal and frees them after the call. The public async methods run the blocking
 * native call on the thread pool with Task.Run. They turn any non-success BS2ErrorCode into an
 * exception, log it through _logger and rethrow it to the awaiting caller. All native calls
 * receive the shared sdkContext field. The private allocate/convert helpers pack a list into one
 * contiguous unmanaged block and return its start, and the caller then owns that block and must
 * free it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging;
using Genetec.Sdk.Diagnostics.Logging.Core;


namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Shape of a native call that takes the context and a device id and hands back an entity
        /// buffer pointer and its element count through out parameters.
        /// </summary>
        public delegate int ApiCallDelegate(IntPtr sdkContext, uint deviceID, out IntPtr entityObj, out uint numEntities);


        #region PreVersion2.0
        /// <summary>
        /// Removes only the listed access groups from one device. The ids are written as
        /// consecutive 32-bit values; for example, ids {5, 9} become an 8-byte buffer holding 5
        /// then 9, which goes to BS2_RemoveAccessGroup together with the count 2.
        /// </summary>
        public async Task DeleteAccessGroupsV2(uint deviceID, IEnumerable<uint> accessGroupIds)
        {
            await Task.Run(() =>
            {
                try
                {
                    //Marshal the ints into an array to be sent to the SDK
               
                    int accessGroupCount = accessGroupIds.Count();
                    // accessGroupIds is enumerated twice, once by Count() and once by the foreach,
                    // so the sequence must yield the same items both times or the buffer size and
                    // the written ids will not match.
                    IntPtr unManagedAccessGroupId = Marshal.AllocHGlobal(4 * accessGroupCount);
                    IntPtr currentAccessGroupId = unManagedAccessGroupId;
                    foreach (var accessGroupId in accessGroupIds)
                    {
                        Marshal.WriteInt32(currentAccessGroupId, (int)accessGroupId);
                        // Each id takes 4 bytes, so the write position moves by 4 after every id.
                        currentAccessGroupId = (IntPtr)((long)currentAccessGroupId + 4);
                    }
                    _logger.TraceDebug("Trying to remove access groups from device.");
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAccessGroup(sdkContext, deviceID, unManagedAccessGroupId, (uint)accessGroupCount);
                    // The buffer is released before the result check, so a failing error code does
                    // not leave it allocated.
                    Marshal.FreeHGlobal(unManagedAccessGroupId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("RemoveAccessGroup failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged with the device id and then rethrown, so the task
                    // returned to the caller faults with the same exception.
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing Access Group in device [ID: {deviceID}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }
        /// <summary>
        /// Builds a fresh BS2Door for each input door by copying its fields one by one, packs the
        /// copies into one unmanaged array and sends them all in a single BS2_SetDoor call. A
        /// non-success code becomes an exception.
        /// </summary>
        private void SetDoorInDevice(uint deviceID,IEnumerable<BS2Door> doorList)
        {
            List<BS2Door> doors = new List<BS2Door>();
            foreach (BS2Door curDoor in doorList)
            {
                var newDoor = Util.AllocateStructure<BS2Door>();

                newDoor.doorID = curDoor.doorID;

                var name = curDoor.name;
                // The whole BS2_DOOR_NAME_LEN name buffer is zeroed first so bytes past the copied
                // name stay zero. Array.Copy throws if the source name is longer than the
                // destination buffer.
                Array.Clear(newDoor.name, 0, Constants.BS2_DOOR_NAME_LEN);
                Array.Copy(name, newDoor.name, name.Length);

                newDoor.entryDeviceID = curDoor.entryDeviceID;
                newDoor.exitDeviceID = curDoor.exitDeviceID;
                newDoor.relay.deviceID = curDoor.relay.deviceID;
                newDoor.relay.port = curDoor.relay.port;
                newDoor.sensor.deviceID = curDoor.sensor.deviceID;
                newDoor.sensor.port = curDoor.sensor.port;
                newDoor.sensor.switchType = curDoor.sensor.switchType;
                newDoor.button.deviceID = curDoor.button.deviceID;
                newDoor.button.port = curDoor.button.port;
                newDoor.button.switchType = curDoor.button.switchType;
                newDoor.autoLockTimeout = curDoor.autoLockTimeout;
                newDoor.heldOpenTimeout = curDoor.heldOpenTimeout;
                newDoor.instantLock = curDoor.instantLock;
                newDoor.lockFlags = curDoor.lockFlags;
                newDoor.unlockFlags = curDoor.unlockFlags;
                newDoor.unconditionalLock = curDoor.unconditionalLock;

                doors.Add(newDoor);
            }

            // The stride is the marshalled size of BS2Door, so door n starts at n * doorSize bytes
            // from ptrDoors.
            int doorSize = Marshal.SizeOf(typeof(BS2Door));
            var ptrDoors = Marshal.AllocHGlobal(doorSize * doors.Count);
            var curPtr = ptrDoors;
            foreach (var curDoor in doors)
            {
                // fDeleteOld is false because the memory comes straight from AllocHGlobal and
                // holds no earlier structure whose contents would need releasing.
                Marshal.StructureToPtr(curDoor, curPtr, false);
                curPtr = IntPtr.Add(curPtr, doorSize);
            }

            var result = (BS2ErrorCode)API.BS2_SetDoor(sdkContext, deviceID, ptrDoors, (uint)doors.Count);
            // The door buffer is freed before the error check, so it is released whether or not
            // the call succeeds.
            Marshal.FreeHGlobal(ptrDoors);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                throw new Exception("SetDoorInDevice failed with: " + result);
            }
        }
        /// <summary>
        /// Packs the doors back to back at Marshal.SizeOf(BS2Door) strides; for example, three
        /// doors of size S fill bytes 0 to 3S. The returned pointer must be freed with
        /// Marshal.FreeHGlobal by the caller. The sequence is enumerated by both Count() and
        /// ToList(), so it must be stable.
        /// </summary>
        private IntPtr allocateAndMarshalDoorList(IEnumerable<BS2Door> doorList)
        {
            var structSize = Marshal.SizeOf(typeof(BS2Door));
            var unManagedDoorList = Marshal.AllocHGlobal(structSize * doorList.Count());
            var curDoorListObj = unManagedDoorList;
            doorList.ToList().ForEach(door =>
            {
                Marshal.StructureToPtr(door, curDoorListObj, false);
                curDoorListObj = IntPtr.Add(curDoorListObj, structSize);
            });

            return unManagedDoorList;
        }
        /// <summary>
        /// Writes each uint at 4-byte steps into a block of 4 * Count bytes; ids {1, 2} give 8
        /// bytes. The caller frees the returned block.
        /// </summary>
        private IntPtr convertIdsToIntPtr(List<uint> idList)
        {
            var unManagedIds = Marshal.AllocHGlobal(4 * idList.Count);
            var curListObj = unManagedIds;
            idList.ForEach(id =>
            {
                Marshal.StructureToPtr(id, curListObj, false);
                curListObj = IntPtr.Add(curListObj, 4); //id is uint32
            });

            return unManagedIds;
        }

        /// <summary>
        /// Packs the access groups contiguously at their marshalled size, in the same layout as the
        /// door helper. The caller owns and frees the returned block.
        /// </summary>
        private IntPtr allocateAndMarshalAccessGroupList(IEnumerable<BS2AccessGroup> accessGroups)
        {
            var structSize = Marshal.SizeOf(typeof(BS2AccessGroup));
            var unManagedAccessGroupList = Marshal.AllocHGlobal(structSize * accessGroups.Count());
            var curAccessGroupListObj = unManagedAccessGroupList;
            accessGroups.ToList().ForEach(accessGroup =>
            {
                Marshal.StructureToPtr(accessGroup, curAccessGroupListObj, false);
                curAccessGroupListObj = IntPtr.Add(curAccessGroupListObj, structSize);
            });
          
            return unManagedAccessGroupList;
        }

        /// <summary>
        /// Packs the access levels contiguously at their marshalled size. The returned block must
        /// be freed by the caller.
        /// </summary>
        private IntPtr allocateAndMarshalAccessLevelList(IEnumerable<BS2AccessLevel> accessLevels)
        {
            var structSize = Marshal.SizeOf(typeof(BS2AccessLevel));
            var unManagedAccessLevelList = Marshal.AllocHGlobal(structSize * accessLevels.Count());
            var curAccessLevelListObj = unManagedAccessLevelList;
            accessLevels.ToList().ForEach(accessLevel =>
            {
                Marshal.StructureToPtr(accessLevel, curAccessLevelListObj, false);
                curAccessLevelListObj = IntPtr.Add(curAccessLevelListObj, structSize);
            });
            return unManagedAccessLevelList;
        }

        /// <summary>
        /// Gives each id a slot of BS2_USER_ID_SIZE bytes and writes the uint's binary value at the
        /// start of its slot, so the second id begins at offset BS2_USER_ID_SIZE. The caller frees
        /// the block.
        /// </summary>
        private IntPtr allocateAndMarshalUserIds(IEnumerable<uint> userIds)
        {
            var structSize = Constants.BS2_USER_ID_SIZE;
            var unManagedUserList = Marshal.AllocHGlobal(structSize * userIds.Count());
            var curUserListObj = unManagedUserList;
            userIds.ToList().ForEach(userId =>
            {
                Marshal.StructureToPtr(userId, curUserListObj, false);
                curUserListObj = IntPtr.Add(curUserListObj, structSize);
            });
            return unManagedUserList;
        }

        #endregion
        /// <summary>
        /// Starts all five removals at once with no ordering among them, and completes only when
        /// every one has finished. If any removal fails, awaiting this task rethrows one of the
        /// failures while the other removals still run to completion. Logs are not cleared here.
        /// </summary>
        public async Task DeleteAllDataV2(uint deviceId)
        {
            await Task.WhenAll(
                DeleteAllDoorsV2(deviceId),
                DeleteAllSchedulesV2(deviceId),
                DeleteAllAccessLevelsV2(deviceId),
                DeleteAllAccessGroupsV2(deviceId),
                DeleteAllUsersV2(deviceId)
            );
        }
        /// <summary>
        /// One native call clears every door on the device. A non-success code is thrown, logged in
        /// the catch and rethrown to the awaiting caller.
        /// </summary>
        public async Task DeleteAllDoorsV2(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllDoor(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Doors failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Doors in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }

        /// <summary>
        /// Clears all access schedules with one native call, with the same throw, log and rethrow
        /// path as the other removals.
        /// </summary>
        public async Task DeleteAllSchedulesV2(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {

                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllAccessSchedule(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Schedules failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Schedules in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }
        /// <summary>
        /// Clears all access levels on the device. Any non-success code surfaces as an exception on
        /// the returned task.
        /// </summary>
        public async Task DeleteAllAccessLevelsV2(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {

                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllAccessLevel(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Access Levels failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Access Levels in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }

        /// <summary>
        /// Clears all access groups on the device in one call. Failures are logged with the device
        /// id before being rethrown.
        /// </summary>
        public async Task DeleteAllAccessGroupsV2(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {

                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllAccessGroup(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Access Groups failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Access Groups in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }

        /// <summary>
        /// Removes every user from the device. A failure faults the task after it is logged.
        /// </summary>
        public async Task DeleteAllUsersV2(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllUser(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Users failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Users in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }
        /// <summary>
        /// Clears the device's log records through BS2_ClearLog. DeleteAllDataV2 does not call it,
        /// so logs survive a full data delete unless this is called separately.
        /// </summary>
        public async Task DeleteAllLogs(uint deviceId)
        {
            await Task.Run(() =>
            {
                try
                {

                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_ClearLog(sdkContext, deviceId);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Logs failed with : " + result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Logs in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                return;
            });

        }

        /// <summary>
        /// Reads the small user record for one id. The id is sent as decimal text padded with zero
        /// bytes to BS2_USER_ID_SIZE, and the method returns the one-element array that the native
        /// call fills.
        /// </summary>
        public async Task<BS2UserSmallBlob[]> GetUserInfoSmallV2(uint deviceId,uint userID)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var userIdbuf = IntPtr.Zero;
                    var userIDs = new uint[1] { userID };
                    userIdbuf = Marshal.AllocHGlobal(Constants.BS2_USER_ID_SIZE * userIDs.Length);
                    // PadRight guarantees the text is at least BS2_USER_ID_SIZE characters, and
                    // digits and '\0' each encode to one UTF-8 byte, so Marshal.Copy always has
                    // BS2_USER_ID_SIZE bytes to copy. For example, 42 becomes '4', '2', then zero
                    // bytes.
                    Marshal.Copy(Encoding.UTF8.GetBytes(userIDs[0].ToString().PadRight(Constants.BS2_USER_ID_SIZE, '\0')), 0, userIdbuf, Constants.BS2_USER_ID_SIZE);
                    BS2UserSmallBlob[] buff = new BS2UserSmallBlob[1];
                    // The count 1 must match the length of buff, which receives the record.
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetUserSmallInfos(sdkContext, deviceId,userIdbuf,1,buff);
                    Marshal.FreeHGlobal(userIdbuf);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove All Users failed with : " + result);
                    }
                    return buff;
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while removing All Users in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }              
            });

        }
        /// <summary>
        /// Runs the synchronous CreateSuperAdminUser on the thread pool and throws the tuple's
        /// second item when its first item is false. The tuple itself is not handed back because
        /// the returned Task has no result.
        /// </summary>
        public async Task CreateSuperAdminUserAsync(uint deviceId, string pin)
        {
            await Task.Run(() =>
            {
                var created = CreateSuperAdminUser(deviceId, pin);
                if (!created.Item1)
                {
                    throw created.Item2;
                }
                return created;
            });
        }

        /// <summary>
        /// Reads device info to learn whether PINs are supported, then enrolls a user with id "ssu"
        /// and the given PIN, hashed through BS2_MakePinCode when supported. It then grants that
        /// user an operator level through BS2_SetAuthOperatorLevelEx. BS_SDK_ERROR_NOT_SUPPORTED
        /// from the hash, enroll and level calls is treated as non-fatal.
        /// </summary>
        public async Task CreateSuperAdminUserV2(uint deviceId, string pin)
        {
            await Task.Run(() =>
            {
                // The pointer starts as IntPtr.Zero so the finally block can call FreeHGlobal even
                // when the failure happens before allocation; FreeHGlobal does nothing for a null
                // pointer.
                IntPtr operatorLevelPointer = IntPtr.Zero;
                try
                {
                    BS2ErrorCode result;
                    BS2SimpleDeviceInfo devInfo;
                    BS2SimpleDeviceInfoEx deviceInfoEx;
                    result = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId, out devInfo, out deviceInfoEx);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception(string.Format("Error while getting Device Configuration (BS2_GetDeviceInfoEx): {0}", result));
                    }
                    // Check PIN support
                    bool pinSupported = Convert.ToBoolean(devInfo.pinSupported);


                    //Allocation and Assign  super admin creation blob
                    var blobArr = Util.AllocateStructureArray<BS2UserBlob>(1);

                    var operator_level = Util.AllocateStructure<BS2AuthOperatorLevel>();
                    var structSize = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                    // Room for exactly one BS2AuthOperatorLevel, matching the count 1 passed to
                    // BS2_SetAuthOperatorLevelEx.
                    operatorLevelPointer = Marshal.AllocHGlobal(structSize);
                    var curListObj = operatorLevelPointer;

                    blobArr[0].user.flag = 3;

                    var userId = Encoding.UTF8.GetBytes("ssu"); // ssu should use default ID to recognize SDK Supper Admin ID is ssu, Please don't change userId to other value.
                    // Zeroing the id buffer first means the unused bytes after "ssu" stay zero;
                    // for example, 3 bytes of text leave the rest of BS2_USER_ID_SIZE as zeros.
                    Array.Clear(blobArr[0].user.userID, 0, Constants.BS2_USER_ID_SIZE);
                    Array.Copy(userId, blobArr[0].user.userID, userId.Length);

                    var userName = Encoding.UTF8.GetBytes("Super Super User");
                    Array.Clear(blobArr[0].name, 0, Constants.BS2_USER_NAME_LEN);
                    Array.Copy(userName, blobArr[0].name, userName.Length);

                    // The raw PIN bytes go in first and stay there when the device reports no PIN
                    // support; otherwise the hash overwrites them below. Array.Copy throws if the
                    // UTF-8 PIN is longer than BS2_PIN_HASH_SIZE.
                    var userPin = Encoding.UTF8.GetBytes(pin);
                    Array.Clear(blobArr[0].pin, 0, Constants.BS2_PIN_HASH_SIZE);
                    Array.Copy(userPin, blobArr[0].pin, userPin.Length);

                    if (pinSupported)
                    {
                        // Convert User pin
                        IntPtr inputPtr = Marshal.StringToHGlobalAnsi(pin);
                        // The output buffer is sized to the hash length that is copied into the
                        // blob afterwards.
                        IntPtr outputPtr = Marshal.AllocHGlobal(Constants.BS2_PIN_HASH_SIZE);
                        BS2ErrorCode pinresult = (BS2ErrorCode)API.BS2_MakePinCode(sdkContext, inputPtr, outputPtr);
                        if (pinresult != BS2ErrorCode.BS_SDK_SUCCESS && pinresult != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                        {
                            // Both temporary buffers are freed here before throwing because the
                            // finally block only releases operatorLevelPointer.
                            Marshal.FreeHGlobal(inputPtr);
                            Marshal.FreeHGlobal(outputPtr);
                            throw new Exception("Error while MakePinCode call failed(BS2_MakePinCode): " + pinresult);
                        }
                        Marshal.Copy(outputPtr, blobArr[0].pin, 0, Constants.BS2_PIN_HASH_SIZE);
                        Marshal.FreeHGlobal(inputPtr);
                        Marshal.FreeHGlobal(outputPtr);
                    }

                    // Create super admin user
                    BS2ErrorCode enrollResult = (BS2ErrorCode)API.BS2_EnrollUser(sdkContext, deviceId, blobArr, 1, 1);
                    if (enrollResult != BS2ErrorCode.BS_SDK_SUCCESS && enrollResult != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while Creating user into device (BS2_EnrollUser): " + enrollResult);
                    }

                    // Set the created user as setup admin
                    byte[] bytes;
                    // The same "ssu" id ties the operator level to the user enrolled just above.
                    bytes = Encoding.UTF8.GetBytes("ssu");
                    Array.Clear(operator_level.userID, 0, Constants.BS2_USER_ID_SIZE);
                    Array.Copy(bytes, operator_level.userID, bytes.Length);

                    operator_level.level = (byte)BS2UserOperatorType.ALL_USER;
                    // The structure is written into the freshly allocated single-element buffer,
                    // so fDeleteOld is false.
                    Marshal.StructureToPtr(operator_level, curListObj, false);
                    curListObj = IntPtr.Add(curListObj, structSize);

                    //This API can be used to create a new administrator or change the access level of an existing administrator
                    BS2ErrorCode authLevelResult = (BS2ErrorCode)API.BS2_SetAuthOperatorLevelEx(sdkContext, deviceId, operatorLevelPointer, 1);
                    if (authLevelResult != BS2ErrorCode.BS_SDK_SUCCESS && authLevelResult != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while Assign Auth Operator level on user(BS2_SetAuthOperatorLevelEx): " + authLevelResult);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry()
                    {
                        Message = $"Error while creating Super Admin user in device [ID: {deviceId}]",
                        Exception = ex
                    });
                    throw ex;
                }
                finally
                {
                    // Runs on success and on every failure path, releasing the operator-level
                    // buffer whether or not it was allocated.
                    Marshal.FreeHGlobal(operatorLevelPointer);
                }
                return;
            });
        }

        /// <summary>
        /// Receive user information from a Biostation 2 device.
        /// </summary>
        /// <param name="userIds">A list of user ids to receive information about.</param>
        /// <returns>List of BS2UserBlob containing the following elements.
        /// User info
        /// User setting
        /// Card info
        /// Fingerprint template
        /// Face template
        /// (cards, fingerprints and faces stay in SDK buffers: release each blob with ReleaseUserBlobObjects)
        /// </returns>
        private List<BS2UserBlob> GetUserDatas(uint deviceId, List<uint> userIds)
        {
            List<BS2UserBlob> users = new List<BS2UserBlob>();
            System.IntPtr user_ids = IntPtr.Zero;
            // The try/catch/finally ensures that the id buffer is always freed and that any blobs
            // gathered before a failure are released.
            try
            {
                //Request a maximum of userCount number of users from the device at once
                const uint userCount = 1024;
                //Marshal the user ids
                user_ids = Marshal.AllocHGlobal(userIds.Count * Constants.BS2_USER_ID_SIZE);

                //Convert the user ids to a byte array 
                byte[] source = new byte[userIds.Count * Constants.BS2_USER_ID_SIZE];
                Array.Clear(source, 0, source.Length);
                int pos = 0;
                // Each id is written as decimal text at the start of its own BS2_USER_ID_SIZE
                // slot. For example, ids 7 and 123 place "7" at offset 0 and "123" at offset
                // BS2_USER_ID_SIZE, and the rest of each slot stays zero.
                foreach (uint userId in userIds)
                {
                    //UserIDs are text, each at a 32 byte offset
                    byte[] id_bytes = Encoding.UTF8.GetBytes(userId.ToString());
                    Array.Copy(id_bytes, 0, source, pos, id_bytes.Length);
                    pos += Constants.BS2_USER_ID_SIZE;

                }
                Marshal.Copy(source, 0, user_ids, source.Length);

                IntPtr tempUserIds = user_ids;
                // The same 1024-entry array is reused for every batch, and its entries are copied
                // into users before the next call overwrites them.
                BS2UserBlob[] userArray = new BS2UserBlob[userCount];
                uint successCount = 0;
                // Requests run in batches of at most userCount. For example, 2500 ids are fetched
                // as 1024, 1024 and then 452, and the loop ends once successCount reaches the id
                // count.
                while (successCount < userIds.Count)
                {
                    uint requestCount = (uint)userIds.Count - successCount;

                    if (requestCount > userCount)
                    {
                        requestCount = userCount;
                    }

                    int result = API.BS2_GetUserDatas(sdkContext, deviceId, tempUserIds, requestCount, userArray, (uint)BS2UserMaskEnum.ALL);

                    if ((BS2ErrorCode)result == BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        for (uint i = 0; i < requestCount; i++)
                        {
                            users.Add(userArray[i]);
                        }
                        successCount += requestCount;
                        // The id pointer moves past the ids just consumed, so the next batch
                        // starts at the first id not yet requested.
                        tempUserIds += (int)requestCount * Constants.BS2_USER_ID_SIZE;
                    }
                    else
                    {
                        //received error from API -> the caller gets it
                        Console.WriteLine("Got error({0}).", (BS2ErrorCode)result);
                        throw new Exception("GetUserDatas failed with : " + (BS2ErrorCode)result);
                    }
                }
                return users;
            }
            catch (Exception ex)
            {
                // On any failure, the SDK-held buffers of blobs gathered in earlier successful
                // batches are released before rethrowing, so the caller receives no blobs and
                // nothing is left to release.
                users.ForEach(ReleaseUserBlobObjects);
                _logger.TraceError(new TraceEntry()
                {
                    Message = $"Error while fetching Users from device [ID: {deviceId}]",
                    Exception = ex
                });
                throw ex;
            }
            finally
            {
                // The id buffer is freed on success and on failure; if allocation never happened
                // it is still IntPtr.Zero.
                Marshal.FreeHGlobal(user_ids);
            }
        }
    }

}
