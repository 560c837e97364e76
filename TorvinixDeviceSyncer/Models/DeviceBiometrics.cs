/*
 * Holds a user's face and fingerprint data under the Torvinix user id, each set stamped with the
 * time it was last updated. Two instances are equal when both timestamps match, whatever the
 * templates contain, so a newer timestamp is what marks changed data. New instances start at
 * DateTime.MinValue with empty arrays, which counts as equal to any other instance with no data.
 */
using System;

namespace TorvinixDeviceSyncer.Models
{
    /// <summary>The face and fingerprint data of a user; Id is the Torvinix user id.</summary>
    public class DeviceBiometrics : IdSyncable
    {
        public DeviceBiometrics(uint userId) : base(userId)
        {
            // DateTime.MinValue with empty arrays marks that no data is held yet.
            this.UserFaces = new UserFaces(DateTime.MinValue);
            this.UserFingerprints = new UserFingerprints(DateTime.MinValue);
        }

        public UserFaces UserFaces { get; set; }

        public UserFingerprints UserFingerprints { get; set; }

        /// <summary>Biometrics are the same when their face and fingerprint data date from the same time.</summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var biometrics = (DeviceBiometrics)obj;

            // Null-safe: a null UserFaces on both sides is equal. A null UserFaces against one
            // stamped MinValue is not, since a null Timestamp never equals a value.
            return this.UserFaces?.Timestamp == biometrics.UserFaces?.Timestamp &&
                this.UserFingerprints?.Timestamp == biometrics.UserFingerprints?.Timestamp;
        }

        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            // Built from the same two timestamps Equals compares, so equal instances hash alike.
            return (this.UserFaces?.Timestamp.GetHashCode() ?? 0) ^ (this.UserFingerprints?.Timestamp.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // Shows the counts and the round-trip timestamps, with 0 for missing arrays.
            return $"Biometrics of user {this.Id}: {this.UserFaces?.Faces?.Length ?? 0} face(s) of {this.UserFaces?.Timestamp:o}, {this.UserFingerprints?.Fingerprints?.Length ?? 0} fingerprint(s) of {this.UserFingerprints?.Timestamp:o}";
        }
    }

    public class UserFaces
    {
        public UserFaces(DateTime timestamp)
        {
            this.Timestamp = timestamp;
            this.Faces = Array.Empty<UserFace>();
        }

        /// <summary>When the face data were last updated.</summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Settable while Timestamp is fixed, so data with a new time needs a new UserFaces.
        /// </summary>
        public UserFace[] Faces { get; set; }
    }

    public class UserFingerprints
    {
        public UserFingerprints(DateTime timestamp)
        {
            this.Timestamp = timestamp;
            this.Fingerprints = Array.Empty<UserFingerprint>();
        }

        /// <summary>When the fingerprint data were last updated.</summary>
        public DateTime Timestamp { get; }

        public UserFingerprint[] Fingerprints { get; set; }
    }
}
