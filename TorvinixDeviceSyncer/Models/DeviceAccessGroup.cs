/*
 * Models an access group as a name plus arrays of floor-level and access-level ids, keyed by the
 * uint id passed to IdSyncable. Equality and hashing look only at Name and the two arrays,
 * compared element by element and in order. Two groups with different ids but the same contents
 * therefore count as equal. Equals(Syncable) routes through Equals(object), so both overloads give
 * the same answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TorvinixDeviceSyncer.Models
{
    public class DeviceAccessGroup : IdSyncable
    {
        /// <summary>
        /// Starts with an empty name and empty arrays, so Equals, GetHashCode and ToString find no
        /// nulls unless a setter later assigns one.
        /// </summary>
        public DeviceAccessGroup(uint Id) : base(Id)
        {
            this.Name = string.Empty;
            this.FloorLevels = Array.Empty<uint>();
            this.AccessLevels = Array.Empty<uint>();
        }

        public string Name { get; set; }

        public uint[] FloorLevels { get; set; }

        public uint[] AccessLevels { get; set; }

        public override bool Equals(object obj)
        {
            // The runtime types must match exactly, so an instance of a derived type is never
            // equal to a plain DeviceAccessGroup.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var devAccessGroup = (DeviceAccessGroup)obj;

            return this.Name == devAccessGroup.Name &&
                this.AccessLevels.SequenceEqual(devAccessGroup.AccessLevels) &&
                this.FloorLevels.SequenceEqual(devAccessGroup.FloorLevels);
        }
        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }
        public override int GetHashCode()
        {
            // Structural hashing of the arrays agrees with the SequenceEqual checks in Equals, so
            // equal groups always hash alike.
            return this.Name.GetHashCode() ^
                ((IStructuralEquatable)this.FloorLevels).GetHashCode(EqualityComparer<uint>.Default) ^
                ((IStructuralEquatable)this.AccessLevels).GetHashCode(EqualityComparer<uint>.Default);
        }

        public override string ToString()
        {
            return $"Access Group ID: {this.Id}, Name: {this.Name}, Floor Levels: {string.Join(", ", this.FloorLevels)}, Access Levels: {string.Join(", ", this.AccessLevels)}";
        }
    }
}
