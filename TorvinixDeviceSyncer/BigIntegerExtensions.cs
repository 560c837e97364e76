/*
 * Converts BigInteger values to and from strings of bits, most significant bit first.
 */
using System.Linq;
using System.Numerics;
using System.Text;

namespace TorvinixDeviceSyncer
{
    internal static class BigIntegerExtensions
    {
        /// <summary>The bits of a non-negative value, most significant first.</summary>
        public static string ToBinaryString(this BigInteger value)
        {
            if (value.IsZero)
            {
                // Zero needs its own case, because the loop below would give an empty string.
                return "0";
            }
            var bits = new StringBuilder();
            // 6 becomes "110". A negative value never enters the loop and gives an empty string.
            for (; value > 0; value >>= 1)
            {
                bits.Insert(0, value.IsEven ? '0' : '1');
            }
            return bits.ToString();
        }

        public static BigInteger FromBinaryStringToBigInteger(string bits)
        {
            // Any character other than '1' counts as a 0 bit: "110" gives 6, and an empty string
            // gives 0.
            return bits.Aggregate(BigInteger.Zero, (value, bit) => (value << 1) + (bit == '1' ? 1 : 0));
        }
    }
}
