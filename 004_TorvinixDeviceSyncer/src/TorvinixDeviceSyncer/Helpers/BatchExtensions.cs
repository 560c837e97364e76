using System.Collections.Generic;
using System.Linq;

namespace TorvinixDeviceSyncer.Helpers
{
    internal static class BatchExtensions
    {
        /// <summary>Splits the items into consecutive batches of at most size items.</summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IList<T> items, uint size)
        {
            for (var start = 0; start < items.Count; start += (int)size)
            {
                yield return items.Skip(start).Take((int)size).ToList();
            }
        }
    }
}
