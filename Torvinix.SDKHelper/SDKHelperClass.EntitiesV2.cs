/*
 * Reads and writes settings and user data on access-control devices through the native calls
 * wrapped by the API class, always addressed by the shared sdkContext and a device ID. The older
 * methods catch every failure, including SDK error codes turned into exceptions, and report it
 * through a Tuple whose first item is the success flag and whose second is the exception. The V2
 * methods move the blocking SDK calls onto thread-pool tasks, log failures through _logger and
 * then throw again. Native buffers handed back by the SDK, such as user ID lists, entity lists and
 * the card, finger and face objects of a user blob, must be freed with BS2_ReleaseObject by
 * whichever method or caller ends up holding them.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Genetec.Sdk;
using Torvinix.ModelHelper.Models;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Diagnostics.Logging;
using Genetec.Sdk.Diagnostics;
using static Torvinix.API;
using System.Configuration;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// SetDeviceIntercomSettings
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="argSettingsToUpdate"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> SetDeviceIntercomSettings(UInt32 deviceId, SuDeviceSettings argSettingsToUpdate)
        {
            // Any failure, including a bad SDK return code turned into an exception, ends in
            // (false, ex); only a run that gets through both the read and the write returns (true,
            // null).
            try
            {
                BS2ErrorCode ret;
                // Both structures are created, but only the one that matches voipSupported is
                // read, changed and written; the other stays at its default and is discarded.
                BS2VoipConfig deviceVoipSetting = new BS2VoipConfig();
                BS2VoipConfigExt deviceVoipExtSetting = new BS2VoipConfigExt();

                // The same voipSupported flag is tested again before the copy step and before the
                // write, so the read, the edit and the write always use the same structure type.
                if (argSettingsToUpdate.voipSupported == true)
                {
                    ret = (BS2ErrorCode)API.BS2_GetVoipConfig(sdkContext, deviceId, out deviceVoipSetting);
                    // NOT_SUPPORTED is accepted here, so the method goes on and edits whatever the
                    // out structure holds after the call.
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS && ret != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while getting Device Intercom Configuration (BS2_GetVoipConfig): " + ret.ToString());
                    }
                }
                else
                {
                    ret = (BS2ErrorCode)API.BS2_GetVoipConfigExt(sdkContext, deviceId, out deviceVoipExtSetting);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS && ret != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while getting Device Intercom Configuration (BS2_GetVoipConfigExt): " + ret.ToString());
                    }
                }
                if (argSettingsToUpdate.voipSupported == true)
                {
                    /* DeviceParams's voipSetting <-- argSettingsToUpdate.voipConfig */
                    deviceVoipSetting.serverPort = argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.serverPort;
                    // Scalar fields are overwritten from the argument; any field not assigned
                    // below keeps the value just read from the device.
                    deviceVoipSetting.exitButton = argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.exitButton;
                    deviceVoipSetting.dtmfMode = argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.dtmfMode;
                    deviceVoipSetting.bUse = argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.bUse;
                    deviceVoipSetting.numPhonBook = argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.numPhonBook;
                    // A null array leaves the device's current value as it is. A non-null one
                    // first clears the 256-byte buffer, so a shorter new value leaves no leftover
                    // tail: old "abcdef" plus new "xy" would otherwise become "xycdef".
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.serverUrl != null)
                    {
                        Array.Clear(deviceVoipSetting.serverUrl, 0, 256);
                        // Array.Copy throws when the source is longer than the destination buffer;
                        // the exception is caught below and returned as (false, ex).
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.serverUrl, 0, deviceVoipSetting.serverUrl, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.serverUrl.Length);
                    }
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userID != null)
                    {
                        Array.Clear(deviceVoipSetting.userID, 0, 32);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userID, 0, deviceVoipSetting.userID, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userID.Length);
                    }
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userPW != null)
                    {
                        Array.Clear(deviceVoipSetting.userPW, 0, 32);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userPW, 0, deviceVoipSetting.userPW, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.userPW.Length);
                    }

                    // The bound is the numPhonBook just copied from the argument, and it indexes
                    // both phonebook arrays, so both must hold at least that many entries or the
                    // IndexOutOfRangeException ends in (false, ex).
                    for (int i = 0; i < deviceVoipSetting.numPhonBook; i++)
                    {
                        if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].phoneNumber != null)
                        {
                            Array.Clear(deviceVoipSetting.phonebook[i].phoneNumber, 0, 32);
                            Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].phoneNumber, 0, deviceVoipSetting.phonebook[i].phoneNumber, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].phoneNumber.Length);
                        }
                        if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].description != null)
                        {
                            // Descriptions use a 144-byte buffer; a longer source makes the copy
                            // throw.
                            Array.Clear(deviceVoipSetting.phonebook[i].descript, 0, 144);
                            Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].description, 0, deviceVoipSetting.phonebook[i].descript, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfig.phonebook[i].description.Length);
                        }
                    }
                }
                else
                {
                    /* DeviceParams's voipSetting <-- argSettingsToUpdate.voipConfigExt */
                    deviceVoipExtSetting.enabled = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.enabled;
                    // Same pattern for the extended structure: scalars are copied first, then byte
                    // buffers only when the source is not null.
                    deviceVoipExtSetting.useOutboundProxy = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.useOutboundProxy;
                    deviceVoipExtSetting.registrationDuration = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.registrationDuration;

                    deviceVoipExtSetting.port = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.port;
                    // outboundProxy is a nested member of the local structure, so its port and
                    // address are written in place on deviceVoipExtSetting.
                    deviceVoipExtSetting.outboundProxy.port = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.outboundProxy.port;
                    deviceVoipExtSetting.exitButton = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.exitButton;

                    // numPhoneBook, copied from the argument, is the bound of the phonebook loop
                    // below.
                    deviceVoipExtSetting.numPhoneBook = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.numPhoneBook;
                    deviceVoipExtSetting.showExtensionNumber = argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.showExtensionNumber;
                    // Each buffer is cleared to its full size before the copy, so a shorter value
                    // is zero-terminated on the device.
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.address != null)
                    {
                        Array.Clear(deviceVoipExtSetting.address, 0, 256);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.address, 0, deviceVoipExtSetting.address, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.address.Length);
                    }
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.id != null)
                    {
                        Array.Clear(deviceVoipExtSetting.id, 0, 32);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.id, 0, deviceVoipExtSetting.id, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.id.Length);
                    }
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.password != null)
                    {
                        Array.Clear(deviceVoipExtSetting.password, 0, 32);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.password, 0, deviceVoipExtSetting.password, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.password.Length);
                    }
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.authorizationCode != null)
                    {
                        Array.Clear(deviceVoipExtSetting.authorizationCode, 0, 32);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.authorizationCode, 0, deviceVoipExtSetting.authorizationCode, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.authorizationCode.Length);
                    }
                    // The proxy address uses the same 256-byte size as the main address.
                    if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.outboundProxy.address != null)
                    {
                        Array.Clear(deviceVoipExtSetting.outboundProxy.address, 0, 256);
                        Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.outboundProxy.address, 0, deviceVoipExtSetting.outboundProxy.address, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.outboundProxy.address.Length);
                    }

                    // As in the basic branch, both phonebook arrays must have at least
                    // numPhoneBook entries.
                    for (int i = 0; i < deviceVoipExtSetting.numPhoneBook; i++)
                    {
                        if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].phoneNumber != null)
                        {
                            Array.Clear(deviceVoipExtSetting.phonebook[i].phoneNumber, 0, 32);
                            Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].phoneNumber, 0, deviceVoipExtSetting.phonebook[i].phoneNumber, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].phoneNumber.Length);
                        }
                        if (argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].description != null)
                        {
                            Array.Clear(deviceVoipExtSetting.phonebook[i].description, 0, 144);
                            Array.Copy(argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].description, 0, deviceVoipExtSetting.phonebook[i].description, 0, argSettingsToUpdate.deviceAuthenticationInfo.voipConfigExt.phonebook[i].description.Length);
                        }
                    }
                }
                // The edited structure is passed by ref to the matching set call. A NOT_SUPPORTED
                // result also counts as success, so true can come back even though the device
                // stored nothing.
                if (argSettingsToUpdate.voipSupported == true)
                {
                    ret = (BS2ErrorCode)API.BS2_SetVoipConfig(sdkContext, deviceId, ref deviceVoipSetting);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS && ret != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while setting Device Intercom Configuration (BS2_SetVoipConfig): " + ret.ToString());
                    }
                }
                else
                {
                    ret = (BS2ErrorCode)API.BS2_SetVoipConfigExt(sdkContext, deviceId, ref deviceVoipExtSetting);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS && ret != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while setting Device Intercom Configuration (BS2_SetVoipConfigExt): " + ret.ToString());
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
        /// Gets device details from a device
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public Tuple<bool, Exception, string, string, string> GetDeviceDetails(UInt32 deviceId)
        {
            // The result holds (success, error, product name, IPv4 address, port). The strings are
            // filled whenever the device info could be read, even when success is false.
            try
            {
                BS2SimpleDeviceInfo deviceInfo = new BS2SimpleDeviceInfo();
                // Any return code other than success is thrown and ends in the catch, which gives
                // back empty strings.
                BS2ErrorCode ret = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceId, out deviceInfo);
                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                    throw new Exception("GetDeviceDetails failed with : " + ret.ToString());
                // The 32-bit connectedIP is split into bytes in the order BitConverter produces
                // and passed to IPAddress, which reads them as the four address octets.
                string connectedDeviceIP = new IPAddress(BitConverter.GetBytes(deviceInfo.connectedIP)).ToString();
                if (Convert.ToString(connectedDeviceIP).Length <= 0 || (connectedDeviceIP.Length > 0 && (connectedDeviceIP.Equals("255.255.255.255") || connectedDeviceIP.Equals("0.0.0.0"))))
                {
                    // A device type found in productNameDictionary gives its name. Any other type
                    // gives the UNKNOWN entry followed by the raw type number, e.g. type 99 gives
                    // "<UNKNOWN name>(99)". Only the fallback branch of the conditional takes the
                    // appended suffix.
                    return new Tuple<bool, Exception, string, string, string>(true, null, productNameDictionary.ContainsKey((BS2DeviceTypeEnum)deviceInfo.type) ? productNameDictionary[(BS2DeviceTypeEnum)deviceInfo.type] : productNameDictionary[BS2DeviceTypeEnum.UNKNOWN] + "(" + deviceInfo.type.ToString() + ")",
                    new IPAddress(BitConverter.GetBytes(deviceInfo.ipv4Address)).ToString(), deviceInfo.port.ToString());
                }
                else
                {

                    // A device held by another host returns false with the marker exception
                    // "CONNECTED_TO_OTHERS", but still carries the name, address and port so the
                    // caller can show them.
                    return Tuple.Create(false, new Exception("CONNECTED_TO_OTHERS"), (productNameDictionary.ContainsKey((BS2DeviceTypeEnum)deviceInfo.type) ? productNameDictionary[(BS2DeviceTypeEnum)deviceInfo.type] : productNameDictionary[BS2DeviceTypeEnum.UNKNOWN] + "(" + deviceInfo.type.ToString() + ")"),
                    new IPAddress(BitConverter.GetBytes(deviceInfo.ipv4Address)).ToString(), deviceInfo.port.ToString());
                }


            }
            catch (Exception ex)
            {
                // On an SDK or lookup failure all three strings are empty.
                return Tuple.Create(false, ex, "", "", "");
            }
        }

        /// <summary>
        /// SetGlobalSettingsImageLog
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="deviceIP"></param>
        /// <param name="eventFilterList"></param>
        /// <returns></returns>
        public Tuple<bool, Exception> SetGlobalSettingsImageLog(UInt32 deviceId, string deviceIP, List<string> eventFilterList)
        {
            try
            {
                uint _sizeofBS2Event = (UInt32)Marshal.SizeOf(typeof(BS2Event));
                BS2SimpleDeviceInfo baseDeviceInfo; // device base information
                // The event configuration is built from scratch and is never read from the device
                // first, so every field other than the image filter keeps the freshly allocated
                // values when it is written.
                BS2EventConfig eventConfigTemp = Util.AllocateStructure<BS2EventConfig>();
                BS2ErrorCode ret;

                // Each entry must be a BS2EventCodeEnum member name (or a number string);
                // Enum.Parse throws on anything else, which gives (false, ex). Entry i is written
                // to imageEventFilter[i], so the list cannot be longer than that array.
                for (int i = 0; i < eventFilterList.Count; i++)
                {
                    BS2EventCodeEnum eventEnum = (BS2EventCodeEnum)(Enum.Parse(typeof(BS2EventCodeEnum), eventFilterList[i]));
                    // Only the high byte of the event code is kept as the main code: a code of
                    // 0x1300 shifted right by 8 gives 0x13.
                    eventConfigTemp.imageEventFilter[i].mainEventCode = (byte)((((UInt32)(eventEnum))) >> 8);
                    // Every filter gets schedule ID 1, whatever the event.
                    eventConfigTemp.imageEventFilter[i].scheduleID = 1;
                }

                // The count matches the number of filters written above; an empty list sends zero
                // filters.
                eventConfigTemp.numImageEventFilter = (UInt32)eventFilterList.Count;
                // The device info itself is not used further; the call only decides whether to go
                // on to the write.
                ret = (BS2ErrorCode)(API.BS2_GetDeviceInfo(sdkContext, deviceId, out baseDeviceInfo));
                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception(String.Format("Error while getting Device Configuration (BS2_GetDeviceInfo): {0} {1}", ret.ToString(), deviceId));
                }

                // The whole event configuration is sent by ref in one call; only a success code
                // counts.
                ret = (BS2ErrorCode)API.BS2_SetEventConfig(sdkContext, deviceId, ref eventConfigTemp);
                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_SetEventConfig): " + ret.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// Counts the users, faces, fingerprints and cards on a device and builds one
        /// UserInformation per user. usageData is returned in both the success and the failure
        /// tuple, so a failed call can still carry users collected from earlier batches.
        /// </summary>
        public Tuple<bool, Exception, UserUsageData> GetUserFromDevice(uint deviceID)
        {
            // Created outside the try so that the catch can return whatever was gathered before
            // the error.
            UserUsageData usageData = new UserUsageData();

            try
            {
                int userCountOnDevice = 0;
                int faceCountOnDevice = 0;
                int fingerCountOnDevice = 0;
                int cardCountOnDevice = 0;
                IntPtr userIDs = IntPtr.Zero;
                uint numOfUsers = 0;
                // A null callback passes no ID filter to BS2_GetUserList.
                API.IsAcceptableUserID IsAcceptableUserIDCallback = null;

                // Get list of user IDs
                BS2ErrorCode ret = (BS2ErrorCode)API.BS2_GetUserList(sdkContext, deviceID, out userIDs, out numOfUsers, IsAcceptableUserIDCallback);
                // NOT_SUPPORTED is not treated as an error; the batch loop runs only when
                // numOfUsers is above zero.
                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    // Some devices do not support this function.
                    if (ret != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                    {
                        throw new Exception("Error while getting user from device (BS2_GetUserList): " + ret.ToString());
                    }
                }

                if (numOfUsers > 0)
                {
                    IntPtr curUserIDs = userIDs;
                    // One 1024-entry buffer is reused for every batch, and each batch is capped to
                    // that size.
                    BS2UserBlob[] blobs = new BS2UserBlob[1024];
                    userCountOnDevice = numOfUsers > 0 ? Convert.ToInt32(numOfUsers) : 0;

                    List<UserInformation> listOfUserInfo = new List<UserInformation>();

                    // There is no step in the loop header; startIndex moves on only after a
                    // successful batch, and a failed one throws. For 2500 users the batches are
                    // 1024, 1024 and 452.
                    for (uint startIndex = 0; startIndex < numOfUsers; )
                    {
                        uint numQuery = numOfUsers - startIndex;
                        if (numQuery > 1024)
                            numQuery = 1024;

                        // Get user (including user basic, smart card info)
                        ret = (BS2ErrorCode)API.BS2_GetUserDatas(sdkContext, deviceID, curUserIDs, numQuery, blobs, (uint)BS2UserMaskEnum.ALL);

                        if (ret == BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            // Only the first numQuery entries of the reused buffer belong to the
                            // current batch.
                            for (uint j = 0; j < numQuery; j++)
                            {
                                if (blobs[j].user.numFaces > 0)
                                    faceCountOnDevice += blobs[j].user.numFaces;
                                if (blobs[j].user.numFingers > 0)
                                    fingerCountOnDevice += blobs[j].user.numFingers;
                                if (blobs[j].user.numCards > 0)
                                     cardCountOnDevice += blobs[j].user.numCards;

                                // Name is decoded with the system default encoding, so trailing
                                // zero bytes stay in the string. pin becomes hyphenated hex, e.g.
                                // bytes {0x31, 0x32} give "31-32".
                                UserInformation info = new UserInformation()
                                {
                                    cards = new Cards[blobs[j].user.numCards],
                                    Id = blobs[j].user.userID,
                                    Name = System.Text.Encoding.Default.GetString(blobs[j].name),
                                    pin = BitConverter.ToString(blobs[j].pin),
                                    cardCount = Convert.ToInt32(blobs[j].user.numCards),
                                    faceCount = Convert.ToInt32(blobs[j].user.numFaces),
                                    fingerprintCount = Convert.ToInt32(blobs[j].user.numFingers),
                                };
                                // Cards are read by walking the native array of BS2CSNCard
                                // structures and stepping the pointer by their marshalled size.
                                if (blobs[j].cardObjs != IntPtr.Zero && 0 < blobs[j].user.numCards)
                                {
                                    Type t = typeof(BS2CSNCard);
                                    int structSize = Marshal.SizeOf(t);
                                    IntPtr curIndex = blobs[j].cardObjs;
                                    for (int i = 0; i < blobs[j].user.numCards; i++)
                                    {
                                        BS2CSNCard card = (BS2CSNCard)Marshal.PtrToStructure(curIndex, t);
                                        info.cards[i] = new Cards();
                                        info.cards[i].cardType = card.type.ToString();
                                        // Card data is stored as hyphenated hex in the same way as
                                        // the PIN.
                                        info.cards[i].cardData = BitConverter.ToString(card.data);
                                        curIndex = IntPtr.Add(curIndex, structSize);
                                    }
                                }
                                listOfUserInfo.Add(info);
                                // After the cards are read, the native card, finger and face
                                // objects of each blob are freed; fingers and faces are only
                                // counted, never read.
                                if (blobs[j].cardObjs != IntPtr.Zero)
                                {
                                    API.BS2_ReleaseObject(blobs[j].cardObjs);
                                }
                                if (blobs[j].fingerObjs != IntPtr.Zero)
                                {
                                    API.BS2_ReleaseObject(blobs[j].fingerObjs);
                                }
                                if (blobs[j].faceObjs != IntPtr.Zero)
                                {
                                    API.BS2_ReleaseObject(blobs[j].faceObjs);
                                }
                            }

                            // The same list object is assigned after each batch, so usageData
                            // always points at every user collected so far.
                            usageData.userInformation = listOfUserInfo;

                            startIndex += numQuery;
                            // The ID pointer moves past the numQuery fixed-size IDs just fetched;
                            // after a batch of 1024 it advances by 1024 × BS2_USER_ID_SIZE bytes.
                            curUserIDs = (IntPtr)((UInt64)curUserIDs + numQuery * BS2Environment.BS2_USER_ID_SIZE);
                        }
                        else
                        {
                            // The ID list is freed before the failure is thrown; the count fields
                            // below are then never set, so they stay at their defaults.
                            API.BS2_ReleaseObject(userIDs);
                            throw new Exception(ret.ToString());
                        }
                    }

                    // On the success path the ID list is freed once, after all batches are done.
                    API.BS2_ReleaseObject(userIDs);
                }

                #region Set usage data

                // The totals are copied into usageData only when every batch succeeded.
                usageData.userCountOnDevice = userCountOnDevice;
                usageData.faceCountOnDevice = faceCountOnDevice;
                usageData.fingerCountOnDevice = fingerCountOnDevice;
                usageData.cardCountOnDevice = cardCountOnDevice;

                #endregion

                Exception ex = null;
                return Tuple.Create(true, ex, usageData);
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, ex, usageData);
            }
        }

        /// <summary>
        /// Builds a 16-bit mask in which each input value sets the bit at that index, then shifts
        /// the whole mask left by one. For example [0, 2] gives 0b101 = 5, which the shift turns
        /// into 10. A value of 15 moves to bit 16 and is lost in the UInt16 cast. C# uses only the
        /// low five bits of an int shift count, so 33 acts like 1.
        /// </summary>
        public UInt16 InputWiegandFormatType(List<int> wiegandInputFormats)
        {

            int wiegandFormatsBitValue = 0;

            // Each int goes through its string form and is parsed back, so every entry of the list
            // sets a bit.
            foreach (string format in wiegandInputFormats.Select(x => x.ToString()).ToArray())
            {
                if (Int32.TryParse(format, out int bitIndex))
                {
                    wiegandFormatsBitValue = wiegandFormatsBitValue | (1 << bitIndex);
                }
            }
       
            wiegandFormatsBitValue = wiegandFormatsBitValue << 1;
            return (UInt16)wiegandFormatsBitValue;
        }

        /// <summary>
        /// The result is the native pointer and count returned by BS2_GetAllAccessGroup; the caller
        /// owns that buffer.
        /// </summary>
        public async Task<Tuple<nint, uint>> GetAllAccessGroupsV2(uint deviceID)
        {

            return await GetEntities(deviceID, BS2_GetAllAccessGroup, "Access Groups");
        }

        /// <summary>
        /// Same as the access group call, using BS2_GetAllAccessLevel.
        /// </summary>
        public async Task<Tuple<nint, uint>> GetAllAccessLevelsV2(uint deviceID)
        {

            return await GetEntities(deviceID, BS2_GetAllAccessLevel, "Access Levels");
        }

        /// <summary>
        /// Runs synchronously and returns the native pointer to the packed user IDs plus their
        /// count; the caller must free the pointer with BS2_ReleaseObject, as GetAllUserInfoV2
        /// does. Unlike GetUserFromDevice, NOT_SUPPORTED counts as a failure here.
        /// </summary>
        public Tuple<nint, uint> GetUserIdsV2(uint deviceID)
        {
            try
            {
                uint numOfUsers = 0;
                BS2ErrorCode ret;
                nint userIdPointer;
                ret = (BS2ErrorCode)BS2_GetUserList(sdkContext, deviceID, out userIdPointer, out numOfUsers, null);
                if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception($"Error while fetching User Ids from device: {ret}");
                }
                return new Tuple<nint, uint>(userIdPointer, numOfUsers);

            }
            catch (Exception ex)
            {

                // The SDK error is kept only in the log; callers get a generic exception without
                // an inner one.
                _logger.TraceError(new TraceEntry() { Message = "Error while fetching User Ids from device [ID: " + deviceID.ToString() + "]", Exception = ex });
                throw new Exception("User Ids Fetch Exception");
            }
        }

        /// <summary>
        /// Same logic as GetUserIdsV2, run on a thread-pool task so the caller can await it.
        /// </summary>
        public async Task<Tuple<nint, uint>> GetUserIdsV2Async(uint deviceID)
        {
            return await Task.Run(() =>
            {
                try
                {
                    uint numOfUsers = 0;
                    BS2ErrorCode ret;
                    nint userIdPointer;
                    ret = (BS2ErrorCode)BS2_GetUserList(sdkContext, deviceID, out userIdPointer, out numOfUsers, null);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while fetching User Ids from device: {ret}");
                    }
                    return new Tuple<nint, uint>(userIdPointer, numOfUsers);

                }
                catch (Exception ex)
                {

                    _logger.TraceError(new TraceEntry() { Message = "Error while fetching User Ids from device [ID: " + deviceID.ToString() + "]", Exception = ex });
                    throw new Exception("User Ids Fetch Exception");
                }

            });
        }

        /// <summary>
        /// Fetches every user ID and then every user's data in a single SDK call sized to the full
        /// count, with no 1024-entry batching. The service accounts "su" and "ssu" are left out of
        /// the result.
        /// </summary>
        public async Task<List<BS2UserBlob>> GetAllUserInfoV2(uint deviceID)
        {

            return await Task.Run(() =>
            {
                try
                {
                    Tuple<nint, uint> userIdList = GetUserIdsV2(deviceID);
                    nint userIdPointer = userIdList.Item1;

                    BS2UserBlob[] blobs = new BS2UserBlob[userIdList.Item2];

                    // The mask picks which parts of each user the SDK fills in; it is passed
                    // through unchanged.
                    uint userMask = 4919;
                    BS2ErrorCode ret = (BS2ErrorCode)BS2_GetUserDatas(sdkContext, deviceID, userIdPointer, userIdList.Item2, blobs, userMask);
                    // The ID list is freed right after the data call, before the result code is
                    // checked, so it is released on both success and failure.
                    BS2_ReleaseObject(userIdPointer);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception(ret.ToString());
                    }

                    // IDs are compared after UTF-8 decoding and trimming of trailing NULs. The
                    // native objects of the filtered-out "su" and "ssu" users are freed here
                    // because those blobs are not returned.
                    foreach (var admin in blobs.Where(x => Encoding.UTF8.GetString(x.user.userID).TrimEnd('\0') is "su" or "ssu"))
                    {
                        ReleaseUserBlobObjects(admin);
                    }
                    // The blobs that are returned still hold their native card, finger and face
                    // objects; the caller frees them with ReleaseUserBlobObjects.
                    return blobs.Where(x => Encoding.UTF8.GetString(x.user.userID).TrimEnd('\0') != "su" && Encoding.UTF8.GetString(x.user.userID).TrimEnd('\0') != "ssu").ToList();
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry() { Message = "Error while fetching User Info from device [ID: " + deviceID.ToString() + "]", Exception = ex });
                    throw new Exception("User Info Fetch Exception");
                }
            });
        }

        /// <summary>
        /// Frees each of the three native object pointers of a blob, skipping any that are zero.
        /// </summary>
        public void ReleaseUserBlobObjects(BS2UserBlob userBlob)
        {
            if (userBlob.cardObjs != IntPtr.Zero)
            {
                API.BS2_ReleaseObject(userBlob.cardObjs);
            }
            if (userBlob.fingerObjs != IntPtr.Zero)
            {
                API.BS2_ReleaseObject(userBlob.fingerObjs);
            }
            if (userBlob.faceObjs != IntPtr.Zero)
            {
                API.BS2_ReleaseObject(userBlob.faceObjs);
            }
        }

        /// <summary>
        /// Generic fetch for any SDK call with the (context, device, out pointer, out count) shape,
        /// run on the thread pool. It returns the native pointer and count on success; any other
        /// code is logged with entityName and thrown again as "&lt;entityName&gt; Fetch Exception".
        /// </summary>
        public async Task<Tuple<nint, uint>> GetEntities(uint deviceID, ApiCallDelegate apiCall, string entityName)
        {

            return await Task.Run(() =>
            {
                try
                {
                    BS2ErrorCode ret;
                    nint entities;
                    uint numOfEntities;
                    ret = (BS2ErrorCode)apiCall(sdkContext, deviceID, out entities, out numOfEntities);
                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception($"Error while fetching {entityName} from device: {ret}");
                    }
                    return new Tuple<nint, uint>(entities, numOfEntities);

                }
                catch (Exception ex)
                {

                    _logger.TraceError(new TraceEntry() { Message = "Error while fetching " + entityName + " from device [ID: " + deviceID.ToString() + "]", Exception = ex });
                    throw new Exception($"{entityName} Fetch Exception");
                }

            });
        }

        /// <summary>
        /// Runs SetDoorInDevice on a thread-pool task; a failure is logged with the device ID and
        /// then thrown again to the awaiting caller.
        /// </summary>
        public async Task setDoorsV2(uint deviceID, IEnumerable<BS2Door> doors)
        {

            await Task.Run(() =>
            {
                try
                {
                    SetDoorInDevice(deviceID, doors);
                }
                catch (Exception ex)
                {

                    _logger.TraceError(new TraceEntry() { Message = $"Error while setting door in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });

        }

        /// <summary>
        /// Copies each schedule into a freshly allocated structure and sends all of them to the
        /// device in one CSP_BS2_SetAccessSchedule call; any failure is logged and thrown again.
        /// </summary>
        public async Task setSchedulesV2(uint deviceID, IEnumerable<CSP_BS2Schedule> schedules)
        {

            await Task.Run(() =>
            {
                try
                {
                    List<CSP_BS2Schedule> list = new List<CSP_BS2Schedule>();
                    foreach (var schedule in schedules)
                    {
                        var newSchedule = Util.AllocateStructure<CSP_BS2Schedule>();
                        newSchedule.id = schedule.id;
                        var name = schedule.name;
                        // The name buffer is cleared to the full schedule-name length before the
                        // copy, so shorter names end in zeros. Array.Copy throws if the source
                        // name is longer than the destination buffer.
                        Array.Clear(newSchedule.name, 0, BS2Environment.BS2_SCHEDULE_NAME_LEN);
                        Array.Copy(name, newSchedule.name, name.Length);
                        // Holiday schedules are always sent as zero, whatever the input holds.
                        newSchedule.numHolidaySchedules = 0;
                        // Any nonzero isDaily value chooses the daily layout; zero chooses the
                        // weekly one.
                        if (Convert.ToBoolean(schedule.isDaily))
                        {
                            newSchedule.isDaily = (byte)BS2EnumAndConstant.TRUE;
                            newSchedule.scheduleUnion.daily.startDate = schedule.scheduleUnion.daily.startDate;
                            newSchedule.scheduleUnion.daily.numDays = schedule.scheduleUnion.daily.numDays;
                            if (schedule.scheduleUnion.daily.schedule != null)
                            {
                                // The number of days and the periods per day come from the input,
                                // so its schedule and periods arrays must have at least that many
                                // entries.
                                for (byte day = 0; day < newSchedule.scheduleUnion.daily.numDays; day++)
                                {
                                    newSchedule.scheduleUnion.daily.schedule[day].numPeriods = schedule.scheduleUnion.daily.schedule[day].numPeriods;

                                    for (byte j = 0; j < newSchedule.scheduleUnion.daily.schedule[day].numPeriods; j++)
                                    {
                                        newSchedule.scheduleUnion.daily.schedule[day].periods[j].startTime = schedule.scheduleUnion.daily.schedule[day].periods[j].startTime;
                                        newSchedule.scheduleUnion.daily.schedule[day].periods[j].endTime = schedule.scheduleUnion.daily.schedule[day].periods[j].endTime;
                                    }
                                }
                            }
                        }
                        else
                        {
                            newSchedule.isDaily = (byte)BS2EnumAndConstant.FALSE;
                            // The weekly layout always covers seven days; when the input's weekly
                            // array is null, every day keeps its freshly allocated values.
                            for (byte x = 0; x < 7; x++)
                            {
                                if (schedule.scheduleUnion.weekly.schedule != null)
                                {
                                    newSchedule.scheduleUnion.weekly.schedule[x].numPeriods = schedule.scheduleUnion.weekly.schedule[x].numPeriods;
                                    for (byte y = 0; y < newSchedule.scheduleUnion.weekly.schedule[x].numPeriods; y++)
                                    {
                                        newSchedule.scheduleUnion.weekly.schedule[x].periods[y].startTime = schedule.scheduleUnion.weekly.schedule[x].periods[y].startTime;
                                        newSchedule.scheduleUnion.weekly.schedule[x].periods[y].endTime = schedule.scheduleUnion.weekly.schedule[x].periods[y].endTime;
                                    }
                                }
                            }
                        }
                        list.Add(newSchedule);
                    }

                    // An empty input sends an empty array with a count of zero.
                    BS2ErrorCode ret = (BS2ErrorCode)API.CSP_BS2_SetAccessSchedule(sdkContext, deviceID, list.ToArray(), (uint)list.Count);

                    if (ret != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        throw new Exception("Set Schedules failed with : " + ret.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(new TraceEntry() { Message = $"Error while setting Schedule in device [ID: {deviceID}]", Exception = ex });
                    throw ex;
                }
            });

        }

        /// <summary>
        /// Allocates one unmanaged block big enough for every schedule, laid out back to back, and
        /// returns its start. The caller owns the block and must free it with Marshal.FreeHGlobal.
        /// An empty sequence asks for a zero-byte block.
        /// </summary>
        private nint AllocateAndMarshalScheduleList(IEnumerable<CSP_BS2Schedule> schedules)
        {
            int structSize = Marshal.SizeOf(typeof(CSP_BS2Schedule));
            List<CSP_BS2Schedule> scheduleList = schedules.ToList();
            var scheduleListPtr = Marshal.AllocHGlobal(structSize * scheduleList.Count);

            IntPtr curScheduleListObj = scheduleListPtr;

            scheduleList.ForEach(schedule =>
            {
                // fDeleteOld is false because the memory is new and holds no earlier structure to
                // clean up; the cursor then moves forward by one structure size.
                Marshal.StructureToPtr(schedule, curScheduleListObj, false);
                curScheduleListObj = IntPtr.Add(curScheduleListObj, structSize);
            });

            return scheduleListPtr;
        }
    }
}
