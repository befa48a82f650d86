using System;
using System.Collections.Generic;

namespace SocialCam.Helpers
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Runs action on each item, as List.ForEach does, for any collection.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
