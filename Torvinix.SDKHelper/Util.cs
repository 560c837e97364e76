/*
 * Helps marshal device SDK structures, convert Unix times and load files. AllocateStructure walks
 * a structure's public fields by reflection, recursing into nested structures and sizing each
 * array from its MarshalAs SizeConst, so StructureToPtr gets arrays of the declared length.
 * ConvertTo and BytesToStruct copy a structure to or from its marshalled bytes through a temporary
 * unmanaged buffer, freed in finally. LoadBinary hands its unmanaged copy to the caller, who must
 * free it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torvinix.SDKHelper
{
    /// <summary>
    /// Helpers for the device SDK structures, times and files
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// UTC, so ConvertFromUnixTimestamp(86400) gives 1970-01-02 00:00 UTC.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Public instance fields per type, reflected once and shared across threads; a race may
        /// build the same array twice, which is harmless.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        /// <summary>
        /// A zeroed structure whose fixed-size arrays are allocated at their declared length, nested structures included
        /// </summary>
        public static T AllocateStructure<T>() where T : struct
        {
            return (T)Allocate(typeof(T));
        }

        /// <summary>
        /// An array of structures made by AllocateStructure
        /// </summary>
        public static T[] AllocateStructureArray<T>(int count) where T : struct
        {
            // Each element is allocated separately, so elements share no arrays. A count of 0
            // gives an empty array, and a negative count makes Enumerable.Range throw.
            return Enumerable.Range(0, count).Select(i => AllocateStructure<T>()).ToArray();
        }

        public static DateTime ConvertFromUnixTimestamp(uint timestamp)
        {
            return UnixEpoch.AddSeconds(timestamp);
        }

        public static double GetPosixTime(DateTime dateTime)
        {
            // DateTime subtraction ignores Kind, so a local time is not converted to UTC first.
            // Fractions of a second are kept in the double.
            return (dateTime - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Text of a fixed device buffer: NUL padding and control characters removed, the rest (UTF-8 names) kept
        /// </summary>
        public static string RemoveControlCharactersFromString(string text)
        {
            // "AB\0\0" gives "AB"; tabs and line breaks are removed as well, and null gives an
            // empty string.
            return text == null ? string.Empty : new string(text.Where(c => !char.IsControl(c)).ToArray());
        }

        /// <summary>
        /// Reads a file into unmanaged memory (the caller frees it with Marshal.FreeHGlobal)
        /// </summary>
        public static bool LoadBinary(string filePath, out IntPtr binaryData, out uint binaryDataLen)
        {
            // The out values are set first, so every false return leaves IntPtr.Zero and 0.
            binaryData = IntPtr.Zero;
            binaryDataLen = 0;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }
            byte[] bytes = File.ReadAllBytes(filePath);
            // An empty file fails, so the caller never gets a zero-length allocation.
            if (bytes.Length == 0)
            {
                return false;
            }
            binaryData = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, binaryData, bytes.Length);
            binaryDataLen = (uint)bytes.Length;
            return true;
        }

        /// <summary>
        /// The marshalled bytes of a structure
        /// </summary>
        public static byte[] ConvertTo<T>(ref T structure) where T : struct
        {
            // The marshalled size, which can differ from the managed layout.
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the fresh buffer holds no earlier structure whose
                // contents would need freeing.
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }

        public static byte[] StructToBytes<T>(ref T structure) where T : struct
        {
            return ConvertTo(ref structure);
        }

        /// <summary>
        /// A structure read from its marshalled bytes (missing trailing bytes are zero)
        /// </summary>
        public static T BytesToStruct<T>(ref byte[] bytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // AllocHGlobal memory is not zeroed, so it is cleared first. Input shorter than
                // the structure leaves trailing zeros: 5 bytes for an 8-byte structure zero the
                // last 3. Longer input is cut to the size.
                Marshal.Copy(new byte[size], 0, buffer, size);
                Marshal.Copy(bytes, 0, buffer, Math.Min(size, bytes.Length));
                return Marshal.PtrToStructure<T>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static object Allocate(Type type)
        {
            // The struct is boxed here so FieldInfo.SetValue changes the box itself and not a
            // copy.
            object value = Activator.CreateInstance(type);
            foreach (FieldInfo field in fieldCache.GetOrAdd(type, t => t.GetFields(BindingFlags.Public | BindingFlags.Instance)))
            {
                Type fieldType = field.FieldType;
                if (fieldType.IsArray)
                {
                    MarshalAsAttribute marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
                    Type elementType = fieldType.GetElementType();
                    // Without a MarshalAs attribute, or without SizeConst, the array gets length
                    // 0.
                    Array array = Array.CreateInstance(elementType, marshalAs?.SizeConst ?? 0);
                    // Arrays of primitives stay zeroed; only elements that are structures get
                    // their own nested arrays.
                    if (IsStructure(elementType))
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            array.SetValue(Allocate(elementType), i);
                        }
                    }
                    field.SetValue(value, array);
                }
                else if (IsStructure(fieldType))
                {
                    field.SetValue(value, Allocate(fieldType));
                }
            }
            return value;
        }

        private static bool IsStructure(Type type)
        {
            // Primitives, enums, IntPtr and decimal are left as they are; other value types are
            // recursed into.
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum && type != typeof(IntPtr) && type != typeof(decimal);
        }
    }
}
