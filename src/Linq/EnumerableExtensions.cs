/*
 * Filters out null items lazily; for a value type T only empty Nullable items are removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calmezo.Connector.Linq
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> IgnoreNulls<T>(this IEnumerable<T> items)
        {
            return items.Where(item => Check.IsNotNull(item));
        }
    }
}
