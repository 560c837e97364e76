using System.Collections.Generic;
using System.Linq;

namespace TorvinixDeviceSyncer.Helpers
{
    internal static class BatchExtensions
    {
        /// <summary>Splits the items into consecutive batches of at most size items.</summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IList<T> items, uint size) => items.Chunk((int)size);
    }
}
