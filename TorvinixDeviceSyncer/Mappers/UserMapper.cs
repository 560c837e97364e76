/*
 * Converts users between the device SDK's unmanaged blob structures and the DeviceUser model, in
 * both directions. Reading goes through MapBS2UserBlobToDeviceUser, which lazily turns each blob
 * into a DeviceUser, copies its cards out of unmanaged memory through MapCards, and then passes
 * the blob to a release callback supplied by the caller. Writing goes through two mappers that
 * build BS2UserBlob or BS2UserFaceExBlob values. They fill HGlobal buffers for cards, faces and
 * fingerprints one struct at a time, advancing a pointer by the marshalled struct size after each
 * write. Faces are split by FaceFlag: flag 0 goes into the plain blob and flag 1 into the extended
 * blob.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Newtonsoft.Json;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TorvinixDeviceSyncer.Mappers
{
    /// <summary>
    /// Stateless apart from the shared logger, so any of the extension methods can be called in any
    /// order.
    /// </summary>
    internal static class UserMapper
    {
        /// <summary>
        /// Used only for debug traces of each card's data and type while building outgoing blobs.
        /// </summary>
        private static Logger _logger = Logger.CreateClassLogger(typeof(UserMapper));

        /// <summary>
        /// Maps incoming <see cref="BS2UserBlob"/>s into <see cref="DeviceUser"/>s
        /// </summary>
        public static IEnumerable<DeviceUser> MapBS2UserBlobToDeviceUser(this List<BS2UserBlob> userBlobs, Action<BS2UserBlob> releaseObjectFunction) => userBlobs.Select((userBlob) =>
        {
            // Zero entries are dropped, so [5, 0, 3, 0] becomes [5, 3], and the sort below then
            // makes it [3, 5].
            uint[] accessGroupId = userBlob.accessGroupId.Where(agId => agId != 0).ToArray();

            // Only the first four bytes decide emptiness. A pin that starts with four zero bytes
            // counts as no pin, and a pin array shorter than four bytes makes BitConverter throw.
            byte[] pin = BitConverter.ToUInt32(userBlob.pin, 0) == 0 ? Array.Empty<byte>() : userBlob.pin;

            Array.Sort(accessGroupId);

            // The id bytes are decoded as UTF-8 text and parsed as a decimal number. Text that is
            // not numeric throws a FormatException out of whichever enumeration is running.
            var id = uint.Parse(Encoding.UTF8.GetString(userBlob.user.userID));
            // Biometrics start as a fresh object built from the id alone; nothing biometric is
            // read from the blob here. The name has trailing NUL padding trimmed.
            var deviceUser = new DeviceUser(id)
            {
                UserState = MapUserFlagToUserState(userBlob.user.flag),
                NumCards = userBlob.user.numCards,
                NumFingers = userBlob.user.numFingers,
                NumFaces = userBlob.user.numFaces,
                ExpiryDate = userBlob.setting.endTime,
                Pin = pin,
                Name = Encoding.UTF8.GetString(userBlob.name).TrimEnd('\0'),
                Cards = MapCards(userBlob),
                Biometrics = new DeviceBiometrics(id),
                AccessGroupId = accessGroupId
            };

            // The callback must run after MapCards, because MapCards reads through cardObjs.
            // Because this sits inside a lazy Select, it fires once per element as the result is
            // enumerated; enumerating twice would map and release the same blob again.
            releaseObjectFunction(userBlob);

            return deviceUser;
        });

        /// <summary>
        /// Maps the <see cref="byte"/> Flag of a User into an instance of <see cref="UserState"/>
        /// </summary>
        private static UserState MapUserFlagToUserState(this byte userFlag) => userFlag switch
        {
            0 => UserState.None,
            1 => UserState.Enrolled,
            2 => UserState.Updated,
            4 => UserState.Deleted,
            128 => UserState.Disabled,
            _ => UserState.None,
        };

        /// <summary>
        /// Maps the Card data included in the BS2UserBlob into array of <see cref="UserCard"/>s
        /// </summary>
        private static UserCard[] MapCards(this BS2UserBlob userBlob)
        {
            // A null card pointer or a zero count both yield an empty array without touching
            // memory.
            if (userBlob.cardObjs == IntPtr.Zero || userBlob.user.numCards == 0)
            {
                return Array.Empty<UserCard>();
            }

            var structType = typeof(BS2CSNCard);
            // The marshalled size is the stride between consecutive cards in the unmanaged array.
            var structSize = Marshal.SizeOf(structType);

            var curItem = userBlob.cardObjs;

            var cards = Enumerable.Range(0, userBlob.user.numCards).Select(i =>
            {
                // When the result is not a BS2CSNCard, the nullable is null, and the card falls
                // back to type 0 with empty data.
                var card = Marshal.PtrToStructure(curItem, structType) as BS2CSNCard?;

                // The lambda captures curItem and moves it forward. Card i is therefore read at
                // base + i × structSize, but only if the sequence is walked exactly once and in
                // order.
                curItem = curItem + structSize;

                return new UserCard()
                {
                    CardType = card.HasValue ? card.Value.type : (byte)0,
                    CardData = card.HasValue ? BitConverter.ToString(card.Value.data).Replace("-", string.Empty) : string.Empty,
                };
            });

            // ToArray forces the pointer walk now, while the caller's blob memory is still valid.
            return cards.ToArray();
        }

        #region BS2UserBlob

        /// <summary>
        /// Builds one BS2UserBlob per user. numFaces is set only when flag-0 faces are present and
        /// biometrics are included.
        /// </summary>
        public static IList<BS2UserBlob> MapDeviceUserToBS2UserBlob(this IEnumerable<DeviceUser> deviceUsers, bool shouldIncludeBiometricData = true)
        {
            List<BS2UserBlob> result = new();


            foreach (var deviceUser in deviceUsers)
            {
                var blob = new BS2UserBlob()
                {
                    user = new BS2User()
                    {
                        userID = Encoding.UTF8.GetBytes(deviceUser.Id.ToString()),
                        numCards = (byte)deviceUser.Cards.Length,
                    },
                    setting = new BS2UserSetting()
                    {
                        endTime = deviceUser.ExpiryDate
                    },
                    pin = deviceUser.Pin,
                    name = Encoding.UTF8.GetBytes(deviceUser.Name),
                    accessGroupId = deviceUser.AccessGroupId
                };

                var sizeOfBS2CSNCard = Marshal.SizeOf(typeof(BS2CSNCard));

                var cardObjs = IntPtr.Zero;

                // Room is reserved for every entry in Cards, even when there are none. The blob
                // takes this pointer, and cardObjs is a moving cursor over it.
                blob.cardObjs = Marshal.AllocHGlobal(sizeOfBS2CSNCard * deviceUser.Cards.Length);
                cardObjs = blob.cardObjs;

                for (int i = 0; i < deviceUser.NumCards; i++)
                {
                    string cardDataString = deviceUser.Cards.ElementAt(i).CardData;

                    _logger.TraceDebug("Card Data: " + cardDataString);
                    _logger.TraceDebug($"Card Type: {deviceUser.Cards.ElementAt(i).CardType}");

                    // The hex text is parsed two characters at a time, so "1A2B" gives { 0x1A,
                    // 0x2B }. An odd final character is ignored, and non-hex text throws a
                    // FormatException.
                    int byteArrayLength = cardDataString.Length / 2;
                    byte[] cardDataArray = new byte[byteArrayLength];
                    for (int byteIndex = 0; byteIndex < byteArrayLength; byteIndex++)
                    {
                        string hexPair = cardDataString.Substring(byteIndex * 2, 2);
                        cardDataArray[byteIndex] = Convert.ToByte(hexPair, 16);
                    }


                    BS2CSNCard bS2CSNCard = Util.AllocateStructure<BS2CSNCard>();
                    bS2CSNCard.type = deviceUser.Cards.ElementAt(i).CardType;
                    bS2CSNCard.size = 32; // BS2CSNCard.Data Fixed Length
                    // The fixed data buffer is zeroed first so that shorter card data leaves zero
                    // padding. Data longer than the buffer makes Array.Copy throw.
                    Array.Clear(bS2CSNCard.data, 0, bS2CSNCard.data.Length);
                    Array.Copy(cardDataArray, bS2CSNCard.data, cardDataArray.Length);

                    // The struct is serialized to raw bytes and written into the current slot, and
                    // the cursor then moves one struct size forward.
                    var bs2CSNCardBytes = Util.StructToBytes(ref bS2CSNCard);


                    Marshal.Copy(bs2CSNCardBytes, 0, cardObjs, bs2CSNCardBytes.Length);

                    cardObjs += sizeOfBS2CSNCard;
                }

                // Only faces with FaceFlag 0 go into this blob format; flag-1 faces belong to the
                // extended blob.
                var faces = deviceUser.Biometrics.UserFaces.Faces.Where(x => x.FaceFlag == 0).ToList();

                // When biometrics are excluded, faceObjs stays unset and numFaces stays at its
                // default.
                if (faces.Count > 0 && shouldIncludeBiometricData)
                {

                    var sizeOfBS2Face = Marshal.SizeOf(typeof(BS2Face));

                    var sizeOfBS2Faces = sizeOfBS2Face * faces.Count;

                    blob.faceObjs = Marshal.AllocHGlobal(sizeOfBS2Faces);
                    blob.user.numFaces = (byte)faces.Count;

                    var faceObjs = blob.faceObjs;

                    foreach (var face in faces)
                    {
                        // The image is copied into a fixed-size buffer, so an image longer than
                        // that buffer throws. The template array is assigned directly rather than
                        // copied.
                        var faceToConvert = new BS2Face
                        {
                            faceIndex = face.FaceIndex,
                            numOfTemplate = 1,
                            flag = 1,
                            imageLen = (ushort)face.ImageData.Length,
                            imageData = new byte[40960],
                            templateData = new byte[90240]
                        };
                        Array.Copy(face.ImageData, faceToConvert.imageData, face.ImageData.Length);
                        faceToConvert.templateData = face.TemplateData;

                        // fDeleteOld is false because the target memory was just allocated and
                        // holds no earlier structure.
                        Marshal.StructureToPtr(faceToConvert, faceObjs, false);

                        faceObjs = faceObjs + sizeOfBS2Face;
                    }
                }

                result.Add(blob);
            }

            return result;
        }

        #endregion BS2UserBlob


        #region BS2UserFaceExBlob


        /// <summary>
        /// Builds the extended blob: cards, flag-1 faces as warped face structures, and
        /// fingerprints, together with a settings structure.
        /// </summary>
        public static IList<BS2UserFaceExBlob> MapDeviceUserToBS2UserFaceExBlob(this IEnumerable<DeviceUser> deviceUsers, bool shouldIncludeBiometricData = true)
        {
            try
            {
                List<BS2UserFaceExBlob> result = new();


                foreach (var deviceUser in deviceUsers)
                {
                    // When biometrics are excluded, a fresh DeviceBiometrics built from the id
                    // alone stands in for them, and it drives every later face and fingerprint
                    // count.
                    var biometrics = shouldIncludeBiometricData ? deviceUser.Biometrics : new DeviceBiometrics(deviceUser.Id);
                    var user = new BS2User()
                    {
                        userID = Encoding.UTF8.GetBytes(deviceUser.Id.ToString()),
                        numCards = (byte)deviceUser.Cards.Length,
                        numFingers = (byte)biometrics.UserFingerprints.Fingerprints.Length,
                        numFaces = (byte)biometrics.UserFaces.Faces.Count(x => x.FaceFlag == 1),
                    };

                    var blob = new BS2UserFaceExBlob()
                    {
                        user = user,
                        pin = deviceUser.Pin,
                        name = Encoding.UTF8.GetBytes(deviceUser.Name),
                        accessGroupId = deviceUser.AccessGroupId
                    };

                    // The settings structure is allocated through the helper, and then the four
                    // auth-mode fields are set to 255.
                    var settingEx = Util.AllocateStructure<BS2UserSettingEx>();
                    settingEx.faceAuthMode = 255;
                    settingEx.fingerprintAuthMode = 255;
                    settingEx.cardAuthMode = 255;
                    settingEx.idAuthMode = 255;
                    blob.settingEx = settingEx;

                    var sizeOfBS2CSNCard = Marshal.SizeOf(typeof(BS2CSNCard));

                    var cardObjs = IntPtr.Zero;

                    blob.cardObjs = Marshal.AllocHGlobal(sizeOfBS2CSNCard * deviceUser.Cards.Length);
                    cardObjs = blob.cardObjs;

                    for (int i = 0; i < deviceUser.NumCards; i++)
                    {
                        string cardDataString = deviceUser.Cards.ElementAt(i).CardData;

                        _logger.TraceDebug("Card Data: " + cardDataString);
                        _logger.TraceDebug($"Card Type: {deviceUser.Cards.ElementAt(i).CardType}");

                        int byteArrayLength = cardDataString.Length / 2;
                        byte[] cardDataArray = new byte[byteArrayLength];
                        for (int byteIndex = 0; byteIndex < byteArrayLength; byteIndex++)
                        {
                            string hexPair = cardDataString.Substring(byteIndex * 2, 2);
                            cardDataArray[byteIndex] = Convert.ToByte(hexPair, 16);
                        }


                        BS2CSNCard bS2CSNCard = Util.AllocateStructure<BS2CSNCard>();
                        bS2CSNCard.type = deviceUser.Cards.ElementAt(i).CardType;
                        bS2CSNCard.size = 32; // BS2CSNCard.Data Fixed Length
                        Array.Clear(bS2CSNCard.data, 0, bS2CSNCard.data.Length);
                        Array.Copy(cardDataArray, bS2CSNCard.data, cardDataArray.Length);

                        var bs2CSNCardBytes = Util.StructToBytes(ref bS2CSNCard);


                        Marshal.Copy(bs2CSNCardBytes, 0, cardObjs, bs2CSNCardBytes.Length);

                        cardObjs += sizeOfBS2CSNCard;
                    }

                    // Only FaceFlag 1 faces are written here, each as one BS2FaceExWarped.
                    var faces = biometrics.UserFaces.Faces.Where(x => x.FaceFlag == 1).ToList();

                    if (faces.Count > 0)
                    {

                        var sizeOfBS2Face = Marshal.SizeOf(typeof(BS2FaceExWarped));

                        var sizeOfBS2Faces = sizeOfBS2Face * faces.Count;

                        blob.faceExObjs = Marshal.AllocHGlobal(sizeOfBS2Faces);

                        var faceObjs = blob.faceExObjs;

                        foreach (var face in faces)
                        {
                            // Only slot 0 of the 20 templateEx entries is filled, with the face's
                            // template marked as non-IR; the IR image length stays 0.
                            var faceToConvert = new BS2FaceExWarped
                            {
                                faceIndex = face.FaceIndex,
                                numOfTemplate = 1,
                                flag = 1,
                                imageLen = (uint)face.ImageData.Length,
                                irImageLen = 0,
                                unused = new byte[6],
                                imageData = new byte[40960],
                                irImageData = new byte[30720],
                                templateEx = new BS2TemplateEx[20],
                            };
                            Array.Copy(face.ImageData, faceToConvert.imageData, face.ImageData.Length);
                            faceToConvert.templateEx[0] = new BS2TemplateEx()
                            {
                                isIR = 0,
                                data = face.TemplateData
                            };

                            Marshal.StructureToPtr(faceToConvert, faceObjs, false);

                            faceObjs = faceObjs + sizeOfBS2Face;
                        }
                    }

                    var fingerObjs = IntPtr.Zero;

                    var userFingerPrints = biometrics.UserFingerprints.Fingerprints;

                    // The buffer size comes from numFingers, which is the byte-cast fingerprint
                    // count. The buffer is allocated even when the count is zero.
                    blob.fingerObjs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2Fingerprint)) * blob.user.numFingers);
                    fingerObjs = blob.fingerObjs;

                    for (int i = 0; i < userFingerPrints.Length; ++i)
                    {
                        BS2Fingerprint bs2fp = Util.AllocateStructure<BS2Fingerprint>();

                        bs2fp.index = userFingerPrints[i].Index;
                        // Each fingerprint is written with flag 0, and its template data is copied
                        // into a zeroed fixed buffer.
                        bs2fp.flag = 0;
                        Array.Clear(bs2fp.data, 0, bs2fp.data.Length);
                        Array.Copy(userFingerPrints[i].Data, bs2fp.data, userFingerPrints[i].Data.Length);

                        byte[] bytes = Util.StructToBytes(ref bs2fp);

                        Marshal.Copy(bytes, 0, fingerObjs, bytes.Length);
                        fingerObjs += Marshal.SizeOf(typeof(BS2Fingerprint));
                    }

                    result.Add(blob);
                }

                return result;
            }

            catch (Exception e)
            {
                throw e;
            }
        }

        #endregion BS2UserFaceExBlob

        #region Private Methods

        /// <summary>
        /// Only index, flag and reserved are copied; the template data field is left at its
        /// default.
        /// </summary>
        private static IntPtr MapUserFingerPrintToBS2Fingerprint(this IEnumerable<UserFingerprint> userFingerPrints) => userFingerPrints.Select(userFingerPrint => new BS2Fingerprint()
        {
            index = userFingerPrint.Index,
            flag = userFingerPrint.Flag,
            reserved = userFingerPrint.Reserved,
        }).ToIntPtr();

        /// <summary>
        /// Copies each face field one to one into BS2Face, then packs the faces contiguously
        /// through ToIntPtr.
        /// </summary>
        private static IntPtr MapUserFaceToBS2Face(this IEnumerable<UserFace> userFaces) => userFaces.Select(userFace => new BS2Face()
        {
            faceIndex = userFace.FaceIndex,
            numOfTemplate = userFace.NumOfTemplate,
            flag = userFace.Flag,
            reserved = userFace.Reserved,
            imageLen = userFace.ImageLen,
            reserved2 = userFace.Reserved2,
            imageData = userFace.ImageData,
            templateData = userFace.TemplateData,
        }).ToIntPtr();

        /// <summary>
        /// Lays the structs out back to back in one HGlobal block. Three items of size S land at
        /// offsets 0, S and 2S, and the returned pointer owns that block.
        /// </summary>
        private static IntPtr ToIntPtr<T>(this IEnumerable<T> enumerable) where T : struct
        {
            var items = enumerable.ToArray();

            int structureSize = Marshal.SizeOf(typeof(T));

            var memoryPointer = Marshal.AllocHGlobal(structureSize * items.Length);

            for (int i = 0; i < items.Length; i++)
            {
                Marshal.StructureToPtr(items[i], memoryPointer + (i * structureSize), false);
            }

            return memoryPointer;
        }

        #endregion Private Methods
    }
}
