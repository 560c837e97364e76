/*
 * Syncs access-control data on a device identified by deviceId through the BS2 API, always passing
 * the shared sdkContext. It creates or updates access levels and an access group by matching
 * names, wipes doors, groups, levels, schedules or users, and reads back users, doors and
 * schedules. SDK-returned native arrays are walked by advancing an IntPtr by Marshal.SizeOf of the
 * struct and then released with BS2_ReleaseObject, while buffers built here with AllocHGlobal are
 * freed with FreeHGlobal. CreateOrUpdateAccessGroupInDevice takes door and schedule lists of the
 * types GetAllDoors and GetAllSchedules return, and matches their cleaned names against GUID
 * strings. The non-V2 methods report failure as a false flag plus the exception, while the V2
 * methods run on the thread pool through Task.Run and throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging;
using Torvinix.ModelHelper;
using Torvinix.ModelHelper.Models;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// This function will create or update an access group in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="argAccessGroupConf"></param>
        /// <param name="argDeviceDoorConf"></param>
        /// <param name="argDeviceScheduleConf"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> CreateOrUpdateAccessGroupInDevice(uint deviceId, ref DeviceAccessGroupConfiguration argAccessGroupConf, List<DeviceDoorConfiguration> argDeviceDoorConf, List<DeviceScheduleConfiguration> argDeviceScheduleConf)
        {
            // Every failure, whether a non-success SDK code or a runtime error such as a null
            // doorSchedules array, lands in the catch and comes back as (false, exception). On
            // success argAccessGroupConf holds the group id and each level's accessLevelId, which
            // are assigned below. Levels are written before the group because the group stores
            // those level ids.
            try
            {
                //Getting all access levels from device and then checking if the access level already exists in the device or not
                if (argAccessGroupConf.accessLevels != null && argAccessGroupConf.accessLevels.Length > 0)
                {
                    // One fully built BS2AccessLevel per requested level is collected here, and
                    // the whole list is sent in a single BS2_SetAccessLevel call after the SDK
                    // buffer has been released.
                    List<BS2AccessLevel> accessLevelList = new List<BS2AccessLevel>();
                    IntPtr accessLevelsPtr = IntPtr.Zero;
                    uint numAccessLevels = 0;
                    uint maxAccessLevelId = 0;
                    // The SDK hands back a packed native array of numAccessLevels structs in
                    // accessLevelsPtr. The finally below releases it with BS2_ReleaseObject.
                    BS2ErrorCode rtValue = (BS2ErrorCode)API.BS2_GetAllAccessLevel(sdkContext, deviceId, out accessLevelsPtr, out numAccessLevels);
                    if (rtValue != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("CreateOrUpdateAccessGroupInDevice failed with : " + rtValue.ToString());
                    }

                    // The finally releases the SDK buffer even when building a level throws. For
                    // example, Array.Copy throws if a level name encodes to more bytes than the
                    // fixed name array holds.
                    try
                    {
                        for (int j = 0; j < argAccessGroupConf.accessLevels.Length; j++)
                        {
                            BS2AccessLevel accessLevelToSet = Util.AllocateStructure<BS2AccessLevel>();

                            if (numAccessLevels > 0)
                            {
                                bool isUpdate = false;
                                // The scan restarts at the head of the device array for each
                                // requested level. maxAccessLevelId is declared outside both
                                // loops, so it accumulates across passes and never decreases.
                                IntPtr accessLevelPtr = accessLevelsPtr;
                                int accessLevelSize = Marshal.SizeOf(typeof(BS2AccessLevel));
                                for (int i = 0; i < numAccessLevels; i++)
                                {
                                    // PtrToStructure copies the struct out of native memory, so
                                    // accessLevel stays readable after the buffer is released.
                                    BS2AccessLevel accessLevel = (BS2AccessLevel)Marshal.PtrToStructure(accessLevelPtr, typeof(BS2AccessLevel));
                                    maxAccessLevelId = Math.Max(maxAccessLevelId, accessLevel.id);

                                    // get levelName from accessLevel
                                    string levelName = "";
                                    // The device name is a fixed, zero-padded byte array. Scanning
                                    // backwards for the last non-zero byte drops the padding, so
                                    // only the real UTF-8 text is decoded. An all-zero name leaves
                                    // levelName empty, and it then matches only an empty or blank
                                    // requested name.
                                    for (int k = accessLevel.name.Length - 1; k >= 0; k--)
                                    {
                                        if (accessLevel.name[k] != 0)
                                        {
                                            levelName = Encoding.UTF8.GetString(accessLevel.name, 0, k + 1);
                                            break;
                                        }
                                    }

                                    //Checking for the levelName
                                    if (levelName.ToUpper().Trim().Equals(argAccessGroupConf.accessLevels[j].name.ToUpper().Trim()))
                                    {
                                        argAccessGroupConf.accessLevels[j].accessLevelId = accessLevel.id;
                                        isUpdate = true;
                                        break;
                                    }

                                    // This moves to the next struct in the packed array by exactly
                                    // one struct size. It is skipped on a match because the loop
                                    // has already exited.
                                    accessLevelPtr = (IntPtr)((long)accessLevelPtr + accessLevelSize);
                                }

                                //Access level already exists in device, therefore updating it.
                                if (isUpdate)
                                {
                                    accessLevelToSet.id = argAccessGroupConf.accessLevels[j].accessLevelId;
                                }
                                else //Access level doesn't exist in the device, therefore creating it.
                                {
                                    // A new id is placed above the highest device id, offset by
                                    // the request index. Example: device levels 1, 2 and 5 give a
                                    // max of 5, so an unmatched level at j = 0 gets 6 and one at j
                                    // = 2 gets 8. An unmatched level scans the whole array, so its
                                    // id is above every device id, and new ids rise with j.
                                    accessLevelToSet.id = maxAccessLevelId + 1 + (uint)j;
                                    argAccessGroupConf.accessLevels[j].accessLevelId = accessLevelToSet.id;
                                }
                            }
                            else
                            {
                                // With an empty device, ids are simply one more than the request
                                // index: three requested levels get 1, 2 and 3.
                                accessLevelToSet.id = 1 + (uint)j; //onlyy first time if there are no access levels at all
                                argAccessGroupConf.accessLevels[j].accessLevelId = accessLevelToSet.id;
                            }

                            // The name field must stay zero-padded up to
                            // BS2_ACCESS_LEVEL_NAME_LEN. Clearing it first matters because the
                            // copy writes only name.Length bytes.
                            byte[] name = Encoding.UTF8.GetBytes(argAccessGroupConf.accessLevels[j].name);
                            Array.Clear(accessLevelToSet.name, 0, BS2Environment.BS2_ACCESS_LEVEL_NAME_LEN);
                            Array.Copy(name, accessLevelToSet.name, name.Length);
                            // This count is provisional and only bounds the loop below; numMatched
                            // replaces it. The byte cast keeps only the low 8 bits of the length.
                            accessLevelToSet.numDoorSchedules = (byte)argAccessGroupConf.accessLevels[j].doorSchedules.Length;

                            //Check the passed arguments
                            byte numMatched = 0;
                            // If either lookup list is null, no pair is matched, and the level is
                            // still written but with zero door schedules.
                            if (argDeviceDoorConf != null && argDeviceScheduleConf != null)
                            {
                                for (byte k = 0; k < accessLevelToSet.numDoorSchedules; k++)
                                {
                                    #region Search for Door Id

                                    //Converting the 'doorID' and the 'scheduleID' to upper case so that the comparison is not case sensitive
                                    string tmpDoorGuid = argAccessGroupConf.accessLevels[j].doorSchedules[k].doorID.Trim().ToUpper(); //guid
                                    // The door and schedule references are GUID strings. They are
                                    // resolved by comparing them, case-insensitively, with the
                                    // names of the device's doors and schedules.
                                    string tmpSchGuid = argAccessGroupConf.accessLevels[j].doorSchedules[k].scheduleID.Trim().ToUpper(); //guid

                                    //Search for the door whose name matches the door guid
                                    var desiredDoor = argDeviceDoorConf.Where(x => x.name.Trim().ToUpper().Equals(tmpDoorGuid));

                                    //Search for Schedule Id

                                    //Search for the schedule whose name matches the schedule guid
                                    var desiredSchedule = argDeviceScheduleConf.Where(x => x.name.Trim().ToUpper().Equals(tmpSchGuid));

                                    // A pair is kept only when exactly one door and exactly one
                                    // schedule carry those names. Zero or several matches drop the
                                    // pair silently. Kept pairs are packed from slot 0, so three
                                    // pairs whose second door is unknown give numMatched 2, with
                                    // the first and third pairs in slots 0 and 1.
                                    if (desiredDoor != null && desiredDoor.Count() == 1 && desiredSchedule != null && desiredSchedule.Count() == 1)
                                    {
                                        // The device's own numeric door and schedule ids are
                                        // written, not the GUID strings from the request.
                                        accessLevelToSet.doorSchedules[numMatched].doorID = desiredDoor.ToArray()[0].doorID;
                                        accessLevelToSet.doorSchedules[numMatched++].scheduleID = desiredSchedule.ToArray()[0].scheduleId;

                                        //Using the door id received and transfer it into the doorSchedules.doorID
                                        //And the schedule id received in the doorSchedules.scheduleID
                                    }
                                    #endregion
                                }
                            }
                            // Only the resolved pairs are counted, so the device never reads
                            // unfilled doorSchedules slots.
                            accessLevelToSet.numDoorSchedules = numMatched;

                            //Add access level to the list
                            accessLevelList.Add(accessLevelToSet);
                        }
                    }
                    finally
                    {
                        // This releases the array from BS2_GetAllAccessLevel. Everything needed
                        // later has already been copied into managed structs and into
                        // argAccessGroupConf.
                        API.BS2_ReleaseObject(accessLevelsPtr);
                    }

                    //Modify the Access levels received from SDK and send it back to the device
                    if (accessLevelList.Count > 0)
                    {
                        int sizeOfSingleAccessLevel = Marshal.SizeOf(typeof(BS2AccessLevel));
                        // The list is packed into one contiguous unmanaged buffer, one struct
                        // after another, which is the layout BS2_SetAccessLevel reads together
                        // with the count.
                        IntPtr allocatedAccessLevelsPtr = Marshal.AllocHGlobal(sizeOfSingleAccessLevel * accessLevelList.Count);

                        IntPtr accessLevelPtr = allocatedAccessLevelsPtr;
                        foreach (var eachAL in accessLevelList)
                        {
                            // fDeleteOld is false because freshly allocated memory holds no
                            // earlier structure whose contents would need freeing.
                            Marshal.StructureToPtr(eachAL, accessLevelPtr, false);
                            accessLevelPtr = (IntPtr)((long)accessLevelPtr + sizeOfSingleAccessLevel);
                        }

                        rtValue = (BS2ErrorCode)API.BS2_SetAccessLevel(sdkContext, deviceId, allocatedAccessLevelsPtr, (uint)accessLevelList.Count);
                        // The buffer is freed immediately after the call, before the result is
                        // checked, so a failed set does not leave it allocated.
                        Marshal.FreeHGlobal(allocatedAccessLevelsPtr);

                        if (rtValue != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("CreateOrUpdateAccessGroupInDevice failed with : " + rtValue.ToString());
                        }
                    }
                }

                //Getting all access groups from device and then checking if the access group already exists in the device or not
                IntPtr accessGroupsPtr = IntPtr.Zero;
                uint numAccessGroups = 0;
                // The group is resolved the same way as the levels, by name against the device's
                // existing access groups. This part runs even when no levels were requested.
                var rValue = (BS2ErrorCode)API.BS2_GetAllAccessGroup(sdkContext, deviceId, out accessGroupsPtr, out numAccessGroups);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("CreateOrUpdateAccessGroupInDevice failed with : " + rValue.ToString());
                }

                IntPtr accessGroupPtr = accessGroupsPtr;
                int accessGroupSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                bool isFound = false;
                // This tracks the highest group id seen, so a new group can take the next id when
                // no name matches.
                uint maxAccessGroupId = 0;
                for (int i = 0; i < numAccessGroups; i++)
                {
                    BS2AccessGroup accessGroup = (BS2AccessGroup)Marshal.PtrToStructure(accessGroupPtr, typeof(BS2AccessGroup));
                    maxAccessGroupId = Math.Max(maxAccessGroupId, accessGroup.id);

                    string groupName = "";
                    // The same backward scan strips the zero padding from the fixed group-name
                    // array before decoding.
                    for (int k = accessGroup.name.Length - 1; k >= 0; k--)
                    {
                        if (accessGroup.name[k] != 0)
                        {
                            groupName = Encoding.UTF8.GetString(accessGroup.name, 0, k + 1);
                            break;
                        }
                    }

                    // A name match reuses the device's group id so that BS2_SetAccessGroup
                    // overwrites that group.
                    if (groupName.ToUpper().Trim().Equals(argAccessGroupConf.name.ToUpper().Trim()))
                    {
                        isFound = true;
                        argAccessGroupConf.accessGroupId = accessGroup.id;
                        break;
                    }

                    accessGroupPtr = (IntPtr)((long)accessGroupPtr + accessGroupSize);
                }

                // The SDK group array is released here, and only the found flag and the ids
                // survive. An SDK error earlier in this method throws before this point is
                // reached.
                API.BS2_ReleaseObject(accessGroupsPtr);

                if (!isFound)
                {
                    // Example: groups with ids 1 and 3 give the new group id 4, and an empty
                    // device gives id 1.
                    argAccessGroupConf.accessGroupId = maxAccessGroupId + 1;
                }

                BS2AccessGroup ag = Util.AllocateStructure<BS2AccessGroup>();
                ag.id = argAccessGroupConf.accessGroupId;
                byte[] groupNameBytes = Encoding.UTF8.GetBytes(argAccessGroupConf.name);
                Array.Clear(ag.name, 0, BS2Environment.BS2_ACCESS_GROUP_NAME_LEN);
                Array.Copy(groupNameBytes, ag.name, groupNameBytes.Length);
                // The level count comes from the request, so a null or empty accessLevels yields a
                // group with no levels. The null-conditional keeps a null array from throwing
                // here.
                ag.numOflevelUnion.numAccessLevels = (byte)(argAccessGroupConf.accessLevels?.Length ?? 0);

                for (int j = 0; j < ag.numOflevelUnion.numAccessLevels; j++)
                {
                    // The group references the level ids resolved or assigned in the first part,
                    // in request order.
                    ag.levelUnion.accessLevels[j] = argAccessGroupConf.accessLevels[j].accessLevelId;
                }

                // Only one group is sent, but it uses the same list-to-packed-buffer pattern as
                // the levels.
                List<BS2AccessGroup> agList = new List<BS2AccessGroup>();
                agList.Add(ag);

                int sizeOfSingleAG = Marshal.SizeOf(typeof(BS2AccessGroup));
                IntPtr ptrAccessGroups = Marshal.AllocHGlobal(sizeOfSingleAG * agList.Count);

                IntPtr ptr = ptrAccessGroups;
                foreach (var eachAccessGroup in agList)
                {
                    Marshal.StructureToPtr(eachAccessGroup, ptr, false);
                    ptr = (IntPtr)((long)ptr + sizeOfSingleAG);
                }

                rValue = (BS2ErrorCode)API.BS2_SetAccessGroup(sdkContext, deviceId, ptrAccessGroups, (uint)agList.Count);
                // Freed before the result check, for the same reason as the level buffer.
                Marshal.FreeHGlobal(ptrAccessGroups);

                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("CreateOrUpdateAccessGroupInDevice failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function will delete all the doors in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> DeleteAllDoorsInDevice(uint deviceId)
        {
            try
            {
                // One SDK call removes every door on the device. A non-success code becomes an
                // exception, which the catch returns as (false, ex).
                var rValue = (BS2ErrorCode)API.BS2_RemoveAllDoor(sdkContext, deviceId);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("BS2_RemoveAllDoor failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function will delete all the access groups in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> DeleteAllAGsInDevice(uint deviceId)
        {
            try
            {
                // Uses the same pattern as the door removal, applied to access groups.
                var rValue = (BS2ErrorCode)API.BS2_RemoveAllAccessGroup(sdkContext, deviceId);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("BS2_RemoveAllAccessGroup failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function will delete all the access levels in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> DeleteAllALsInDevice(uint deviceId)
        {
            try
            {
                // Uses the same pattern as the door removal, applied to access levels.
                var rValue = (BS2ErrorCode)API.BS2_RemoveAllAccessLevel(sdkContext, deviceId);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("BS2_RemoveAllAccessLevel failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function will delete all the schedules in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> DeleteAllSCHsInDevice(uint deviceId)
        {
            try
            {
                // Uses the same pattern as the door removal, applied to access schedules.
                var rValue = (BS2ErrorCode)API.BS2_RemoveAllAccessSchedule(sdkContext, deviceId);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("BS2_RemoveAllAccessSchedule failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function will delete all the user in the device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> DeleteAllUsersInDevice(uint deviceId)
        {
            try
            {
                // Uses the same pattern as the door removal, applied to every user on the device.
                var rValue = (BS2ErrorCode)API.BS2_RemoveAllUser(sdkContext, deviceId);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"DeleteAllUsersInDevice failed with : " + rValue.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// This function gets the user details based in a particular user ID from the device SDK
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="userIds"></param>
        /// <returns>The blobs; the caller releases their card, finger and face objects with ReleaseUserBlobObjects.</returns>
        public Tuple<bool, Exception, List<BS2UserBlob>> GetUserDetails(uint deviceId, List<Guid> userIds)
        {
            // The list is declared outside the try so that the catch can return the blobs gathered
            // before a failing batch.
            List<BS2UserBlob> userDetailsList = new List<BS2UserBlob>();
            try
            {
                /* Allocate a memory buffer to be used for storing user blobs. */
                uint numBlobLimit = 1024;
                // Each id gets one fixed slot of BS2_USER_ID_SIZE bytes. The SDK reads the ids as
                // this packed array, so the buffer size is the count times the slot size.
                IntPtr userIdsPtr = Marshal.AllocHGlobal(userIds.Count * BS2Environment.BS2_USER_ID_SIZE);
                {
                    /* Copy the ids in ASCII to a byte array */
                    byte[] userIdArray = new byte[userIds.Count * BS2Environment.BS2_USER_ID_SIZE];
                    Array.Clear(userIdArray, 0, userIdArray.Length);
                    int total = 0;
                    foreach (var userid in userIds)
                    {
                        // Each Guid is written as its upper-case hex digits with the dashes
                        // removed. This is a text form that Guid.TryParse in GetAllUserIdList
                        // accepts.
                        Array.Copy(Encoding.UTF8.GetBytes(userid.ToString().Replace("-", "").ToUpper()), 0, userIdArray,
                            total, BS2Environment.BS2_USER_ID_SIZE);
                        total += BS2Environment.BS2_USER_ID_SIZE;
                    }

                    Marshal.Copy(userIdArray, 0, userIdsPtr, userIdArray.Length);
                }

                /* Get user datas */
                IntPtr tempUserIdsPtr = userIdsPtr;
                // This managed result array is reused for every batch, and each call fills at most
                // numBlobLimit entries.
                BS2UserBlob[] userBlobs = new BS2UserBlob[numBlobLimit];
                try
                {
                    // Ids are fetched in batches of at most 1024. For example, 2500 ids make calls
                    // for 1024, 1024 and 452 ids, and after each call the id pointer moves forward
                    // by the batch count times the slot size.
                    for (uint i = 0; i < userIds.Count;)
                    {
                        var blobCount = (uint)userIds.Count - i;

                        if (blobCount > numBlobLimit)
                        {
                            blobCount = numBlobLimit;
                        }

                        BS2ErrorCode ret = (BS2ErrorCode)API.BS2_GetUserDatas(sdkContext, deviceId, tempUserIdsPtr,
                            blobCount, userBlobs, (uint)BS2UserMaskEnum.ALL);

                        if (ret == BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            for (uint j = 0; j < blobCount; j++)
                            {
                                // Blobs are appended as returned. Their card, finger and face
                                // objects stay allocated until the caller passes them to
                                // ReleaseUserBlobObjects.
                                userDetailsList.Add(userBlobs[j]);
                            }

                            i += blobCount;
                            tempUserIdsPtr += (int)blobCount * BS2Environment.BS2_USER_ID_SIZE;
                        }
                        else
                        {
                            Console.WriteLine("Got error({0}).", ret);
                            // The exception carries the SDK code. Blobs from earlier successful
                            // batches still reach the caller through the catch, along with the
                            // false flag.
                            throw new Exception($"GetUserDetails failed with : {ret.ToString()}");
                        }
                    }

                    return new Tuple<bool, Exception, List<BS2UserBlob>>(true, null, userDetailsList);
                }
                finally
                {
                    // The id buffer is freed on both the success path and the failure path, while
                    // the blob array is managed.
                    Marshal.FreeHGlobal(userIdsPtr);
                }

            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception, List<BS2UserBlob>>(false, ex, userDetailsList);
            }
        }

        /// <summary>
        /// This function gets the user details based in a particular user ID from the device SDK
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="userIds"></param>
        /// <returns>The blobs; the caller releases their card, finger and face objects with ReleaseUserBlobObjects.</returns>
        public async Task<List<BS2UserBlob>> GetUserDetailsV2(uint deviceId, List<uint> userIds)
        {
            // The work runs on the thread pool. Unlike GetUserDetails, errors propagate as
            // exceptions instead of being returned in a tuple.
            return await Task.Run(() =>
            {
                List<BS2UserBlob> userDetailsList = new List<BS2UserBlob>();
                try
                {
                    /* Allocate a memory buffer to be used for storing user blobs. */
                    uint numBlobLimit = 1024;
                    IntPtr userIdsPtr = Marshal.AllocHGlobal(userIds.Count * BS2Environment.BS2_USER_ID_SIZE);
                    try
                    {
                        /* Copy the ids in ASCII to a byte array */
                        byte[] userIdArray = new byte[userIds.Count * BS2Environment.BS2_USER_ID_SIZE];
                        {
                            Array.Clear(userIdArray, 0, userIdArray.Length);
                            int total = 0;
                            foreach (var userid in userIds)
                            {
                                // Here ids are numbers written as decimal text.
                                string userIdStr = userid.ToString();
                            
                                // Only the text length is copied, so the rest of each slot stays
                                // zero from the clear. Example: id 42 writes the bytes for '4' and
                                // '2', followed by zeros up to BS2_USER_ID_SIZE.
                                Array.Copy(Encoding.UTF8.GetBytes(userIdStr.ToUpper()), 0, userIdArray, total, userIdStr.Length);
                                    total += BS2Environment.BS2_USER_ID_SIZE;
                            }

                            Marshal.Copy(userIdArray, 0, userIdsPtr, userIdArray.Length);
                        }

                        /* Get user datas */
                        IntPtr tempUserIdsPtr = userIdsPtr;
                        BS2UserBlob[] userBlobs = new BS2UserBlob[numBlobLimit];
                        {
                            for (uint i = 0; i < userIds.Count;)
                            {
                                var blobCount = (uint)userIds.Count - i;

                                if (blobCount > numBlobLimit)
                                {
                                    blobCount = numBlobLimit;
                                }

                                BS2ErrorCode ret = (BS2ErrorCode)API.BS2_GetUserDatas(sdkContext, deviceId,
                                    tempUserIdsPtr,
                                    blobCount, userBlobs, (uint)BS2UserMaskEnum.ALL);

                                if (ret == BS2ErrorCode.BS_SDK_SUCCESS)
                                {
                                    for (uint j = 0; j < blobCount; j++)
                                    {
                                        userDetailsList.Add(userBlobs[j]);
                                    }

                                    i += blobCount;
                                    // This advances to the first id slot of the next batch, as in
                                    // GetUserDetails.
                                    tempUserIdsPtr += (int)blobCount * BS2Environment.BS2_USER_ID_SIZE;
                                }
                                else
                                {
                                    Console.WriteLine("Got error({0}).", ret);
                                    throw new Exception($"GetUserDetails failed with : {ret.ToString()}");
                                }
                            }
                        }

                        return userDetailsList;
                    }
                    catch(Exception ex)
                    {
                        // The rethrow reaches the outer catch after the finally has freed the id
                        // buffer.
                        throw ex;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(userIdsPtr);
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, every blob already gathered is released with
                    // ReleaseUserBlobObjects before rethrowing, so a failed call leaves the caller
                    // nothing to clean up.
                    userDetailsList.ForEach(ReleaseUserBlobObjects);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// This function gets all user ids specific to a particular device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception, List<Guid>> GetAllUserIdList(uint deviceId)
        {
            List<Guid> userIdList = new List<Guid>();
            try
            {
                IntPtr ptr = IntPtr.Zero;
                uint numUserIds = 0;
                API.IsAcceptableUserID func = null;
                // No filter callback is passed. The SDK returns a packed buffer with numUserIds
                // fixed-width id slots.
                BS2ErrorCode ret = (BS2ErrorCode) API.BS2_GetUserList(sdkContext, deviceId, out ptr, out numUserIds, func);

                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Error while getting user id details from device : {ret}");
                }

                if (numUserIds > 0)
                {
                    IntPtr currentRuntimePtr = ptr;
                    uint i = 0;
                    while (i < numUserIds)
                    {
                        // Each id occupies one BS2_USER_ID_SIZE slot, and the copy takes the full
                        // slot, including any zero padding.
                        byte[] valueBytes = new byte[BS2Environment.BS2_USER_ID_SIZE];
                        Marshal.Copy(currentRuntimePtr, valueBytes, 0, BS2Environment.BS2_USER_ID_SIZE);
                        
                        Guid g;
                        // Only slots whose text parses as a Guid are kept. Other ids, such as
                        // plain numbers, are skipped without an error, so the list can be shorter
                        // than numUserIds.
                        if (Guid.TryParse(Encoding.UTF8.GetString(valueBytes), out g)) 
                        {
                            userIdList.Add(g);
                        }

                        i++;
                        currentRuntimePtr += BS2Environment.BS2_USER_ID_SIZE;
                    }
                }

                // The SDK id buffer is released once every slot has been copied into managed
                // bytes.
                API.BS2_ReleaseObject(ptr);

                return new Tuple<bool, Exception, List<Guid>>(true, null, userIdList);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception, List<Guid>>(false, ex, userIdList);
            }
        }

        /// <summary>
        /// Reports whether the device has a user whose id text, with trailing zero bytes removed,
        /// is exactly "ssu". Any SDK error or exception yields false, so false does not distinguish
        /// a missing user from a failed check.
        /// </summary>
        public bool CheckSsuV2(uint deviceId)
        {
            try
            {
                IntPtr ptr = IntPtr.Zero;
                uint numUserIds = 0;
                API.IsAcceptableUserID func = null;
                BS2ErrorCode ret = (BS2ErrorCode) API.BS2_GetUserList(sdkContext, deviceId, out ptr, out numUserIds, func);

                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Error while getting user id details from device : {ret}");
                }

                if (numUserIds > 0)
                {
                    IntPtr currentRuntimePtr = ptr;
                    uint i = 0;
                    while (i < numUserIds)
                    {
                        byte[] valueBytes = new byte[BS2Environment.BS2_USER_ID_SIZE];
                        Marshal.Copy(currentRuntimePtr, valueBytes, 0, BS2Environment.BS2_USER_ID_SIZE);
                        
                        try
                        {
                            // TrimEnd removes the zero padding of the fixed slot so that the
                            // comparison sees only the id text. A decoding failure is swallowed,
                            // and the scan moves on to the next slot.
                            if (Encoding.UTF8.GetString(valueBytes).TrimEnd((char)0) == "ssu")
                            {
                                // The buffer is released before the early return, because the
                                // release at the end of the method is skipped on this path.
                                API.BS2_ReleaseObject(ptr);
                                return true;
                            }
                        }
                        catch
                        {
                        }

                        i++;
                        currentRuntimePtr += BS2Environment.BS2_USER_ID_SIZE;
                    }
                }

                API.BS2_ReleaseObject(ptr);

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This function gets all the doors in the device in the form of a List of 'DeviceDoorConfiguration'.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public (bool status, Exception exception, List<DeviceDoorConfiguration> deviceDoorConfigurations) GetAllDoors(uint deviceId)
        {
            // The list is declared outside the try so that the catch can return whatever doors
            // were converted before a failure.
            List<DeviceDoorConfiguration> desiredDeviceDoorConfigurations = new List<DeviceDoorConfiguration>();
            try
            {
                IntPtr doorsPtr = IntPtr.Zero;
                uint numDoors = 0;

                BS2ErrorCode rValue = BS2ErrorCode.BS_SDK_SUCCESS;

                // The SDK returns a packed native array of numDoors BS2Door structs, which this
                // method reads and then releases.
                rValue = (BS2ErrorCode)API.BS2_GetAllDoor(sdkContext, deviceId, out doorsPtr, out numDoors);
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Error while fetching doors from device: {rValue}");
                }

                if (numDoors > 0)
                {
                    IntPtr doorPtr = doorsPtr;
                    int doorSize = Marshal.SizeOf(typeof(BS2Door));
                    for (int i = 0; i < numDoors; i++)
                    {
                        BS2Door doorData = (BS2Door)Marshal.PtrToStructure(doorPtr, typeof(BS2Door));

                        DeviceDoorConfiguration doorConfig = new DeviceDoorConfiguration();
                        doorConfig.doorID = doorData.doorID;
                        // The whole fixed name array is decoded, padding included, and passed
                        // through Util.RemoveControlCharactersFromString.
                        // CreateOrUpdateAccessGroupInDevice compares this resulting name with the
                        // door GUID strings.
                        doorConfig.name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(doorData.name));
                        doorConfig.entryDeviceID = doorData.entryDeviceID;
                        doorConfig.exitDeviceID = doorData.exitDeviceID;

                        // Relay, sensor and button are filled only when their deviceID is
                        // non-zero. Otherwise they are left unassigned in the
                        // DeviceDoorConfiguration.
                        if (doorData.relay.deviceID > 0)
                        {
                            doorConfig.relay = new DeviceDoorRelay();
                            doorConfig.relay.deviceID = doorData.relay.deviceID;
                            doorConfig.relay.port = doorData.relay.port;
                        }

                        if (doorData.sensor.deviceID > 0)
                        {
                            doorConfig.sensor = new DeviceDoorSensor();
                            doorConfig.sensor.deviceID = doorData.sensor.deviceID;
                            doorConfig.sensor.port = doorData.sensor.port;
                            doorConfig.sensor.switchType = doorData.sensor.switchType;
                        }

                        if (doorData.button.deviceID > 0)
                        {
                            doorConfig.button = new DeviceExitButton();
                            doorConfig.button.deviceID = doorData.button.deviceID;
                            doorConfig.button.port = doorData.button.port;
                            doorConfig.button.switchType = doorData.button.switchType;
                        }

                        doorConfig.autoLockTimeout = doorData.autoLockTimeout;
                        doorConfig.heldOpenTimeout = doorData.heldOpenTimeout;
                        doorConfig.instantLock = doorData.instantLock;
                        doorConfig.lockFlags = doorData.lockFlags;
                        doorConfig.unlockFlags = doorData.unlockFlags;
                        doorConfig.unconditionalLock = doorData.unconditionalLock;

                        desiredDeviceDoorConfigurations.Add(doorConfig);

                        // This moves to the next BS2Door in the packed array by one struct size.
                        doorPtr = (IntPtr)((long)doorPtr + doorSize);
                    }

                    // The release happens only inside this branch, after every struct has been
                    // copied into managed objects.
                    API.BS2_ReleaseObject(doorsPtr);
                }

                return (true, null, desiredDeviceDoorConfigurations);
            }
            catch (Exception ex)
            {
                // The error is logged here, and the caller also gets the exception and any doors
                // converted so far.
                _logger.TraceError(new TraceEntry() { Message = $"Error while fetching doors from device [ID: {deviceId}]", Exception = ex });

                return (false, ex, desiredDeviceDoorConfigurations);
            }
        }

        /// <summary>
        /// Returns the raw SDK pointer and count without converting them. The caller walks the
        /// packed BS2Door array and releases it with BS2_ReleaseObject.
        /// </summary>
        public async Task<Tuple<IntPtr, uint>> GetAllDoorsV2(uint deviceId)
        {
            return await Task.Run(()=>
            {
                try
                {
                    IntPtr doorsPtr = IntPtr.Zero;

                    BS2ErrorCode rValue = BS2ErrorCode.BS_SDK_SUCCESS;
                    uint numDoors;
                    rValue = (BS2ErrorCode)API.BS2_GetAllDoor(sdkContext, deviceId, out doorsPtr, out numDoors);
                    if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while fetching doors from device: {rValue}");
                    }

                    return new Tuple<IntPtr, uint>(doorsPtr, numDoors);
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry() { Message = $"Error while fetching doors from device [ID: {deviceId}]", Exception = ex });

                    // The original exception is logged here and replaced by a generic one, so
                    // callers see only "Door Fetch Exception".
                    throw new Exception("Door Fetch Exception");
                }
            });
        }

        /// <summary>
        /// This function gets all the schedules in the device in the form of a List of 'DeviceScheduleConfiguration'.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public (bool status, Exception exception, List<DeviceScheduleConfiguration> deviceScheduleConfigurations) GetAllSchedules(uint deviceId)
        {
            List<DeviceScheduleConfiguration> desiredDeviceScheduleConfigurations = new List<DeviceScheduleConfiguration>();
            try
            {
                // CSP_BS2_GetAllAccessSchedule fills a managed array through its out parameter, so
                // there is no native buffer to release in this method.
                CSP_BS2Schedule[] schedules = Array.Empty<CSP_BS2Schedule>();
                uint numSchedules = 0;

                BS2ErrorCode rValue = BS2ErrorCode.BS_SDK_SUCCESS;

                rValue = API.CSP_BS2_GetAllAccessSchedule(sdkContext, deviceId, out schedules, out numSchedules);
                
                if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Error while fetching schedule from device: {rValue}");
                }

                if (numSchedules > 0)
                {
                    for (int i = 0; i < numSchedules; i++)
                    {
                        DeviceScheduleConfiguration schConfig = new DeviceScheduleConfiguration();
                        schConfig.scheduleId = schedules[i].id;
                        // The cleaned name is what CreateOrUpdateAccessGroupInDevice compares with
                        // schedule GUID strings.
                        schConfig.name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(schedules[i].name));
                        // An isDaily value of 1 selects the daily layout, and any other value is
                        // read as weekly.
                        schConfig.isDaily = schedules[i].isDaily == 1;

                        if (schedules[i].isDaily == 1)
                        {
                            schConfig.scheduleUnion = new ScheduleUnion();
                            schConfig.scheduleUnion.dailySchedule = new DailySchedule();
                            schConfig.scheduleUnion.dailySchedule.startDate = schedules[i].scheduleUnion.daily.startDate;
                            schConfig.scheduleUnion.dailySchedule.numDays = schedules[i].scheduleUnion.daily.numDays;
                            // A daily schedule copies numDays day entries, each sized by its own
                            // numPeriods. Example: numDays 3 with period counts 2, 0 and 1 gives
                            // period arrays of lengths 2, 0 and 1.
                            schConfig.scheduleUnion.dailySchedule.schedules = new DaySchedule[schedules[i].scheduleUnion.daily.numDays];

                            for (byte j = 0; j < schedules[i].scheduleUnion.daily.numDays; j++)
                            {
                                schConfig.scheduleUnion.dailySchedule.schedules[j] = new DaySchedule();
                                schConfig.scheduleUnion.dailySchedule.schedules[j].numPeriods = schedules[i].scheduleUnion.daily.schedule[j].numPeriods;
                                schConfig.scheduleUnion.dailySchedule.schedules[j].periods = new TimePeriod[schedules[i].scheduleUnion.daily.schedule[j].numPeriods];

                                for (byte k = 0; k < schedules[i].scheduleUnion.daily.schedule[j].numPeriods; k++)
                                {
                                    schConfig.scheduleUnion.dailySchedule.schedules[j].periods[k] = new TimePeriod();
                                    schConfig.scheduleUnion.dailySchedule.schedules[j].periods[k].startTime = schedules[i].scheduleUnion.daily.schedule[j].periods[k].startTime;
                                    schConfig.scheduleUnion.dailySchedule.schedules[j].periods[k].endTime = schedules[i].scheduleUnion.daily.schedule[j].periods[k].endTime;
                                }
                            }
                        }
                        else
                        {
                            schConfig.scheduleUnion = new ScheduleUnion();
                            schConfig.scheduleUnion.weeklySchedule = new WeeklySchedule();                            
                            // A weekly schedule always yields seven day entries, indexes 0 to 6,
                            // and each copies its own periods.
                            schConfig.scheduleUnion.weeklySchedule.schedules = new DaySchedule[7];

                            for (byte j = 0; j < 7; j++)
                            {
                                schConfig.scheduleUnion.weeklySchedule.schedules[j] = new DaySchedule();
                                schConfig.scheduleUnion.weeklySchedule.schedules[j].numPeriods = schedules[i].scheduleUnion.weekly.schedule[j].numPeriods;
                                schConfig.scheduleUnion.weeklySchedule.schedules[j].periods = new TimePeriod[schedules[i].scheduleUnion.weekly.schedule[j].numPeriods];

                                for (byte k = 0; k < schedules[i].scheduleUnion.weekly.schedule[j].numPeriods; k++)
                                {
                                    schConfig.scheduleUnion.weeklySchedule.schedules[j].periods[k] = new TimePeriod();
                                    schConfig.scheduleUnion.weeklySchedule.schedules[j].periods[k].startTime = schedules[i].scheduleUnion.weekly.schedule[j].periods[k].startTime;
                                    schConfig.scheduleUnion.weeklySchedule.schedules[j].periods[k].endTime = schedules[i].scheduleUnion.weekly.schedule[j].periods[k].endTime;
                                }
                            }
                        }

                        // Each converted schedule is appended in device order, with start and end
                        // times copied unchanged.
                        desiredDeviceScheduleConfigurations.Add(schConfig);
                    }
                }

                return (true, null, desiredDeviceScheduleConfigurations);
            }
            catch (Exception ex)
            {
                // The error is logged, and the partial list is returned with the exception.
                _logger.TraceError(new TraceEntry() { Message = $"Error while fetching schedule from device [ID: {deviceId}]", Exception = ex });

                return (false, ex, desiredDeviceScheduleConfigurations);
            }
        }

        /// <summary>
        /// Returns the SDK's schedule array and count without converting them. Errors are logged
        /// and then rethrown to the awaiting caller.
        /// </summary>
        public async Task<Tuple<CSP_BS2Schedule[], uint>> GetAllSchedulesV2(uint deviceId)
        {
            return await Task.Run(() =>
            {
                try
                {
                    BS2ErrorCode rValue = BS2ErrorCode.BS_SDK_SUCCESS;
                    CSP_BS2Schedule[] schedules;
                    uint numSchedules;
                    rValue = API.CSP_BS2_GetAllAccessSchedule(sdkContext, deviceId, out schedules, out numSchedules);

                    if (rValue != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while fetching schedule from device: {rValue}");
                    }

                    return new Tuple<CSP_BS2Schedule[], uint>(schedules,numSchedules);
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry() { Message = $"Error while fetching schedule from device [ID: {deviceId}]", Exception = ex });

                    throw ex;
                }
            });

        }
    }
}
