/*
 * Pushes access levels, access groups and users to a device, and removes users, doors, schedules
 * and access levels from it, through native SDK calls that share the sdkContext field. Every
 * public method runs its work inside Task.Run, builds native-layout structs or unmanaged buffers,
 * makes one main native call and turns a non-success BS2ErrorCode into an Exception. That
 * exception is logged through _logger and rethrown, except in isFaceScanSupported, which answers
 * (false, false) instead. The user methods hash plain PINs with BS2_MakePinCode and free the
 * caller's card and biometric pointers only after the device call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
namespace Torvinix.SDKHelper
{
    using System.Threading.Tasks;

    using Genetec.Sdk.Diagnostics.Logging.Core;
    using Genetec.Sdk.Diagnostics.Logging;

    using Torvinix;
    public partial class SDKHelperClass
    {

        /// <summary>
        /// V2 Specific - Sets Access Level In device 
        /// </summary> 
        public async Task setAccessLevelsV2(uint deviceID, IEnumerable<BS2AccessLevel> accessLevels)
        {
            // The native calls block, so the work runs on a thread-pool thread; an exception
            // thrown inside surfaces to the caller when the returned task is awaited.
            await Task.Run(() =>
            {
                try
                {
                    // Collects rebuilt copies first, because the unmanaged buffer can only be
                    // sized once the final count is known.
                    var accessLevelsToSet = new System.Collections.Generic.List<BS2AccessLevel>();
                    foreach (var accessLevel in accessLevels)
                    {
                        // Each level is rebuilt into a newly allocated struct instead of
                        // marshalling the caller's value, so only the id, the name and the listed
                        // door schedules are carried over.
                        var al = Util.AllocateStructure<BS2AccessLevel>();
                        //Set Unique Id
                        al.id = accessLevel.id;
                        //set name
                        var name_bytes = accessLevel.name;
                        // Zero-filling first means a name shorter than the field leaves no bytes
                        // from earlier content; Array.Copy throws ArgumentException when the
                        // caller's name array is longer than al.name.
                        System.Array.Clear(al.name, 0, BS2Environment.BS2_ACCESS_LEVEL_NAME_LEN);
                        System.Array.Copy(name_bytes, al.name, name_bytes.Length);

                        // When doorSchedules is null, numDoorSchedules keeps whatever the new
                        // struct holds and no schedule pairs are copied.
                        if (null != accessLevel.doorSchedules)
                        {
                            al.numDoorSchedules = accessLevel.numDoorSchedules;
                            // Copies exactly numDoorSchedules pairs, so the caller's doorSchedules
                            // array must hold at least that many entries or indexing throws.
                            for (var j = (byte)0; j < accessLevel.numDoorSchedules; j++)
                            {
                                al.doorSchedules[j].doorID = accessLevel.doorSchedules[j].doorID;
                                al.doorSchedules[j].scheduleID = accessLevel.doorSchedules[j].scheduleID;
                            }
                        }

                        accessLevelsToSet.Add(al);
                    }

                    // Size of the marshalled native layout, which can differ from the managed size
                    // because of the struct's fixed-length arrays.
                    var accessLevelSize = Marshal.SizeOf(typeof(BS2AccessLevel));

                    // One contiguous block holds all levels back to back; for three levels of size
                    // S it is 3 * S bytes, with the second level starting at ptr + S.
                    IntPtr ptr = Marshal.AllocHGlobal(accessLevelSize * accessLevelsToSet.Count);
                    IntPtr curAccessLevelObj = ptr;

                    foreach (var al in accessLevelsToSet)
                    {
                        // false tells the marshaller the target memory holds no earlier structure
                        // to release, which is correct for a fresh AllocHGlobal block.
                        Marshal.StructureToPtr(al, curAccessLevelObj, false);
                        // The cast to long keeps the pointer arithmetic valid on both 32-bit and
                        // 64-bit processes.
                        curAccessLevelObj = (IntPtr)((long)curAccessLevelObj + accessLevelSize);
                    }

                    var result = (Torvinix.BS2ErrorCode)API.BS2_SetAccessLevel(sdkContext, deviceID, ptr, (uint)accessLevelsToSet.Count);
                    // The block is freed before the result is checked, so it is released whether
                    // the device accepts or rejects the levels.
                    Marshal.FreeHGlobal(ptr);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Set Access Level failed with : " + result.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Logs the device id with the failure, then rethrows so the awaiting caller
                    // still sees the error.
                    _logger.TraceError(new TraceEntry { Message = $"Error while setting Access Level in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }

        /// <summary>
        /// V2 Specific - Sets Access Groups In device 
        /// </summary>
        public async Task setAccessGroupsV2(uint deviceID, IEnumerable<BS2AccessGroup> accessGroups)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Same shape as setAccessLevelsV2: rebuild each group, pack all of them into
                    // one unmanaged block, send and free.
                    var accessGroupsToSet = new System.Collections.Generic.List<BS2AccessGroup>();
                    
                    foreach (var accessGroup in accessGroups)
                    {
                        var ag = Util.AllocateStructure<BS2AccessGroup>();
                        //Set Unique Id
                        ag.id = accessGroup.id;
                        //set name
                        var name_bytes = accessGroup.name;
                        // Clearing before copying leaves no stale bytes past a short name; a name
                        // longer than the field makes Array.Copy throw.
                        System.Array.Clear(ag.name, 0, BS2Environment.BS2_ACCESS_GROUP_NAME_LEN);
                        System.Array.Copy(name_bytes, ag.name, name_bytes.Length);
                        // The union count decides how many access-level ids follow; the loop below
                        // copies that many, so the caller's levelUnion array must hold at least
                        // numAccessLevels entries.
                        ag.numOflevelUnion.numAccessLevels = accessGroup.numOflevelUnion.numAccessLevels;
                        for(var i=0;i< accessGroup.numOflevelUnion.numAccessLevels; i++)
                        {
                            ag.levelUnion.accessLevels[i] = accessGroup.levelUnion.accessLevels[i];
                        }
                        accessGroupsToSet.Add(ag);
                    }

                    var accessGroupSize = Marshal.SizeOf(typeof(BS2AccessGroup));

                    // Block layout matches the level case: group i starts at ptr + i *
                    // accessGroupSize.
                    IntPtr ptr = Marshal.AllocHGlobal(accessGroupSize * accessGroupsToSet.Count);
                    IntPtr curAccessGroupObj = ptr;

                    foreach (var ag in accessGroupsToSet)
                    {
                        Marshal.StructureToPtr(ag, curAccessGroupObj, false);
                        curAccessGroupObj = (IntPtr)((long)curAccessGroupObj + accessGroupSize);
                    }

                    // The count passed must equal the number of structs written, or the native
                    // side would read past the block.
                    var result = (Torvinix.BS2ErrorCode)API.BS2_SetAccessGroup(sdkContext, deviceID, ptr, (uint)accessGroupsToSet.Count);
                    Marshal.FreeHGlobal(ptr);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Set Access Groups failed with : " + result.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while setting Access Groups in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }


        /// <summary>
        /// Enrolls full user records, each with PIN hash and card, finger and face pointers,
        /// through BS2_EnrollUserEx. The unmanaged card, finger and face blocks referenced by the
        /// input users are freed here after success, so the caller must not free or reuse them
        /// afterwards; on failure they stay with the caller.
        /// </summary>
        public async Task EnrollUserV2(uint deviceID, IList<BS2UserBlob> userList)
        {
            await Task.Run(() =>
                {
                    try
                    {
                        // One blob per input user, indexed in step with userList, so the array can
                        // be handed to the native call as is.
                        var userBlobEx = Util.AllocateStructureArray<BS2UserBlobEx>(userList.Count);

                        for (int x = 0; x < userList.Count; x++)
                        {

                            // ElementAt on an IList uses the indexer, so this stays a direct
                            // lookup per user.
                            var user = userList.ElementAt(x);
                            var bS2User = Util.AllocateStructure<BS2User>();
                            var id_bytes = user.user.userID;
                            // The id is copied as raw bytes after a zero fill; an id array longer
                            // than the field makes Array.Copy throw.
                            System.Array.Clear(bS2User.userID, 0, C.BS2_USER_ID_SIZE);
                            System.Array.Copy(id_bytes, bS2User.userID, id_bytes.Length);

                            var name_bytes = user.name;
                            // The name goes into the blob, not into the BS2User struct, which only
                            // carries the id, flags and counts.
                            System.Array.Clear(userBlobEx[x].name, 0, BS2Environment.BS2_USER_NAME_LEN);
                            System.Array.Copy(name_bytes, 0, userBlobEx[x].name, 0, name_bytes.Length);


                            // authGroupID is always written as 0, whatever the input user holds;
                            // only flag and the card, finger and face counts are taken from the
                            // input.
                            bS2User.authGroupID = 0;
                            bS2User.flag = user.user.flag;
                            bS2User.numCards = user.user.numCards;
                            bS2User.numFingers = user.user.numFingers;
                            bS2User.numFaces = user.user.numFaces;

                            // Only the validity window is taken from the input setting; the three
                            // auth modes are always set to 0xFF and securityLevel to 0.
                            var settings = Util.AllocateStructure<BS2UserSetting>();
                            settings.startTime = user.setting.startTime;
                            settings.endTime = user.setting.endTime;
                            settings.fingerAuthMode = 0xFF;
                            settings.cardAuthMode = 0xFF;
                            settings.idAuthMode = 0xFF;
                            settings.securityLevel = 0;

                            //User
                            userBlobEx[x].user = bS2User;

                            //user setting
                            userBlobEx[x].setting = settings;

                            // Starts the pointer at zero; it is overwritten with the caller's card
                            // pointer once the PIN step has passed.
                            userBlobEx[x].cardObjs = IntPtr.Zero;

                            //access groups
                            System.Array.Clear(userBlobEx[x].accessGroupId, 0, userBlobEx[x].accessGroupId.Length);
                            // Copies the caller's whole accessGroupId array; if it is longer than
                            // the blob's array, Array.Copy throws.
                            System.Array.Copy(user.accessGroupId, 0, userBlobEx[x].accessGroupId, 0, user.accessGroupId.Length);

                            //pin
                            if (Encoding.UTF8.GetString(user.pin).TrimEnd('\0') != "")
                            {
                                // The PIN text is trimmed and copied to unmanaged ANSI memory, and
                                // BS2_MakePinCode writes a hash of C.BS2_PIN_HASH_SIZE bytes into
                                // pin_extended. A PIN array holding only NUL bytes skips this
                                // block because of the TrimEnd test above.
                                var pin_bytes = Marshal.StringToHGlobalAnsi(Encoding.UTF8.GetString(user.pin).Trim());
                                IntPtr pin_extended = Marshal.AllocHGlobal(C.BS2_PIN_HASH_SIZE);
                                var pin_result = (Torvinix.BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pin_bytes, pin_extended);

                                if (Torvinix.BS2ErrorCode.BS_SDK_SUCCESS == pin_result)
                                {
                                    // Only the hash reaches the blob; both unmanaged blocks are
                                    // released on either branch.
                                    Marshal.Copy(pin_extended, userBlobEx[x].pin, 0, C.BS2_PIN_HASH_SIZE);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                }
                                else
                                {
                                    Console.WriteLine("BS2_MakePinCode call failed: {0}", pin_result);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                    // A failed hash aborts the whole batch: no user in userList is
                                    // enrolled, since the native enroll call comes after the loop.
                                    throw new Exception("BS2_MakePinCode call failed: " + pin_result.ToString());
                                }

                            }

                            // Pointers are handed over as they are; the native call reads the
                            // card, finger and face data through them.
                            userBlobEx[x].fingerObjs = user.fingerObjs;
                            userBlobEx[x].faceObjs = user.faceObjs;
                            userBlobEx[x].cardObjs = user.cardObjs;

                        }

                        // All users go to the device in one call.
                        var result = (Torvinix.BS2ErrorCode)API.BS2_EnrollUserEx(sdkContext, deviceID, userBlobEx, (uint)userBlobEx.Length, 1);

                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("Set Users failed with : " + result.ToString());
                        }

                        // Runs only after success, releasing every non-zero pointer taken from the
                        // input users; the zero checks skip users without cards or biometrics.
                        for (int x = 0; x < userBlobEx.Length; x++)
                        {
                            if (userBlobEx[x].cardObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userBlobEx[x].cardObjs);
                            }
                            if (userBlobEx[x].fingerObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userBlobEx[x].fingerObjs);
                            }

                            if (userBlobEx[x].faceObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userBlobEx[x].faceObjs);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(new TraceEntry { Message = $"Error while setting Users in device [ID: {deviceID}] : EnrollUserV2", Exception = ex });
                        throw ex;
                    }
                }
            );
        }

       

        /// <summary>
        /// API to verify if Face Detection and Face Scan is supported on the device.
        /// </summary> 
        public async Task<Tuple<bool,bool>> isFaceScanSupported(uint deviceID)
        {
            // Reports whether the device supports face detection and face scan, as a pair in that
            // order. Any exception, including a failed BS2_GetDeviceInfoEx, is swallowed by the
            // catch and answered with (false, false), so callers cannot tell an error from a
            // device without support.
            return await Task.Run(() =>
            {
                try 
                {
                    //get information about the device using deviceid.
                    var info_result = (Torvinix.BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceID, out var info, out var infoEx);

                    // The thrown exception only reaches the catch below, which turns it into
                    // (false, false).
                    if (info_result != Torvinix.BS2ErrorCode.BS_SDK_SUCCESS)
                        throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + info_result.ToString());

                    //FUTURE NOTE : "infoEx.supported" is of type UInt32 currently, and represents various device features through its bits. 
                    //              It has been verified in SDK code that SUPPORT_FACEDETECTION occupies Bit-17 and SUPPORT_FACESCAN has been assigned to Bit-18.
                    //              So, support flags are hardcoded to 1 shifted by 17 and 18 resp. Support flags to be updated when SDK updates "infoEx.supported" to return flags instead
                    //              of "UInt32" for devices like "BS2_GetSupportedDeviceInfoEx".
                    UInt32 supportsFaceDetect = (1 << 17),
                        supportsFaceScan = (1 << 18);

                    // Each flag is tested by masking one bit; for supported = 0x00060000 both bits
                    // 17 and 18 are set and the result is (true, true), while 0x00020000 gives
                    // (true, false).
                    return new Tuple<bool, bool>((infoEx.supported & supportsFaceDetect) == supportsFaceDetect, (infoEx.supported & supportsFaceScan) == supportsFaceScan);
                }
                catch
                {
                    // If error occurs when reading support flags, assume devices does not support face detection and face scan. 
                    // For example, Due to old device firmware not supporting required SDK APIs.
                    return new Tuple<bool, bool>(false, false);
                }
            });
        }


        public async Task EnrollUserExV2(uint deviceID, IList<BS2UserFaceExBlob> userList)
        {
            await Task.Run(() =>
            {
                // Both debug lines read from the first user before the try, so an exception here
                // is not logged by the catch below.
                _logger.TraceDebug($"Enrolling Users with FaceExBlob {userList.FirstOrDefault().user.numFaces}");
                _logger.TraceDebug("Enrolling Users with FaceExBlob " + userList.FirstOrDefault().faceExObjs.ToString());
                try
                {
                    // Same flow as EnrollUserV2, but with face-template blobs carrying settingEx,
                    // sent through BS2_EnrollUserFaceEx.
                    var userBlobEx = Util.AllocateStructureArray<BS2UserFaceExBlob>(userList.Count);

                    for (int x = 0; x < userList.Count; x++)
                    {
                        var user = userList.ElementAt(x);
                        var bS2User = Util.AllocateStructure<BS2User>();
                        var id_bytes = user.user.userID;
                        System.Array.Clear(bS2User.userID, 0, C.BS2_USER_ID_SIZE);
                        System.Array.Copy(id_bytes, bS2User.userID, id_bytes.Length);

                        var name_bytes = user.name;
                        System.Array.Clear(userBlobEx[x].name, 0, BS2Environment.BS2_USER_NAME_LEN);
                        System.Array.Copy(name_bytes, 0, userBlobEx[x].name, 0, name_bytes.Length);


                        // authGroupID is always 0; flag and the counts come from the input user.
                        bS2User.authGroupID = 0;
                        bS2User.flag = user.user.flag;
                        bS2User.numCards = user.user.numCards;
                        bS2User.numFingers = user.user.numFingers;
                        bS2User.numFaces = user.user.numFaces;

                        //User
                        userBlobEx[x].user = bS2User;

                        //user setting
                        userBlobEx[x].settingEx = user.settingEx;

                        userBlobEx[x].cardObjs = IntPtr.Zero;

                        //access groups
                        System.Array.Clear(userBlobEx[x].accessGroupId, 0, userBlobEx[x].accessGroupId.Length);
                        // Copies the input's whole access-group array into the zero-filled field;
                        // a longer input makes Array.Copy throw.
                        System.Array.Copy(user.accessGroupId, 0, userBlobEx[x].accessGroupId, 0, user.accessGroupId.Length);

                        //pin
                        if (Encoding.UTF8.GetString(user.pin).TrimEnd('\0') != "")
                        {
                            // Hashes the trimmed PIN into C.BS2_PIN_HASH_SIZE bytes; the two
                            // unmanaged blocks are freed on both branches.
                            var pin_bytes = Marshal.StringToHGlobalAnsi(Encoding.UTF8.GetString(user.pin).Trim());
                            IntPtr pin_extended = Marshal.AllocHGlobal(C.BS2_PIN_HASH_SIZE);
                            var pin_result = (Torvinix.BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pin_bytes, pin_extended);

                            if (Torvinix.BS2ErrorCode.BS_SDK_SUCCESS == pin_result)
                            {
                                Marshal.Copy(pin_extended, userBlobEx[x].pin, 0, C.BS2_PIN_HASH_SIZE);
                                Marshal.FreeHGlobal(pin_bytes);
                                Marshal.FreeHGlobal(pin_extended);
                            }
                            else
                            {
                                Console.WriteLine("BS2_MakePinCode call failed: {0}", pin_result);
                                Marshal.FreeHGlobal(pin_bytes);
                                Marshal.FreeHGlobal(pin_extended);
                                // A failed hash ends the call before anything is sent, so no user
                                // of the batch is enrolled.
                                throw new Exception("BS2_MakePinCode call failed: " + pin_result.ToString());
                            }

                        }

                        // faceObjs stays zero, so face data travels only through faceExObjs;
                        // fingerObjs is reset here and then set from the input two lines below.
                        userBlobEx[x].fingerObjs = IntPtr.Zero;
                        userBlobEx[x].faceObjs = IntPtr.Zero;
                        userBlobEx[x].faceExObjs = user.faceExObjs;
                        userBlobEx[x].cardObjs = user.cardObjs;
                        userBlobEx[x].fingerObjs = user.fingerObjs;

                    }

                    // One native call enrolls the whole batch.
                    var result = (Torvinix.BS2ErrorCode)API.BS2_EnrollUserFaceEx(sdkContext, deviceID, userBlobEx, (uint)userBlobEx.Length, 1);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Set Users failed with : " + result.ToString());
                    }

                    // After success every non-zero card, finger, face and face-template pointer
                    // from the input is freed, so the caller hands over ownership of these blocks.
                    for (int x = 0; x < userBlobEx.Length; x++)
                    {
                        if (userBlobEx[x].cardObjs != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(userBlobEx[x].cardObjs);
                        }
                        if (userBlobEx[x].fingerObjs != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(userBlobEx[x].fingerObjs);
                        }

                        if (userBlobEx[x].faceObjs != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(userBlobEx[x].faceObjs);
                        }

                        if (userBlobEx[x].faceExObjs != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(userBlobEx[x].faceExObjs);
                        }
                    }

                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while setting Users in device [ID: {deviceID}] : EnrollUserExV2", Exception = ex });
                    throw ex;
                }
                finally
                {
                    // Runs on success and after a rethrown failure alike, and prints the first
                    // user's face-template pointer value.
                    _logger.TraceDebug("Enrolling Users Completed! " + userList.FirstOrDefault().faceExObjs.ToString());
                }

            });
        }

        /// <summary>
        /// Packs users into one unmanaged block of structSize * count bytes, user i at offset i *
        /// structSize. The caller owns the returned block and must release it with
        /// Marshal.FreeHGlobal; an empty input yields a zero-size allocation.
        /// </summary>
        private IntPtr allocateAndMarshalUserList(IEnumerable<BS2UserBlob> users)
        {
            int structSize = Marshal.SizeOf(typeof(BS2UserBlob));
            // Materialises the sequence once, so the count used for the allocation matches the
            // number of users written.
            var usersList = users.ToList();
            IntPtr usersPtr = Marshal.AllocHGlobal(structSize * usersList.Count);
            IntPtr curUserListObj = usersPtr;

            usersList.ForEach((user) =>
            {
                Marshal.StructureToPtr(user, curUserListObj, false);
                // IntPtr.Add moves to the next slot; the lambda updates the captured
                // curUserListObj, so the position carries over between iterations.
                curUserListObj = IntPtr.Add(curUserListObj, structSize);
            });

            return usersPtr;
        }

        /// <summary>
        /// Updates existing users through BS2_PartialUpdateUser, where updateFlag selects which
        /// parts of the records the device applies. Without isBiometricUpdated only card, setting,
        /// name, access-group and possibly PIN data is selected, and the fingerprint and face
        /// fields of the blobs are left unset. As in the other user methods, card and biometric
        /// pointers taken from the input are freed after success.
        /// </summary>
        public async Task PartialUpdateUsersV2(uint deviceID, IList<BS2UserBlob> userList, bool isBiometricUpdated)
        {
            await Task.Run(() =>
                {
                    try
                    {
                        var updateFlag = BS2UserMaskEnum.CARD | BS2UserMaskEnum.SETTING | BS2UserMaskEnum.NAME | BS2UserMaskEnum.ACCESS_GROUP;
                        // A biometric change widens the mask to ALL, which replaces the narrower
                        // set built on the line above.
                        updateFlag = isBiometricUpdated ? BS2UserMaskEnum.ALL : updateFlag;
                        _logger.TraceDebug($"User Bio updated - {isBiometricUpdated}");
                        // The device info is fetched only to confirm the device answers; info and
                        // infoEx are not read afterwards.
                        var info_result = (Torvinix.BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceID, out var info, out var infoEx);

                        if (info_result != Torvinix.BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + info_result.ToString());
                        }

                        // One blob per input user, in the same order as userList.
                        var usersToSend = Util.AllocateStructureArray<BS2UserBlob>(userList.Count);

                        for (int x = 0; x < userList.Count; x++)
                        {

                            var user = userList.ElementAt(x);
                            var bS2User = Util.AllocateStructure<BS2User>();
                            var id_bytes = user.user.userID;
                            System.Array.Clear(bS2User.userID, 0, C.BS2_USER_ID_SIZE);
                            System.Array.Copy(id_bytes, bS2User.userID, id_bytes.Length);

                            var name_bytes = user.name;
                            System.Array.Clear(usersToSend[x].name, 0, BS2Environment.BS2_USER_NAME_LEN);
                            System.Array.Copy(name_bytes, 0, usersToSend[x].name, 0, name_bytes.Length);


                            // These bits are set on the local struct before it is stored in the
                            // blob; PHOTO is added again later on the stored copy.
                            bS2User.infoMask |= (uint)BS2UserMaskEnum.NAME;
                            bS2User.infoMask |= (uint)BS2UserMaskEnum.PHOTO;


                            // authGroupID is always 0; only flag and numCards come from the input
                            // here, and numFingers and numFaces only when isBiometricUpdated is
                            // true.
                            bS2User.authGroupID = 0;
                            bS2User.flag = user.user.flag;
                            bS2User.numCards = user.user.numCards;

                            var settings = Util.AllocateStructure<BS2UserSetting>();
                            settings.startTime = user.setting.startTime;
                            settings.endTime = user.setting.endTime;
                            // Auth modes are always written as 0xFF and securityLevel as 0,
                            // whatever the input setting holds.
                            settings.fingerAuthMode = 0xFF;
                            settings.cardAuthMode = 0xFF;
                            settings.idAuthMode = 0xFF;
                            settings.securityLevel = 0;

                            //User
                            usersToSend[x].user = bS2User;

                            //user setting
                            usersToSend[x].setting = settings;

                            usersToSend[x].cardObjs = IntPtr.Zero;

                            //access groups
                            System.Array.Clear(usersToSend[x].accessGroupId, 0, usersToSend[x].accessGroupId.Length);
                            System.Array.Copy(user.accessGroupId, 0, usersToSend[x].accessGroupId, 0, user.accessGroupId.Length);

                            //pin
                            if (Encoding.UTF8.GetString(user.pin) != "")
                            {
                                // The trimmed PIN text is hashed into C.BS2_PIN_HASH_SIZE bytes
                                // through two unmanaged blocks, freed on both branches.
                                var pin_bytes = Marshal.StringToHGlobalAnsi(Encoding.UTF8.GetString(user.pin).Trim());
                                IntPtr pin_extended = Marshal.AllocHGlobal(C.BS2_PIN_HASH_SIZE);
                                var pin_result = (Torvinix.BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pin_bytes, pin_extended);

                                if (Torvinix.BS2ErrorCode.BS_SDK_SUCCESS == pin_result)
                                {
                                    Marshal.Copy(pin_extended, usersToSend[x].pin, 0, C.BS2_PIN_HASH_SIZE);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                    // updateFlag is shared across the whole batch, so once any
                                    // user sets PIN the bit applies to every user sent. The blob
                                    // is an array element, so the infoMask change lands on the
                                    // stored struct and not on a copy.
                                    updateFlag |= BS2UserMaskEnum.PIN;
                                    usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.PIN;
                                }
                                else
                                {
                                    // A failed hash only logs a warning; the user is still sent,
                                    // and this user adds no PIN bit.
                                    _logger.TraceWarning("BS2_MakePinCode call failed: {0}", pin_result);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                }

                            }
                            else
                            {
                                // Reached only when the PIN bytes decode to an empty string, that
                                // is, a zero-length array; PIN is still selected for update.
                                updateFlag |= BS2UserMaskEnum.PIN;
                            }
                            usersToSend[x].cardObjs = user.cardObjs;
                            // Finger and face data and their counts are copied only for a
                            // biometric update; otherwise those pointers stay as allocated and are
                            // not touched by the cleanup below.
                            if (isBiometricUpdated)
                            {
                                usersToSend[x].user.numFingers = user.user.numFingers;
                                usersToSend[x].user.numFaces = user.user.numFaces;
                                usersToSend[x].fingerObjs = user.fingerObjs;
                                usersToSend[x].faceObjs = user.faceObjs;
                            }
                            // These bits are OR-ed into each stored user's infoMask regardless of
                            // isBiometricUpdated; the batch-wide selection is the updateFlag
                            // passed to the native call.
                            usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.PHOTO;
                            usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.SETTING;
                            usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.DATA;
                            usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.FINGER;
                            usersToSend[x].user.infoMask |= (uint)BS2UserMaskEnum.FACE;
                        }

                        // updateFlag is cast to uint; usersToSend.Length equals userList.Count.
                        var result = (Torvinix.BS2ErrorCode)API.BS2_PartialUpdateUser(sdkContext, deviceID, (uint)updateFlag, usersToSend, (uint)usersToSend.Length);

                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("Set Users failed with : " + result.ToString());
                        }
                        // After success every non-zero card, finger and face pointer in the sent
                        // blobs is freed, which includes the blocks taken from the input users.
                        foreach (var userToSend in usersToSend)
                        {
                            if (userToSend.cardObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userToSend.cardObjs);
                            }
                            if (userToSend.fingerObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userToSend.fingerObjs);
                            }
                            if (userToSend.faceObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(userToSend.faceObjs);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(new TraceEntry { Message = $"Error while setting Users in device [ID: {deviceID}] : PartialUpdateUsersV2", Exception = ex });
                        throw ex;
                    }
                });
        }

        /// <summary>
        /// Partial update for face-template users through BS2_PartialUpdateUserFaceEx. PIN handling
        /// has three cases: an existing hash is sent as is, plain text is hashed, and an empty
        /// value still selects PIN. A failed hash is printed and the user is sent anyway. After
        /// success the card, finger, face and face-template pointers are freed.
        /// </summary>
        public async Task PartialUpdateUsersFaceExV2(uint deviceID, IList<BS2UserFaceExBlob> userList)
        {
            await Task.Run(() =>
                {
                    try
                    {
                        // Fixed selection for every call; PIN is OR-ed in below when any user
                        // provides a hash or an empty value.
                        var updateFlag = BS2UserMaskEnum.DATA | BS2UserMaskEnum.CARD | BS2UserMaskEnum.SETTING | BS2UserMaskEnum.NAME |
                                          BS2UserMaskEnum.FINGER | BS2UserMaskEnum.ACCESS_GROUP | BS2UserMaskEnum.FACE_EX;
                        // One blob per input user, in list order.
                        var userBlobEx = Util.AllocateStructureArray<BS2UserFaceExBlob>(userList.Count);

                        for (int x = 0; x < userList.Count; x++)
                        {
                            var user = userList.ElementAt(x);
                            var bS2User = Util.AllocateStructure<BS2User>();
                            var id_bytes = user.user.userID;
                            System.Array.Clear(bS2User.userID, 0, C.BS2_USER_ID_SIZE);
                            System.Array.Copy(id_bytes, bS2User.userID, id_bytes.Length);

                            var name_bytes = user.name;
                            System.Array.Clear(userBlobEx[x].name, 0, BS2Environment.BS2_USER_NAME_LEN);
                            System.Array.Copy(name_bytes, 0, userBlobEx[x].name, 0, name_bytes.Length);


                            // authGroupID is always 0; flag and the three counts come from the
                            // input user.
                            bS2User.authGroupID = 0;
                            bS2User.flag = user.user.flag;
                            bS2User.numCards = user.user.numCards;
                            bS2User.numFingers = user.user.numFingers;
                            bS2User.numFaces = user.user.numFaces;

                            //User
                            userBlobEx[x].user = bS2User;

                            //user setting
                            userBlobEx[x].settingEx = user.settingEx;

                            userBlobEx[x].cardObjs = IntPtr.Zero;

                            //access groups
                            System.Array.Clear(userBlobEx[x].accessGroupId, 0, userBlobEx[x].accessGroupId.Length);
                            // Copies the input access-group ids into the zero-filled field; a
                            // longer input array makes Array.Copy throw.
                            System.Array.Copy(user.accessGroupId, 0, userBlobEx[x].accessGroupId, 0, user.accessGroupId.Length);

                            //pin
                            if (user.pin.Length == C.BS2_PIN_HASH_SIZE)
                            {
                                // a user read from the device holds the device's PIN hash: sent as it is
                                System.Array.Copy(user.pin, userBlobEx[x].pin, user.pin.Length);
                                // The batch-wide flag picks up PIN as soon as one user supplies a
                                // ready hash.
                                updateFlag |= BS2UserMaskEnum.PIN;
                            }
                            else if (Encoding.UTF8.GetString(user.pin) != "")
                            {
                                // The trimmed text is hashed into C.BS2_PIN_HASH_SIZE bytes; both
                                // unmanaged blocks are released on either branch.
                                var pin_bytes = Marshal.StringToHGlobalAnsi(Encoding.UTF8.GetString(user.pin).Trim());
                                IntPtr pin_extended = Marshal.AllocHGlobal(C.BS2_PIN_HASH_SIZE);
                                var pin_result = (Torvinix.BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pin_bytes, pin_extended);

                                if (Torvinix.BS2ErrorCode.BS_SDK_SUCCESS == pin_result)
                                {
                                    Marshal.Copy(pin_extended, userBlobEx[x].pin, 0, C.BS2_PIN_HASH_SIZE);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                    updateFlag |= BS2UserMaskEnum.PIN;
                                }
                                else
                                {
                                    // Unlike the enroll methods, a failed hash does not stop the
                                    // batch; this user contributes no PIN bit.
                                    Console.WriteLine("BS2_MakePinCode call failed: {0}", pin_result);
                                    Marshal.FreeHGlobal(pin_bytes);
                                    Marshal.FreeHGlobal(pin_extended);
                                }

                            }
                            else
                            {
                                // Only a zero-length PIN array reaches here; PIN is still selected
                                // for update.
                                updateFlag |= BS2UserMaskEnum.PIN;
                            }

                            // faceObjs stays zero, so faces travel only through faceExObjs;
                            // fingerObjs is reset here and then set from the input.
                            userBlobEx[x].fingerObjs = IntPtr.Zero;
                            userBlobEx[x].faceObjs = IntPtr.Zero;
                            userBlobEx[x].faceExObjs = user.faceExObjs;
                            userBlobEx[x].cardObjs = user.cardObjs;
                            userBlobEx[x].fingerObjs = user.fingerObjs;

                        }

                        // One call sends every blob with the shared updateFlag.
                        var result = (Torvinix.BS2ErrorCode)API.BS2_PartialUpdateUserFaceEx(sdkContext, deviceID, (uint)updateFlag, userBlobEx, (uint)userBlobEx.Length);

                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            throw new Exception("Set Users failed with : " + result.ToString());
                        }

                        // The loop variable is a copy of each blob, which is enough for reading
                        // the pointers to free.
                        foreach (var user in userBlobEx)
                        {
                            if (user.cardObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(user.cardObjs);
                            }
                            if (user.fingerObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(user.fingerObjs);
                            }

                            if (user.faceObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(user.faceObjs);
                            }

                            if (user.faceExObjs != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(user.faceExObjs);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(new TraceEntry { Message = $"Error while setting Users in device [ID: {deviceID}] : PartialUpdateUsersFaceExV2", Exception = ex });
                        throw ex;
                    }
                });
        }

        /// <summary>
        /// V2 Specific - Deletes user form the device
        /// </summary>
        public async Task DeleteUsersV2(uint deviceID, IEnumerable<uint> userIds)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Materialises the ids once so the count used for sizing matches what is
                    // written.
                    var userIdList = userIds.ToList();
                    _logger.TraceDebug($"Deleting Users - {userIdList.Count}");
                    // Each user id takes one fixed slot of C.BS2_USER_ID_SIZE bytes, packed back
                    // to back; the managed array starts zeroed, so unused bytes of a slot stay
                    // zero.
                    byte[] deleteIds = new byte[C.BS2_USER_ID_SIZE * userIdList.Count];
                    IntPtr idsToSend = Marshal.AllocHGlobal(C.BS2_USER_ID_SIZE * userIdList.Count);

                    Array.Clear(deleteIds, 0, C.BS2_USER_ID_SIZE * userIdList.Count);

                    for (var x = 0; x < userIdList.Count; x++)
                    {
                        byte[] id_bytes = null;
                        // The numeric id is sent as its decimal text; id 42 becomes the UTF-8
                        // bytes of "42".
                        id_bytes = Encoding.UTF8.GetBytes((userIdList.ElementAt(x)).ToString());
                        // The text goes to the start of slot x, at offset x * C.BS2_USER_ID_SIZE,
                        // and the rest of the slot stays zero.
                        Array.Copy(id_bytes, 0, deleteIds, (x * C.BS2_USER_ID_SIZE), id_bytes.Length);
                    }
                    // Copies the whole packed id array into the unmanaged block handed to
                    // BS2_RemoveUser.
                    Marshal.Copy(deleteIds, 0, idsToSend, C.BS2_USER_ID_SIZE * userIdList.Count);

                    var remove_result = (Torvinix.BS2ErrorCode)API.BS2_RemoveUser(sdkContext, deviceID,
                        idsToSend, (uint)userIdList.Count);
                    Marshal.FreeHGlobal(idsToSend);

                    // BS_SDK_ERROR_NOT_SUPPORTED is accepted like success, so only other error
                    // codes throw.
                    if (remove_result != BS2ErrorCode.BS_SDK_SUCCESS && remove_result != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("RemoveCardholdersFromDevice failed with : " + remove_result.ToString());
                    }
                    // Returning a task makes the lambda a Func<Task>; Task.Run unwraps it, so the
                    // outer await still completes when this work ends.
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while removing Users in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }

        /// <summary>
        /// V2 Specific - Deletes door from device
        /// </summary>
        public async Task DeleteDoorsV2(uint deviceID, IEnumerable<uint> doorIds)
        {
            await Task.Run(() =>
            {
                try
                {
                    // doorIds is enumerated twice, once here and once in the loop, so both passes
                    // must yield the same ids for the count to match what is written.
                    int doorIdsCount = doorIds.Count();

                    var idsPtr = Marshal.AllocHGlobal(sizeof(uint) * doorIdsCount);

                    var curIDsPtr = idsPtr;

                    foreach (var id in doorIds)
                    {
                        // Each id is written as four bytes; the unchecked cast keeps the bit
                        // pattern, so ids above int.MaxValue arrive unchanged as unsigned values.
                        Marshal.WriteInt32(curIDsPtr, (Int32)id);
                        curIDsPtr = curIDsPtr + sizeof(uint);
                    }

                    _logger.TraceDebug("Trying to remove doors from device.");
                    var result = (Torvinix.BS2ErrorCode)API.BS2_RemoveDoor(sdkContext, deviceID, idsPtr, (uint)doorIdsCount);
                    // Freed before the result is checked, so the block is released on success and
                    // on a device error alike.
                    Marshal.FreeHGlobal(idsPtr);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Remove Door failed with : " + result.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while removing Users in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }

        /// <summary>
        /// V2 Specific - Deletes Schedule from the device
        /// </summary>
        public async Task DeleteSchedulesV2(uint deviceID, IEnumerable<uint> scheduleIds)
        {
            await Task.Run(() =>
            {
                try
                {
                    // The managed array is passed straight to the native wrapper, with no
                    // unmanaged buffer to free here.
                    var idsToDelete = scheduleIds.ToArray();
                    // This wrapper already returns a BS2ErrorCode, so no cast is applied before
                    // the comparison.
                    var remove_result = API.CSP_BS2_RemoveAccessSchedule(sdkContext, deviceID, idsToDelete, (uint)idsToDelete.Length);

                    if (remove_result != Torvinix.BS2ErrorCode.BS_SDK_SUCCESS)
                        throw new Exception("RemoveScheduleFromDevice failed with : " + remove_result.ToString());

                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while removing Schedules in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }


        /// <summary>
        /// V2 Specific - Deletes Access Level from the device
        /// </summary>
        public async Task DeleteAccessLevelsV2(uint deviceID, IEnumerable<uint> accessLevelIds)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Counted first and enumerated again below, so the sequence must give the same
                    // ids both times.
                    int accessLevelIdsCount = accessLevelIds.Count();

                    var idsPtr = Marshal.AllocHGlobal(sizeof(uint) * accessLevelIdsCount);

                    var curIDsPtr = idsPtr;

                    foreach (var id in accessLevelIds)
                    {
                        // Packs the ids as consecutive 32-bit values; the cast keeps the bits of
                        // large uint ids.
                        Marshal.WriteInt32(curIDsPtr, (Int32)id);
                        curIDsPtr = curIDsPtr + sizeof(uint);
                    }

                    _logger.TraceDebug("Trying to remove access levels from device.");
                    var result = (Torvinix.BS2ErrorCode)API.BS2_RemoveAccessLevel(sdkContext, deviceID, idsPtr, (uint)accessLevelIdsCount);
                    // Released before the result check, on both outcomes of the native call.
                    Marshal.FreeHGlobal(idsPtr);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("RemoveAccessLevel failed with : " + result.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry { Message = $"Error while removing Access level in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });
        }
    }
}
