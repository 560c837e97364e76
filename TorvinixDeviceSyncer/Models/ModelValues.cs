/*
 * Helpers shared by the models' Equals and ToString: ordered item-by-item comparison and
 * comma-separated joining, both reading a null collection as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvinixDeviceSyncer.Models
{
    internal static class ModelValues
    {
        /// <summary>Item-by-item equality, null standing for empty.</summary>
        public static bool SameItems<T>(IEnumerable<T> items, IEnumerable<T> otherItems)
        {
            return (items ?? Enumerable.Empty<T>()).SequenceEqual(otherItems ?? Enumerable.Empty<T>());
        }

        public static string Join<T>(IEnumerable<T> items)
        {
            return string.Join(", ", items ?? Enumerable.Empty<T>());
        }
    }
}
