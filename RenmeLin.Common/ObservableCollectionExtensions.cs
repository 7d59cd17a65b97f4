/*
 * Adds an extension method that copies any sequence into a new ObservableCollection, so query
 * results can be bound to UI lists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RenmeLin.Common
{
    public static class ObservableCollectionExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }
    }
}
