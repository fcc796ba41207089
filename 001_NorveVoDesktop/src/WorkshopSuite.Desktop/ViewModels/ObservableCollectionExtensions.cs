/*
 * Adds TrimToLimit, which removes items from the end one at a time until at most maxItems remain.
 */
using System.Collections.ObjectModel;

namespace WorkshopSuite.ViewModels
{
    public static class ObservableCollectionExtensions
    {
        public static void TrimToLimit<T>(this ObservableCollection<T> collection, int maxItems)
        {
            while (collection.Count > maxItems)
            {
                collection.RemoveAt(collection.Count - 1);
            }
        }
    }
}
