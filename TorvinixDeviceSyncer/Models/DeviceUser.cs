/*
 * Holds a user as kept on a device: name, state, counts, expiry, PIN bytes, access group ids,
 * cards and biometrics. Equals compares only the name, the PIN, the access groups and the cards.
 * State, counts, expiry, face checksum and biometrics differing therefore never make a user look
 * changed. The PIN comparison allows for the device side holding a hash rather than digits.
 */
using System;
using System.Linq;
using System.Text;

namespace TorvinixDeviceSyncer.Models
{
    public class DeviceUser : IdSyncable
    {
        /// <summary>
        /// Every collection starts empty rather than null, and the biometrics carry the same id as
        /// the user.
        /// </summary>
        public DeviceUser(uint id) : base(id)
        {
            this.Name = string.Empty;
            this.Pin = Array.Empty<byte>();
            this.AccessGroupId = Array.Empty<uint>();
            this.Cards = Array.Empty<UserCard>();
            this.Biometrics = new DeviceBiometrics(id);
        }

        public string Name { get; set; }

        public UserState UserState { get; set; }

        public byte NumCards { get; set; }

        public byte NumFingers { get; set; }

        public byte NumFaces { get; set; }

        public uint FaceChecksum { get; set; }

        public uint ExpiryDate { get; set; }

        /// <summary>The PIN digits (UTF-8) from Security Center; read from a device, the PIN hash the device keeps.</summary>
        public byte[] Pin { get; set; }

        public uint[] AccessGroupId { get; set; }

        public UserCard[] Cards { get; set; }

        /// <summary>Compared on their own (SyncDevice.CommitBiometrics), not in Equals.</summary>
        public DeviceBiometrics Biometrics { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var deviceUser = (DeviceUser)obj;

            // A null name equals an empty one. Access groups are compared in order, so the same
            // groups listed differently count as a change.
            return (this.Name ?? string.Empty) == (deviceUser.Name ?? string.Empty) &&
                samePin(this.Pin, deviceUser.Pin) &&
                ModelValues.SameItems(this.AccessGroupId, deviceUser.AccessGroupId) &&
                ModelValues.SameItems(this.Cards, deviceUser.Cards);
        }

        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            // Null is mapped to empty as Equals does, so users equal under Equals hash alike.
            return (this.Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            // Only whether a PIN is set is printed, never its bytes.
            return $"User ID: {this.Id}, Name: {this.Name}, PIN: {(this.Pin?.Length > 0 ? "set" : "none")}, Access Groups: {ModelValues.Join(this.AccessGroupId)}, Cards: {ModelValues.Join(this.Cards)}";
        }

        /// <summary>
        /// Digits compare as digits. A device hands back a hash of the PIN, which cannot be set against the
        /// digits: then only whether a PIN is set counts.
        /// </summary>
        private static bool samePin(byte[] pin, byte[] otherPin)
        {
            pin ??= Array.Empty<byte>();
            otherPin ??= Array.Empty<byte>();
            // Two empty PINs are equal, but an empty PIN never equals a set one, so setting or
            // clearing a PIN shows as a change.
            if (pin.Length == 0 || otherPin.Length == 0)
            {
                return pin.Length == otherPin.Length;
            }

            var digits = pinDigits(pin);
            var otherDigits = pinDigits(otherPin);
            // If either side is not pure digits, as a hash would be, both are just set and count
            // as equal. Example: "1234" against "1234\0\0" gives "1234" twice and is equal; "1234"
            // against "5678" is not.
            return digits == null || otherDigits == null || digits == otherDigits;
        }

        private static string pinDigits(byte[] pin)
        {
            var digits = pin.TakeWhile(b => b != 0).ToArray();
            // Digits must be a non-empty run of ASCII '0' to '9' followed only by zero bytes.
            // Example: "12\0\0" gives "12", while "1\03" gives null because a non-zero byte
            // follows the first zero.
            var isDigits = digits.Length > 0 && digits.All(b => b >= '0' && b <= '9') && pin.Skip(digits.Length).All(b => b == 0);
            return isDigits ? Encoding.ASCII.GetString(digits) : null;
        }
    }
}
