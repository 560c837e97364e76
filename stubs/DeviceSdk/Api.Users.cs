// Stand-in for the Torvinix device SDK (a device, not the product): users with cards, fingerprints and
// faces, PIN hashing, and biometric scans (templates derived from the device id and a scan counter).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Torvinix
{
    public static partial class API
    {
        public static int BS2_EnrollUser(IntPtr context, uint deviceId, BS2UserBlob[] userBlob, uint userCount, byte overwrite) =>
            Enroll(context, deviceId, userCount, overwrite, (uint)BS2UserMaskEnum.ALL, userBlob?.Length ?? 0,
                i => FromBlob(userBlob[i].user, userBlob[i].setting, null, userBlob[i].name, userBlob[i].pin, userBlob[i].accessGroupId, userBlob[i].cardObjs, userBlob[i].fingerObjs, userBlob[i].faceObjs, IntPtr.Zero));

        public static int BS2_EnrollUserEx(IntPtr context, uint deviceId, BS2UserBlobEx[] userBlob, uint userCount, byte overwrite) =>
            Enroll(context, deviceId, userCount, overwrite, (uint)BS2UserMaskEnum.ALL, userBlob?.Length ?? 0,
                i => FromBlob(userBlob[i].user, userBlob[i].setting, userBlob[i].settingEx, userBlob[i].name, userBlob[i].pin, userBlob[i].accessGroupId, userBlob[i].cardObjs, userBlob[i].fingerObjs, userBlob[i].faceObjs, IntPtr.Zero));

        public static int BS2_EnrollUserFaceEx(IntPtr context, uint deviceId, BS2UserFaceExBlob[] userBlob, uint userCount, byte overwrite) =>
            Enroll(context, deviceId, userCount, overwrite, (uint)BS2UserMaskEnum.ALL, userBlob?.Length ?? 0,
                i => FromBlob(userBlob[i].user, userBlob[i].setting, userBlob[i].settingEx, userBlob[i].name, userBlob[i].pin, userBlob[i].accessGroupId, userBlob[i].cardObjs, userBlob[i].fingerObjs, userBlob[i].faceObjs, userBlob[i].faceExObjs));

        public static int BS2_PartialUpdateUser(IntPtr context, uint deviceId, uint mask, BS2UserBlob[] userBlob, uint userCount) =>
            Enroll(context, deviceId, userCount, 1, mask, userBlob?.Length ?? 0,
                i => FromBlob(userBlob[i].user, userBlob[i].setting, null, userBlob[i].name, userBlob[i].pin, userBlob[i].accessGroupId, userBlob[i].cardObjs, userBlob[i].fingerObjs, userBlob[i].faceObjs, IntPtr.Zero), true);

        public static int BS2_PartialUpdateUserFaceEx(IntPtr context, uint deviceId, uint mask, BS2UserFaceExBlob[] userBlob, uint userCount) =>
            Enroll(context, deviceId, userCount, 1, mask, userBlob?.Length ?? 0,
                i => FromBlob(userBlob[i].user, userBlob[i].setting, userBlob[i].settingEx, userBlob[i].name, userBlob[i].pin, userBlob[i].accessGroupId, userBlob[i].cardObjs, userBlob[i].fingerObjs, userBlob[i].faceObjs, userBlob[i].faceExObjs), true);

        /// <summary>User IDs, 32 bytes each, in enrolment order.</summary>
        public static int BS2_GetUserList(IntPtr context, uint deviceId, out IntPtr outUidObjs, out uint outNumUids, IsAcceptableUserID cbIsAcceptableUserID)
        {
            IntPtr p = IntPtr.Zero;
            uint n = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!(d.P.Card || d.P.Finger || d.P.Face)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                n = (uint)d.Users.Count;
                p = n > 0 ? Sim.ToBuffer(d.Users.SelectMany(u => u.Id).ToArray()) : IntPtr.Zero;
                return Sim.Ok;
            });
            outUidObjs = p;
            outNumUids = n;
            return rc;
        }

        /// <summary>Fills one blob per ID with the parts the mask asks for; cards, fingerprints and faces come in SDK buffers.</summary>
        public static int BS2_GetUserDatas(IntPtr context, uint deviceId, IntPtr uids, uint uidCount, BS2UserBlob[] userBlobs, uint userMask)
        {
            var ids = Sim.ReadIds(uids, uidCount);
            if (userBlobs == null || userBlobs.Length < ids.Length) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
            return Sim.Run(context, deviceId, d =>
            {
                var users = ids.Select(d.FindUser).ToArray();
                if (users.Any(u => u == null)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                var m = (BS2UserMaskEnum)userMask;
                for (int i = 0; i < users.Length; i++)
                {
                    var u = users[i];
                    var b = Sim.New<BS2UserBlob>();
                    b.user = Sim.Copy(u.User);
                    b.user.infoMask = userMask;
                    if (m.HasFlag(BS2UserMaskEnum.SETTING)) b.setting = u.Setting;
                    if (m.HasFlag(BS2UserMaskEnum.NAME)) b.name = (byte[])u.Name.Clone();
                    if (m.HasFlag(BS2UserMaskEnum.PIN)) b.pin = (byte[])u.Pin.Clone();
                    if (m.HasFlag(BS2UserMaskEnum.ACCESS_GROUP)) b.accessGroupId = (uint[])u.AccessGroups.Clone();
                    if (m.HasFlag(BS2UserMaskEnum.CARD) && u.Cards.Count > 0) b.cardObjs = Sim.ToBuffer(u.Cards);
                    if (m.HasFlag(BS2UserMaskEnum.FINGER) && u.Fingers.Count > 0) b.fingerObjs = Sim.ToBuffer(u.Fingers);
                    if (m.HasFlag(BS2UserMaskEnum.FACE) && u.Faces.Count > 0) b.faceObjs = Sim.ToBuffer(u.Faces);
                    userBlobs[i] = b;
                }
                return Sim.Ok;
            });
        }

        public static int BS2_GetUserSmallInfos(IntPtr context, uint deviceId, IntPtr uids, uint uidCount, BS2UserSmallBlob[] userSmallBlob)
        {
            var ids = Sim.ReadIds(uids, uidCount);
            if (userSmallBlob == null || userSmallBlob.Length < ids.Length) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
            return Sim.Run(context, deviceId, d =>
            {
                var users = ids.Select(d.FindUser).ToArray();
                if (users.Any(u => u == null)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                for (int i = 0; i < users.Length; i++)
                {
                    var u = users[i];
                    var b = Sim.New<BS2UserSmallBlob>();
                    b.user = Sim.Copy(u.User);
                    b.setting = u.Setting;
                    b.name = (byte[])u.Name.Clone();
                    b.pin = (byte[])u.Pin.Clone();
                    b.accessGroupId = (uint[])u.AccessGroups.Clone();
                    if (u.Cards.Count > 0) b.cardObjs = Sim.ToBuffer(u.Cards);
                    userSmallBlob[i] = b;
                }
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveUser(IntPtr context, uint deviceId, IntPtr uids, uint uidCount)
        {
            var ids = Sim.ReadIds(uids, uidCount);
            return Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids)
                    if (d.Users.RemoveAll(u => Sim.SameId(u.Id, id)) > 0) { d.OperatorLevels.Remove(Convert.ToBase64String(id)); d.AddEvent(BS2EventCodeEnum.USER_DELETE_SUCCESS, id); }
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAllUser(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.Users.Clear();
            d.OperatorLevels.Clear();
            d.AddEvent(BS2EventCodeEnum.USER_DELETE_ALL_SUCCESS);
            return Sim.Ok;
        });

        /// <summary>The 32-byte hash the device stores for a PIN (SHA-256 of its text).</summary>
        public static int BS2_MakePinCode(IntPtr context, IntPtr plainText, IntPtr cipherText)
        {
            string pin = Marshal.PtrToStringAnsi(plainText);
            if (string.IsNullOrEmpty(pin) || cipherText == IntPtr.Zero) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
            using var sha = SHA256.Create();
            Marshal.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(pin)), 0, cipherText, BS2Environment.BS2_PIN_HASH_SIZE);
            return Sim.Ok;
        }

        public static int BS2_ScanFingerprint(IntPtr context, uint deviceId, ref BS2Fingerprint finger, uint templateIndex, uint quality, byte templateFormat, OnReadyToScan cbReadyToScan) =>
            BS2_ScanFingerprintEx(context, deviceId, ref finger, templateIndex, quality, templateFormat, out _, cbReadyToScan);

        /// <summary>Fills template templateIndex (0 or 1, 384 bytes each) of finger.</summary>
        public static int BS2_ScanFingerprintEx(IntPtr context, uint deviceId, ref BS2Fingerprint finger, uint templateIndex, uint quality, byte templateFormat, out uint outquality, OnReadyToScan cbReadyToScan)
        {
            var f = Sim.Copy(finger);
            uint q = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Finger) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (templateIndex > 1) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                uint seq = ++d.ScanCounter;
                if (cbReadyToScan != null) cbReadyToScan(deviceId, seq);
                Sim.Derive("finger" + templateFormat, deviceId, seq, 384).CopyTo(f.data, (int)templateIndex * 384);
                q = Math.Max(quality, 80u);
                return Sim.Ok;
            });
            finger = f;
            outquality = q;
            return rc;
        }

        public static int BS2_ScanFace(IntPtr context, uint deviceId, BS2Face[] face, byte enrollmentThreshold, OnReadyToScan cbReadyToScan) =>
            Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Face) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (face == null || face.Length == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                uint seq = ++d.ScanCounter;
                if (cbReadyToScan != null) cbReadyToScan(deviceId, seq);
                var f = Sim.New<BS2Face>();
                f.numOfTemplate = 1;
                f.imageLen = 4096;
                Sim.Derive("face-image", deviceId, seq, f.imageLen).CopyTo(f.imageData, 0);
                Sim.Derive("face", deviceId, seq, 3008).CopyTo(f.templateData, 0);
                face[0] = f;
                return Sim.Ok;
            });

        public static int BS2_ScanFaceEx(IntPtr context, uint deviceId, BS2FaceExWarped[] face, byte enrollmentThreshold, OnReadyToScan cbReadyToScan) =>
            Sim.Run(context, deviceId, d =>
            {
                if (!d.P.FaceEx) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (face == null || face.Length == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                uint seq = ++d.ScanCounter;
                if (cbReadyToScan != null) cbReadyToScan(deviceId, seq);
                var f = Sim.New<BS2FaceExWarped>();
                f.numOfTemplate = 1;
                f.imageLen = 4096;
                Sim.Derive("face-image", deviceId, seq, (int)f.imageLen).CopyTo(f.imageData, 0);
                f.templateEx[0].data = Sim.Derive("face-ex", deviceId, seq, f.templateEx[0].data.Length);
                face[0] = f;
                return Sim.Ok;
            });

        /// <summary>The face-aligned image the device makes of a picture (at most 40960 bytes).</summary>
        public static int BS2_GetNormalizedImageFaceEx(IntPtr context, uint deviceId, IntPtr unwrappedImage, uint unwrappedImageLen, IntPtr wrappedImage, out uint wrappedImageLen)
        {
            var image = Sim.ReadBytes(unwrappedImage, (int)unwrappedImageLen);
            int n = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Face) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (image.Length == 0 || wrappedImage == IntPtr.Zero) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                n = Math.Min(image.Length, 40960);
                Marshal.Copy(image, 0, wrappedImage, n);
                return Sim.Ok;
            });
            wrappedImageLen = (uint)n;
            return rc;
        }

        /// <summary>A face template derived from the image's content.</summary>
        public static int BS2_ExtractTemplateFaceEx(IntPtr context, uint deviceId, IntPtr imageData, uint imageDataLen, byte isWarped, out BS2TemplateEx templateEx)
        {
            var image = Sim.ReadBytes(imageData, (int)imageDataLen);
            var t = Sim.New<BS2TemplateEx>();
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Face) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (image.Length == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                using var sha = SHA256.Create();
                t.data = Sim.Derive("face-ex", deviceId, BitConverter.ToUInt32(sha.ComputeHash(image), 0), t.data.Length);
                return Sim.Ok;
            });
            templateEx = t;
            return rc;
        }

        private static int Enroll(IntPtr context, uint deviceId, uint count, byte overwrite, uint mask, int length, Func<int, SimUser> read, bool partial = false)
        {
            if (count > length) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
            var users = Enumerable.Range(0, (int)count).Select(read).ToArray();
            var m = (BS2UserMaskEnum)mask;
            return Sim.Run(context, deviceId, d =>
            {
                if (!(d.P.Card || d.P.Finger || d.P.Face)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (users.Any(u => u.Id.All(b => b == 0))) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var u in users)
                {
                    var old = d.FindUser(u.Id);
                    if (partial && old == null) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                    if (!partial && old != null && overwrite == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_EXIST);
                    if (old == null || !partial) { d.Users.Remove(old); d.Users.Add(u); d.AddEvent(BS2EventCodeEnum.USER_ENROLL_SUCCESS, u.Id); continue; }
                    if (m.HasFlag(BS2UserMaskEnum.DATA)) old.User.flag = u.User.flag;
                    if (m.HasFlag(BS2UserMaskEnum.SETTING)) { old.Setting = u.Setting; old.SettingEx = u.SettingEx; }
                    if (m.HasFlag(BS2UserMaskEnum.NAME)) old.Name = u.Name;
                    if (m.HasFlag(BS2UserMaskEnum.PIN)) old.Pin = u.Pin;
                    if (m.HasFlag(BS2UserMaskEnum.ACCESS_GROUP)) old.AccessGroups = u.AccessGroups;
                    if (m.HasFlag(BS2UserMaskEnum.CARD)) old.Cards = u.Cards;
                    if (m.HasFlag(BS2UserMaskEnum.FINGER)) old.Fingers = u.Fingers;
                    if (m.HasFlag(BS2UserMaskEnum.FACE)) old.Faces = u.Faces;
                    if (m.HasFlag(BS2UserMaskEnum.FACE_EX)) old.FacesEx = u.FacesEx;
                    old.User.numCards = (byte)old.Cards.Count;
                    old.User.numFingers = (byte)old.Fingers.Count;
                    old.User.numFaces = (byte)(old.Faces.Count + old.FacesEx.Count);
                    d.AddEvent(BS2EventCodeEnum.USER_UPDATE_SUCCESS, u.Id);
                }
                return Sim.Ok;
            });
        }

        /// <summary>Copies a caller's user (its buffers are freed by the caller after the call).</summary>
        private static SimUser FromBlob(BS2User user, BS2UserSetting setting, BS2UserSettingEx? settingEx, byte[] name, byte[] pin, uint[] accessGroups,
            IntPtr cardObjs, IntPtr fingerObjs, IntPtr faceObjs, IntPtr faceExObjs)
        {
            var u = new SimUser { User = Sim.Copy(user), Setting = setting, SettingEx = settingEx ?? default };
            u.Id = u.User.userID;
            u.Name = Sim.Copy(new BS2UserBlob { name = name }).name;
            u.Pin = Sim.Copy(new BS2UserBlob { pin = pin }).pin;
            u.AccessGroups = Sim.Copy(new BS2UserBlob { accessGroupId = accessGroups }).accessGroupId;
            u.Cards = Sim.Read<BS2CSNCard>(cardObjs, user.numCards).ToList();
            u.Fingers = Sim.Read<BS2Fingerprint>(fingerObjs, user.numFingers).ToList();
            if (faceExObjs != IntPtr.Zero) u.FacesEx = Sim.Read<BS2FaceExWarped>(faceExObjs, user.numFaces).ToList();
            else u.Faces = Sim.Read<BS2Face>(faceObjs, user.numFaces).ToList();
            u.User.numCards = (byte)u.Cards.Count;
            u.User.numFingers = (byte)u.Fingers.Count;
            u.User.numFaces = (byte)(u.Faces.Count + u.FacesEx.Count);
            return u;
        }
    }

    /// <summary>Stand-in only: the fingerprints and faces a simulated device holds for a user, for tests to read back.</summary>
    public static class SimDeviceBiometrics
    {
        public static (BS2Fingerprint[] Fingers, BS2FaceExWarped[] FacesEx) Biometrics(this SimDevice device, string userId)
        {
            lock (Sim.Sync)
            {
                var u = device.Users.FirstOrDefault(x => Sim.Text(x.Id) == userId);
                return (u?.Fingers.Select(Sim.Copy).ToArray() ?? Array.Empty<BS2Fingerprint>(), u?.FacesEx.Select(Sim.Copy).ToArray() ?? Array.Empty<BS2FaceExWarped>());
            }
        }
    }
}
