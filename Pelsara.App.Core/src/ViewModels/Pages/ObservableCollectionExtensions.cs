using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Pelsara.App.ViewModels.Pages.Catlets;

namespace Pelsara.App.ViewModels.Pages;

public static class ObservableCollectionExtensions
{
    /// <summary>
    /// Reconciles the collection to match <paramref name="items"/>, reusing
    /// existing instances where they match so identity-bound UI (form editors
    /// holding unsaved user input) is not torn down and rebuilt.
    /// Defaults: equality via <see cref="IEquatable{T}.Equals(T)"/>,
    /// update via <see cref="IUpdateable{T}.Update"/>.
    /// </summary>
    public static void ReplaceWith<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        where T : IEquatable<T>, IUpdateable<T> =>
        collection.ReplaceWith(items,
            (existing, target) => existing.Equals(target),
            (target, existing) => existing.Update(target));

    /// <summary>
    /// Reconciles the collection to match <paramref name="items"/>, reusing
    /// existing instances where <paramref name="comparer"/> matches so
    /// identity-bound UI is not torn down and rebuilt.
    /// </summary>
    public static void ReplaceWith<T>(this ObservableCollection<T> collection,
        IEnumerable<T> items, Func<T, T, bool> comparer, Action<T, T> update)
    {
        // Materialized once so the source enumerable is not re-enumerated by the comparer loops
        // below.
        var targetItems = items.ToList();

        // Remove items no longer present
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            var currentItem = collection[i];
            if (!targetItems.Any(targetItem => comparer(currentItem, targetItem)))
                collection.RemoveAt(i);
        }

        // Add or move items
        for (var targetIndex = 0; targetIndex < targetItems.Count; targetIndex++)
        {
            var targetItem = targetItems[targetIndex];
            var existingIndex = -1;

            // Find if this target item matches any existing item
            for (var existingListIndex = 0; existingListIndex < collection.Count; existingListIndex++)
            {
                if (comparer(collection[existingListIndex], targetItem))
                {
                    existingIndex = existingListIndex;
                    break;
                }
            }

            // Insert or move keeps the collection at position targetIndex equal to the target, so
            // after the loop the first targetItems.Count positions line up with targetItems.
            if (existingIndex == -1)
            {
                // New item, insert at the right position
                if (targetIndex >= collection.Count)
                    collection.Add(targetItem);
                else
                    collection.Insert(targetIndex, targetItem);
            }
            else if (existingIndex != targetIndex && targetIndex < collection.Count)
            {
                // Item exists but in wrong position, move it
                collection.Move(existingIndex, targetIndex);
            }
        }

        // Update existing items if they match
        for (var index = 0; index < targetItems.Count; index++)
        {
            if (index < collection.Count)
                update(targetItems[index], collection[index]);
        }
    }
}
