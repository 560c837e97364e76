/*
 * Reads access levels and access groups from a device through the native API calls, and maps their
 * numeric door, schedule and level IDs to the names or objects the rest of the code uses. It also
 * captures biometric data for enrolment: face templates, either extracted from a cardholder
 * picture or scanned live, and fingerprint templates. It also removes batches of users from a
 * device. Every method reports its outcome as a status flag plus an exception instead of throwing.
 * All native calls share the class's sdkContext, and GetAllAccessGroups relies on
 * GetAllAccessLevels, which in turn relies on GetAllDoors and GetAllSchedules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec;
using Torvinix;
using Torvinix.ModelHelper.Models;

namespace Torvinix.SDKHelper
{
    public partial class SDKHelperClass
    {
        /// <summary>
        /// Gets all Access Level configurations from the device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns></returns>
        public (bool status, Exception exception, List<DeviceAccessLevelConfiguration> deviceAccessLevelConfigurations) GetAllAccessLevels(uint deviceId)
        {
            // The list is created outside the try so the catch can return it. After a failure it
            // holds whatever levels were converted before the error.
            List<DeviceAccessLevelConfiguration> deviceAccessLevelConfigurations = new List<DeviceAccessLevelConfiguration>();
            try
            {
                //Allocatate memory for the configurations from the device
                IntPtr accessLevelBuffer = IntPtr.Zero;
                uint numAccessLevel = 0;
                BS2ErrorCode err = BS2ErrorCode.BS_SDK_SUCCESS;

                //All the access levels' schedules need to be mapped to names instead of IDs as the device does not return the names, so get the schedules and doors before iterating through access levels
                var doorConfigurations = GetAllDoors(deviceId);
                if(!doorConfigurations.status)
                {
                    throw doorConfigurations.exception;
                }

                var scheduleConfigurations = GetAllSchedules(deviceId);
                if (!scheduleConfigurations.status)
                {
                    throw scheduleConfigurations.exception;
                }

                // Get Access Levels from device
                err = (BS2ErrorCode)API.BS2_GetAllAccessLevel(sdkContext, deviceId, out accessLevelBuffer, out numAccessLevel);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while fetching access levels from device: " + err.ToString());
                }

                // With a count of zero the buffer is neither walked nor released, and the method
                // returns an empty list with status true.
                if (numAccessLevel > 0)
                {
                    // Get the unmanned structure
                    IntPtr ptrObj = accessLevelBuffer;
                    // The stride is the marshaled struct size, and the pointer advances by it
                    // after each record. For example, with three records of size S the reads
                    // happen at offsets 0, S and 2S.
                    int ptrObjSize = Marshal.SizeOf(typeof(BS2AccessLevel));
                    for (int i = 0; i < numAccessLevel; i++)
                    {
                        var accessLevel = (BS2AccessLevel)Marshal.PtrToStructure(ptrObj, typeof(BS2AccessLevel));
                        DeviceAccessLevelConfiguration deviceAccessLevelConfiguration = new DeviceAccessLevelConfiguration();
                        deviceAccessLevelConfiguration.accessLevelId = accessLevel.id;
                        // The fixed-size name field is decoded whole, so unused bytes become '\0'
                        // characters. The text goes through Util.RemoveControlCharactersFromString
                        // before it is stored.
                        deviceAccessLevelConfiguration.name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(accessLevel.name));
                        // Only the first numDoorSchedules entries of the record's doorSchedules
                        // array are meaningful, so the managed array is sized to that count.
                        deviceAccessLevelConfiguration.doorSchedules = new DeviceAccessLevelDoorSchedule[accessLevel.numDoorSchedules];
                        for (int j = 0; j < accessLevel.numDoorSchedules; j++)
                        {
                            deviceAccessLevelConfiguration.doorSchedules[j] = new DeviceAccessLevelDoorSchedule();
                            // doorID receives the matching door's name, not its number. If no door
                            // has that ID, FirstOrDefault yields null.
                            deviceAccessLevelConfiguration.doorSchedules[j].doorID = doorConfigurations.deviceDoorConfigurations.Where(x => x.doorID == accessLevel.doorSchedules[j].doorID).Select(y => y.name).FirstOrDefault();
                            // scheduleID likewise holds the schedule's name, or null when the
                            // schedule ID is not among the fetched schedules.
                            deviceAccessLevelConfiguration.doorSchedules[j].scheduleID = scheduleConfigurations.deviceScheduleConfigurations.Where(x => x.scheduleId == accessLevel.doorSchedules[j].scheduleID).Select(y => y.name).FirstOrDefault();
                        }

                        deviceAccessLevelConfigurations.Add(deviceAccessLevelConfiguration);

                        // IntPtr plus int moves the read position to the next record in the native
                        // buffer.
                        ptrObj = ptrObj + ptrObjSize;
                    };
                    API.BS2_ReleaseObject(accessLevelBuffer);
                }

                //Return result back
                return (true, null, deviceAccessLevelConfigurations);
            }
            catch (Exception exception)
            {
                // The failure is logged with the device ID. The returned tuple carries status
                // false, the exception and the partially filled list.
                _logger.TraceError(new Genetec.Sdk.Diagnostics.Logging.TraceEntry()
                {
                    Message = "Error while fetching access levels from device [ID: " + deviceId.ToString() + "]",
                    Exception = exception
                });

                
                return (false, exception, deviceAccessLevelConfigurations);
            }
        }

        /// <summary>
        /// Gets all Access Group configurations from the device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns></returns>
        public (bool status, Exception exception, List<DeviceAccessGroupConfiguration> deviceAccessGroupConfigurations) GetAllAccessGroups(uint deviceId)
        {
            // As with access levels, the list lives outside the try so a failure can still return
            // the groups built so far.
            List<DeviceAccessGroupConfiguration> deviceAccessGroupConfigurations = new List<DeviceAccessGroupConfiguration>();
            try
            {
                //Allocatate memory for the configurations from the device
                IntPtr accessGroupBuffer = IntPtr.Zero;
                uint numAccessGroup = 0;
                BS2ErrorCode err = BS2ErrorCode.BS_SDK_SUCCESS;

                //All the access groups' access levels need to be mapped to names instead of IDs as the device does not return the names, so get the acceslevels before iterating through access groups
                var deviceAccessLevelConfigurations = GetAllAccessLevels(deviceId);
                if (!deviceAccessLevelConfigurations.status)
                {
                    throw deviceAccessLevelConfigurations.exception;
                }

                // Get Access Groups from device
                err = (BS2ErrorCode)API.BS2_GetAllAccessGroup(sdkContext, deviceId, out accessGroupBuffer, out numAccessGroup);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while fetching access groups from device: " + err.ToString());
                }

                if (numAccessGroup > 0)
                {
                    // Get the unmanned structure
                    IntPtr ptrObj = accessGroupBuffer;
                    int ptrObjSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                    for (int i = 0; i < numAccessGroup; i++)
                    {
                        var accessGroup = (BS2AccessGroup)Marshal.PtrToStructure(ptrObj, typeof(BS2AccessGroup));
                        DeviceAccessGroupConfiguration deviceAccessGroupConfiguration = new DeviceAccessGroupConfiguration();
                        deviceAccessGroupConfiguration.accessGroupId = accessGroup.id;
                        deviceAccessGroupConfiguration.name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(accessGroup.name));
                        // The level count is read from numOflevelUnion.numAccessLevels, while the
                        // level IDs themselves come from levelUnion.accessLevels.
                        deviceAccessGroupConfiguration.accessLevels = new DeviceAccessLevelConfiguration[accessGroup.numOflevelUnion.numAccessLevels];
                        for (int j = 0; j < accessGroup.numOflevelUnion.numAccessLevels; j++)
                        {
                            // Each slot gets the same DeviceAccessLevelConfiguration object found
                            // in the level list, not a copy. A level ID with no match leaves the
                            // slot null.
                            deviceAccessGroupConfiguration.accessLevels[j]=deviceAccessLevelConfigurations.deviceAccessLevelConfigurations.Where(x => x.accessLevelId == accessGroup.levelUnion.accessLevels[j]).FirstOrDefault();
                        }

                        deviceAccessGroupConfigurations.Add(deviceAccessGroupConfiguration);

                        ptrObj = ptrObj + ptrObjSize;
                    }
                    API.BS2_ReleaseObject(accessGroupBuffer);
                }

                //Return result back
                return (true, null, deviceAccessGroupConfigurations);
            }
            catch (Exception exception)
            {
                // Logged and returned the same way as access level failures, with status false and
                // the groups collected so far.
                _logger.TraceError(new Genetec.Sdk.Diagnostics.Logging.TraceEntry()
                {
                    Message = "Error while fetching access groups from device [ID: " + deviceId.ToString() + "]",
                    Exception = exception
                });
                return (false, exception, deviceAccessGroupConfigurations);
            }
        }

        /// <summary>
        /// Extracts the face template.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="cardholderPicture">The cardholder picture.</param>
        /// <returns></returns>
        public Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]> ExtractFaceTemplateForEnrolment(uint deviceId, byte[] cardholderPicture)
        {
            try
            {
                // A null or empty picture is rejected before any native call and ends up in the
                // catch as status false.
                if (cardholderPicture == null || cardholderPicture.Length == 0)
                {
                    throw new Exception("No image found!");
                }

                BS2Face[] dataFace = null;
                BS2FaceExWarped[] dataFaceEx = null;

                //Check visual face configuration
                BS2SimpleDeviceInfoEx infoEx;
                BS2SimpleDeviceInfo info;
                // Device information is fetched only to read infoEx.supported. That flag decides
                // which face structure the result uses.
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId, out info, out infoEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err.ToString());
                }
                // The mask 0x40000 on the supported flags sets visualFace. This chooses between a
                // BS2Face result and a BS2FaceExWarped result.
                bool visualFace = Convert.ToBoolean(infoEx.supported & 0x40000u);

                //Get the normalized image using the image data provided in Cardholder
                IntPtr ptrImage = Marshal.AllocHGlobal(cardholderPicture.Length);
                Marshal.Copy(cardholderPicture, 0, ptrImage, cardholderPicture.Length);
                uint bufSize = (uint)cardholderPicture.Length;

                // Fixed 40960-byte unmanaged output buffer for the normalized image. normSize
                // receives the number of bytes actually written.
                IntPtr normImage = Marshal.AllocHGlobal(40960);
                uint normSize = 0;
                try
                {
                    BS2ErrorCode ret = (BS2ErrorCode)API.BS2_GetNormalizedImageFaceEx(sdkContext, deviceId, ptrImage, bufSize, normImage, out normSize);
                    if (BS2ErrorCode.BS_SDK_SUCCESS == ret)
                    {
                        byte[] NormalizedImage = new byte[normSize];
                        Array.Clear(NormalizedImage, 0, (int)normSize);
                        // Only normSize bytes are copied back, so NormalizedImage matches the
                        // normalized image length, not the buffer size.
                        Marshal.Copy(normImage, NormalizedImage, 0, (int)normSize);

                        //Get the template for the normalized image data
                        BS2TemplateEx template;

                        // The template is extracted from the unmanaged normImage, so this must
                        // happen before the finally block frees that buffer.
                        BS2ErrorCode extractRet = (BS2ErrorCode)API.BS2_ExtractTemplateFaceEx(sdkContext, deviceId, normImage, normSize, 1, out template);
                        if (extractRet == BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            //Return the original image with its template, to be used in the Intelligent Enrolment wizard
                            if (!visualFace)
                            {
                                // Exactly one of dataFace or dataFaceEx is filled, depending on
                                // visualFace. The other stays null in the returned tuple, and
                                // callers have to check which one is set.
                                dataFace = Util.AllocateStructureArray<BS2Face>(1);
                                dataFace[0].imageData = NormalizedImage;
                                dataFace[0].templateData = template.data;
                            }
                            else
                            {
                                dataFaceEx = Util.AllocateStructureArray<BS2FaceExWarped>(1);
                                dataFaceEx[0].imageData = NormalizedImage;
                                // The template goes into the first templateEx slot of the single
                                // warped record.
                                dataFaceEx[0].templateEx[0].data = template.data;
                            }
                        }
                        else
                        {
                            throw new Exception("Error while extracting Face template (BS2_ExtractTemplateFaceEx): " + extractRet.ToString());
                        }
                    }
                    else
                    {
                        throw new Exception("Error while normalizing Face image (BS2_GetNormalizedImageFaceEx): " + ret.ToString());
                    }
                }
                finally
                {
                    // Both unmanaged buffers are freed whether normalization and extraction
                    // succeed or throw. Any exception still reaches the outer catch.
                    Marshal.FreeHGlobal(normImage);
                    Marshal.FreeHGlobal(ptrImage);
                }

                //Return the original image with its template, to be used in the Intelligent Enrolment wizard
                return new Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]>(true, null, dataFace, dataFaceEx);
            }
            catch (Exception exception)
            {
                //Return error details and exception
                return new Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]>(false, exception, null, null);
            }
        }

        /// <summary>
        /// Faces the scan for enrolment.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns></returns>
        public Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]> FaceScanForEnrolment(uint deviceId)
        {
            // Declared outside the try so the finally block can clear the reference whatever the
            // outcome.
            API.OnReadyToScan onReadyToScan = null;

            try
            {
                //Check visual face configuration
                BS2SimpleDeviceInfoEx infoEx;
                BS2SimpleDeviceInfo info;
                // Device information is read here to pick between a plain face scan and a visual
                // face scan, using the same supported-flag test as the template extraction.
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceId, out info, out infoEx);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Device Configuration (BS2_GetDeviceInfoEx): " + err.ToString());
                }
                bool visualFace = Convert.ToBoolean(infoEx.supported & 0x40000u);

                //Set onReadyToScan
                onReadyToScan = (uint devId, uint seq) =>
                {
                };

                BS2Face[] data = null;
                BS2FaceExWarped[] dataEx = null;

                //Scan the face and return the byte mapping
                if (!visualFace)
                {
                    //Read a face
                    data = Util.AllocateStructureArray<BS2Face>(1);
                    // The native call fills the one-element array. The argument 4 is passed
                    // unchanged to the SDK.
                    BS2ErrorCode scanErr = (BS2ErrorCode)API.BS2_ScanFace(sdkContext, deviceId, data, 4, onReadyToScan);
                    if (BS2ErrorCode.BS_SDK_SUCCESS != scanErr)
                    {
                        throw new Exception("Error while scanning Face on Device (BS2_ScanFace): " + scanErr.ToString());
                    }
                }
                else
                {
                    //Read a visual face
                    dataEx = Util.AllocateStructureArray<BS2FaceExWarped>(1);
                    // Same flow for visual-face devices, filling a single BS2FaceExWarped record
                    // instead.
                    BS2ErrorCode scanErr = (BS2ErrorCode)API.BS2_ScanFaceEx(sdkContext, deviceId, dataEx, 4, onReadyToScan);
                    if (BS2ErrorCode.BS_SDK_SUCCESS != scanErr)
                    {
                        throw new Exception("Error while scanning Visual Face on Device (BS2_ScanFaceEx): " + scanErr.ToString());
                    }
                }

                // On success exactly one of data or dataEx is non-null, the same as in
                // ExtractFaceTemplateForEnrolment.
                return new Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]>(true, null, data, dataEx);
            }
            catch (Exception exception)
            {
                return new Tuple<bool, Exception, BS2Face[], BS2FaceExWarped[]>(false, exception, null, null);
            }
            finally
            {
                onReadyToScan = null;
            }
        }

        /// <summary>
        /// Finger template extraction.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns></returns>
        public Tuple<bool, Exception, byte[], int> FingerScan(uint deviceId)
        {
            BS2FingerprintTemplateFormatEnum fpTemplateFormat;
            API.OnReadyToScan onReadyToScan = null;
            // Declared outside the try so the catch can return it. It stays 0 when a failure
            // happens before the format is mapped.
            int _FingerprintTemplateFormat = 0;

            try
            {
                //Check fingerprint template format configuration
                BS2FingerprintConfig localFingerprintConfig;
                // The device's fingerprint configuration supplies the template format. Both scan
                // calls use that format so the templates match what the device expects.
                BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetFingerprintConfig(sdkContext, deviceId, out localFingerprintConfig);
                if (err != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error while getting Device Fingerprint Configuration (BS2_GetFingerprintConfig): " + err.ToString());
                }
                fpTemplateFormat = (BS2FingerprintTemplateFormatEnum)localFingerprintConfig.templateFormat;

                //Set onReadyToScan
                onReadyToScan = (uint devId, uint seq) =>
                {
                };

                // A single BS2Fingerprint record is reused by both scan passes, and its data field
                // becomes the result.
                BS2Fingerprint fingerprint = Util.AllocateStructure<BS2Fingerprint>();
                
                //Read a fingerprint and process fingerprint after completion
                for (uint i = 0; i < 2u; i = i + 1)
                {
                    uint detectedQuality;
                    BS2ErrorCode scanErr = (BS2ErrorCode)API.BS2_ScanFingerprintEx(sdkContext, deviceId, ref fingerprint, i, 40u, (byte)fpTemplateFormat, out detectedQuality, onReadyToScan);
                    if (BS2ErrorCode.BS_SDK_SUCCESS != scanErr)
                    {
                        // When the extended scan reports NOT_SUPPORTED, the older
                        // BS2_ScanFingerprint is tried for the same pass without the quality
                        // output. Any other error aborts the scan at once.
                        if (BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED == scanErr)
                        {
                            scanErr = (BS2ErrorCode)API.BS2_ScanFingerprint(sdkContext, deviceId, ref fingerprint, i, 40u, (byte)fpTemplateFormat, onReadyToScan);
                            if (BS2ErrorCode.BS_SDK_SUCCESS != scanErr)
                            {
                                throw new Exception("Error while getting Scanning Fingerprint On Device (BS2_ScanFingerprint): " + scanErr.ToString());
                            }
                        }
                        else
                            throw new Exception("Error while getting Scanning Fingerprint On Device (BS2_ScanFingerprintEx): " + scanErr.ToString());
                    }
                }
                
                // The device format is reduced to a flag for the caller: FORMAT_ISO gives 1 and
                // every other format gives 0.
                if (fpTemplateFormat == BS2FingerprintTemplateFormatEnum.FORMAT_ISO)
                {
                    _FingerprintTemplateFormat = 1;
                }
                else
                {
                    _FingerprintTemplateFormat = 0;
                }
                
                // Returns the raw template bytes of the fingerprint record together with that
                // format flag.
                return new Tuple<bool, Exception, byte[], int>(true, null, fingerprint.data, _FingerprintTemplateFormat);
            }
            catch (Exception exception)
            {
                return new Tuple<bool, Exception, byte[], int>(false, exception, null, _FingerprintTemplateFormat);
            }
            finally
            {
                onReadyToScan = null;
            }
        }

        /// <summary>
        /// Remove a cardholder batch from a device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="argListOfUsers">List of cardholders.</param>
        /// <param name="argIdMappings">ID mappings, if Int mapping feature is enabled.</param>
        /// <param name="argUseIdMapping">Indicates if Int mapping is enabled.</param>
        /// <returns></returns>
        public Tuple<bool, Exception> RemoveCardholdersFromDevice(uint deviceId, Guid[] argListOfUsers, ref ConcurrentDictionary<Guid, int> argIdMappings, bool argUseIdMapping)
        {
            // The stopwatch starts before the try, so the finally block reports elapsed time for
            // both success and failure.
            var sw = Stopwatch.StartNew();
            try
            {
                // Logs the device and every GUID in the batch before anything is sent to the
                // device.
                _logger.TraceDebug(new Genetec.Sdk.Diagnostics.Logging.TraceEntry()
                {
                    Message = "Deleting cardholders from device [ID: " + deviceId.ToString() + "]!",
                    DetailedMessage = "Related Device: \n" + deviceId.ToString()
                    + "\n\nCardholder Batch (" + argListOfUsers.Length.ToString() + "): \n" + string.Join(System.Environment.NewLine, argListOfUsers.Select(x => x.ToString()))
                });

                // The IDs form one contiguous byte block with a fixed BS2_USER_ID_SIZE slot per
                // user. Bytes a short ID does not fill stay zero as padding. For example, 3 users
                // need 3 × BS2_USER_ID_SIZE bytes.
                byte[] entries = new byte[BS2Environment.BS2_USER_ID_SIZE * argListOfUsers.Length];
                IntPtr userId = Marshal.AllocHGlobal(BS2Environment.BS2_USER_ID_SIZE * argListOfUsers.Length);
                Array.Clear(entries, 0, BS2Environment.BS2_USER_ID_SIZE * argListOfUsers.Length);

                for (int i = 0; i < argListOfUsers.Length; i++)
                {
                    byte[] entry = null;
                    if (!argUseIdMapping)
                    {
                        // Without mapping, the ID is the GUID as 32 uppercase hex characters. For
                        // example, 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes
                        // "1B4E28BA2FA111D2883F0016D3CCA427".
                        entry = Encoding.UTF8.GetBytes(argListOfUsers[i].ToString().Replace("-", "").ToUpper());
                    }
                    else
                    {
                        int intIdBecauseIdMappingIsEnabled = 0;
                        // With mapping, the mapped integer is sent as decimal text, so 42 becomes
                        // the two bytes of "42". A GUID missing from the dictionary leaves the
                        // value 0, so "0" is sent. The dictionary is only read here even though it
                        // is passed by ref.
                        argIdMappings.TryGetValue(argListOfUsers[i], out intIdBecauseIdMappingIsEnabled);
                        entry = Encoding.UTF8.GetBytes(intIdBecauseIdMappingIsEnabled.ToString());
                    }

                    // Entry i is written at offset i × BS2_USER_ID_SIZE, the start of its slot.
                    Array.Copy(entry, 0, entries, i * BS2Environment.BS2_USER_ID_SIZE, entry.Length);
                }

                // The whole managed block, including zero padding, is copied into unmanaged memory
                // in one call for BS2_RemoveUser.
                Marshal.Copy(entries, 0, userId, BS2Environment.BS2_USER_ID_SIZE * argListOfUsers.Length);

                // All users are removed in one native call, with the count equal to the batch
                // length.
                var retCode = (BS2ErrorCode)API.BS2_RemoveUser(sdkContext, deviceId, userId, (uint)argListOfUsers.Length);

                // The unmanaged ID block is freed immediately after the native call, before the
                // result is checked.
                Marshal.FreeHGlobal(userId);

                // NOT_SUPPORTED counts as success along with BS_SDK_SUCCESS. Any other code
                // becomes an exception and a false result.
                if (retCode != BS2ErrorCode.BS_SDK_SUCCESS && retCode != BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                {
                    throw new Exception("RemoveCardholdersFromDevice failed with : " + retCode.ToString());
                }

                return new Tuple<bool, Exception>(true, null);
            }
            catch (Exception exception)
            {
                // The error log repeats the full batch listing so the failed GUIDs can be matched
                // against the device.
                _logger.TraceError(new Genetec.Sdk.Diagnostics.Logging.TraceEntry()
                {
                    Message = "Error while deleting cardholders from device [ID: " + deviceId.ToString() + "]!",
                    DetailedMessage = "Related Device: \n" + deviceId.ToString()
                    + "\n\nCardholder Batch (" + argListOfUsers.Length.ToString() + "): \n" + string.Join(System.Environment.NewLine, argListOfUsers.Select(x => x.ToString())),
                    Exception = exception
                });

                return new Tuple<bool, Exception>(false, exception);
            }
            finally
            {
                // A performance trace with batch size, device and elapsed time is written on every
                // call, whether or not the removal succeeded.
                _logger.TracePerformance(string.Format("Deleting cardholders ({0}) from device [ID: {1}] completes within: {2}",
                        argListOfUsers.Length.ToString(), deviceId.ToString(), sw.Elapsed));
            }
        }
    }
}
